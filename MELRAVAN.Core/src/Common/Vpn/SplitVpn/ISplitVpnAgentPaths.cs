/*
 * Read-only paths and settings for a split-VPN agent: its executable, encrypted config, working
 * directory, tunnel interface name and DNS servers.
 */
using System.Collections.Generic;

namespace MELRAVAN.Common.Vpn.SplitVpn;

public interface ISplitVpnAgentPaths
{
    string AgentExecutable { get; }

    string EncryptedConfigPath { get; }

    string WorkingDirectory { get; }

    string TunnelInterfaceName { get; }

    IReadOnlyList<string> SystemDnsServers { get; }
}
