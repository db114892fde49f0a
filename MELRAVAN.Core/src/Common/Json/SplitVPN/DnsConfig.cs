/*
 * Declares the shape of a DNS section for Newtonsoft.Json: a config holds server entries, rules
 * and a fallback Final string. Rules point at servers only through strings, and nothing here
 * checks that a rule's Server matches any server's Tag.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace MELRAVAN.Common.Json.SplitVPN
{
    public class DnsConfig
    {
        [JsonProperty("servers")]
        public List<DnsServer> Servers { get; set; }

        [JsonProperty("rules")]
        public List<DnsRule> Rules { get; set; }

        [JsonProperty("final")]
        public string Final { get; set; }
    }

    public class DnsServer
    {
        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("tag")]
        public string Tag { get; set; }

        [JsonProperty("servers")]
        public List<ServerConfig> Servers { get; set; }

        public class ServerConfig
        {
            [JsonProperty("server")]
            public string Server { get; set; }

            [JsonProperty("detour")]
            public string Detour { get; set; }
        }
    }

    public class DnsRule
    {
        [JsonProperty("domain")]
        public List<string> Domains { get; set; }

        [JsonProperty("domain_suffix")]
        public List<string> DomainSuffixs { get; set; }

        /// <summary>
        /// This is a plain string rather than a DnsServer reference, so it does not change when a
        /// server's Tag is renamed.
        /// </summary>
        [JsonProperty("dns_server")]
        public string Server { get; set; }

        [JsonProperty("cidr")]
        public List<string> IpCidr { get; set; }
    }
}
