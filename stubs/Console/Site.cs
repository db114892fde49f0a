// Stand-in for the console (the network controller that issues credentials), not the maker's code:
// one site read from a data folder, and the crypto that the app's import decrypts
// (005 CredentialHelper.cs, stubs/Identity.Net/Security/AesEncryptor.cs).
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace ConsoleStandIn;

/// <summary>
/// The data folder: user.json and global.json (the plaintext credentials), invite.json
/// ({"link_id","code","token","credential_id","device_id","version","console_config_version"}),
/// and tls.pfx, the key made on first run and kept so that the app's pin holds.
/// </summary>
public class Site
{
    public string Folder { get; }
    public string UserJson { get; }
    public string GlobalJson { get; }
    public JsonObject Invite { get; }
    public JsonObject User { get; }
    public JsonObject Global { get; }

    public Site(string folder)
    {
        Folder = folder;
        UserJson = File.ReadAllText(Path.Combine(folder, "user.json"));
        GlobalJson = File.ReadAllText(Path.Combine(folder, "global.json"));
        User = JsonNode.Parse(UserJson).AsObject();
        Global = JsonNode.Parse(GlobalJson).AsObject();
        Invite = JsonNode.Parse(File.ReadAllText(Path.Combine(folder, "invite.json"))).AsObject();
    }

    /// <summary>A string field of a JSON object; "" when it is missing or not a string.</summary>
    public static string Str(JsonNode o, string name) => o is JsonObject j && j[name] is JsonValue v && v.TryGetValue(out string s) ? s : "";
    public string StandardId => Str(Global, "standard_id") is { Length: > 0 } s ? s : Str(Global, "console_id");

    /// <summary>16-byte IV followed by AES-256-CBC (PKCS#7) under SHA-256 of the key bytes.</summary>
    public static byte[] Aes256(byte[] plain, byte[] key)
    {
        using var aes = Aes.Create();
        aes.Key = SHA256.HashData(key);
        var iv = RandomNumberGenerator.GetBytes(16);
        return [.. iv, .. aes.EncryptCbc(plain, iv, PaddingMode.PKCS7)];
    }

    /// <summary>
    /// ECIES to the app's P-256 key (base64 SubjectPublicKeyInfo): ephemeral point 04||X||Y, then
    /// AES under HKDF-SHA256 of the ECDH secret with its leading zero bytes stripped.
    /// </summary>
    public static string EncryptTo(string publicKeyB64, string json)
    {
        using var app = ECDiffieHellman.Create();
        app.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKeyB64), out _);
        using var eph = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var secret = eph.DeriveRawSecretAgreement(app.PublicKey).SkipWhile(b => b == 0).ToArray();
        var key = HKDF.DeriveKey(HashAlgorithmName.SHA256, secret, secret.Length, [], []);
        var q = eph.ExportParameters(false).Q;
        return Convert.ToBase64String([0x04, .. q.X, .. q.Y, .. Aes256(Encoding.UTF8.GetBytes(json), key)]);
    }

    /// <summary>The global credential: gzip, then AES under the user credential's aes_key.</summary>
    public string EncryptGlobal() => EncryptGlobal(GlobalJson, Str(User, "aes_key"));

    public static string EncryptGlobal(string json, string aesKey)
    {
        using var zipped = new MemoryStream();
        using (var gz = new GZipStream(zipped, CompressionLevel.Optimal, leaveOpen: true))
            gz.Write(Encoding.UTF8.GetBytes(json));
        return Convert.ToBase64String(Aes256(zipped.ToArray(), Convert.FromBase64String(aesKey)));
    }

    /// <summary>The invite link that takes the LAN route to this console at <paramref name="address"/>.</summary>
    public string InviteLink(string address)
    {
        var id = Str(Invite, "link_id");
        var t = Convert.ToBase64String(Aes256(Encoding.UTF8.GetBytes(Str(Invite, "token")), Encoding.UTF8.GetBytes(id)))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var url = $"https://link.cloud.example/?id={id}&t={t}&ip={address}&sid={StandardId}&ft=1&a=api.cloud.example";
        return "identity-standard://identity-standard/?url=" + Uri.EscapeDataString(url);
    }
}
