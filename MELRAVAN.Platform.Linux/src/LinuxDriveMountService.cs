using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using MELRAVAN.Common;
using MELRAVAN.Feature.Unas;
namespace MELRAVAN.Platform.Linux;

internal sealed class LinuxDriveMountService : IDriveMountService
{
    /// <summary>
    /// Availability is decided only by whether a file exists at this absolute path; PATH is not
    /// searched.
    /// </summary>
    private const string GioBinary = "/usr/bin/gio";
    /// <summary>
    /// Upper bound for each gio run in RunGioCapture; past it the process tree is killed and the
    /// run reports exit -1.
    /// </summary>
    private const int GioTimeoutMs = 30_000;
    private const int FuseProbeTimeoutMs = 2_000;

    private const string GvfsMissingError =
        "mount: GVFS is not installed - install GVFS to mount network drives";

    internal const string GvfsUnavailableReason =
        "Network drive integration needs GVFS, install it.";

    private static bool IsGioAvailable()
        => File.Exists(GioBinary);

    /// <summary>
    /// The sense is inverted: true means the feature is unavailable and reason is set; false means
    /// gio exists and reason is null.
    /// </summary>
    public bool TryGetUnavailableReason(out string reason)
    {
        if (IsGioAvailable())
        {
            reason = null;
            return false;
        }

        reason = GvfsUnavailableReason;
        return true;
    }

    /// <summary>
    /// A nonzero gio exit or a failed listing is absorbed inside TryListGvfsSmbMounts as an empty
    /// list, so the result is then false without the fuse fallback; the fallback runs when gio is
    /// absent or an exception escapes the listing.
    /// </summary>
    public bool HasActiveMount()
    {
        if (IsGioAvailable())
        {
            try
            {
                return EnumerateGvfsSmbMounts().Any();
            }
            catch (Exception ex)
            {
                Logger.Warn(Logger.UnasLogger,
                    "HasActiveMount: gio listing failed, falling back to fuse dir probe: " + ex.Message,
                    "[UNAS]");
            }
        }

        return HasActiveSmbMountViaFuseDir();
    }

    /// <summary>
    /// The fuse-directory scan runs on a worker task bounded by <see cref="FuseProbeTimeoutMs"/>:
    /// a wedged gvfs FUSE mount can block directory enumeration indefinitely. On timeout it
    /// reports no active mount and logs a warning.
    /// </summary>
    private static bool HasActiveSmbMountViaFuseDir()
    {
        try
        {
            // The static lambda captures nothing; each subdirectory of the runtime dir's gvfs
            // folder is one FUSE-exposed mount, and only its name is checked.
            Task<bool> probe = Task.Run(static () =>
            {
                string gvfsDir = Path.Combine(LinuxRuntimePaths.ResolveRuntimeDir(), "gvfs");
                if (!Directory.Exists(gvfsDir))
                    return false;
                return HasSmbMountEntry(Directory.EnumerateDirectories(gvfsDir).Select(Path.GetFileName));
            });
            // On timeout the task is left running; an exception thrown inside it surfaces through
            // Wait or Result as an AggregateException and is caught below.
            if (probe.Wait(FuseProbeTimeoutMs))
                return probe.Result;
            Logger.Warn(Logger.UnasLogger, $"HasActiveMount: fuse dir probe timed out after {FuseProbeTimeoutMs}ms (wedged gvfs mount); reporting no active mount", "[UNAS]");
            return false;
        }
        catch (Exception ex)
        {
            Logger.Warn(Logger.UnasLogger, "HasActiveMount probe failed: " + ex.Message, "[UNAS]");
            return false;
        }
    }

    /// <summary>Internal for testability.</summary>
    internal static bool HasSmbMountEntry(IEnumerable<string> mountDirNames)
        => mountDirNames.Any(n => n != null && n.StartsWith("smb-share:", StringComparison.Ordinal));

    public bool Mount(string letter, string ip, string driveName, out string error)
    {
        error = string.Empty;

        if (!UncSafety.IsValidIpv4Literal(ip))
        {
            error = $"mount: invalid ip '{ip}'";
            return false;
        }

        if (!UncSafety.IsValidShareName(driveName))
        {
            error = $"mount: invalid share name '{driveName}'";
            return false;
        }

        string target = $"{ip}\\{driveName}";

        if (!IsGioAvailable())
        {
            error = GvfsMissingError;
            Logger.Warn(Logger.UnasLogger, $"mount: {GioBinary} not found - GVFS smb backend not installed; cannot mount '{target}'", "[UNAS]");
            return false;
        }

        // The site must list this ip and hold a drive entry with this share name, both compared
        // case-insensitively.
        UnasSite site = ResolveSite(ip, driveName);
        if (site is null)
        {
            error = $"mount: no site found for target '{target}'";
            return false;
        }

        (string? SmbUser, string Password) = ResolveCredentialsForSite(site, target);
        if (SmbUser is null || Password is null)
        {
            error = $"mount: no credential in libsecret for target '{target}'";
            return false;
        }

        // "CORP\alice" yields domain "CORP" and user "alice"; a name without a backslash leaves
        // the domain empty, which passes the check below.
        SplitDomainUser(SmbUser, out string user, out string domain);

        // SMB credentials must not contain control characters.
        if (HasUnsafeSmbCredentialValue(user) || HasUnsafeSmbCredentialValue(domain))
        {
            error = $"mount: smb credential contains invalid characters for target '{target}'";
            return false;
        }

        // The password is written to libsecret before the URL mount so GVFS can find it.
        string displayLabel = $"BrariRia Endpoint - smb://{ip} ({user})";
        if (!LibsecretSecret.WriteGvfsSmbCredential(ip, user, domain, Password, displayLabel))
        {
            error = "mount: failed to write GVFS-schema credential to libsecret";
            return false;
        }

        // From here on, every path that does not set mounted removes the freshly written
        // credential in the finally block.
        string smbUri = BuildSmbUri(ip, driveName, user, domain);
        bool mounted = false;
        try
        {
            // Already mounted: nothing to do.
            if (IsMountedUrl(smbUri))
            {
                Logger.Info(Logger.UnasLogger, $"gio mount: '{smbUri}' already mounted (idempotent)", "[UNAS]");
                mounted = true;

                return true;
            }

            (int exit, string stdout) = RunGio("mount", smbUri);
            if (exit != 0)
            {
                error = $"gio mount failed (exit={exit}): {Trim(stdout)}";
                Logger.Error(Logger.UnasLogger, $"gio mount failed url='{smbUri}': {error}", "[UNAS]");

                return false;
            }

            Logger.Info(Logger.UnasLogger, $"gio mount OK url='{smbUri}'", "[UNAS]");
            mounted = true;

            return true;
        }
        catch (Exception ex)
        {
            error = $"mount: exception {ex.GetType().Name}: {ex.Message}";
            Logger.Error(Logger.UnasLogger, $"gio mount error url='{smbUri}'", ex, "[UNAS]");

            return false;
        }
        finally
        {
            // The credential stays in libsecret only when the share is mounted, including the
            // already-mounted case where it was just rewritten.
            if (!mounted)
                LibsecretSecret.ClearGvfsSmbCredential(ip, user, domain);
        }
    }

    /// <summary>
    /// Expects the "\\ip\share" form; any other shape yields false before gio is run.
    /// </summary>
    public bool Unmount(string target)
    {
        if (string.IsNullOrEmpty(target))
            return false;

        (string ip, string share) = SplitUnc(target);
        if (string.IsNullOrEmpty(ip) || string.IsNullOrEmpty(share))
            return false;

        // The URL comes from the live gio listing, so the unmount gets the exact URL gio printed,
        // user part included.
        string mountedUrl = FindMountedSmbUrl(ip, share);
        if (string.IsNullOrEmpty(mountedUrl))
        {
            // Already gone; treat as success.
            return true;
        }

        try
        {
            (int exit, string stdout) = RunGio("mount", "-u", mountedUrl);
            if (exit != 0)
            {
                Logger.Warn(Logger.UnasLogger, $"gio mount -u failed url='{mountedUrl}' exit={exit}: {Trim(stdout)}", "[UNAS]");

                return false;
            }

            Logger.Info(Logger.UnasLogger, $"gio mount -u OK url='{mountedUrl}'", "[UNAS]");
            // The keyring entry is cleared only after a successful unmount; a failed one leaves it
            // in place.
            ClearGvfsCredential(ip, share);

            return true;
        }
        catch (Exception ex)
        {
            Logger.Error(Logger.UnasLogger, $"gio mount -u error url='{mountedUrl}'", ex, "[UNAS]");

            return false;
        }
    }

    /// <summary>
    /// Best-effort removal of the GVFS password for the share's SMB user and domain.
    /// No-op when no SMB user can be resolved.
    /// </summary>
    private static void ClearGvfsCredential(string ip, string share)
    {
        try
        {
            // The site is resolved again from the current configuration, so cleanup needs the site
            // to still list this ip and share.
            string smbUser = ResolveSite(ip, share)?.SmbUser;
            if (string.IsNullOrEmpty(smbUser))
            {
                Logger.Info(Logger.UnasLogger, $"ClearGvfsCredential: no resolvable SMB user for server={ip}; skipping GVFS keyring cleanup", "[UNAS]");
                return;
            }

            SplitDomainUser(smbUser, out string user, out string domain);
            bool cleared = LibsecretSecret.ClearGvfsSmbCredential(ip, user, domain);
            Logger.Info(Logger.UnasLogger, $"ClearGvfsCredential: server={ip} cleared={cleared}", "[UNAS]");
        }
        catch (Exception ex)
        {
            Logger.Warn(Logger.UnasLogger, $"ClearGvfsCredential(server={ip}) failed: {ex.Message}", "[UNAS]");
        }
    }

    /// <summary>
    /// Null signals a failed gio listing, while an empty list means gio ran and found no SMB
    /// mounts; GetAllMounted returns an empty list in both cases.
    /// </summary>
    public List<string> GetMountedUncs()
    {
        if (!TryListGvfsSmbMounts(out List<GvfsSmbMount> mounts))
            return null;

        var results = new List<string>(mounts.Count);
        foreach ((_, string ip, string share) in mounts)
        {
            if (!string.IsNullOrEmpty(ip) && !string.IsNullOrEmpty(share))
            {
                results.Add(@$"\\{ip}\{share}");
            }
        }

        return results;
    }

    public string GetUsableDriveLetter(string siteName, string driveName)
    {
        if (string.IsNullOrEmpty(driveName))
            return null;

        return "smb://" + driveName;
    }

    /// <summary>
    /// Always true, as no letter slots exist to run out of.
    /// </summary>
    public bool HasFreeDriveSlot() => true;

    /// <summary>
    /// Always null, as mounts here have no drive letter.
    /// </summary>
    public string GetMountedLetter(string ip, string shareName)
        => null;

    public string GetMountedFileManagerUrl(string ip, string shareName)
    {
        if (string.IsNullOrEmpty(ip) || string.IsNullOrEmpty(shareName))
            return null;

        return FindMountedSmbUrl(ip, shareName);
    }

    public List<UnasSmbData> GetAllMounted()
    {
        var results = new List<UnasSmbData>();
        IEnumerable<GvfsSmbMount> data = EnumerateGvfsSmbMounts();
        foreach ((_, string ip, string share) in data)
        {
            results.Add(new UnasSmbData
            {
                Letter = string.Empty,
                NetworkDriveName = @$"\\{ip}\{share}",
                Ip = ip,
                DriveName = share,
            });
        }

        return results;
    }

    /// <summary>
    /// Url is the text gio printed with any trailing slash trimmed; Share is percent-decoded.
    /// </summary>
    private readonly record struct GvfsSmbMount(string Url, string Ip, string Share);

    private static string BuildSmbUri(string ip, string share, string user, string domain)
    {
        // A configured domain is passed as DOMAIN;USER in the URL's user part.
        string userPart;
        if (string.IsNullOrEmpty(domain))
            userPart = Uri.EscapeDataString(user);
        else
            userPart = Uri.EscapeDataString(domain) + ";" + Uri.EscapeDataString(user);

        return $"smb://{userPart}@{ip}/{Uri.EscapeDataString(share)}";
    }

    /// <summary>
    /// Only the first backslash splits, so "A\B\C" gives domain "A" and user "B\C"; a backslash at
    /// the start or end, as in "\alice", keeps the whole string as the user.
    /// </summary>
    private static void SplitDomainUser(string raw, out string user, out string domain)
    {
        int backslash = raw.IndexOf('\\');
        if (backslash <= 0 || backslash >= raw.Length - 1)
        {
            user = raw;
            domain = string.Empty;
            return;
        }

        domain = raw.Substring(0, backslash);
        user = raw.Substring(backslash + 1);
    }

    /// <summary>
    /// The success flag is dropped, so a failed listing looks the same as having no mounts.
    /// </summary>
    private static IEnumerable<GvfsSmbMount> EnumerateGvfsSmbMounts()
    {
        TryListGvfsSmbMounts(out List<GvfsSmbMount> mounts);
        return mounts;
    }

    private static bool TryListGvfsSmbMounts(out List<GvfsSmbMount> mounts)
    {
        mounts = new List<GvfsSmbMount>();
        string stdout;
        try
        {
            (int exit, _, stdout) = RunGioCapture("mount", "-l");
            if (exit != 0)
            {
                Logger.Warn(Logger.UnasLogger, $"gio mount -l failed exit={exit}", "[UNAS]");

                return false;
            }
        }
        catch (Exception ex)
        {
            Logger.Warn(Logger.UnasLogger, "gio mount -l exception: " + ex.Message, "[UNAS]");

            return false;
        }

        string[] lines = stdout.Split('\n');
        foreach (string line in lines)
        {
            int arrow = line.IndexOf("-> smb://", StringComparison.Ordinal);
            if (arrow < 0)
                continue;

            string url = line.Substring(arrow + 3).Trim().TrimEnd('/');
            if (!url.StartsWith("smb://", StringComparison.Ordinal))
                continue;

            (string ip, string share) = ExtractHostShare(url);
            // Server-only URLs with no share segment are skipped.
            if (string.IsNullOrEmpty(ip) || string.IsNullOrEmpty(share))
                continue;

            mounts.Add(new GvfsSmbMount(url, ip, share));
        }

        return true;
    }

    /// <summary>
    /// Extracts host and share from an <c>smb://</c> URL, skipping any user part.
    /// The share segment is percent-decoded.
    /// </summary>
    private static (string Ip, string Share) ExtractHostShare(string url)
    {
        if (!url.StartsWith("smb://", StringComparison.Ordinal))
            return (string.Empty, string.Empty);

        string rest = url.Substring(6);
        rest = rest.TrimEnd('/');
        int at = rest.IndexOf('@');
        string hostAndShare = at >= 0 ? rest.Substring(at + 1) : rest;
        int slash = hostAndShare.IndexOf('/');
        if (slash < 0)
            return (hostAndShare, string.Empty);

        string ip = hostAndShare.Substring(0, slash);
        string share = Uri.UnescapeDataString(hostAndShare.Substring(slash + 1));

        return (ip, share);
    }

    /// <summary>
    /// The first case-insensitive host and share match wins; null means gio listed no such mount or
    /// the listing failed.
    /// </summary>
    private static string FindMountedSmbUrl(string ip, string share)
    {
        foreach ((string url, string hostIp, string hostShare) in EnumerateGvfsSmbMounts())
        {
            if (!string.Equals(hostIp, ip, StringComparison.OrdinalIgnoreCase))
                continue;
            if (!string.Equals(hostShare, share, StringComparison.OrdinalIgnoreCase))
                continue;

            return url;
        }

        return null;
    }

    /// <summary>
    /// The URL is parsed back into host and share, so the user part plays no part in the
    /// comparison.
    /// </summary>
    private static bool IsMountedUrl(string url)
    {
        (string ip, string share) = ExtractHostShare(url);
        if (string.IsNullOrEmpty(ip) || string.IsNullOrEmpty(share))
            return false;

        foreach ((_, string i, string s) in EnumerateGvfsSmbMounts())
        {
            if (!string.Equals(i, ip, StringComparison.OrdinalIgnoreCase)) continue;
            if (!string.Equals(s, share, StringComparison.OrdinalIgnoreCase)) continue;

            return true;
        }

        return false;
    }

    private static (string Ip, string Share) SplitUnc(string unc)
    {
        if (string.IsNullOrEmpty(unc) || !unc.StartsWith(@"\\", StringComparison.Ordinal))
            return (string.Empty, string.Empty);

        string rest = unc.Substring(2);
        int sep = rest.IndexOf('\\');
        if (sep < 0)
            return (rest, string.Empty);

        return (rest.Substring(0, sep), rest.Substring(sep + 1));
    }

    /// <summary>
    /// Returns the first site whose Ips contain the ip and whose drive entries include the share; a
    /// configuration exception is logged and yields null.
    /// </summary>
    private static UnasSite ResolveSite(string ip, string share)
    {
        try
        {
            var sites = UnasManager.GetInstance().Sites;
            foreach (UnasSite site in sites)
            {
                if (site?.Ips == null) continue;
                bool ipMatch = site.Ips.Any(i => string.Equals(i, ip, StringComparison.OrdinalIgnoreCase));
                if (!ipMatch) continue;

                bool driveMatch = site.AllDriveEntries().FirstOrDefault(d =>
                        string.Equals(d?.ShareName, share, StringComparison.OrdinalIgnoreCase)) is
                    not null;
                if (driveMatch) return site;
            }
        }
        catch (Exception ex)
        {
            Logger.Warn(Logger.UnasLogger, $"ResolveSite({ip}, {share}) failed: {ex.Message}", "[UNAS]");
        }

        return null;
    }

    /// <summary>
    /// Both values are set or both are null: null when the site has no SmbUser, the vault has no
    /// entry, or the lookup throws.
    /// </summary>
    private static (string SmbUser, string Password) ResolveCredentialsForSite(UnasSite site, string target)
    {
        try
        {
            string user = site.SmbUser;
            if (string.IsNullOrEmpty(user))
                return (null, null);

            // The vault is keyed by the "ip\share" target together with the SMB user.
            string pwd = LinuxCredentialVault.LookupCredential(target, user);
            if (pwd is null)
                return (null, null);

            return (user, pwd);
        }
        catch (Exception ex)
        {
            Logger.Warn(Logger.UnasLogger, $"ResolveCredentialsForSite({target}) failed: {ex.Message}", "[UNAS]");

            return (null, null);
        }
    }

    /// <summary>
    /// Returns exit code and stderr; stdout is discarded.
    /// </summary>
    private static (int Exit, string Combined) RunGio(params string[] args)
    {
        (int exit, string stderr, _) = RunGioCapture(args);

        return (exit, stderr);
    }

    private static (int Exit, string Stderr, string Stdout) RunGioCapture(params string[] args)
    {
        // No shell is used; each argument is added separately through ArgumentList, so no quoting
        // is applied.
        ProcessStartInfo psi = new(GioBinary)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };

        foreach (string arg in args)
            psi.ArgumentList.Add(arg);

        using Process proc = Process.Start(psi);
        if (proc is null)
            return (exit: -1, Stderr: "gio: failed to spawn", Stdout: string.Empty);

        // Both streams are drained concurrently before waiting, so a full pipe buffer cannot stall
        // gio while WaitForExit blocks.
        Task<string> outReader = proc.StandardOutput.ReadToEndAsync();
        Task<string> errReader = proc.StandardError.ReadToEndAsync();

        // On timeout the tree is killed, reaped, and its readers drained with IO errors ignored,
        // and the run reports exit -1 with empty stdout.
        if (!proc.WaitForExit(GioTimeoutMs))
        {
            try { proc.Kill(entireProcessTree: true); } catch (InvalidOperationException) { } catch (System.ComponentModel.Win32Exception) { }
            try { proc.WaitForExit(); } catch (InvalidOperationException) { }
            try { outReader.GetAwaiter().GetResult(); } catch (IOException) { }
            try { errReader.GetAwaiter().GetResult(); } catch (IOException) { }

            return (exit: -1, Stderr: "gio: timed out", Stdout: string.Empty);
        }

        string stdout = outReader.GetAwaiter().GetResult();
        string stderr = errReader.GetAwaiter().GetResult();

        return (proc.ExitCode, stderr, stdout);
    }

    /// <summary>
    /// Null gives an empty string; only newlines, spaces and tabs at the ends are removed.
    /// </summary>
    private static string Trim(string s)
        => string.IsNullOrEmpty(s) ? string.Empty : s.Trim('\n', '\r', ' ', '\t');

    /// <summary>
    /// Null or empty values count as acceptable.
    /// </summary>
    internal static bool HasUnsafeSmbCredentialValue(string value)
    {
        if (string.IsNullOrEmpty(value))
            return false;

        foreach (char c in value)
        {
            if (IsUnsafeSmbCredentialCharacter(c))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Only NUL, CR and LF are rejected; tabs and other control characters pass.
    /// </summary>
    private static bool IsUnsafeSmbCredentialCharacter(char c)
        => c is '\0' or '\r' or '\n';
}
