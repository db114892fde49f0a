/*
 * Signs a device/credential identifier pair with an EC private key using BouncyCastle and returns
 * the signature as text.
 */
using Identity.Net.Security;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Security;
using System;
using System.Text;

namespace MELRAVAN.Common.Credential;

internal static class DeviceIdentitySigner
{
    /// <summary>
    /// Produces a base64url SHA256withECDSA signature over the UTF-8 string "deviceId/credentialId".
    /// </summary>
    public static string Sign(string deviceId, string credentialId, string privateKeyBase64)
    {
        var signString = deviceId + "/" + credentialId;
        var message = Encoding.UTF8.GetBytes(signString);

        // The key bytes are decoded from standard base64 and parsed by PrivateKeyFactory as an
        // encoded private key structure. Malformed base64 throws FormatException here.
        var privateParams = PrivateKeyFactory.CreateKey(Convert.FromBase64String(privateKeyBase64));
        var signer = SignerUtilities.GetSigner("SHA256withECDSA");
        signer.Init(true, privateParams);
        signer.BlockUpdate(message, 0, message.Length);
        // BouncyCastle's ECDSA signer returns a DER-encoded signature and uses a random nonce, so
        // repeated calls on the same input give different bytes.
        var signature = signer.GenerateSignature();
        return signature.ToBase64UrlString();
    }
}
