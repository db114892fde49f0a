/*
 * Maps two credential payloads from JSON, with TurnCredentials nested inside STSCredentialData
 * under "turnCredentials". The nested TURN block supplies a username and password for a list of
 * URIs.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace MELRAVAN.Common.ConsoleConnection.Data
{
    public class TurnCredentials
    {
        [JsonProperty("username")]
        public string Username { get; set; }

        [JsonProperty("password")]
        public string Password { get; set; }

        /// <summary>
        /// TTL is deserialized as a string, so it has to be parsed before any time arithmetic.
        /// </summary>
        [JsonProperty("ttl")]
        public string TTL { get; set; }

        [JsonProperty("uris")]
        public List<string> Uris { get; set; }
    }

    public class STSCredentialData
    {
        [JsonProperty("identityId")]
        public string IdentityId { get; set; }

        [JsonProperty("accessKeyId")]
        public string AccessKeyId { get; set; }

        [JsonProperty("secretKey")]
        public string SecretKey { get; set; }

        [JsonProperty("sessionToken")]
        public string SessionToken { get; set; }

        /// <summary>
        /// Unlike TTL, expiration is read as a JSON number into a long.
        /// </summary>
        [JsonProperty("expiration")]
        public long Expiration { get; set; }

        [JsonProperty("region")]
        public string Region { get; set; }

        [JsonProperty("deviceId")]
        public string DeviceId { get; set; }

        [JsonProperty("turnCredentials")]
        public TurnCredentials TurnCredentials { get; set; }

        [JsonProperty("userToken")]
        public string UserToken { get; set; }
    }
}
