/*
 * Signs request strings with an EC private key and decrypts three kinds of credential payloads.
 * User credentials use ECDH on secp256r1: the sender's public point is split off the payload and
 * combined with the given private key in GetSharedSecret. GetSymmetricKey then stretches that
 * secret with HKDF-SHA256 into the AES key. Global credentials are AES-decrypted with a supplied
 * key and then gunzipped, and share-link tokens go straight to AesEncryptor.
 */
using Identity.Net.Security;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using MELRAVAN.Common.Security;

namespace MELRAVAN.Common.Credential
{
    public class CredentialHelper
    {
        #region api method

        /// <summary>
        /// Bad input and any exception both return an empty string, so callers must treat "" as
        /// failure; exceptions are logged, not rethrown.
        /// </summary>
        public static string GetSigUsingBC(long timestamp, string id, string code, string privateKeyStr)
        {
            try
            {
                if (timestamp == 0L || string.IsNullOrWhiteSpace(id) ||
                    string.IsNullOrWhiteSpace(code) || string.IsNullOrWhiteSpace(privateKeyStr))
                {
                    return "";
                }

                // With id "a", code "b" and timestamp 5, the UTF-8 bytes of "a/b/5" are signed, so
                // a verifier must rebuild that exact string.
                string msgToSign = $"{id}/{code}/{timestamp}";
                byte[] msgBytes = Encoding.UTF8.GetBytes(msgToSign);

                AsymmetricKeyParameter privateKey = PrivateKeyFactory.CreateKey(Convert.FromBase64String(privateKeyStr));
                ISigner signer = SignerUtilities.GetSigner("SHA256withECDSA");

                signer.Init(true, privateKey);
                signer.BlockUpdate(msgBytes, 0, msgBytes.Length);

                byte[] signature = signer.GenerateSignature();

                return Base64Helper.ToBase64UrlString(signature);
            }
            catch (Exception ex)
            {
                Logger.Error("get signature failed.", ex, "[COMMON]");
            }

            return "";
        }

        /// <summary>
        /// There is no catch here, so bad Base64, a payload under 65 bytes or a failed decryption
        /// throws to the caller.
        /// </summary>
        public static string DecryptUserCredential(string credentialStr, string privateKeyStr)
        {
            if (string.IsNullOrWhiteSpace(credentialStr) || string.IsNullOrWhiteSpace(privateKeyStr))
            {
                return "";
            }

            byte[] encryptedText = Convert.FromBase64String(credentialStr);
            byte[] pubKeyBytes = Convert.FromBase64String(privateKeyStr);

            // The payload is the sender's point followed by ciphertext; a 113-byte payload splits
            // into 65 point bytes and 48 ciphertext bytes.
            byte[] publicKeyByte = new byte[_publicKeyByteLength];
            Array.Copy(encryptedText, publicKeyByte, _publicKeyByteLength);
            byte[] encryptedCredByte = new byte[encryptedText.Length - _publicKeyByteLength];
            Array.Copy(encryptedText, _publicKeyByteLength, encryptedCredByte, 0, encryptedText.Length - _publicKeyByteLength);

            byte[] keyByte = GetSymmetricKey(GetSharedSecret(pubKeyBytes, publicKeyByte));
            var clearText = AesEncryptor.DecryptByteToString(encryptedCredByte, keyByte);

            return clearText;
        }

        /// <summary>
        /// Decryption comes first, so the AES plaintext must itself be a gzip stream holding UTF-8
        /// text.
        /// </summary>
        public static string DecryptGlobalCredential(string credEncryptStr, string aesKeyStr)
        {
            if (string.IsNullOrWhiteSpace(credEncryptStr) || string.IsNullOrWhiteSpace(aesKeyStr))
            {
                return "";
            }

            byte[] credEncryptByte = Convert.FromBase64String(credEncryptStr);
            byte[] aesKeyByte = Convert.FromBase64String(aesKeyStr);
            var decryptBytes = AesEncryptor.DecryptByteToByte(credEncryptByte, aesKeyByte);
            var clearText = GzipDecompress(decryptBytes);

            return clearText;
        }

        private static string GzipDecompress(byte[] data)
        {
            using var compressedStream = new MemoryStream(data);
            using var gzipStream = new GZipStream(compressedStream, CompressionMode.Decompress);
            using var reader = new StreamReader(gzipStream, Encoding.UTF8);

            return reader.ReadToEnd();
        }

        /// <summary>
        /// The point must lie on secp256r1 and the private key must use the same curve. The agreed
        /// X coordinate is returned as unsigned big-endian bytes.
        /// </summary>
        private static byte[] GetSharedSecret(byte[] privateKeyByte, byte[] publicKeyByte)
        {
            X9ECParameters x9EC = ECNamedCurveTable.GetByName("secp256r1");
            ECDomainParameters domainParams = new ECDomainParameters(
                x9EC.Curve, x9EC.G, x9EC.N, x9EC.H, x9EC.GetSeed());

            var publicKey = domainParams.Curve.DecodePoint(publicKeyByte);
            var remotePubKey = new ECPublicKeyParameters(publicKey, domainParams);

            AsymmetricKeyParameter privateKey = PrivateKeyFactory.CreateKey(privateKeyByte);
            IBasicAgreement agreement = AgreementUtilities.GetBasicAgreement("ECDH");
            agreement.Init(privateKey);

            return agreement.CalculateAgreement(remotePubKey).ToByteArrayUnsigned();
        }

        /// <summary>
        /// Uses no salt and no info, and the output is as long as the secret, so a 32-byte secret
        /// gives a 32-byte key.
        /// </summary>
        private static byte[] GetSymmetricKey(byte[] sharedSecretByte)
        {
            byte[] symmetricKey = new byte[sharedSecretByte.Length];

            HkdfBytesGenerator hkdf = new HkdfBytesGenerator(new Sha256Digest());
            hkdf.Init(new HkdfParameters(sharedSecretByte, null, null));
            hkdf.GenerateBytes(symmetricKey, 0, sharedSecretByte.Length);

            return symmetricKey;
        }

        /// <summary>
        /// IsNullOrEmpty lets whitespace-only strings through, unlike the checks in the other
        /// methods.
        /// </summary>
        public static string DecryptShareLinkToken(string tokenStr, string keyStr)
        {
            if (string.IsNullOrEmpty(tokenStr) || string.IsNullOrEmpty(keyStr))
            {
                return "";
            }

            return AesEncryptor.Decrypt(tokenStr, keyStr);

        }

        #endregion

        /// <summary>
        /// Size of an uncompressed secp256r1 point: one prefix byte plus two 32-byte coordinates.
        /// </summary>
        private static int _publicKeyByteLength = 65;
    }
}
