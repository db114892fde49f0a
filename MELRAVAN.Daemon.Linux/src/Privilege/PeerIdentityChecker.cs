using System;
using System.IO;

namespace MELRAVAN.Daemon.Linux.Privilege;

/// <summary>
/// Verifies that a connected UDS peer is the expected UI app binary.
/// Uses /proc/{pid}/exe to resolve the peer's running executable.
///
/// The check is done after the connection is accepted, before any
/// request frame is read.
/// </summary>
internal static class PeerIdentityChecker {
    /// <summary>The only path the UI binary is expected to run from.</summary>
    internal const string DefaultAppExe = "/usr/lib/BrariRia-Endpoint/MELRAVAN.Avalonia";

    // A UI binary replaced on disk after exec reports a path with this suffix.
    private const string DeletedExeSuffix = " (deleted)";

    /// <summary>
    /// Returns true when <paramref name="exePath"/> points to the expected
    /// UI binary. Strips the " (deleted)" suffix for post-upgrade peers.
    /// </summary>
    internal static bool IsAppBinary(string? exePath, string expectedAppExe) {
        // Null means the /proc read failed or the process is gone, and such a peer is never
        // verified.
        if (exePath is null) return false;
        // Only one trailing " (deleted)" is stripped, and the rest must match exactly, with case.
        if (exePath.EndsWith(DeletedExeSuffix, StringComparison.Ordinal))
            exePath = exePath[..^DeletedExeSuffix.Length];
        return string.Equals(exePath, expectedAppExe, StringComparison.Ordinal);
    }

    /// <summary>
    /// Reads the absolute path of the executable for <paramref name="pid"/>
    /// from the /proc filesystem. Returns <c>null</c> if the process has
    /// already exited or the read fails for any reason.
    /// </summary>
    internal static string? ReadExe(int pid) {
        // LinkTarget is null when the path is not a link.
        try {
            var fi = new FileInfo($"/proc/{pid}/exe");
            return fi.LinkTarget;
        } catch (IOException) {
            return null;
        } catch (UnauthorizedAccessException) {
            return null;
        }
    }
}
