/*
 * Declares the privileged operations the daemon handlers call, plus a set of authorization action
 * identifier constants. Each operation is asynchronous and yields a HelperResult, whose Success,
 * Message and UserDeclined the handlers copy into their replies.
 */
using System.Threading.Tasks;

namespace MELRAVAN.Daemon.Linux.Privilege
{
    /// <summary>
    /// Fixed action identifier strings, one constant per name; the strings themselves are kept
    /// exactly as declared.
    /// </summary>
    internal static class PolkitActions
    {
        public const string InstallCert = "com.ui.brariria-endpoint.install-cert";
        public const string ManageVpn = "com.ui.brariria-endpoint.manage-vpn";
        public const string ManageSplitVpn = "com.ui.brariria-endpoint.manage-split-vpn";
        public const string InstallWiredAuth = "com.ui.brariria-endpoint.install-wired-auth";
    }

    internal interface IPrivilegedHelper
    {
        Task<HelperResult> InstallCertAsync(string certPem, string fingerprint);
        Task<HelperResult> UninstallCertAsync(string fingerprint);
        /// <summary>
        /// Argument order is interface, config text, site name; RunCommandHandler always passes its
        /// fixed interface name first.
        /// </summary>
        Task<HelperResult> WireGuardUpAsync(string interfaceName, string configText, string siteName);
        Task<HelperResult> WireGuardDownAsync(string interfaceName);
        /// <summary>Start the utunnel agent for a Split VPN session.</summary>
        Task<HelperResult> SplitVpnUpAsync(string utunnelConfigJson);
        /// <summary>Stop the utunnel agent.</summary>
        Task<HelperResult> SplitVpnDownAsync();
        /// <summary>Install a keyfile for wired device authentication.</summary>
        Task<HelperResult> InstallWiredAuthAsync(string connectionName, string keyfileContent, string caCertContent);
        /// <summary>Remove the keyfile for wired device authentication.</summary>
        Task<HelperResult> UninstallWiredAuthAsync(string connectionName);
        Task<HelperResult> ReconcileVpnDnsAsync();
    }
}
