namespace MELRAVAN.PrivilegedHelper.Linux;

/// <summary>
/// Values other than None and ActivelyManaged mean wg-quick applies DNS itself.
/// </summary>
internal enum DnsBackend
{
    SystemdResolved,
    Resolvconf,
    None,
    ActivelyManaged,
}

// Detects the authoritative DNS manager this helper reconciles for.
// Detection order:
//   1. /etc/resolv.conf is a symlink resolving under /run/systemd/resolve
//      → SystemdResolved.
//   2. resolv.conf is a symlink under /run/NetworkManager → ActivelyManaged.
//      Checked before the resolvconf-binary check, because a resolvconf
//      binary may coexist with a NetworkManager-owned resolv.conf.
//   3. any other symlink with a resolvconf binary present → Resolvconf.
//   4. any other symlink without a resolvconf binary → ActivelyManaged.
//   5. regular file / missing → Resolvconf if the binary is present,
//      otherwise None.
//
// Detect(fs, ...) takes an IResolvFs and a provider probe so it can be tested.
internal static class DnsBackendDetector
{
    private static readonly string[] ResolvconfProviderPaths = [
        "/sbin/resolvconf",
        "/usr/sbin/resolvconf",
        "/usr/bin/resolvconf",
        "/bin/resolvconf",
    ];

    internal static DnsBackend Detect()
    {
        // Production entry point, using the real filesystem and the fixed list of resolvconf
        // paths.
        return Detect(RealResolvFs.Instance, ResolvconfProviderPresent);
    }

    internal static DnsBackend Detect(IResolvFs fs, Func<bool> resolvconfProviderPresent)
    {
        // A null link target means resolv.conf is not a symlink, which includes the case where the
        // file is missing.
        var linkTarget = fs.GetLinkTarget("/etc/resolv.conf");
        if (linkTarget is not null)
        {
            // Symlink: resolve relative targets against /etc (POSIX
            // resolv.conf convention), then match the managed-dir prefix.
            var resolved = ResolveAgainstEtc(linkTarget);

            if (IsUnder(resolved, "/run/systemd/resolve"))
            {
                // systemd-resolved — resolv.conf symlink into /run/systemd/resolve/*.
                return DnsBackend.SystemdResolved;
            }

            if (IsUnder(resolved, "/run/NetworkManager"))
            {
                // NetworkManager generates resolv.conf, so the helper must
                // use NM's global DNS config.
                return DnsBackend.ActivelyManaged;
            }

            if (resolvconfProviderPresent())
            {
                // resolv.conf is NOT NM/systemd-resolved managed → the
                // resolvconf framework is the authoritative DNS manager.
                return DnsBackend.Resolvconf;
            }

            // Symlink points elsewhere and no resolvconf binary: treat the
            // file as manager-owned.
            return DnsBackend.ActivelyManaged;
        }

        // Regular file (existing-fs non-symlink): the resolvconf binary owns
        // this file. If the binary is missing the host has no DNS management
        // and the helper must not invent one.
        if (!resolvconfProviderPresent())
        {
            return DnsBackend.None;
        }
        return DnsBackend.Resolvconf;
    }

    private static bool ResolvconfProviderPresent()
    {
        foreach (var p in ResolvconfProviderPaths)
        {
            if (System.IO.File.Exists(p)) return true;
        }
        return false;
    }

    // Resolves a raw resolv.conf symlink target per POSIX convention:
    // absolute targets stand on their own, relative targets resolve against
    // /etc. Normalizes dot segments so the result is a real filesystem path.
    private static string ResolveAgainstEtc(string linkTarget)
    {
        var combined = linkTarget.StartsWith('/') ? linkTarget : "/etc/" + linkTarget;
        return NormalizePosix(combined);
    }

    private static string NormalizePosix(string path)
    {
        var segments = new List<string>();
        foreach (var seg in path.Split('/'))
        {
            if (seg.Length == 0 || seg == ".") continue;
            if (seg == "..")
            {
                // A ".." at the root is dropped, so "/etc/../../run/x" normalizes to "/run/x"
                // rather than escaping above the root.
                if (segments.Count > 0) segments.RemoveAt(segments.Count - 1);
                continue;
            }
            segments.Add(seg);
        }
        return "/" + string.Join('/', segments);
    }

    private static bool IsUnder(string resolvedPath, string ancestorDir)
    {
        // A trailing slash is added so "/run/systemd/resolve2/x" does not count as being under
        // "/run/systemd/resolve".
        var ancestor = ancestorDir.EndsWith('/') ? ancestorDir : ancestorDir + "/";
        return resolvedPath.StartsWith(ancestor, StringComparison.Ordinal);
    }
}
