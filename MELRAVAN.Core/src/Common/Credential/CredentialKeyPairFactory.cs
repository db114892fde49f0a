/*
 * Creates two fresh P-256 key pairs, labelled console and cloud, and stores them on the platform's
 * import context. The context keeps the pair objects and a dictionary of their private keys as
 * Base64 DER PKCS#8. Only the Base64 DER SubjectPublicKeyInfo public keys go back to the caller.
 * Each call replaces the pairs the context held before.
 */
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using System.Collections.Generic;
using MELRAVAN.Common.Platform;

namespace MELRAVAN.Common.Credential
{
    using System;

    internal static class CredentialKeyPairFactory
    {
        public static (string consolePubStr, string cloudPubStr) GenerateTwoKeyPairs()
        {
            var importContext = PlatformServices.ImportContext;
            // Without an import context there is nowhere to keep the private keys, so nothing is
            // generated and both results are null.
            if (importContext == null)
            {
                return (null, null);
            }

            importContext.ConsoleKeyPair = GenerateKeyPair();
            importContext.CloudKeyPair = GenerateKeyPair();
            importContext.CryptoPrivateKeys = new Dictionary<string, string>
            {
                { "console", GetPriKeyStr(importContext.ConsoleKeyPair) },
                { "cloud", GetPriKeyStr(importContext.CloudKeyPair) }
            };

            return (GetPubKeyStr(importContext.ConsoleKeyPair),
                     GetPubKeyStr(importContext.CloudKeyPair));
        }

        private static AsymmetricCipherKeyPair GenerateKeyPair()
        {
            // Prime256v1 is the same curve as secp256r1, the curve on which CredentialHelper
            // decodes points.
            DerObjectIdentifier curveOid = X9ObjectIdentifiers.Prime256v1;
            SecureRandom random = new SecureRandom();
            ECKeyGenerationParameters parameters = new ECKeyGenerationParameters(curveOid, random);
            ECKeyPairGenerator generator = new ECKeyPairGenerator("ECDSA");
            generator.Init(parameters);

            return generator.GenerateKeyPair();
        }

        private static string GetPubKeyStr(AsymmetricCipherKeyPair keyPair)
        {
            return Convert.ToBase64String(SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(keyPair.Public).GetDerEncoded() ?? Array.Empty<byte>());
        }

        private static string GetPriKeyStr(AsymmetricCipherKeyPair keyPair)
        {
            return Convert.ToBase64String(PrivateKeyInfoFactory.CreatePrivateKeyInfo(keyPair.Private).GetDerEncoded() ?? Array.Empty<byte>());
        }
    }
}
