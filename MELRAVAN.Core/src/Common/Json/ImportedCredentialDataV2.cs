/*
 * Record of an imported credential: ids, an enterprise flag, encrypted user and global blobs, a
 * schema version, two numeric versions and synced capability names.
 * UcsPublikeyResponse.ConvertToImportCredData fills it, writing the user-cred version into Version
 * and the global-cred version into ConsoleConfigVersion.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace MELRAVAN.Common.Json
{
    public class ImportedCredentialDataV2 : BaseJson
    {
        [JsonProperty("device_id")]
        public string DeviceId { get; set; }

        [JsonProperty("is_enterprise")]
        public bool IsEnterprise { get; set; }

        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("encrypted_credential")]
        public string EncryptedUserCred { get; set; }

        [JsonProperty("encrypted_global")]
        public string EncryptedGlobalCred { get; set; }

        [JsonProperty("schema_version")]
        public string SchemaVersion { get; set; }

        [JsonProperty("version")]
        public long Version { get; set; }

        [JsonProperty("console_config_version")]
        public long ConsoleConfigVersion { get; set; }

        [JsonProperty("synced_capabilities")]
        public List<string> SyncedCapabilities { get; set; }
    }
}
