/*
 * Defines inbound interface settings and outbound entries for JSON serialization. Outbound is one
 * flat type whose Type string tells entries apart. Some entries carry group fields such as
 * Outbounds, Url and Interval, others tunnel fields such as Address, PrivateKey and Peers, and
 * unused reference fields stay null.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace MELRAVAN.Common.Json.SplitVPN
{
    public class Inbound
    {
        [JsonProperty("interface_name")]
        public string InterfaceName { get; set; }

        [JsonProperty("sniff")]
        public bool Sniff { get; set; }

        [JsonProperty("auto_route")]
        public bool AutoRoute { get; set; }

        [JsonProperty("auto_redirect")]
        public bool AutoRedirect { get; set; }

        [JsonProperty("strict_route")]
        public bool StrictRoute { get; set; }

        [JsonProperty("address")]
        public List<string> Address { get; set; }

        /// <summary>
        /// This is nullable, so a missing MTU stays null instead of becoming 0.
        /// </summary>
        [JsonProperty("mtu")]
        public int? Mtu { get; set; }
    }

    public class Outbound
    {
        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("tag")]
        public string Tag { get; set; }

        [JsonProperty("outbounds")]
        public List<string> Outbounds { get; set; }

        [JsonProperty("url")]
        public string Url { get; set; }

        [JsonProperty("interval")]
        public string Interval { get; set; }

        /// <summary>
        /// Unlike Inbound's plain bool flags, this is nullable, so an outbound can leave it unset
        /// instead of reporting false.
        /// </summary>
        [JsonProperty("system")]
        public bool? System { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("mtu")]
        public int? Mtu { get; set; }

        [JsonProperty("address")]
        public List<string> Address { get; set; }

        [JsonProperty("private_key")]
        public string PrivateKey { get; set; }

        [JsonProperty("peers")]
        public List<WireguardPeer> Peers { get; set; }
    }
}
