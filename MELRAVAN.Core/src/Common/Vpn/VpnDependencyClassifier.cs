/*
 * Maps the text of a connect failure to the missing dependency it names, using a case-insensitive
 * substring search. Blank or unrecognised text returns None.
 */
using System;
using System.Runtime.Versioning;

namespace MELRAVAN.Common.Vpn
{
    /// <summary>
    /// PURE string -> VpnDependencyKind classifier for connect-time failures.
    /// SCOPE: KNOWN remediable shapes ONLY. Unknown/opaque text returns None.
    /// </summary>
    internal static class VpnDependencyClassifier
    {
        private const string WgQuickNotFound = "wg-quick not found";
        private const string WireguardToolsHint = "wireguard-tools installed";
        private const string AgentBinaryNotFound = "agent binary not found";

        public static VpnDependencyKind Classify(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                return VpnDependencyKind.None;
            }
            // This check runs first, so a message that names both the agent binary and WireGuard
            // tooling is classed as SplitAgent.
            if (message.IndexOf(AgentBinaryNotFound, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return VpnDependencyKind.SplitAgent;
            }
            // Either phrase alone is enough. For example, "Error: WG-QUICK NOT FOUND" matches
            // because case is ignored.
            if (message.IndexOf(WgQuickNotFound, StringComparison.OrdinalIgnoreCase) >= 0 ||
                message.IndexOf(WireguardToolsHint, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return VpnDependencyKind.WireGuardTooling;
            }
            return VpnDependencyKind.None;
        }
    }
}
