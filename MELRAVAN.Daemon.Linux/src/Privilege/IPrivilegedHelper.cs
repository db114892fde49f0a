/*
 * Defines the privileged operations the daemon can request; in the shown implementation each
 * becomes one pkexec helper subcommand, with its arguments sent as a JSON object of strings on
 * stdin.
 */
using System.Threading.Tasks;

namespace MELRAVAN.Daemon.Linux.Privilege;

// Privileged operations; each one spawns the privileged helper through pkexec.
internal interface IPrivilegedHelper {
    Task<HelperResult> WireGuardUpAsync(string interfaceName, string configText, string siteName);
    Task<HelperResult> WireGuardDownAsync(string interfaceName);

    Task<HelperResult> SplitVpnUpAsync(string utunnelConfigJson);

    Task<HelperResult> SplitVpnDownAsync();
    Task<HelperResult> InstallWiredAuthAsync(string connectionName, string keyfileContent, string caCertContent);
    Task<HelperResult> UninstallWiredAuthAsync(string connectionName);

    Task<HelperResult> ReconcileVpnDnsAsync();
}
