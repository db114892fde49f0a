/*
 * Builds WireGuard INI text from per-user and shared VPN settings, then rewrites its AllowedIPs
 * line to match the routing mode. WgConfigData collects the values. RecomposeConfig first checks
 * the endpoint, then writes the [Interface] and [Peer] sections, inserts an MTU line after the
 * [Interface] header, and finally hands the text to RecomposeAllowIPs. The endpoint helpers are
 * also used by callers to stop a connection before tunnel setup. An invalid endpoint or any
 * exception while composing yields an empty string instead of a partial config.
 */
using MELRAVAN.Common.Json.Credential;
using System.Text.RegularExpressions;
using MELRAVAN.Common.Platform;
using MELRAVAN.Common.Vpn.Wireguard;
using MELRAVAN.Common.Security;
using Identity.Net;


namespace MELRAVAN.Common.Vpn
{
    internal class WgConfigData
    {
        public bool IsGlobal { get; set; }
        public bool IsAllowLAN { get; set; }
        public string Address { get; set; } = null!;
        public string PrivateKey { get; set; } = null!;
        public List<string> Dns { get; set; } = null!;
        public List<string> DomainSuffix { get; set; } = null!;
        public string ServerPublicKey { get; set; } = null!;
        public string ServerEndpoint { get; set; } = null!;
        public List<string> Subnets { get; set; } = null!;
        public string PresharedKey { get; set; } = string.Empty;

        /// <summary>
        /// A null presharedKey becomes an empty string, so BuildPresharedKeyLine later sees an
        /// empty key and writes no PresharedKey line.
        /// </summary>
        public WgConfigData(bool isGlobal, bool isAllowLan, VpnUserInfo userInfo, VpnGlobalInfo globalInfo, string presharedKey = "")
        {
            IsGlobal = isGlobal;
            IsAllowLAN = isAllowLan;
            Address = userInfo.Address;
            PrivateKey = userInfo.PrivateKey;

            Dns = globalInfo.Dns;
            DomainSuffix = globalInfo.DomainSuffix;
            ServerPublicKey = globalInfo.ServerPubKey;
            ServerEndpoint = globalInfo.ServerEndpoint;
            Subnets = globalInfo.Subnets;
            PresharedKey = presharedKey ?? string.Empty;
        }
    }

    internal class WgConfigHelper
    {
        /// <summary>
        /// Routes everything through the tunnel with one /0 prefix per address family.
        /// </summary>
        private const string WgGlobalIpDisallowLAN = "0.0.0.0/0,::/0";

        /// <summary>
        /// Covers the same IPv4 and IPv6 space as the /0 pair, but as two /1 halves per family.
        /// </summary>
        private const string WgGlobalIpAllowLAN =
            "0.0.0.0/1,128.0.0.0/1,::/1,8000::/1";

        /// <summary>
        /// Strips whitespace around commas, collapses repeated commas and drops a leading or
        /// trailing comma. For example, " a , ,b," becomes " a,,b," after the first pass, " a,b,"
        /// after collapsing, and " a,b" at the end. A leading space before the first item is kept.
        /// </summary>
        private static string RemoveUselessComma(string value)
        {
            value = Regex.Replace(value, @"\s+,", ",");
            value = Regex.Replace(value, @",\s+", ",");
            value = Regex.Replace(value, @",+", ",");
            value = Regex.Replace(value, @"^,|,$", "");
            return value;
        }

        private static string RemoveOriginGlobalAllowIPs(string allowIPs)
        {
            if (allowIPs.Contains("0.0.0.0/0"))
                allowIPs = allowIPs.Replace("0.0.0.0/0", "");
            if (allowIPs.Contains("::/0"))
                allowIPs = allowIPs.Replace("::/0", "");
            return RemoveUselessComma(allowIPs);
        }

        private static string ComposeOriginNewAllowIps(string originIps, string newAllowIps)
        {
            var subnetList = originIps.Split(',', StringSplitOptions.RemoveEmptyEntries);
            newAllowIps = string.Join(",", subnetList) + "," + newAllowIps;
            return "AllowedIPs = " + RemoveUselessComma(newAllowIps);
        }

        /// <summary>
        /// 基于 WireGuard 基础配置文本重新拼装 AllowedIPs（全局时剔除已有 0.0.0.0/0、::/0 段后再追加全网前缀）。
        /// </summary>
        /// <param name="isGlobal">是否全局路由 → 使用全网段前缀组合。</param>
        /// <param name="isAllowLAN">是否允许访问局域网 → 使用拆分的 /1 前缀组合；否则使用 0.0.0.0/0 与 ::/0。</param>
        /// <param name="config">未应用 AllowedIPs 策略前的 ini 文本。</param>
        /// <returns>更新后的完整 ini 文本；无 AllowedIPs 行时返回原 config。</returns>
        private static string RecomposeAllowIPs(bool isGlobal, bool isAllowLAN, string config)
        {
            // Multiline makes ^ and $ match at each line, and (.*) stops at the newline, so only
            // the value on the AllowedIPs line is captured.
            const string pattern = @"^AllowedIPs\s*=\s*(.*)$";
            var match = Regex.Match(config, pattern, RegexOptions.Multiline);

            if (!match.Success)
            {
                Logger.Warn("can't find AllowedIPs in config", "[VPN]");
                return config;
            }

            var originIps = match.Groups[1].Value.Trim();
            originIps = RemoveOriginGlobalAllowIPs(originIps);

            // When not global, the config is returned as is; the stripped originIps is not written
            // back.
            if (isGlobal)
            {
                // Regex.Replace rewrites every line matching the pattern, while originIps came
                // from the first match only.
                config = Regex.Replace(config, pattern, ComposeOriginNewAllowIps(originIps, isAllowLAN ? WgGlobalIpAllowLAN : WgGlobalIpDisallowLAN), RegexOptions.Multiline);
            }

            return config;
        }

        private static string? GetAllowedIps(string config)
        {
            const string pattern = @"^AllowedIPs\s*=\s*(.*)$";
            var match = Regex.Match(config, pattern, RegexOptions.Multiline);

            if (!match.Success)
            {
                Logger.Warn("can't find AllowedIPs in config", "[VPN]");
                return null;
            }

            // The result is used only for the before and after log lines in RecomposeConfig.
            return match?.Groups[1]?.Value?.Trim()!;
        }

        /// <summary>
        /// Builds the [Peer] preshared-key INI fragment, rejecting control characters defensively.
        /// Returns an empty string when the key is null/empty, or when an unsafe character class is found.
        /// </summary>
        internal static string BuildPresharedKeyLine(string? presharedKey)
        {
            if (string.IsNullOrEmpty(presharedKey))
            {
                return string.Empty;
            }

            var unsafeClass = PresharedKeySafety.UnsafeCharClass(presharedKey!);
            // A non-null result names the kind of character found; only that name is logged, never
            // the key itself.
            if (unsafeClass != null)
            {
                Logger.Warn("WgConfigHelper.BuildPresharedKeyLine psk-control-char-rejected class=" + unsafeClass, "[VPN]");
                return string.Empty;
            }

            // The leading newline places the key on its own line directly after
            // PersistentKeepalive in the [Peer] section.
            return "\nPresharedKey = " + presharedKey;
        }

        /// <summary>
        /// A UDP WireGuard client cannot compose an endpoint without a host and port. Missing or malformed
        /// endpoints must stop the connection flow before native tunnel setup rather than producing an
        /// INI line such as Endpoint =.
        /// </summary>
        internal static bool IsValidServerEndpoint(string? endpoint)
        {
            // Only the text before the first colon must be non-blank. "host:51820" is valid, while
            // ":51820" and "host" are not.
            if (string.IsNullOrWhiteSpace(endpoint) || !endpoint.Contains(':'))
            {
                return false;
            }

            return !string.IsNullOrWhiteSpace(endpoint.Split(':')[0]);
        }

        /// <summary>
        /// Reports whether a valid current endpoint differs from the previous one.
        /// Invalid or empty current values are not treated as a change.
        /// </summary>
        internal static bool HasServerEndpointChanged(string? previousEndpoint, string? currentEndpoint)
        {
            // A valid current endpoint with a null previous one counts as changed, because ordinal
            // equality fails.
            if (!IsValidServerEndpoint(currentEndpoint)) return false;
            return !string.Equals(previousEndpoint, currentEndpoint, StringComparison.Ordinal);
        }

        internal static Result? CheckServerEndpointAvailable(bool isSplitEnabled, string? serverEndpoint)
        {
            // Null means no failure. When split mode is enabled, the endpoint is not checked at
            // all.
            if (isSplitEnabled || IsValidServerEndpoint(serverEndpoint))
            {
                return null;
            }

            return new Result(ResultCode.FAILED, "server endpoint missing or invalid", "VPN Endpoint Unavailable", null);
        }

        public static string RecomposeConfig(WgConfigData data)
        {
            var config = string.Empty;

            // Checking first means no INI is ever built with an empty Endpoint line.
            if (!IsValidServerEndpoint(data.ServerEndpoint))
            {
                Logger.Warn("server endpoint missing or invalid, refusing to compose vpn config", "[VPN]");
                return string.Empty;
            }

            try
            {
                // The DNS line is left open. With no servers and no suffixes it stays as "DNS = ".
                config += $"[Interface]\nAddress = {data.Address}\nPrivateKey = {data.PrivateKey}\nDNS = ";

                if (data.Dns?.Count > 0 || data.DomainSuffix?.Count > 0)
                {
                    var dnsComposed = string.Empty;
                    if (data.Dns?.Count > 0) foreach (var dns in data.Dns) dnsComposed += dns + ",";
                    if (data.DomainSuffix?.Count > 0) foreach (var dnsDomain in data.DomainSuffix) dnsComposed += dnsDomain + ",";
                    dnsComposed = RemoveUselessComma(dnsComposed);
                    config += dnsComposed;
                }

                config += $"\n\n[Peer]\nPublicKey = {data.ServerPublicKey}\nEndpoint = {data.ServerEndpoint}\nPersistentKeepalive = 25";
                var pskLine = BuildPresharedKeyLine(data.PresharedKey);
                config += pskLine;
                // Only whether a key was added is logged, never the key.
                var pskApplied = pskLine.Length > 0;
                Logger.Info($"PSK applied: {pskApplied}", "[VPN]");

                // AllowedIPs is written even with no subnets, so that RecomposeAllowIPs can find
                // the line and fill it in global mode.
                config += "\nAllowedIPs = ";
                if (data.Subnets?.Count > 0)
                {
                    var subnetsComposed = string.Empty;
                    foreach (var subnet in data.Subnets) subnetsComposed += subnet + ",";
                    subnetsComposed = RemoveUselessComma(subnetsComposed);
                    config += subnetsComposed;
                }

                config = ReComposeWgMtu(config);

                Logger.Info($"isGlobal: {data.IsGlobal}", "[VPN]");
                Logger.Info($"AllowedIPs before recompose: {GetAllowedIps(config)}", "[VPN]");
                config = RecomposeAllowIPs(data.IsGlobal, data.IsAllowLAN, config);
                Logger.Info($"AllowedIPs after recompose: {GetAllowedIps(config)}", "[VPN]");

                return config;
            }
            catch (Exception e)
            {
                // Any failure returns an empty string, the same result as an invalid endpoint.
                Logger.Error("compose vpn config error ", e, "[VPN]");
                return string.Empty;
            }
        }

        /// <summary>
        /// Inserts an MTU line right after the first [Interface] header. It uses the configured
        /// VpnMtu when AppConfig is present and otherwise the default MTU. Text with no [Interface]
        /// header is returned unchanged.
        /// </summary>
        private static string ReComposeWgMtu(string config)
        {
            var interfaceKey = "[Interface]";

            var interfaceIndex = config.IndexOf(interfaceKey);

            if (interfaceIndex == -1)
            {
                return config;
            }

            int mtuInsertIndex = interfaceIndex + interfaceKey.Length;
            return config.Insert(
                mtuInsertIndex,
                $"\nMTU={PlatformServices.AppConfig?.VpnMtu ?? VpnMtu.GetDefaultMtu()}"
            );
        }
    }
}
