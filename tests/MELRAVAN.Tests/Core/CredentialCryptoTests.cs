using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using MELRAVAN.Common.Credential;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Xunit;

namespace MELRAVAN.Tests.Core;

/// <summary>
/// The console's side of the import, written here: it encrypts the user credential to the app's
/// public key (ECDH P-256 + HKDF-SHA256, then the AES scheme of stubs/Identity.Net) and the
/// global credential (gzip, then AES) under the user credential's AES key.
/// </summary>
public class CredentialCryptoTests
{
    private static AsymmetricCipherKeyPair NewKeyPair()
    {
        var generator = new ECKeyPairGenerator("ECDSA");
        generator.Init(new ECKeyGenerationParameters(X9ObjectIdentifiers.Prime256v1, new SecureRandom()));
        return generator.GenerateKeyPair();
    }

    private static string Pkcs8(AsymmetricCipherKeyPair pair)
        => Convert.ToBase64String(PrivateKeyInfoFactory.CreatePrivateKeyInfo(pair.Private).GetDerEncoded());

    private static byte[] Aes(byte[] plain, byte[] key)
    {
        using var aes = System.Security.Cryptography.Aes.Create();
        aes.Key = SHA256.HashData(key);
        var iv = RandomNumberGenerator.GetBytes(16);
        return iv.Concat(aes.EncryptCbc(plain, iv, PaddingMode.PKCS7)).ToArray();
    }

    private static string EncryptUserCredential(string json, AsymmetricCipherKeyPair recipient)
    {
        var sender = NewKeyPair();
        var agreement = AgreementUtilities.GetBasicAgreement("ECDH");
        agreement.Init(sender.Private);
        var secret = agreement.CalculateAgreement(recipient.Public).ToByteArrayUnsigned();
        var key = new byte[secret.Length];
        var hkdf = new HkdfBytesGenerator(new Sha256Digest());
        hkdf.Init(new HkdfParameters(secret, null, null));
        hkdf.GenerateBytes(key, 0, key.Length);
        var point = ((ECPublicKeyParameters)sender.Public).Q.GetEncoded(false);
        return Convert.ToBase64String(point.Concat(Aes(Encoding.UTF8.GetBytes(json), key)).ToArray());
    }

    [Fact]
    public void ImportedCredentials_DecryptWithTheAppsKeys()
    {
        var app = NewKeyPair();
        var aesKey = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        var userJson = "{\"aes_key\":\"" + aesKey + "\",\"vpn\":{\"address\":\"10.9.0.2/32\"}}";
        Assert.Equal(userJson, CredentialHelper.DecryptUserCredential(EncryptUserCredential(userJson, app), Pkcs8(app)));

        var globalJson = "{\"workspace_name\":\"Acme\",\"sites\":[\"a\",\"b\"]}";
        using var zipped = new MemoryStream();
        using (var gz = new GZipStream(zipped, CompressionLevel.Optimal, leaveOpen: true))
            gz.Write(Encoding.UTF8.GetBytes(globalJson));
        var globalCipher = Convert.ToBase64String(Aes(zipped.ToArray(), Convert.FromBase64String(aesKey)));
        Assert.Equal(globalJson, CredentialHelper.DescryptGlobalCredential(globalCipher, aesKey));
    }

    [Fact]
    public void UserCredential_ForAnotherKeyDoesNotReadBack()
    {
        var cipher = EncryptUserCredential("{\"secret\":1}", NewKeyPair());
        string plain;
        try { plain = CredentialHelper.DecryptUserCredential(cipher, Pkcs8(NewKeyPair())); }
        catch (CryptographicException) { plain = null; }
        Assert.NotEqual("{\"secret\":1}", plain);

        Assert.Equal("", CredentialHelper.DecryptUserCredential("", Pkcs8(NewKeyPair())));
        Assert.Equal("", CredentialHelper.DescryptGlobalCredential(cipher, " "));
    }

    [Fact]
    public void DownloadSignature_VerifiesWithThePublicKey()
    {
        var pair = NewKeyPair();
        var sig = CredentialHelper.GetSigUsingBC(1700000000L, "L1", "1234", Pkcs8(pair));

        var raw = Convert.FromBase64String(sig.Replace('-', '+').Replace('_', '/').PadRight((sig.Length + 3) / 4 * 4, '='));
        var verifier = SignerUtilities.GetSigner("SHA256withECDSA");
        verifier.Init(false, pair.Public);
        var msg = Encoding.UTF8.GetBytes("L1/1234/1700000000");
        verifier.BlockUpdate(msg, 0, msg.Length);
        Assert.True(verifier.VerifySignature(raw));

        Assert.Equal("", CredentialHelper.GetSigUsingBC(0L, "L1", "1234", Pkcs8(pair)));
        Assert.Equal("", CredentialHelper.GetSigUsingBC(1L, "L1", "1234", "not-a-key"));
    }
}
