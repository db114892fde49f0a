/*
 * Builds a tunnel client configuration from global VPN settings, per-user VPN credentials and a
 * list of allowed VPNs, and Newtonsoft serializes it to JSON through the JsonProperty names. The
 * constructor fills the properties in a fixed order. It first computes UrltestOutbounds, a map
 * from a hash of a sorted id list to the allowed VPN ids a tunnel rule shares, and the outbounds
 * are built from that map. Routing and DNS then look up those outbound tags by name. String tags
 * link every part: "direct", "wg-<id>", "urltest-all", "urltest-<hash>", "dns-local" and
 * "dns-hub".
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using MELRAVAN.Common.Json.Credential;
using MELRAVAN.Common.Network;

namespace MELRAVAN.Common.Json.Utunnel
{
    public class UtunnelConfig
    {
        /// <summary>
        /// ExperimentalConfig and Log start with defaults, while Dns, Endpoints, Route, Inbounds
        /// and Outbounds stay null until the constructor assigns them.
        /// </summary>
        [JsonProperty("experimental")] public ExperimentalConfig ExperimentalConfig { get; set; } = new ExperimentalConfig();
        [JsonProperty("dns")] public DnsConfig Dns { get; set; }
        [JsonProperty("endpoints")] public List<Endpoint> Endpoints { get; set; }
        [JsonProperty("log")] public LogConfig Log { get; set; } = new LogConfig();
        [JsonProperty("route")] public RouteConfig Route { get; set; }

        [JsonProperty("inbounds")] public List<Inbound> Inbounds { get; set; }
        [JsonProperty("outbounds")] public List<Outbound> Outbounds { get; set; }

        /// <summary>
        /// Not serialized. Each key is the lowercase hex MD5 of a sorted, comma-joined id list, and
        /// its value holds those ids. Only entries with more than one id become urltest outbounds.
        /// </summary>
        [JsonIgnore] public Dictionary<string, IEnumerable<string>> UrltestOutbounds { get; set; }

        /// <summary>
        /// Produces one WireGuard endpoint per allowed VPN, or null when allowedVpns is null. The
        /// tag "wg-&lt;Id&gt;" is the name that route rules and urltest outbounds refer to.
        /// </summary>
        private List<Endpoint> CreateEndpoints(List<VpnGlobalInfoV3> allowedVpns, VpnUserService userService) =>
            allowedVpns?.Select(vpnGlobal =>
            {
                // Credentials are looked up by the VPN's SiteId, not its Id.
                VpnUserInfo? vpnUser = userService?.FetchVpnInfo(vpnGlobal.SiteId);

                return new Endpoint
                {
                    Type = "wireguard",
                    Tag = $"wg-{vpnGlobal.Id}",
                    System = false,
                    Name = vpnGlobal.SiteName,
                    Mtu = 1420,
                    Address = [vpnUser.Address],
                    PrivateKey = vpnUser.PrivateKey,
                    Peers = [
                        new WireguardPeer {
                            // ServerEndpoint is read as "host:port", so "host:51820" gives Address
                            // "host" and Port 51820.
                            Address = vpnGlobal.ServerEndpoint.Split(':')[0],
                            Port = int.Parse(vpnGlobal.ServerEndpoint.Split(':')[1]),
                            PublicKey = vpnGlobal.ServerPubKey,
                            AllowedIps = ["0.0.0.0/0"]
                        }
                    ],
                    Detour = "direct"
                };
            })
            .ToList();

        /// <summary>
        /// Picks the outbound tag for one tunnel rule. A null rule gives "direct", and ShortestPath
        /// gives "urltest-all". No allowed VPNs, no rule ids or no overlap also give "direct". One
        /// shared id gives "wg-&lt;id&gt;", and several give the matching urltest group. Example:
        /// allowed {a,b,c} and rule {b,c,d} share {b,c}, so the result is "urltest-" plus the hash
        /// of "b,c".
        /// </summary>
        private string FetchTunnelRuleOutbound(VpnSplitInfo.TunnelRule? rule, List<VpnGlobalInfoV3> allowedVpns)
        {
            if (rule == null) return "direct";

            if (rule.ShortestPath) return "urltest-all";

            if ((allowedVpns == null || !allowedVpns.Any()) || ((rule.VpnIds == null || !rule.VpnIds.Any())))
                return "direct";

            // The intersection drops duplicates and follows allowedVpns order. The key sorts the
            // ids anyway, so that order does not change the tag.
            IEnumerable<string> commonIds = allowedVpns.Select(v => v.Id).ToList().Intersect(rule.VpnIds);

            if (commonIds == null || !commonIds.Any())
                return "direct";

            if (commonIds.Count() == 1)
                return "wg-" + commonIds.First();

            // The key is computed the same way as in GenerateUrltestOutbounds, so it matches a tag
            // created there.
            return FetchUrltestOutboundCreatedTag(FetchUrltestOutboundsKey([.. commonIds]));
        }

        /// <summary>
        /// Reads Outbounds, so it needs CreateOuntbounds to have run first. It falls back to
        /// "urltest-all" when no outbound with that tag exists, including when Outbounds is null.
        /// </summary>
        private string FetchUrltestOutboundCreatedTag(string key) =>
            Outbounds?.Where(ob => ob.Tag == $"urltest-{key}")?.Any() == true
                ? $"urltest-{key}"
                : "urltest-all";

        /// <summary>
        /// Turns each tunnel entry into a rule aimed at its computed outbound and each bypass entry
        /// into a rule aimed at "direct". It then merges rules that share an outbound into one rule
        /// holding all their domains, suffixes and CIDRs.
        /// </summary>
        private List<RouteRule> CreateRouteRules(VpnGlobalService globalService, List<VpnGlobalInfoV3> allowedVpns)
        {
            List<RouteRule> rules = [];

            globalService?.Splitting?.Tunnel?.ForEach(data =>
            {
                RouteRule rule = new RouteRule { Outbound = FetchTunnelRuleOutbound(data, allowedVpns) };
                if (data.Type == "domain")
                {
                    // "full" means an exact domain match, and any other MatchType is treated as a
                    // suffix.
                    if (data.MatchType == "full") rule.Domains = [data.Value];
                    else rule.DomainSuffixs = [data.Value];
                }
                else if (data.Type == "ip_cidr")
                {
                    rule.IpCidr = [data.Value];
                }
                rules.Add(rule);
            });
            globalService?.Splitting?.Bypass?.ForEach(data =>
            {
                RouteRule rule = new RouteRule { Outbound = "direct" };
                if (data.Type == "domain")
                {
                    if (data.MatchType == "full") rule.Domains = [data.Value];
                    else rule.DomainSuffixs = [data.Value];
                }
                else if (data.Type == "ip_cidr")
                {
                    rule.IpCidr = [data.Value];
                }
                rules.Add(rule);
            });

            // Aggregate folds each group into its first rule by appending to that rule's lists,
            // and a single-rule group comes back unchanged. Example: two tunnel entries routed to
            // wg-1 and one bypass entry give two rules, one for wg-1 and one for direct. Groups
            // appear in the order their outbound is first met.
            return [.. rules
                .GroupBy(rule => rule.Outbound)
                .Select(g =>
                    g.Aggregate((r1, r2) =>
                    {
                        if (r2.Domains?.Any() == true)
                        {
                            if (r1.Domains == null) r1.Domains = new List<string> ();

                            r1.Domains.AddRange(r2.Domains);
                        }
                        if (r2.DomainSuffixs?.Any() == true)
                        {
                            if (r1.DomainSuffixs == null) r1.DomainSuffixs = new List<string>();

                            r1.DomainSuffixs.AddRange(r2.DomainSuffixs);
                        }
                        if (r2.IpCidr?.Any() == true)
                        {
                            if (r1.IpCidr == null) r1.IpCidr = new List<string>();

                            r1.IpCidr.AddRange(r2.IpCidr);
                        }
                        return r1;
                    })
                )
            ];
        }

        /// <summary>
        /// Tunneled domains are resolved by "dns-hub" and bypassed domains by "dns-local". Only the
        /// "full" and "suffix" match types become rules; other values map to null and are filtered
        /// out. Merging by server afterwards leaves at most two rules.
        /// </summary>
        private List<DnsRule> CreateDnsRules(VpnGlobalService globalService)
        {
            List<DnsRule> rules = [];

            var tunneledDomains = globalService?.Splitting?.Tunnel?
                    .Where(data => data.Type == "domain")?
                    .GroupBy(data => data.MatchType)?
                    .Select(g => g.Key == "full" ? new DnsRule { Domains = g.Select(data => data.Value)?.ToList(), Server = "dns-hub" } :
                                   g.Key == "suffix" ? new DnsRule { DomainSuffixs = g.Select(data => data.Value)?.ToList(), Server = "dns-hub" } :
                                   null)?
                    .Where(rule => rule != null);
            var bypassedDomains = globalService?.Splitting?.Bypass?
                    .Where(data => data.Type == "domain")?
                    .GroupBy(data => data.MatchType)?
                    .Select(g => g.Key == "full" ? new DnsRule { Domains = g.Select(data => data.Value)?.ToList(), Server = "dns-local" } :
                                   g.Key == "suffix" ? new DnsRule { DomainSuffixs = g.Select(data => data.Value)?.ToList(), Server = "dns-local" } :
                                   null)?
                    .Where(rule => rule != null);

            // The queries are lazy, so Any and AddRange each run them.
            if (tunneledDomains != null && tunneledDomains.Any())
                rules.AddRange(tunneledDomains);

            if (bypassedDomains != null && bypassedDomains.Any())
                rules.AddRange(bypassedDomains);

            // Folds each server's rules into its first one, giving one rule per server with the
            // exact and suffix lists concatenated.
            return
            [
                .. rules
                    .GroupBy(rule => rule.Server)
                    .Select(g =>
                        g.Aggregate((r1, r2) =>
                        {
                            if (r2.Domains?.Any() == true)
                            {
                                if (r1.Domains == null) r1.Domains = new List<string> ();

                                r1.Domains.AddRange(r2.Domains);
                            }
                            if (r2.DomainSuffixs?.Any() == true)
                            {
                                if (r1.DomainSuffixs == null) r1.DomainSuffixs = new List<string>();

                                r1.DomainSuffixs.AddRange(r2.DomainSuffixs);
                            }

                            return r1;
                        })
                    )
            ];
        }

        /// <summary>
        /// The hijack-dns rule comes first so DNS traffic reaches the DNS module before any split
        /// rule can match it.
        /// </summary>
        private RouteConfig CreateRouteConfig(VpnGlobalService globalService, List<VpnGlobalInfoV3> allowedVpns)
        {
            List<RouteRule> rules =
                [
                    new RouteRule
                    {
                        Protocol = "dns",
                        Action = "hijack-dns"
                    }
                ];

            // In "tunnel" mode only the listed traffic uses a VPN, so unmatched traffic goes
            // direct. In any other mode it falls to "urltest-all".
            bool serverOnly = globalService?.Splitting?.Type == "tunnel";

            List<RouteRule> splitRules = CreateRouteRules(globalService, allowedVpns);
            if (splitRules.Any())
                rules.AddRange(splitRules);

            return new RouteConfig()
            {
                Final = serverOnly ? "direct" : "urltest-all",
                AutoDetectInterface = true,
                Rules = rules
            };
        }

        /// <summary>
        /// The hub resolver is the first entry of Splitting.Dns. First throws
        /// InvalidOperationException on an empty list.
        /// </summary>
        private DnsConfig CreateDnsConfig(VpnGlobalService globalService, List<VpnGlobalInfoV3> allowedVpns)
        {
            bool serverOnly = globalService?.Splitting?.Type == "tunnel";

            string? serverAddress = globalService?.Splitting?.Dns?.First();
            // Finds the first ip_cidr tunnel rule whose range contains the hub DNS address.
            // Queries to the hub then leave through the same outbound as other traffic to that
            // address, and with no match they go "direct".
            VpnSplitInfo.TunnelRule? activeRule = globalService?.Splitting?.Tunnel?.Where(t => t.Type == "ip_cidr")?.FirstOrDefault(t => NetworkUtils.IsIpAddressUnderRange(serverAddress, t.Value));

            string outbound = FetchTunnelRuleOutbound(activeRule, allowedVpns);

            return new DnsConfig()
            {
                Servers =
                [
                    new DnsServer {
                        // "dns-local" uses the system resolver over the direct outbound, and
                        // "dns-hub" sends queries through the chosen VPN outbound. The Final value
                        // mirrors the route Final: "dns-local" in tunnel mode, otherwise
                        // "dns-hub".
                        Tag = "dns-local",
                        Strategy = "prefer_ipv4",
                        AddressStrategy = "prefer_ipv4",
                        Detour = "direct",
                        Address = "local"
                    },
                    new DnsServer {
                        Tag = "dns-hub",
                        Strategy = "prefer_ipv4",
                        AddressStrategy = "prefer_ipv4",
                        Detour = outbound,
                        Address = serverAddress
                    }
                ],
                Rules = CreateDnsRules(globalService),
                Final = serverOnly ? "dns-local" : "dns-hub"
            };
        }

        private List<Inbound> CreateInbounds()
        {
            return
                [
                    new Inbound()
                    {
                        // A single TUN interface with a /30 address, and AutoRoute on so traffic
                        // is captured into it.
                        Type = "tun",
                        Sniff = true,
                        AutoRoute = true,
                        AutoRedirect = false,
                        StrictRoute = false,
                        Address = ["172.18.0.1/30"]
                    }
                ];
        }

        /// <summary>
        /// Starts with "direct" and "urltest-all", which tests every allowed VPN against
        /// Splitting.TestUrl. It then adds one urltest outbound per UrltestOutbounds entry that has
        /// more than one id. Single-id entries are skipped because FetchTunnelRuleOutbound maps a
        /// single shared id straight to "wg-&lt;id&gt;".
        /// </summary>
        private List<Outbound> CreateOuntbounds(VpnGlobalService globalService, List<VpnGlobalInfoV3> allowedVpns)
        {
            List<Outbound> outbounds =
                [
                    new Outbound()
                    {
                        Type = "direct",
                        Tag = "direct"
                    }
                ];

            outbounds.Add(
                    new Outbound()
                    {
                        Type = "urltest",
                        Tag = "urltest-all",
                        Url = globalService?.Splitting?.TestUrl,
                        Outbounds = allowedVpns?.Select(wg => "wg-" + wg.Id).ToList()
                    }
                );
            List<Outbound> customUrltestOutbounds = UrltestOutbounds?.Where(ob => ob.Value.Count() > 1)?.Select(ob =>
                new Outbound()
                {
                    Type = "urltest",
                    Tag = "urltest-" + ob.Key,
                    Url = globalService.Splitting?.TestUrl,
                    Outbounds = [.. ob.Value.Select(id => "wg-" + id)]
                })?.ToList() ?? [];

            if (!customUrltestOutbounds.Any())
                return outbounds;

            // With exactly one custom group, the list built above is appended as is.
            if (customUrltestOutbounds.Count == 1)
            {
                outbounds.AddRange(customUrltestOutbounds);
                return outbounds;
            }

            // With several groups, the outbounds are built again from UrltestOutbounds with the
            // same filter and appended.
            IEnumerable<Outbound> customOutbounds = UrltestOutbounds?
                .Where(ob => ob.Value.Count() > 1)?
                .Select(ob =>
                    new Outbound()
                    {
                        Type = "urltest",
                        Tag = "urltest-" + ob.Key,
                        Url = globalService.Splitting?.TestUrl,
                        Outbounds = [.. ob.Value.Select(id => "wg-" + id)]
                    });

            if (customOutbounds != null && customOutbounds.Any())
                outbounds.AddRange(customOutbounds);

            return outbounds;
        }

        /// <summary>
        /// The order matters. UrltestOutbounds must exist before CreateOuntbounds reads it.
        /// Outbounds must be set before Route and Dns, because FetchUrltestOutboundCreatedTag looks
        /// up tags in Outbounds.
        /// </summary>
        public UtunnelConfig(VpnGlobalService globalService, VpnUserService userService, List<VpnGlobalInfoV3> allowedVpns)
        {
            Log = new LogConfig
            {
                Level = "debug",
                Timestamp = true,
                Output = Path.Combine(FileHelper.GetAppDataLogPath(), "vpn-agent.log")
            };

            UrltestOutbounds = GenerateUrltestOutbounds(allowedVpns?.Select(vpn => vpn.Id),
                globalService?.Splitting?.Tunnel?.Select(t => t.VpnIds));
            Outbounds = CreateOuntbounds(globalService, allowedVpns);
            Endpoints = CreateEndpoints(allowedVpns, userService);
            Route = CreateRouteConfig(globalService, allowedVpns);
            Dns = CreateDnsConfig(globalService, allowedVpns);
            Inbounds = CreateInbounds();
        }

        /// <summary>
        /// For each rule's id list, keeps the ids that are also allowed, sorts and comma-joins
        /// them, and hashes the result to a key. Rules covering the same set share one entry.
        /// Example: with a and b allowed, rules ["b","a"] and ["a","b","x"] both normalize to "a,b"
        /// and keep only the first entry.
        /// </summary>
        private Dictionary<string, IEnumerable<string>> GenerateUrltestOutbounds(IEnumerable<string> allowedIds, IEnumerable<IEnumerable<string>> ruleIds)
        {
            Dictionary<string, IEnumerable<string>> result = new();

            // With no rule id lists the map is empty, so only "direct" and "urltest-all" outbounds
            // are built.
            if (ruleIds == null || !ruleIds.Any())
                return result;

            using (var md5 = System.Security.Cryptography.MD5.Create())
            {
                foreach (var ids in ruleIds)
                {
                    // A rule with null ids or no overlap with the allowed ids gets no group.
                    IEnumerable<string> commonIds = ids?.Intersect(allowedIds);
                    if (commonIds == null || !commonIds.Any())
                        continue;

                    string normalized = string.Join(",", commonIds.OrderBy(x => x));
                    // BitConverter gives dash-separated upper-case byte pairs. Removing the dashes
                    // and lowercasing leaves a 32-character hex key.
                    string tag = BitConverter.ToString(md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(normalized))).Replace("-", "").ToLowerInvariant();

                    if (!result.ContainsKey(tag))
                        result.Add(tag, commonIds.ToList());
                }
            }

            return result;
        }

        /// <summary>
        /// Repeats the sort, join and MD5 steps of GenerateUrltestOutbounds, so an id set yields
        /// the same key in both places.
        /// </summary>
        private string FetchUrltestOutboundsKey(List<string> ids)
        {
            using (var md5 = System.Security.Cryptography.MD5.Create())
            {
                string normalized = string.Join(",", ids.OrderBy(x => x));
                return BitConverter.ToString(md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(normalized))).Replace("-", "").ToLowerInvariant();
            }
        }
    }
}
