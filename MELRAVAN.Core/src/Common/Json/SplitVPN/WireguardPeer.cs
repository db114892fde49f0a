/*
 * Describes one WireGuard peer for Newtonsoft.Json: its endpoint, its keys, its allowed IP ranges
 * and its keepalive interval.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace MELRAVAN.Common.Json.SplitVPN
{
    public class WireguardPeer
    {
        [JsonProperty("address")]
        public string Address { get; set; }

        [JsonProperty("port")]
        public int Port { get; set; }

        [JsonProperty("public_key")]
        public string PublicKey { get; set; }

        /// <summary>
        /// A null pre-shared key is left out of the output. The other properties follow the
        /// serializer's own settings.
        /// </summary>
        [JsonProperty("pre_shared_key", NullValueHandling = NullValueHandling.Ignore)]
        public string PreSharedKey { get; set; }

        [JsonProperty("allowed_ips")]
        public List<string> AllowedIps { get; set; }

        /// <summary>
        /// This is a plain int, so an unassigned interval is 0.
        /// </summary>
        [JsonProperty("persistent_keepalive_interval")]
        public int PersistentKeepaliveInterval { get; set; }
    }
}
