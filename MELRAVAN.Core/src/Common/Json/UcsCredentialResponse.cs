/*
 * Deserialization target for a credential fetch returning encrypted global and user credentials,
 * with their identifiers, versions, a schema version and a user-credential expiry.
 * ConvertToCredResponse copies these values into a CredentialResponse.
 */
using Newtonsoft.Json;
using MELRAVAN.Common.Json;

namespace MELRAVAN.Common.Json
{
    public class UcsCredentialResponse
    {
        [JsonProperty("global_creds")]
        public string EncryptedGlobalCred { get; set; }

        [JsonProperty("global_creds_identifier")]
        public string GlobalCredId { get; set; }

        [JsonProperty("global_creds_version")]
        public long GlobalCredVersion { get; set; }

        [JsonProperty("schema_version")]
        public string SchemaVersion { get; set; }

        [JsonProperty("user_creds")]
        public string EncryptedUserCred { get; set; }

        [JsonProperty("user_creds_identifier")]
        public string UserCredId { get; set; }

        [JsonProperty("user_creds_version")]
        public long UserCredVersion { get; set; }

        [JsonProperty("user_creds_expire_at")]
        public long UserCredsExpireAt { get; set; }

        /// <summary>
        /// Two names change across shapes: GlobalCredVersion becomes ConsoleConfigVersion and
        /// UserCredVersion becomes Version; the other fields copy across under the same names.
        /// </summary>
        public CredentialResponse ConvertToCredResponse() => new CredentialResponse
        {
            EncryptedGlobalCred = EncryptedGlobalCred,
            EncryptedUserCred = EncryptedUserCred,
            GlobalCredId = GlobalCredId,
            ConsoleConfigVersion = GlobalCredVersion,
            SchemaVersion = SchemaVersion,
            UserCredId = UserCredId,
            Version = UserCredVersion,
            UserCredsExpireAt = UserCredsExpireAt,
        };
    }
}
