// Stand-in for the maker's Identity.Net library (no registry serves it), written from its callers.
//
// Scheme (chosen for this stand-in; the maker's own format is unknown):
//   AES key    = SHA-256 of the key bytes (any length, e.g. a 31- or 32-byte HKDF output);
//                for the string form, of the key string's UTF-8 bytes.
//   ciphertext = 16-byte random IV || AES-256-CBC with PKCS#7 padding.
//   string form: the ciphertext as base64 (standard or URL-safe, padding optional); the plaintext is UTF-8.
// Anything that encrypts for this client (such as a console stand-in) must use the same scheme.
using System.Security.Cryptography;
using System.Text;

namespace Identity.Net.Security
{
    public static class AesEncryptor
    {
        private const int IvLength = 16;

        /// <summary>
        /// Decrypts base64 <paramref name="cipherText"/> with a text key and returns the UTF-8 text;
        /// "" when an argument is empty, the text is not base64, or the key does not fit the data.
        /// </summary>
        public static string Decrypt(string cipherText, string key)
        {
            if (string.IsNullOrEmpty(cipherText) || string.IsNullOrEmpty(key)) return string.Empty;
            try
            {
                return DecryptByteToString(FromBase64(cipherText), Encoding.UTF8.GetBytes(key));
            }
            catch (Exception ex) when (ex is FormatException || ex is CryptographicException)
            {
                return string.Empty;
            }
        }

        private static byte[] FromBase64(string text)
        {
            var normal = text.Trim().Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(normal.PadRight(normal.Length + (4 - normal.Length % 4) % 4, '='));
        }

        /// <summary>Decrypts IV-prefixed ciphertext; returns UTF-8 text.</summary>
        public static string DecryptByteToString(byte[] cipher, byte[] key)
        {
            return Encoding.UTF8.GetString(DecryptByteToByte(cipher, key));
        }

        /// <summary>Decrypts IV-prefixed ciphertext. Throws CryptographicException on a wrong key or damaged data.</summary>
        public static byte[] DecryptByteToByte(byte[] cipher, byte[] key)
        {
            ArgumentNullException.ThrowIfNull(cipher);
            if (key == null || key.Length == 0) throw new ArgumentException("empty key", nameof(key));
            if (cipher.Length < IvLength + 16 || (cipher.Length - IvLength) % 16 != 0)
                throw new CryptographicException("cipher text has an invalid length");

            using var aes = Aes.Create();
            aes.Key = SHA256.HashData(key);
            return aes.DecryptCbc(cipher.AsSpan(IvLength), cipher.AsSpan(0, IvLength), PaddingMode.PKCS7);
        }
    }
}
