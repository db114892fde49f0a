/*
 * Working state for one credential import: invitation data, schema version, credentials in typed
 * and string form, key and credential responses, BouncyCastle key pairs, private keys by name, IdP
 * org info and stats. It also offers load methods for AD login, code login and invite data, a
 * Reset, and a start/end pair for ImportCredStats.
 */
using System.Collections.Generic;
using MELRAVAN.Common.ConsoleConnection;
using MELRAVAN.Common.Context;
using MELRAVAN.Common.Error;
using MELRAVAN.Common.Json;
using MELRAVAN.Common.Json.Credential;
using Org.BouncyCastle.Crypto;

namespace MELRAVAN.Common.Platform
{
    public interface IImportContext
    {
        InvitationData InviteData { get; }
        string SchemaVersion { get; set; }
        ImportedCredentialDataV2 ImportCredDataV2 { get; set; }
        CredentialErrorType CredErrorType { get; set; }
        ImportCredStats ImportCredStats { get; }
        GlobalCredential GlobalCred { get; set; }
        UserCredential UserCred { get; set; }
        PrivateKeyResponse PriKeyResponse { get; set; }
        CredentialResponse CredResponse { get; set; }
        AsymmetricCipherKeyPair ConsoleKeyPair { get; set; }
        AsymmetricCipherKeyPair CloudKeyPair { get; set; }
        Dictionary<string, string> CryptoPrivateKeys { get; set; }
        DataContext DataContext { get; set; }
        /// <summary>
        /// There is no setter here, so callers can only read this number.
        /// </summary>
        int StateGeneration { get; }
        bool IsSchemaV2 { get; }
        bool SupportConfirmCredential { get; }

        /// <summary>
        /// The string forms sit next to the typed UserCred and GlobalCred, and each has its own
        /// setter.
        /// </summary>
        string UserCredStr { get; set; }
        string GlobalCredStr { get; set; }

        OrgInfoData IdpInfo { get; set; }

        void LoadAdLoginInfo(string username, string password);
        void LoadCodeLoginInfo();
        void Reset();
        void LoadInviteData(string url, string idpDomain);
        void StartImportCredStats();
        void EndImportCredStats();
    }
}
