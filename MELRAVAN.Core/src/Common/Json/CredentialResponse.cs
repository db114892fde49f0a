/*
 * Maps a credential JSON payload onto typed properties and, through BaseJson.ToSerial, writes it
 * back with the same snake_case keys. The credential values stay opaque strings, and version and
 * expiry fields are read as 64-bit integers.
 */
using Newtonsoft.Json;
namespace MELRAVAN.Common.Json
{
    public class CredentialResponse : BaseJson
    {
        [JsonProperty("console_version")] public string ConsoleVersion { get; set; }
        /// <summary>
        /// The "credential" key fills EncryptedUserCred, while "console_config" below fills
        /// EncryptedGlobalCred.
        /// </summary>
        [JsonProperty("credential")] public string EncryptedUserCred { get; set; }
        [JsonProperty("version")] public long Version { get; set; }
        [JsonProperty("schema_version")] public string SchemaVersion { get; set; }
        [JsonProperty("console_config_version")] public long ConsoleConfigVersion { get; set; }
        [JsonProperty("console_config")] public string EncryptedGlobalCred { get; set; }
        [JsonProperty("identifier")] public string CredentialId { get; set; }
        [JsonProperty("global_creds_identifier")] public string GlobalCredId { get; set; }
        [JsonProperty("user_creds_identifier")] public string UserCredId { get; set; }
        [JsonProperty("user_creds_expire_at")] public long UserCredsExpireAt { get; set; }

    }

}
