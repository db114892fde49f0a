/*
 * Wraps a data-protection XML element in AES-GCM under a key from LibsecretMasterKey, emitting
 * base64 iv, ciphertext and tag elements and naming LibsecretXmlDecryptor as the type that unwraps
 * it.
 */
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Microsoft.AspNetCore.DataProtection.XmlEncryption;

namespace MELRAVAN.Platform.Linux;

public class LibsecretXmlEncryptor : IXmlEncryptor
{
    public EncryptedXmlInfo Encrypt(XElement plaintextElement)
    {
        ArgumentNullException.ThrowIfNull(plaintextElement);
        byte[]? key = LibsecretMasterKey.Get();
        // Throws rather than writing the element unencrypted when no key is returned.
        if (key is null)
        {
            throw new CryptographicException("libsecret unavailable; cannot wrap data-protection master key");
        }

        // A fresh random IV per call keeps repeated wraps under the same key distinct.
        byte[] iv = RandomNumberGenerator.GetBytes(LibsecretMasterKey.IvBytes);
        byte[] plaintext = Encoding.UTF8.GetBytes(plaintextElement.ToString(SaveOptions.DisableFormatting));
        // GCM ciphertext is exactly as long as the plaintext; the tag is stored separately.
        byte[] cipher = new byte[plaintext.Length];
        byte[] tag = new byte[LibsecretMasterKey.TagBytes];
        using (var aes = new AesGcm(key, LibsecretMasterKey.TagBytes))
        {
            aes.Encrypt(iv, plaintext, cipher, tag);
        }

        XElement wrapped = new XElement(LibsecretMasterKey.ElementName,
            new XElement("iv", Convert.ToBase64String(iv)),
            new XElement("ciphertext", Convert.ToBase64String(cipher)),
            new XElement("tag", Convert.ToBase64String(tag)));

        return new EncryptedXmlInfo(wrapped, typeof(LibsecretXmlDecryptor));
    }
}
