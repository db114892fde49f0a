using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using MELRAVAN.Common;
using MELRAVAN.Common.Vpn.SplitVpn;

namespace MELRAVAN.Platform.Linux;

//   Agent binary : /usr/lib/BrariRia-Endpoint/utunnel   (package payload)
//   Working dir  : $XDG_CONFIG_HOME/BrariRia-Endpoint/utunnel
//   Encrypted cfg: $XDG_CONFIG_HOME/BrariRia-Endpoint/utunnel/config.json
//   Driver/iface : ui-split-vpn                      (Linux 15-char ifname cap)
//
// XDG_CONFIG_HOME defaults to $HOME/.config (XDG Base Directory Spec).
internal sealed class LinuxSplitVpnAgentPaths : ISplitVpnAgentPaths
{
    private const string ProductDir       = "BrariRia-Endpoint";
    private const string AgentSubdir      = "utunnel";
    private const string AgentBinary      = "/usr/lib/BrariRia-Endpoint/utunnel";
    private const string TunnelInterface  = "ui-split-vpn";

    public string AgentExecutable        => AgentBinary;
    public string EncryptedConfigPath    => Path.Combine(WorkingDirectory, "config.json");
    /// <summary>
    /// Each read resolves the environment again, so a change to XDG_CONFIG_HOME or HOME changes the
    /// paths that are returned.
    /// </summary>
    public string WorkingDirectory       => Path.Combine(ResolveXdgConfigHome(), ProductDir, AgentSubdir);
    public string TunnelInterfaceName    => TunnelInterface;

    /// <summary>
    /// The property rereads resolv.conf on every access and is never cached.
    /// </summary>
    public IReadOnlyList<string> SystemDnsServers => ResolveSystemDnsServers();

    // systemd-resolved writes /run/systemd/resolve/resolv.conf. Distros
    // without it write /etc/resolv.conf directly. The first file that yields
    // at least one non-loopback nameserver wins.
    private static readonly string[] ResolvConfCandidates = ["/run/systemd/resolve/resolv.conf", "/etc/resolv.conf"];

    private static IReadOnlyList<string> ResolveSystemDnsServers()
    {
        foreach (var path in ResolvConfCandidates)
        {
            var servers = ParseNameservers(path);
            // The first candidate only wins if it has a usable server. A stub file that lists only
            // loopback entries falls through to the next one.
            if (servers.Count > 0) return servers;
        }
        return [];
    }

    private static List<string> ParseNameservers(string path)
    {
        var results = new List<string>();
        try
        {
            if (!File.Exists(path)) return results;
            foreach (var line in File.ReadAllLines(path))
            {
                // A null separator set splits on any whitespace, so tab-separated fields are
                // parsed as well.
                var parts = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 2 || parts[0] != "nameserver") continue;
                var ip = parts[1];
                if (!IPAddress.TryParse(ip, out var parsed) || IPAddress.IsLoopback(parsed)) continue;
                if (!results.Contains(ip)) results.Add(ip);
            }
        }
        catch (Exception ex)
        {
            // Log so an operator who sees an empty SystemDnsServers list can
            // distinguish "no resolv.conf" from "exception swallowed".
            Logger.Warn("LinuxSplitVpnAgentPaths: failed reading " + path + ": " + ex.Message, "[VPN]");
        }
        return results;
    }

    private static string ResolveXdgConfigHome()
    {
        // XDG Base Directory Spec: XDG_CONFIG_HOME defaults to $HOME/.config;
        // when HOME is unset, "/" is used as the home directory.
        var xdg = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        // An empty XDG_CONFIG_HOME counts as unset. Other values are used exactly as given, even a
        // relative path.
        if (!string.IsNullOrEmpty(xdg)) return xdg;
        var home = Environment.GetEnvironmentVariable("HOME") ?? "/";
        return Path.Combine(home, ".config");
    }
}
