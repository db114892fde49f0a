using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using Identity.Net.Mvvm;
using MELRAVAN.Common.Context;
using MELRAVAN.Common.Credential;
using MELRAVAN.Common.Http;
using MELRAVAN.Common.Platform;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.DependencyInjection;

namespace MELRAVAN.Tests.Core;

/// <summary>
/// The console's (and the cloud's) side of a credential hand-over, for the import and sign-in
/// tests: the user credential to the app's posted key (ECDH P-256, HKDF-SHA256, then AES), the
/// global one gzipped under the user's aes_key; and the services the app registers for them.
/// </summary>
internal static class ConsoleSide
{
    public static byte[] Aes(byte[] plain, byte[] key)
    {
        using var aes = System.Security.Cryptography.Aes.Create();
        aes.Key = SHA256.HashData(key);
        var iv = RandomNumberGenerator.GetBytes(16);
        return [.. iv, .. aes.EncryptCbc(plain, iv, PaddingMode.PKCS7)];
    }

    public static string EncryptTo(string publicKey, string json)
    {
        using var app = ECDiffieHellman.Create();
        app.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey), out _);
        using var eph = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var secret = eph.DeriveRawSecretAgreement(app.PublicKey).SkipWhile(b => b == 0).ToArray();
        var q = eph.ExportParameters(false).Q;
        return Convert.ToBase64String([0x04, .. q.X, .. q.Y, .. Aes(Encoding.UTF8.GetBytes(json), HKDF.DeriveKey(HashAlgorithmName.SHA256, secret, secret.Length, [], []))]);
    }

    public static string EncryptGlobal(string json, string aesKey)
    {
        using var zipped = new MemoryStream();
        using (var gz = new GZipStream(zipped, CompressionLevel.Optimal, leaveOpen: true))
            gz.Write(Encoding.UTF8.GetBytes(json));
        return Convert.ToBase64String(Aes(zipped.ToArray(), Convert.FromBase64String(aesKey)));
    }

    /// <summary>The credential services as LinuxPlatform.Register adds them, keys in memory.</summary>
    public static void RegisterCore()
    {
        var services = new ServiceCollection();
        services.AddSingleton<IUidApi, UidApi>();
        services.AddSingleton<IGlobalContext>(_ => GlobalContext.Instance);
        services.AddSingleton<IImportContext>(_ => ImportContext.Instance);
        services.AddSingleton<ICredentialCrypto>(_ => CredentialManager.GetInstance());
        services.AddSingleton<IOrgEnforcement, DefaultOrgEnforcement>();
        services.AddDataProtection().UseEphemeralDataProtectionProvider();
        ServiceLocator.Initialize(services.BuildServiceProvider());
        UIDHttp.Enable();
    }
}
