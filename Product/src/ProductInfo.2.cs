/*
 * Collects product identity strings as constants: names, versions, folder and package names, and
 * tunnel labels. Being const, they are embedded into referencing code at compile time.
 */
namespace Product;

public static class ProductInfo
{
    public const string ProductName = "BrariRia Endpoint";
    /// <summary>
    /// The service name, executable name and display name share one value here, and changing only
    /// one of them would let them diverge.
    /// </summary>
    public const string ServiceName = "Identity Standard Service";
    public const string ServiceExeName = "Identity Standard Service";
    public const string ServiceDisplayName = "Identity Standard Service";

    public const string Version = "4.0.0.298";
    public const string LinuxVersion = "1.1.7.28";
    public const string Company = "Drateto Inc";
    public const string CopyRight = "Copyright © 2026 Drateto Inc. All rights reserved.";
    public const string ProductFolderName = "BrariRia Identity Standard";
    public const string BraririaFolderName = "BrariRia";
    public const string LinuxProductFolderName = "BrariRia-Endpoint";
    /// <summary>
    /// The escaped backslashes produce a run-time value starting with a single backslash, giving a
    /// path that begins at a root.
    /// </summary>
    public const string RegisterSoftwarePath = "\\Software\\BrariRia Identity Standard";
    public const string ExePackageName = "Identity.SetupBoot";
    public const string ExePackageNameNext = "BrariRia-Endpoint";
    public const string SplitVpnAgentName = "utunnel";
    public const string UpdaterExeName = "IdentityUpdater.exe";
    public const string WireguardTunnelDescription = "WireGuard Tunnel";
    public const string SplitVpnTunnelName = "Split VPN";
    public const string SplitVpnTunnelDescription = "BrariRia Split VPN Tunnel";
}
