/*
 * Gathers product identity strings as constants: names, versions, folder and path strings, and
 * executable names.
 */
namespace Product
{
    public static class ProductInfo
    {
        public const string ProductName = "BrariRia Endpoint";
        /// <summary>
        /// The service name, executable name and display name share one value here but stay
        /// separate constants.
        /// </summary>
        public const string ServiceName = "Identity Standard Service";
        public const string ServiceExeName = "Identity Standard Service";
        public const string ServiceDisplayName = "Identity Standard Service";
        /// <summary>
        /// Two version strings are kept, one for Linux and one otherwise.
        /// </summary>
        public const string Version = "4.0.0.298";
        public const string LinuxVersion = "1.0.3.17";
        public const string Company = "Northwind Systems";
        public const string CopyRight = "Copyright © 2026 Northwind Systems. All rights reserved.";
        public const string ProductFolderName = "BrariRia Identity Standard";
        public const string BraririaFolderName = "BrariRia";
        public const string LinuxProductFolderName = "BrariRia-Endpoint";
        /// <summary>
        /// The doubled backslashes are C# escapes, so the value begins with a single backslash.
        /// </summary>
        public const string RegisterSoftwarePath = "\\Software\\BrariRia Identity Standard";
        public const string ExePackageName = "Identity.SetupBoot";
        public const string SplitVpnAgentName = "utunnel";
        /// <summary>
        /// Unlike ServiceExeName, this value includes the .exe extension.
        /// </summary>
        public const string UpdaterExeName = "IdentityUpdater.exe";
        public const string WireguardTunnelDescription = "WireGuard Tunnel";
        public const string SplitVpnTunnelName = "Split VPN";
        public const string SplitVpnTunnelDescription = "BrariRia Split VPN Tunnel";
    }
}
