using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MELRAVAN.PrivilegedHelper.Linux;

internal static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length != 1)
        {
            HelperFraming.WriteResult(false, "expected exactly one subcommand argument");
            return 0;
        }

        try
        {
            return args[0] switch
            {
                "wg-up" => WgOps.Up(),
                "wg-down" => WgOps.Down(),
                "split-up" => SplitOps.Up(),
                "split-down" => SplitOps.Down(),
                "dns-reconcile" => DnsOps.Reconcile(),
                "cert-install" => CertOps.Install(),
                "cert-uninstall" => CertOps.Uninstall(),
                "wired-auth-install" => NmConnectionOps.Install(),
                "wired-auth-uninstall" => NmConnectionOps.Uninstall(),
                _ => UnknownSubcommand(args[0])
            };
        }
        catch (Exception exception)
        {
            Console.Error.WriteLine($"helper crashed: {exception.GetType().Name}: {exception.Message}");
            HelperFraming.WriteResult(false, $"helper crashed: {exception.Message}");
            return 0;
        }
    }

    private static int UnknownSubcommand(string subcommand)
    {
        Console.Error.WriteLine($"unknown subcommand '{subcommand}'");
        HelperFraming.WriteResult(false, $"unknown subcommand '{subcommand}'");
        return 0;
    }
}

/// <summary>
/// Filesystem shims so <see cref="ResolvConfManager"/> can be exercised in
/// memory without root or a real <c>/etc</c>.
/// </summary>
internal interface IResolvFs
{
    bool FileExists(string path);
    void CreateDirectory(string path);
    string ReadAllText(string path);
    void WriteAllText(string path, string content);
    void WriteAllTextDurable(string path, string content);
    void SyncDirectory(string directoryPath);
    void Move(string source, string destination, bool overwrite);
    void Delete(string path);
    void SetUnixFileMode(string path, UnixFileMode mode);
    /// <summary>Non-null only for a symlink — its target string.</summary>
    string? GetLinkTarget(string path);
    void CreateSymbolicLink(string path, string target);
}

internal sealed class RealResolvFs : IResolvFs
{
    internal static readonly RealResolvFs Instance = new();

    // No BOM — a BOM would corrupt the captured snapshot content and break
    // byte-for-byte round-trip of the original resolv.conf.
    private static readonly UTF8Encoding NoBomUtf8 = new(encoderShouldEmitUTF8Identifier: false);

    public bool FileExists(string path) => File.Exists(path);
    public void CreateDirectory(string path) => Directory.CreateDirectory(path);
    public string ReadAllText(string path) => File.ReadAllText(path);
    public void WriteAllText(string path, string content) =>
        File.WriteAllText(path, content, NoBomUtf8);

    /// <summary>
    /// Writes <paramref name="content"/> to <paramref name="path"/> and
    /// forces it to stable storage (<c>fsync</c>) before returning, so the
    /// subsequent rename that publishes it never exposes a partially written
    /// file after a crash.
    ///
    /// Best-effort only: a failed <c>fsync</c> is logged to stderr but the
    /// write is never aborted over it.
    /// </summary>
    public void WriteAllTextDurable(string path, string content)
    {
        using var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
        var bytes = NoBomUtf8.GetBytes(content);
        stream.Write(bytes, 0, bytes.Length);
        stream.Flush(flushToDisk: true); // fflush + fsync(2), best-effort

        var safeHandle = stream.SafeFileHandle;
        var addedRef = false;
        try
        {
            safeHandle.DangerousAddRef(ref addedRef);
            var fd = safeHandle.DangerousGetHandle().ToInt32();
            if (fsync(fd) != 0)
            {
                Console.Error.WriteLine(
                    $"vpn-dns: fsync failed for a temp file (errno={Marshal.GetLastWin32Error()})");
            }
        }
        finally
        {
            if (addedRef) safeHandle.DangerousRelease();
        }
    }

    /// <summary>
    /// Forces the directory entry for an already-renamed file to stable
    /// storage (<c>fsync</c> on a read-only directory fd). Strictly
    /// best-effort: a failure is logged to stderr and the method returns.
    /// </summary>
    public void SyncDirectory(string directoryPath)
    {
        if (string.IsNullOrEmpty(directoryPath)) return;

        var dirFd = open_(directoryPath, O_RDONLY);
        if (dirFd < 0)
        {
            Console.Error.WriteLine(
                $"vpn-dns: could not open a directory to fsync (errno={Marshal.GetLastWin32Error()})");
            return;
        }
        try
        {
            if (fsync(dirFd) != 0)
            {
                Console.Error.WriteLine(
                    $"vpn-dns: directory fsync failed (errno={Marshal.GetLastWin32Error()})");
            }
        }
        finally
        {
            close_(dirFd);
        }
    }

    public void Move(string source, string destination, bool overwrite) =>
        File.Move(source, destination, overwrite);
    public void Delete(string path) => File.Delete(path);
    public void SetUnixFileMode(string path, UnixFileMode mode) =>
        File.SetUnixFileMode(path, mode);
    public string? GetLinkTarget(string path) => new FileInfo(path).LinkTarget;
    public void CreateSymbolicLink(string path, string target) =>
        File.CreateSymbolicLink(path, target);

    // POSIX constant for open(2).
    private const int O_RDONLY = 0;

    [DllImport("libc", EntryPoint = "fsync", SetLastError = true)]
    private static extern int fsync(int fd);

    [DllImport("libc", EntryPoint = "open", SetLastError = true)]
    private static extern int open_(string pathname, int flags);

    [DllImport("libc", EntryPoint = "close", SetLastError = true)]
    private static extern int close_(int fd);
}

/// <summary>
/// Source-generated STJ context for the Linux resolv.conf snapshot.
/// </summary>
[JsonSerializable(typeof(ResolvSnapshot))]
internal sealed partial class ResolvSnapshotJsonContext : JsonSerializerContext
{
}

internal sealed class ResolvSnapshot
{
    public bool IsSymlink { get; set; }

    /// <summary>
    /// When <see cref="IsSymlink"/> is true, the symlink's own textual
    /// target (e.g. <c>../run/systemd/resolve/stub-resolv.conf</c>).
    /// </summary>
    public string? LinkTarget { get; set; }

    /// <summary>
    /// When <see cref="IsSymlink"/> is false: the plain file's full text
    /// (empty if the file did not exist at snapshot time).
    /// </summary>
    public string? Content { get; set; }
}

/// <summary>
/// Privileged resolv.conf ownership for the VPN tunnel: a marker-guarded
/// snapshot-then-own-then-restore lifecycle, with a reconcile path for
/// crash recovery. Testable in memory through <see cref="IResolvFs"/>.
/// </summary>
internal sealed class ResolvConfManager
{
    private const string ResolvConfPath = "/etc/resolv.conf";
    private const string ResolvSnapshotDir = "/var/lib/BrariRia-Endpoint";
    private const string ResolvSnapshotPath = ResolvSnapshotDir + "/vpn-dns-resolv.snapshot.json";
    private const string ResolvConfMarkerPrefix = "# Managed by BrariRia Endpoint VPN";
    private const string ResolvConfMarker = ResolvConfMarkerPrefix + " - do not edit (restored on disconnect)";
    private const int MaxVpnNameservers = 3;

    private readonly IResolvFs _fs;

    internal ResolvConfManager(IResolvFs fs) => _fs = fs;

    internal static ResolvConfManager Real() => new(RealResolvFs.Instance);

    /// <summary>
    /// Snapshot the original (if not already marker-managed), then overwrite
    /// <c>/etc/resolv.conf</c> with our managed content. Best-effort — an I/O
    /// or permission failure is reported via the return value and never
    /// re-thrown.
    /// </summary>
    internal bool Apply(IReadOnlyList<string> nameservers, IReadOnlyList<string> searchDomains, out string error)
    {
        error = string.Empty;
        if ((nameservers == null || nameservers.Count == 0) &&
            (searchDomains == null || searchDomains.Count == 0))
        {
            return true; // nothing to apply — a tunnel with no DNS of its own
        }

        try
        {
            if (!CurrentFileHasMarker())
            {
                CaptureSnapshot();
            }
            WriteManagedResolvConf(nameservers, searchDomains);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            error = $"resolv.conf apply failed (type={exception.GetType().Name})";
            return false;
        }
    }

    /// <summary>
    /// Restore the pre-existing <c>/etc/resolv.conf</c> from the on-disk
    /// snapshot, then clear that snapshot — but only if we still own the
    /// file via the marker guard (see <see cref="CurrentFileHasMarker"/>).
    /// </summary>
    internal void Restore()
    {
        // No snapshot means nothing was ever managed by this tunnel.
        if (!_fs.FileExists(ResolvSnapshotPath)) return;

        if (!CurrentFileHasMarker())
        {
            Console.Error.WriteLine("vpn-dns: resolv.conf ownership lost (marker absent) - leaving it untouched, clearing snapshot");
            DeleteSnapshotBestEffort();
            return;
        }

        try
        {
            var snapshot = ReadSnapshot();
            if (snapshot == null)
            {
                // Unreadable: remove the managed /etc/resolv.conf and set the
                // corrupt snapshot aside for inspection.
                Console.Error.WriteLine("vpn-dns: snapshot unreadable - removing managed resolv.conf, preserving the corrupt snapshot as " + ResolvSnapshotPath + ".corrupt");
                DeleteIfExists(ResolvConfPath);
                PreserveCorruptSnapshot();
                return;
            }

            DeleteIfExists(ResolvConfPath);
            if (snapshot.IsSymlink && snapshot.LinkTarget != null)
            {
                _fs.CreateSymbolicLink(ResolvConfPath, snapshot.LinkTarget);
            }
            else
            {
                AtomicWrite(ResolvConfPath, snapshot.Content ?? string.Empty);
            }

            DeleteSnapshotBestEffort();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            Console.Error.WriteLine($"vpn-dns: resolv.conf restore failed (type={exception.GetType().Name})");
        }
    }

    /// <summary>
    /// Crash-recovery path: if the tunnel is no longer up but we still own
    /// the file via the marker, restore the original now.
    /// </summary>
    internal void Reconcile(bool tunnelUp)
    {
        if (tunnelUp) return; // a live tunnel's DNS is not ours to tear down
        if (!CurrentFileHasMarker()) return;

        Console.Error.WriteLine("vpn-dns: reconcile - marker-managed resolv.conf with no live tunnel, restoring original");
        Restore();
    }

    private void WriteManagedResolvConf(IReadOnlyList<string>? nameservers, IReadOnlyList<string>? searchDomains)
    {
        var builder = new StringBuilder();
        builder.Append(ResolvConfMarker).Append('\n');

        var emitted = 0;
        if (nameservers != null)
        {
            foreach (var nameserver in nameservers)
            {
                if (emitted >= MaxVpnNameservers) break;
                builder.Append("nameserver ").Append(nameserver).Append('\n');
                emitted++;
            }
        }

        if (searchDomains != null && searchDomains.Count > 0)
        {
            builder.Append("search ").Append(string.Join(' ', searchDomains)).Append('\n');
        }

        AtomicWrite(ResolvConfPath, builder.ToString());
    }

    private void CaptureSnapshot()
    {
        var linkTarget = _fs.GetLinkTarget(ResolvConfPath);
        ResolvSnapshot snapshot;
        if (linkTarget != null)
        {
            snapshot = new ResolvSnapshot
            {
                IsSymlink = true,
                LinkTarget = linkTarget,
                Content = null,
            };
        }
        else if (_fs.FileExists(ResolvConfPath))
        {
            snapshot = new ResolvSnapshot
            {
                IsSymlink = false,
                LinkTarget = null,
                Content = _fs.ReadAllText(ResolvConfPath),
            };
        }
        else
        {
            // Absent file — captured as empty content.
            snapshot = new ResolvSnapshot { IsSymlink = false, LinkTarget = null, Content = string.Empty };
        }

        _fs.CreateDirectory(ResolvSnapshotDir);
        // 0700 on the state directory.
        _fs.SetUnixFileMode(ResolvSnapshotDir, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        // Crash-safe write: written to a temp file, fsynced, then atomically
        // renamed into place, so a crash mid-write never leaves a partially
        // flushed snapshot behind as the live file.
        var snapshotJson = JsonSerializer.Serialize(snapshot, ResolvSnapshotJsonContext.Default.ResolvSnapshot);
        AtomicWrite(ResolvSnapshotPath, snapshotJson, UnixFileMode.UserRead | UnixFileMode.UserWrite);
    }

    /// <summary>
    /// Best-effort move of an unreadable snapshot out of the live path — a
    /// plain rename of the already-corrupt file. Never throws on I/O or
    /// permission failures.
    /// </summary>
    private void PreserveCorruptSnapshot()
    {
        try
        {
            _fs.Move(ResolvSnapshotPath, ResolvSnapshotPath + ".corrupt", overwrite: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            Console.Error.WriteLine($"vpn-dns: could not set aside the corrupt snapshot (type={exception.GetType().Name}) - left in place");
        }
    }

    /// <summary>
    /// Reads the on-disk snapshot back, or <see langword="null"/> if it can't
    /// be read or parsed.
    /// </summary>
    private ResolvSnapshot? ReadSnapshot()
    {
        try
        {
            var text = _fs.ReadAllText(ResolvSnapshotPath);
            return JsonSerializer.Deserialize(text, ResolvSnapshotJsonContext.Default.ResolvSnapshot);
        }
        catch (Exception exception) when (exception is IOException or JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// The ownership guard: only a plain file that starts with our marker is
    /// considered ours, so a hand-edit or a replaced file is never clobbered.
    /// </summary>
    private bool CurrentFileHasMarker()
    {
        if (_fs.GetLinkTarget(ResolvConfPath) != null) return false; // a symlink is never ours to write over
        if (!_fs.FileExists(ResolvConfPath)) return false;
        try
        {
            return _fs.ReadAllText(ResolvConfPath).StartsWith(ResolvConfMarkerPrefix, StringComparison.Ordinal);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Crash-safe file replacement: write <paramref name="content"/> to a
    /// temp file in the same directory as the target, fsync it, set its mode,
    /// rename it into place, then fsync the containing directory. A failure
    /// before the rename completes best-effort-deletes the temp file.
    /// </summary>
    private void AtomicWrite(string path, string content, UnixFileMode mode = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.GroupRead | UnixFileMode.OtherRead)
    {
        var tempPath = path + ".uid-tmp";
        var renamed = false;
        try
        {
            _fs.WriteAllTextDurable(tempPath, content);
            _fs.SetUnixFileMode(tempPath, mode);
            _fs.Move(tempPath, path, overwrite: true); // rename() — POSIX-atomic same-dir
            renamed = true;
            _fs.SyncDirectory(Path.GetDirectoryName(path) ?? "/");
        }
        finally
        {
            if (!renamed)
            {
                DeleteBestEffort(tempPath);
            }
        }
    }

    private void DeleteIfExists(string path)
    {
        // A dangling symlink still has a LinkTarget but reports
        // File.Exists == false, so both checks are needed.
        if (_fs.FileExists(path) || _fs.GetLinkTarget(path) != null)
        {
            _fs.Delete(path);
        }
    }

    private void DeleteSnapshotBestEffort() => DeleteBestEffort(ResolvSnapshotPath);

    private void DeleteBestEffort(string path)
    {
        try
        {
            DeleteIfExists(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            Console.Error.WriteLine($"vpn-dns: cleanup of {Path.GetFileName(path)} failed: {exception.GetType().Name}");
        }
    }
}

/// <summary>
/// A best-effort <c>restorecon</c> shell-out.
/// </summary>
internal static class Selinux
{
    private static readonly string[] BinaryPaths =
    [
        "/usr/sbin/restorecon",
        "/sbin/restorecon",
        "restorecon",
    ];

    /// <summary>
    /// Best-effort only: returns whether restorecon reported success. A
    /// restorecon that cannot be launched from any candidate path yields
    /// false.
    /// </summary>
    public static bool Restore(string path)
    {
        foreach (var candidate in BinaryPaths)
        {
            var result = ProcessHelpers.Run(candidate, ["-R", path], 5000);
            if (result.ExitCode == -1 && !result.TimedOut)
            {
                continue; // binary not found / failed to launch at all
            }

            return result.ExitCode == 0;
        }

        return false;
    }
}
