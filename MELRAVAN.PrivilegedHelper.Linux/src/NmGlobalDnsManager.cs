using System.Text;

namespace MELRAVAN.PrivilegedHelper.Linux;

/// <summary>
/// Manages a NetworkManager global-dns drop-in that routes DNS through
/// the WireGuard-gateway resolvers for the active VPN connection. NM
/// reloads via `nmcli general reload`; on tunnel teardown the caller
/// invokes Remove to restore NM's default DNS handling.
///
/// Drop-in name is a fixed constant (90-brariria-endpoint-vpn-dns.conf). Up
/// to 3 nameservers are emitted (NM's hard limit per domain pattern).
/// The drop-in is atomic-written via tmp+rename + chmod 0644.
/// </summary>
internal sealed class NmGlobalDnsManager
{
    private const string DropInPath = "/etc/NetworkManager/conf.d/90-brariria-endpoint-vpn-dns.conf";

    private const UnixFileMode DropInMode =
        UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.GroupRead | UnixFileMode.OtherRead;

    private readonly IResolvFs _fs;
    private readonly Func<bool> _reloadNm;

    /// <summary>
    /// Both dependencies are injected so that the file writes and the NM reload can be replaced in
    /// tests.
    /// </summary>
    internal NmGlobalDnsManager(IResolvFs fs, Func<bool> reloadNm)
    {
        _fs = fs;
        _reloadNm = reloadNm;
    }

    internal static NmGlobalDnsManager Real() => new(RealResolvFs.Instance, RealReloadNm);

    /// <summary>
    /// Renders the global-dns drop-in with up to 3 nameservers applied to
    /// the catch-all `~.` route and reloads NM. Empty/null nameservers is
    /// a no-op success. Callers should run `nm-online --wait-for-startup
    /// --timeout=10` after Apply if they need confirmed convergence;
    /// `nmcli general reload` returns immediately.
    /// </summary>
    internal bool Apply(IReadOnlyList<string> nameservers, IReadOnlyList<string> searchDomains, out string error)
    {
        error = string.Empty;
        // Search domains alone never cause a write. With no nameservers, any existing drop-in is
        // left exactly as it is.
        if (nameservers is null || nameservers.Count == 0)
        {
            return true;
        }

        try
        {
            _fs.CreateDirectory("/etc/NetworkManager/conf.d");
            WriteDropIn(nameservers, searchDomains);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            error = $"nm global-dns write failed (type={ex.GetType().Name})";
            return false;
        }

        // The reload runs only after a successful write. If it fails, the new drop-in is removed,
        // but a drop-in that was there before is removed too rather than restored.
        if (!_reloadNm())
        {
            // Drop-in is in place but NM didn't reload. Best-effort roll
            // back so a stale drop-in doesn't sit in conf.d forever.
            RemoveDropInBestEffort();
            error = "nm reload failed after writing global-dns drop-in";
            return false;
        }
        return true;
    }

    /// <summary>
    /// Removes the drop-in and reloads NM. Called on tunnel teardown so
    /// the system resolver returns to the environment-appropriate DNS
    /// manager's steady state. No-op if the drop-in is already absent.
    /// </summary>
    internal void Remove()
    {
        if (!_fs.FileExists(DropInPath))
        {
            return;
        }
        try
        {
            _fs.Delete(DropInPath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // If the delete fails, the reload is skipped and nothing reaches the caller, because
            // this method has no failure return.
            Console.Error.WriteLine($"nm global-dns: drop-in delete failed: {ex.GetType().Name}");
            return;
        }
        if (!_reloadNm())
        {
            // Best-effort: keep the file removed even when nmcli's busy.
            // The next NM-driven re-read happens when NM next reloads on
            // any other event (interface flap, periodic reconciliation).
            Console.Error.WriteLine("nm global-dns: reload after drop-in removal failed; NM inotify will catch up");
        }
    }

    /// <summary>
    /// Nameserver and search domain strings are joined as they are given, so a value with a comma
    /// or a newline would change the file's structure.
    /// </summary>
    private void WriteDropIn(IReadOnlyList<string> nameservers, IReadOnlyList<string> searchDomains)
    {
        // NM's global-dns supports up to 3 nameservers per domain pattern.
        var picked = new List<string>();
        foreach (var ns in nameservers)
        {
            // Order is kept. Given five servers, only the first three are written, for example
            // "servers=a,b,c".
            if (picked.Count >= 3) break;
            picked.Add(ns);
        }

        var sb = new StringBuilder();
        sb.Append("# Managed by BrariRia Endpoint VPN - removed on disconnect").Append('\n');
        sb.Append("[global-dns]\n");
        if (searchDomains is not null && searchDomains.Count > 0)
        {
            // `searches=` rides on the catch-all route: the tunnel resolver
            // is authoritative for these zones (MagicDNS typically), so a
            // query for a bare hostname gets the search suffixes appended
            // by the system resolver instead of resolving the bare name
            // upstream.
            sb.Append("searches=").Append(string.Join(',', searchDomains)).Append('\n');
        }
        // The '*' domain section is the catch-all, so every query goes to these servers.
        sb.Append("[global-dns-domain-*]\n");
        sb.Append("servers=").Append(string.Join(',', picked)).Append('\n');

        // Write to a .tmp + chmod + rename. Atomic: a reader mid-walk sees
        // either the previous file (or absent) or the new one, not a
        // half-written drop-in.
        var tmp = DropInPath + ".uid-tmp";
        var moved = false;
        try
        {
            // The tmp file is created with the default umask, and its mode is fixed before the
            // rename, so the final path only ever shows 0644.
            _fs.WriteAllText(tmp, sb.ToString());
            _fs.SetUnixFileMode(tmp, DropInMode);
            _fs.Move(tmp, DropInPath, overwrite: true);
            moved = true;
        }
        finally
        {
            // If the write, the chmod or the move throws, the tmp file is deleted and the original
            // exception still propagates to Apply.
            if (!moved)
            {
                try { _fs.Delete(tmp); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    Console.Error.WriteLine($"nm global-dns: tmp cleanup failed: {ex.GetType().Name}");
                }
            }
        }
    }

    private void RemoveDropInBestEffort()
    {
        try
        {
            if (_fs.FileExists(DropInPath))
            {
                _fs.Delete(DropInPath);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Console.Error.WriteLine($"nm global-dns: drop-in cleanup failed: {ex.GetType().Name}");
        }
    }

    private static bool RealReloadNm()
    {
        // Bounded 10s. `nmcli general reload` typically completes quickly
        // under a healthy NM; the bound covers slow NM-side reconciliation
        // or contention with another nmcli caller.
        var res = Nmcli.Run(["general", "reload"], 10000);
        // A timeout or a failed start both give -1, which counts as failure here.
        return res.ExitCode == 0;
    }
}
