/*
 * DNS section of a tunnel configuration: lists of servers and rules plus a "final" string. Each
 * server has a tag, an address, a strategy, an address strategy and a detour, all kept as strings.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace MELRAVAN.Common.Json.Utunnel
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
        [JsonProperty("tag")]
        public string Tag { get; set; }

        [JsonProperty("address")]
        public string Address { get; set; }

        [JsonProperty("strategy")]
        public string Strategy { get; set; }

        [JsonProperty("address_strategy")]
        public string AddressStrategy { get; set; }

        [JsonProperty("detour")]
        public string Detour { get; set; }
    }
}
