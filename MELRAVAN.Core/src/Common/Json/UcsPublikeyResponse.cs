/*
 * Response to a public-key upload carrying device and credential ids, encrypted user and global
 * credentials, a schema version, two version numbers and the device's stored capability names.
 * ConvertToImportCredData reshapes it into ImportedCredentialDataV2.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using MELRAVAN.Common.Credential;

namespace MELRAVAN.Common.Json
{
    public class UcsPublikeyResponse
    {
        [JsonProperty("device_id")]
        public string DeviceId { get; set; }

        [JsonProperty("credential_id")]
        public string CredentialId { get; set; }

        [JsonProperty("user_creds")]
        public string EncryptedUserCred { get; set; }

        [JsonProperty("global_creds")]
        public string EncryptedGlobalCred { get; set; }

        [JsonProperty("schema_version")]
        public string SchemaVersion { get; set; }

        [JsonProperty("user_creds_version")]
        public long UserCredVersion { get; set; }

        [JsonProperty("global_creds_version")]
        public long GlobalCredVersion { get; set; }

        [JsonProperty("device_capabilities")]
        public List<string> StoredCapabilities { get; set; }

        /// <summary>
        /// UserCredVersion maps to Version and GlobalCredVersion to ConsoleConfigVersion;
        /// capabilities go through DeviceCapabilities.Recognized before storage, and IsEnterprise
        /// stays false.
        /// </summary>
        public ImportedCredentialDataV2 ConvertToImportCredData() => new ImportedCredentialDataV2
        {
            DeviceId = DeviceId,
            Id = CredentialId,
            EncryptedUserCred = EncryptedUserCred,
            EncryptedGlobalCred = EncryptedGlobalCred,
            SchemaVersion = SchemaVersion,
            Version = UserCredVersion,
            ConsoleConfigVersion = GlobalCredVersion,
            SyncedCapabilities = DeviceCapabilities.Recognized(StoredCapabilities)
        };
    }
}
