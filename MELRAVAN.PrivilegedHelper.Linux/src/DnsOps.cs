using System.Text.Json;

namespace MELRAVAN.PrivilegedHelper.Linux;

// Reconciles system DNS with the tunnel state. Failures are logged to stderr
// and reported as a skipped (but successful) reconcile so a host without a
// usable DNS manager never fails the action.
internal static class DnsOps
{
    public static int Reconcile()
    {
        // Tunnel state is read from whether the ui-vpn interface directory exists in sysfs, at the
        // moment Reconcile runs.
        var tunnelUp = Directory.Exists("/sys/class/net/ui-vpn");
        try
        {
            ResolvConfManager.Real().Reconcile(tunnelUp);
            // Tunnel down: restore the NetworkManager global DNS config.
            if (!tunnelUp)
            {
                // This runs only after ResolvConfManager succeeds. If that throws, the
                // NetworkManager cleanup is skipped as well.
                NmGlobalDnsManager.Real().Remove();
            }
            HelperFraming.WriteResult(success: true, message: $"dns-reconcile ok (tunnelUp={tunnelUp})");
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("dns-reconcile error: " + ex.GetType().Name + ": " + ex.Message);
            // success stays true on purpose, so a failed reconcile is reported as skipped and
            // never fails the action.
            HelperFraming.WriteResult(success: true, message: "dns-reconcile skipped (" + ex.GetType().Name + ")");
        }
        return 0;
    }
}
