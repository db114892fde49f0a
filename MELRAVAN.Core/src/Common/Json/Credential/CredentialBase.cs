/*
 * Base of both credential families: holds the version string that the converter fills and derives
 * the organization flag from it.
 */
using Newtonsoft.Json;

namespace MELRAVAN.Common.Json.Credential
{
    public class CredentialBase
    {
        [JsonProperty(Credential_Version_Flag)]
        public string CredentialVersion { get; set; }

        public const string Credential_Version_Flag = "credential_version_for_json_deserialize";

        public bool IsOrganization => string.Equals(CredentialVersion, "V3");
    }
}
