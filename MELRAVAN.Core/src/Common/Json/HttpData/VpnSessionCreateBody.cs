/*
 * Serializes the SSO credential id and code under the credential_id and code keys.
 */
using Newtonsoft.Json;

namespace MELRAVAN.Common.Json.HttpData;

internal class VpnSessionCreateBody
{
    [JsonProperty("credential_id")]
    public string SsoCredentialId { get; set; } = string.Empty;

    [JsonProperty("code")]
    public string SsoCode { get; set; } = string.Empty;
}
