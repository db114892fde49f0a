/*
 * Models routing as a list of rules plus a fallback Final string. Each rule matches by domain,
 * domain-suffix, protocol or CIDR lists, and names its Action and Outbound as strings.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace MELRAVAN.Common.Json.SplitVPN
{
    public class RouteConfig
    {
        [JsonProperty("rules")]
        public List<RouteRule> Rules { get; set; }

        [JsonProperty("final")]
        public string Final { get; set; }

        /// <summary>
        /// Because this is non-nullable, an unset value is false rather than absent.
        /// </summary>
        [JsonProperty("auto_detect_interface")]
        public bool AutoDetectInterface { get; set; }
    }

    public class RouteRule
    {
        [JsonProperty("domain")]
        public List<string> Domains { get; set; }

        [JsonProperty("domain_suffix")]
        public List<string> DomainSuffixs { get; set; }

        [JsonProperty("protocol")]
        public List<string> Protocols { get; set; }

        [JsonProperty("action")]
        public string Action { get; set; }

        [JsonProperty("outbound")]
        public string Outbound { get; set; }

        [JsonProperty("cidr")]
        public List<string> IpCidr { get; set; }
    }
}
