/*
 * Builds the split-VPN agent's JSON configuration (log, DNS, routes, tun inbound, outbounds and a
 * loopback HTTP control server) from the global split settings, the user's per-site VPN
 * credentials and the list of allowed VPNs. The constructor drops VPNs with malformed endpoints.
 * GenerateUrltestOutbounds then picks which VPNs and tunnel rules are used, recording them in
 * FilteredAllowedVpns and FilteredTunnelRules and stamping each kept rule with the outbound tag it
 * should use. Outbounds are built from that selection. The route and DNS sections come afterwards,
 * because their tag lookups search the assigned Outbounds list and fall back to the urltest-all
 * group, the first wireguard outbound, or "direct". In "tunnel" mode unmatched traffic and DNS go
 * out directly; in any other mode they go to the default VPN outbound and the hub resolvers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using MELRAVAN.Common.Json.Credential;
using MELRAVAN.Common.Network;
using MELRAVAN.Common.Platform;
using MELRAVAN.Common.Security;
using MELRAVAN.Common.Vpn.Wireguard;

namespace MELRAVAN.Common.Json.SplitVPN {
    public class SplitAgentConfig {

        /// <summary>
        /// The maximum number of sites (for example: Korea, Japan) 
        /// that can be displayed for each domain within a rule. The default is 5.
        /// </summary>
        [JsonIgnore]
        public const int RuleMaxSites = 5;
        /// <summary>
        /// Tag of the group that latency-tests the first five valid VPNs. It is
        /// FetchDefaultOutbound's first choice, but that lookup finds it only when at least two
        /// valid VPNs exist, since only then is an urltest outbound with this tag emitted.
        /// </summary>
        [JsonIgnore]
        public const string UrltestAllKey = "urltest-all";

        /// <summary>
        /// The JsonProperty members form the emitted agent document; the JsonIgnore members below
        /// are working state filled while the constructor builds it.
        /// </summary>
        [JsonProperty("dns")]
        public DnsConfig Dns { get; set; }
        [JsonProperty("routes")]
        public RouteConfig Route { get; set; }
        [JsonProperty("experimental")]
        public ExperimentalConfig ExperimentalConfig { get; set; } = new ExperimentalConfig();
        [JsonProperty("log")]
        public LogConfig Log { get; set; } = new LogConfig();
        [JsonProperty("tun")]
        public Inbound Tun { get; set; }
        [JsonProperty("outbounds")]
        public List<Outbound> Outbounds { get; set; }
        [JsonProperty("http")]
        public HttpServer Http { get; set; }
        [JsonIgnore]
        public Dictionary<string, IEnumerable<string>> UrltestOutbounds { get; private set; }
        [JsonIgnore]
        public List<VpnGlobalInfoV3> FilteredAllowedVpns { get; private set; } = new List<VpnGlobalInfoV3>();
        [JsonIgnore]
        public List<VpnSplitInfo.TunnelRule> FilteredTunnelRules { get; private set; } = new List<VpnSplitInfo.TunnelRule>();

        /// <summary>
        /// tunIp is used for the tun /30 address and to filter local resolvers, port for the
        /// control server, and the default empty presharedKey yields peers without a pre-shared
        /// key.
        /// </summary>
        public SplitAgentConfig(VpnGlobalService globalService, 
            VpnUserService userService,
            List<VpnGlobalInfoV3> allowedVpns, 
            string token, 
            int port, 
            string tunIp,
            string presharedKey = "") {

            // Dropping bad entries here means the later Split(':') and int.Parse in
            // CreateEndpoints only ever see "host:port" text; a null list is treated as empty.
            var validVpns = new List<VpnGlobalInfoV3>();
            foreach (var vpn in allowedVpns ?? Enumerable.Empty<VpnGlobalInfoV3>()) {
                if (HasValidEndpoint(vpn))
                    validVpns.Add(vpn);
                else
                    Logger.Warn($"skipping VPN {vpn.SiteName} ({vpn.Id}): missing or empty server endpoint", "[VPN]");
            }
            allowedVpns = validVpns;

            // Replaces the default LogConfig; the level is "debug" only when the flag is true, so
            // a missing AppConfig gives "warn".
            Log = new LogConfig {
                Level = PlatformServices.AppConfig?.SplitVpnDebugLog == true ? "debug" : "warn",
                Timestamp = true,
                Output = Path.Combine(FileHelper.GetAppDataLogPath(), "vpn-agent.log"),
                StderrRedirectPath = Path.Combine(FileHelper.GetAppDataLogPath(), "vpn-agent-stderr.log")
            };

            // Must run first: besides returning the urltest groups it fills FilteredAllowedVpns
            // and FilteredTunnelRules, which the next three steps read.
            UrltestOutbounds = GenerateUrltestOutbounds(allowedVpns,
                globalService?.Splitting?.Tunnel);

            // Assigned before route and DNS are built, because FetchDefaultOutbound and
            // FetchUrltestOutboundCreatedTag search this property; while it is still null every
            // such lookup yields "direct".
            Outbounds = CreateOuntbounds(globalService,
                FilteredAllowedVpns, userService, presharedKey);

            Route = CreateRouteConfig(globalService, FilteredAllowedVpns);
            
            Dns = CreateDnsConfig(globalService, FilteredAllowedVpns, tunIp);

            Tun = CreateInbound(tunIp);

            this.Http = new HttpServer {
                Token = token,
                Address = HttpServer.LoopbackAddress(port)
            };
        }

        /// <summary>
        /// Returns the peer pre-shared key to stamp onto each wireguard peer, or null
        /// when it is empty or contains unsafe characters.
        /// </summary>
        internal static string ResolvePeerPreSharedKeyForEmission(string presharedKey) {
            if (string.IsNullOrEmpty(presharedKey))
                return null;
            // Any non-null class drops the key, so all peers are emitted without a pre-shared key
            // rather than with this one.
            var unsafeClass = PresharedKeySafety.UnsafeCharClass(presharedKey);
            if (unsafeClass != null) {
                // Never echo the key; the class alone tells us what to fix server-side.
                Logger.Warn("SplitAgentConfig.ResolvePeerPreSharedKey psk-control-char-rejected class=" + unsafeClass, "[VPN]");
                return null;
            }
            return presharedKey;
        }

        /// <summary>
        /// Builds one wireguard outbound per entry of FilteredAllowedVpns, tagged "wg-" plus the
        /// VPN Id so that urltest members and rule keys can refer to it. The interface address and
        /// private key come from userService, looked up by the VPN's SiteId.
        /// </summary>
        private List<Outbound> CreateEndpoints(List<VpnGlobalInfoV3> allowedVpns, VpnUserService userService, string presharedKey) {
            // The key is resolved once and shared by every peer; the log records only whether one
            // was applied, never the key.
            var stamped = ResolvePeerPreSharedKeyForEmission(presharedKey);
            var pskApplied = stamped != null;
            Logger.Info($"PSK applied: {pskApplied}", "[VPN]");

            return FilteredAllowedVpns?.Select(vpnGlobal => {
                var vpn = userService?.FetchVpnInfo(vpnGlobal.SiteId);
                return new Outbound {
                    Type = "wireguard",
                    Tag = $"wg-{vpnGlobal.Id}",
                    System = false,
                    Name = vpnGlobal.SiteName,
                    Mtu = PlatformServices.AppConfig?.VpnMtu ?? VpnMtu.GetDefaultMtu(),
                    Address = new List<string> { vpn.Address },
                    PrivateKey = vpn.PrivateKey,
                    Peers = new List<WireguardPeer> {
                        new() {
                            // Text before the first colon is the host and the text after it is the
                            // port: "host:51820" gives Address "host" and Port 51820. The peer
                            // accepts all IPv4 destinations and sends a keepalive every 25
                            // seconds.
                            Address = vpnGlobal.ServerEndpoint.Split(':')[0],
                            Port = int.Parse(vpnGlobal.ServerEndpoint.Split(':')[1]),
                            PublicKey = vpnGlobal.ServerPubKey,
                            PreSharedKey = stamped,
                            AllowedIps = new List<string> { "0.0.0.0/0" },
                            PersistentKeepaliveInterval = 25
                        }
                    }
                };
            })?.ToList();
        }

        /// <summary>
        /// A null rule maps to "direct". A shortest-path rule maps to the default outbound whatever
        /// key it carries. Any other rule uses its RuleMatchKey ("wg-&lt;id&gt;" or
        /// "urltest-&lt;hash&gt;") when an outbound with that tag exists, and the default outbound
        /// otherwise.
        /// </summary>
        private string FetchTunnelRuleOutbound(VpnSplitInfo.TunnelRule rule, List<VpnGlobalInfoV3> allowedVpns) {
            var outbound = "direct";
            if (rule == null)
                return outbound;
            if (rule.ShortestPath) {
                outbound = FetchDefaultOutbound();
                return outbound;
            }
            var key = rule.RuleMatchKey;
            /* 
             * Create link with key that was created previously
             * but check exist
             */
            outbound = FetchUrltestOutboundCreatedTag(key);
            return outbound;
        }

        /// <summary>
        /// For example, "wg-7" when VPN 7 got no endpoint resolves to urltest-all, the first
        /// wireguard tag or "direct", in that order of availability.
        /// </summary>
        private string FetchUrltestOutboundCreatedTag(string key) {
            var outbound = key;
            if (Outbounds?.Where(ob => ob.Tag == key).Any() != true) {
                outbound = FetchDefaultOutbound(); // instead of "direct"
            }
            return outbound;
        }

        /// <summary>
        /// The first wireguard outbound in list order corresponds to the first entry of
        /// FilteredAllowedVpns. "direct" is returned when there are no VPN outbounds or Outbounds
        /// has not been assigned yet.
        /// </summary>
        private string FetchDefaultOutbound() {
            var outbound = "direct";
            // 기존에는 공용 인터페이스 목록 중, 우선 순위에 따라(Metric) 무작위로 선택했으나,
            // 기본 경로로 선택하도록 변경.
            if (Outbounds?.Where(ob => ob.Tag == UrltestAllKey).Any() == true) {
                outbound = UrltestAllKey;
            } else if (Outbounds?.Where(ob => ob.Type == "wireguard").Any() == true) {
                outbound = Outbounds.Where(ob => ob.Type == "wireguard")
                .First().Tag;
            }
            return outbound;
        }

        /// <summary>
        /// Domain entries with match type "full" become exact Domains, and any other match type,
        /// including null, becomes DomainSuffixs. "ip_cidr" becomes IpCidr, and any other type
        /// leaves the rule with only its outbound. CreateDnsRules differs: it drops domain entries
        /// whose match type is neither "full" nor "suffix".
        /// </summary>
        private void ConvertCredentialRouteRules(VpnSplitInfo.SplitRule data,
            ref RouteRule rule) {

            if (data.Type == "domain") {
                if (data.MatchType == "full") {
                    rule.Domains = new List<string>() { data.Value };
                } else {
                    rule.DomainSuffixs = new List<string>() { data.Value };
                }
            } else if (data.Type == "ip_cidr") {
                rule.IpCidr = new List<string>() { data.Value };
            }
        }

        /// <summary>
        /// Emits one rule per site network whose VpnId is among the allowed VPN ids, routing its
        /// Subnets to "wg-" plus that id, or to the default outbound when no such outbound exists.
        /// Every site network is logged with its match result, and unmatched ones are skipped.
        /// </summary>
        private List<RouteRule> AddSiteNetworkRules(VpnGlobalService globalService, List<VpnGlobalInfoV3> allowedVpns) {
            var rules = new List<RouteRule>();
            var siteNetworks = globalService?.Splitting?.SiteNetworks;
            var allowedVpnIds = allowedVpns?.Select(v => v.Id).ToList() ?? new List<string>();
            if (siteNetworks == null || siteNetworks.Count == 0) {
                Logger.Info("AddSiteNetworkRules: split config carries no site_networks (allowedVpns=[" + string.Join(",", allowedVpnIds) + "]) - no site LAN subnet routed through the tunnel", "[VPN]");
                return rules;
            }
            foreach (var net in siteNetworks) {
                var matched = allowedVpnIds.Contains(net.VpnId);
                Logger.Info($"AddSiteNetworkRules: site_network vpnId={net.VpnId} subnets=[{string.Join(",", net.Subnets ?? new List<string>())}] matchedAllowedVpn={matched}", "[VPN]");
                if (!matched) continue;
                rules.Add(new RouteRule {
                    Outbound = FetchUrltestOutboundCreatedTag($"wg-{net.VpnId}"),
                    IpCidr = net.Subnets
                });
            }
            return rules;
        }

        private List<RouteRule> CreateRouteRules(
            VpnGlobalService globalService,
            List<VpnGlobalInfoV3> allowedVpns) {
            var rules = new List<RouteRule>();
            // Rules are collected in this order: filtered tunnel rules to their resolved
            // outbounds, bypass entries to "direct", then site LAN subnets.
            FilteredTunnelRules?.ForEach(data => {
                var rule = new RouteRule {
                    Outbound = FetchTunnelRuleOutbound(data, allowedVpns)
                };
                ConvertCredentialRouteRules(data, ref rule);
                rules.Add(rule);
            });

            globalService?.Splitting?.Bypass?.ForEach(data => {
                var rule = new RouteRule {
                    Outbound = "direct"
                };
                ConvertCredentialRouteRules(data, ref rule);
                rules.Add(rule);
            });

            // Site LAN subnets of every allowed VPN, routed through that VPN's outbound.
            rules.AddRange(AddSiteNetworkRules(globalService, allowedVpns));

            return rules
                    .GroupBy(rule => rule.Outbound)
                    .Select(g => g.Aggregate((r1, r2) => {
                        if (r2.Domains?.Any() == true) {
                            r1.Domains ??= new List<string>();
                            r1.Domains.AddRange(r2.Domains);
                        }
                        if (r2.DomainSuffixs?.Any() == true) {
                            r1.DomainSuffixs ??= new List<string>();
                            r1.DomainSuffixs.AddRange(r2.DomainSuffixs);
                        }
                        if (r2.IpCidr?.Any() == true) {
                            r1.IpCidr ??= new List<string>();
                            r1.IpCidr.AddRange(r2.IpCidr);
                        }
                        return r1;
                    }))
                    .ToList();
        }

        /// <summary>
        /// Reads the unfiltered Splitting.Tunnel list, so a tunnel rule that got no outbound still
        /// sends its names to "dns-hub"; bypass entries go to "dns-local". Entries are grouped by
        /// Type and MatchType, and groups with an unknown type, or a domain match type other than
        /// "full" or "suffix", produce no rule.
        /// </summary>
        private List<DnsRule> CreateDnsRules(VpnGlobalService globalService) {
            var dnsRule = new List<DnsRule>();

            var dns = globalService?.Splitting?.Tunnel
                ?.GroupBy(data => new { data.Type, data.MatchType })
                .Select(g => {
                    if (g.Key.Type == "ip_cidr") {
                        return new DnsRule {
                            Server = "dns-hub",
                            IpCidr = g.Select(data => data.Value).ToList()
                        };
                    } else if (g.Key.Type == "domain") {
                        if (g.Key.MatchType == "full") {
                            return new DnsRule {
                                Server = "dns-hub",
                                Domains = g.Select(data => data.Value).ToList()
                            };
                        } else if (g.Key.MatchType == "suffix") {
                            return new DnsRule {
                                Server = "dns-hub",
                                DomainSuffixs = g.Select(data => data.Value).ToList()
                            };
                        }
                    }
                    return null;
                }).Where(rule => rule != null);

            var bypassDns = globalService?.Splitting?.Bypass
                ?.GroupBy(data => new { data.Type, data.MatchType })
                .Select(g => {
                    if (g.Key.Type == "ip_cidr") {
                        return new DnsRule {
                            Server = "dns-local",
                            IpCidr = g.Select(data => data.Value).ToList()
                        };
                    } else if (g.Key.Type == "domain") {
                        if (g.Key.MatchType == "full") {
                            return new DnsRule {
                                Server = "dns-local",
                                Domains = g.Select(data => data.Value).ToList()
                            };
                        } else if (g.Key.MatchType == "suffix") {
                            return new DnsRule {
                                Server = "dns-local",
                                DomainSuffixs = g.Select(data => data.Value).ToList()
                            };
                        }
                    }
                    return null;
                }).Where(rule => rule != null);

            // 각각 null이 아닐 때만 리스트에 추가
            if (dns != null && dns.Any())
                dnsRule.AddRange(dns!);
            if (bypassDns != null && bypassDns.Any())
                dnsRule.AddRange(bypassDns!);

            // "server" 값이 같은 객체들끼리 묶어서 처리
            return dnsRule.GroupBy(rule => rule.Server)
                .Select(g => g.Aggregate((r1, r2) => {
                    if (r2.Domains?.Any() == true) {
                        r1.Domains ??= new List<string>();
                        r1.Domains.AddRange(r2.Domains);
                    }
                    if (r2.DomainSuffixs?.Any() == true) {
                        r1.DomainSuffixs ??= new List<string>();
                        r1.DomainSuffixs.AddRange(r2.DomainSuffixs);
                    }
                    if (r2.IpCidr?.Any() == true) {
                        r1.IpCidr ??= new List<string>();
                        r1.IpCidr.AddRange(r2.IpCidr);
                    }
                    return r1;
                })).ToList();
        }

        private RouteConfig CreateRouteConfig(
            VpnGlobalService globalService,
            List<VpnGlobalInfoV3> allowedVpns) {
            // DNS hijack comes first so DNS packets are captured before any destination rule can
            // match them. The merged split rules follow, and a catch-all rule to the final
            // outbound comes last.
            var rules = new List<RouteRule>()
                    { new(){ Protocols = new List<string> { "dns" }, Action = "hijack-dns" } };
            var tunneling = globalService?.Splitting?.Type == "tunnel";

            var splitRules = CreateRouteRules(globalService, allowedVpns);
            if (splitRules.Any()) {
                rules.AddRange(splitRules);
            }

            // In tunnel mode only matched traffic enters a VPN and the rest leaves directly. In
            // other modes unmatched traffic uses the default VPN outbound, while bypass entries
            // still go direct through their own rules.
            var finalRule = tunneling ? "direct" : FetchDefaultOutbound();

            rules.Add(new RouteRule { Outbound = finalRule });

            return new RouteConfig {
                Final = finalRule,
                AutoDetectInterface = true,
                Rules = rules
            };
        }

        private DnsConfig CreateDnsConfig(
            VpnGlobalService globalService,
            List<VpnGlobalInfoV3> allowedVpns,
            string tunIp) {

            var tunneling = globalService?.Splitting?.Type == "tunnel";
            var defaultDnsDetour = tunneling 
                ? "direct" : FetchDefaultOutbound();

            // There are two upstreams: "dns-local" from BuildLocalDnsServer, and "dns-hub" with
            // one entry per Splitting.Dns address. Final picks "dns-local" in tunnel mode and
            // "dns-hub" otherwise.
            return new DnsConfig {
                Servers = new List<DnsServer> { BuildLocalDnsServer(tunIp),
                    new() {
                        Type = "udp_multi_servers",
                        Tag = "dns-hub",
                        Servers = globalService?.Splitting?.Dns?.Select(addr => {
                            var data = globalService?.Splitting?.Tunnel
                                ?.Where(t => t.Type == "ip_cidr")
                                .FirstOrDefault(t => NetworkUtils.IsIpAddressUnderRange(addr, t.Value));
                            var detour = data != null 
                                ? FetchTunnelRuleOutbound(data, allowedVpns)
                                : defaultDnsDetour;
                            return new DnsServer.ServerConfig {
                                Server = addr,
                                Detour = detour
                            };
                        }).ToList()
                    }
                },
                Rules = CreateDnsRules(globalService),
                Final = tunneling ? "dns-local" : "dns-hub"
            };
        }

        /// <summary>
        /// Local DNS upstreams (tag "dns-local"): the captured system resolvers
        /// (PlatformServices.SplitVpnAgentPaths.SystemDnsServers) take precedence and are
        /// dialed directly (Detour "direct"), excluding any that fall under the tun /30 subnet.
        /// If none are captured or all are excluded, fall back to resolver type "local".
        /// </summary>
        private static DnsServer BuildLocalDnsServer(string tunIp) {
            var captured = PlatformServices.SplitVpnAgentPaths?.SystemDnsServers;
            if (captured != null && captured.Count > 0) {
                var usable = ExcludeTunSubnet(captured, tunIp);
                if (usable.Count > 0) {
                    return new DnsServer {
                        Type = "udp_multi_servers",
                        Tag = "dns-local",
                        Servers = usable.Select(s => new DnsServer.ServerConfig {
                            Server = s,
                            Detour = "direct"
                        }).ToList()
                    };
                }
            }
            return new DnsServer { Type = "local", Tag = "dns-local" };
        }

        /// <summary>
        /// Filters captured resolver addresses that fall under the tun /30 subnet (the
        /// same network = ip / 255.255.255.252 reduction used for the tunnel interface
        /// address). A null/unparseable tun address excludes nothing.
        /// </summary>
        internal static List<string> ExcludeTunSubnet(IReadOnlyList<string> servers, string tunIp) {
            if (servers == null)
                return new List<string>();
            if (string.IsNullOrWhiteSpace(tunIp) || !IPAddress.TryParse(tunIp, out _))
                return servers.ToList();
            var network = Subnet.GetNetworkAddress(IPAddress.Parse(tunIp), IPAddress.Parse("255.255.255.252"));
            var tunCidr = $"{network}/30";
            return servers.Where(s => !NetworkUtils.IsIpAddressUnderRange(s, tunCidr)).ToList();
        }

        private Inbound CreateInbound(string tunIp) {
            // The /30 prefix is the same subnet that ExcludeTunSubnet computes, and the MTU comes
            // from the same source as the wireguard outbounds.
            return new Inbound {
                InterfaceName = PlatformServices.SplitVpnAgentPaths?.TunnelInterfaceName ?? "Split VPN",
                Sniff = true,
                AutoRoute = true,
                AutoRedirect = false,
                StrictRoute = false,
                Address = new List<string>() { tunIp + "/30" },
                Mtu = PlatformServices.AppConfig?.VpnMtu ?? VpnMtu.GetDefaultMtu()
            };
        }

        private List<Outbound> CreateOuntbounds(VpnGlobalService globalService,
            List<VpnGlobalInfoV3> allowedVpns, VpnUserService userService, string presharedKey) {
            // Outbound order is "direct", then the wireguard endpoints, then the urltest groups;
            // lookups elsewhere search by tag or type, not by position.
            var ountbounds = new List<Outbound> {
                new() { Type = "direct", Tag = "direct" }
            };

            // 1) 각 VPN 엔드포인트(WireGuard) 생성
            var endpoints = CreateEndpoints(allowedVpns, userService, presharedKey);
            if (endpoints != null && endpoints.Any())
                ountbounds.AddRange(endpoints);

            // 2) URLTest Outbounds
            var urltestOb = UrltestOutbounds
                .Where(ob => ob.Value.Count() > 1)
                .Select(ob => new Outbound {
                    Type = "urltest",
                    Tag = ob.Key,
                    Url = globalService.Splitting?.TestUrl,
                    Outbounds = ob.Value.Select(id => $"wg-{id}").ToList()
                })?.ToList();

            if (urltestOb?.Any() != true)
                return ountbounds;

            endpoints = urltestOb;
            if (endpoints != null && endpoints.Any())
                ountbounds.AddRange(endpoints);

            return ountbounds;
        }

        /// <summary>
        /// "host:51820" passes; ":51820", "host:" and "host" fail. Only the text between the first
        /// and second colon is checked as the port.
        /// </summary>
        private static bool HasValidEndpoint(VpnGlobalInfoV3 vpn) {
            // A colon, a host and a numeric port are checked here. The port text is parsed
            // again later in CreateEndpoints.
            if (string.IsNullOrEmpty(vpn.ServerEndpoint) ||
                !vpn.ServerEndpoint.Contains(":")) {
                return false;
            }
            var parts = vpn.ServerEndpoint.Split(':');
            return !string.IsNullOrEmpty(parts[0]) && int.TryParse(parts[1], out _);
        }

        /// <summary>
        /// Keeps the first five valid VPNs and groups them under urltest-all unless there is
        /// exactly one. Each tunnel rule is then resolved: shortest-path rules target urltest-all
        /// or, with a single VPN, its wg tag. Other rules target the VPNs they name, capped at
        /// RuleMaxSites: one VPN gives "wg-&lt;id&gt;", several give a hashed urltest group. Rules
        /// naming no valid VPN are skipped.
        /// </summary>
        private Dictionary<string, IEnumerable<string>> GenerateUrltestOutbounds(List<VpnGlobalInfoV3> allowedVpns,
            List<VpnSplitInfo.TunnelRule> rules) {

            var UrltestOutbounds = new Dictionary<string, IEnumerable<string>>();
            // Assume tetstURL all outbounds that expect not VpnIds option
            // 최대 5개 제한
            var newAllowedVpns = allowedVpns.Take(5).ToList();
            var containVpnsCount = newAllowedVpns.Count();
            var hasSingleVpns = containVpnsCount == 1;
            AddFilterAllowedVpns(newAllowedVpns, null, UrltestAllKey);
            // With zero VPNs this still registers urltest-all with an empty id list, which
            // CreateOuntbounds filters out.
            if (!hasSingleVpns) {
                UrltestOutbounds.Add(
                UrltestAllKey,
                newAllowedVpns.Select(v => v.Id));
            }

            if (rules?.Any() != true)
                return UrltestOutbounds;

            using (var md5 = MD5.Create()) {
                foreach (var rule in rules) {
                    string key = string.Empty;
                    // The key stored on a shortest-path rule is not used for routing, because
                    // FetchTunnelRuleOutbound sends such rules to FetchDefaultOutbound.
                    if (rule.ShortestPath) {
                        // 최단 경로: ”모든 허용된 VPN"에 대해서
                        // 단일 outbound 적용
                        if (!hasSingleVpns) {
                            AddFilterAllowedVpns(newAllowedVpns, rule, UrltestAllKey);
                        } else {
                            // 싱글 vpn 이면 그 id로 아웃바운드 연결 - urltest 생성 중지
                            key = $"wg-{newAllowedVpns.First().Id}";
                            AddFilterAllowedVpns(newAllowedVpns, rule, key);
                        }
                    } else {
                        // allowed VPN 정보와 exposure.split.rank(0).rules.rank.flag 값이 모두 일치하는 provider를 선택
                        // 정책 별 VPN 선택 제한 증가: rule.VpnIds.Count <= 5
                        var filterVpns = allowedVpns.Where(
                            v => rule.VpnIds?.Contains(v.Id) ?? false)
                                .Take(RuleMaxSites);
                        // A skipped rule never reaches FilteredTunnelRules, so it gets no route
                        // rule and adds no endpoint.
                        if (filterVpns == null || !filterVpns.Any())
                            continue;
                        // Iterates over the selected VPN ID.
                        var vpnIds = filterVpns.Select(v => v.Id);
                        // 여러 VPN 선택은 무의미 - 싱글 아웃바운드만 적용
                        if (vpnIds.Count() == 1) {
                            key = $"wg-{vpnIds.First()}";
                            AddFilterAllowedVpns(filterVpns, rule, key);
                        } else {
                            // Ids "b","a" and "a","b" both hash the input "a,b", so rules naming
                            // the same set share one key and one urltest outbound; ContainsKey
                            // keeps the first id list.
                            key = $"urltest-{CalculateRuleMatchKey(md5, vpnIds)}";
                            AddFilterAllowedVpns(filterVpns, rule, key);
                            if (!UrltestOutbounds.ContainsKey(key)) {
                                UrltestOutbounds.Add(key, vpnIds);
                            }
                        }
                    }
                }
            }

            return UrltestOutbounds;
        }

        private void AddFilterAllowedVpns(IEnumerable<VpnGlobalInfoV3> vpns,
            VpnSplitInfo.TunnelRule rule, string key) {

            // A rule is accepted only if no accepted rule has the same Value, and the accepted
            // rule object itself is changed: its RuleMatchKey is set and its VpnIds is replaced by
            // the ids of vpns. A rule with a duplicate Value is not added, but its VPNs still join
            // FilteredAllowedVpns below.
            if (rule != null && !FilteredTunnelRules.Any(r => r.Value == rule.Value)) {
                rule.RuleMatchKey = key;
                rule.VpnIds = vpns?.Select(v => v.Id)?.ToList();
                FilteredTunnelRules.Add(rule);
            }
            var filterVpns = vpns
                .Where(v => !FilteredAllowedVpns.Any(f => f.Id == v.Id));
            if (filterVpns != null && filterVpns.Any())
                FilteredAllowedVpns.AddRange(filterVpns);
        }

        /// <summary>
        /// The key is order-insensitive: sorted ids joined with commas, hashed with the caller's
        /// shared MD5 instance, and written as 32 lowercase hex characters without dashes for use
        /// in a tag name.
        /// </summary>
        private string CalculateRuleMatchKey(MD5 md5, IEnumerable<string> ids) {
            // 고유 계산 방법으로 key 생성
            // 계산 방법은 Urltest Outbounds generation 과 Route Resile Rule 계산이 동일
            var input = string.Join(",", ids.OrderBy(x => x));
            var hashBytes = md5.ComputeHash(Encoding.UTF8.GetBytes(input));
            return BitConverter.ToString(hashBytes).Replace("-", "").ToLowerInvariant();
        }

        // 경로 최적화
        private string FetchUrltestOutboundsKey(List<string> ids) {
            // Produces the same key as CalculateRuleMatchKey for the same ids, but creates and
            // disposes its own MD5 instance.
            using (var md5 = MD5.Create()) {
                var input = $"{string.Join(",", ids.OrderBy(x => x))}";
                byte[] hashBytes = md5.ComputeHash(Encoding.UTF8.GetBytes(input));
                return BitConverter.ToString(hashBytes).Replace("-", "").ToLowerInvariant();
            }
        }
    }
}
