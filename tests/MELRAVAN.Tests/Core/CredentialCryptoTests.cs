using System.Security.Cryptography;
using System.Text;
using MELRAVAN.Common.Credential;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Xunit;

namespace MELRAVAN.Tests.Core;

/// <summary>
/// The app's decryption of what the console sends (ConsoleSide): the user credential to the app's
/// public key, the global credential under the user credential's AES key.
/// </summary>
public class CredentialCryptoTests
{
    private static AsymmetricCipherKeyPair NewKeyPair()
    {
        // A new P-256 pair on every call, so two calls never share a key; the wrong-key test
        // depends on that.
        var generator = new ECKeyPairGenerator("ECDSA");
        generator.Init(new ECKeyGenerationParameters(X9ObjectIdentifiers.Prime256v1, new SecureRandom()));
        return generator.GenerateKeyPair();
    }

    /// <summary>
    /// The private key as base64 PKCS#8 DER, the form CredentialHelper takes it in.
    /// </summary>
    private static string Pkcs8(AsymmetricCipherKeyPair pair)
        => Convert.ToBase64String(PrivateKeyInfoFactory.CreatePrivateKeyInfo(pair.Private).GetDerEncoded());

    // The console's side, from ConsoleSide, to a key pair made here.
    private static string EncryptUserCredential(string json, AsymmetricCipherKeyPair recipient)
        => ConsoleSide.EncryptTo(Convert.ToBase64String(SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(recipient.Public).GetDerEncoded()), json);

    [Fact]
    public void ImportedCredentials_DecryptWithTheAppsKeys()
    {
        var app = NewKeyPair();
        // Thirty-two random bytes, base64: the user credential carries this as aes_key, and the
        // global credential is then decrypted under it.
        var aesKey = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        var userJson = "{\"aes_key\":\"" + aesKey + "\",\"vpn\":{\"address\":\"10.9.0.2/32\"}}";
        Assert.Equal(userJson, CredentialHelper.DecryptUserCredential(EncryptUserCredential(userJson, app), Pkcs8(app)));

        var globalJson = "{\"workspace_name\":\"Acme\",\"sites\":[\"a\",\"b\"]}";
        var globalCipher = ConsoleSide.EncryptGlobal(globalJson, aesKey);
        Assert.Equal(globalJson, CredentialHelper.DecryptGlobalCredential(globalCipher, aesKey));
    }

    [Fact]
    public void UserCredential_ForAnotherKeyDoesNotReadBack()
    {
        var cipher = EncryptUserCredential("{\"secret\":1}", NewKeyPair());
        string plain;
        // A wrong key may throw or may yield other text; either way the plaintext must not come
        // back.
        try { plain = CredentialHelper.DecryptUserCredential(cipher, Pkcs8(NewKeyPair())); }
        catch (CryptographicException) { plain = null; }
        Assert.NotEqual("{\"secret\":1}", plain);

        // Empty ciphertext and an unusable key both give "" instead of throwing.
        Assert.Equal("", CredentialHelper.DecryptUserCredential("", Pkcs8(NewKeyPair())));
        Assert.Equal("", CredentialHelper.DecryptGlobalCredential(cipher, " "));
    }

    [Fact]
    public void DownloadSignature_VerifiesWithThePublicKey()
    {
        var pair = NewKeyPair();
        var sig = CredentialHelper.GetSigUsingBC(1700000000L, "L1", "1234", Pkcs8(pair));

        // Base64url back to base64: swap '-' and '_', then pad to a multiple of 4 (94 chars become
        // 96).
        var raw = Convert.FromBase64String(sig.Replace('-', '+').Replace('_', '/').PadRight((sig.Length + 3) / 4 * 4, '='));
        var verifier = SignerUtilities.GetSigner("SHA256withECDSA");
        verifier.Init(false, pair.Public);
        // The signed message is link id, code and timestamp joined by '/'.
        var msg = Encoding.UTF8.GetBytes("L1/1234/1700000000");
        verifier.BlockUpdate(msg, 0, msg.Length);
        Assert.True(verifier.VerifySignature(raw));

        // A zero timestamp and an unparsable key each give "".
        Assert.Equal("", CredentialHelper.GetSigUsingBC(0L, "L1", "1234", Pkcs8(pair)));
        Assert.Equal("", CredentialHelper.GetSigUsingBC(1L, "L1", "1234", "not-a-key"));
    }
}
