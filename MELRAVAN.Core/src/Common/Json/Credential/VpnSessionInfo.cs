/*
 * Deserialized VPN session with an id, optional creation and expiry stamps, an active flag and a
 * preshared key.
 */
using Newtonsoft.Json;

namespace MELRAVAN.Common.Json.Credential
{
    class VpnSessionInfo
    {
        [JsonProperty("session_id")]
        public string SessionId { get; set; }

        /// <summary>
        /// Nullable, so a missing or null timestamp stays null instead of becoming zero.
        /// </summary>
        [JsonProperty("created_at")]
        public long? CreatedAt { get; set; }

        [JsonProperty("expires_at")]
        public long? ExpiresAt { get; set; }

        [JsonProperty("active")]
        public bool Active { get; set; }

        [JsonProperty("preshared_key")]
        public string PresharedKey { get; set; }
    }
}
