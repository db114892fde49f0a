using System.Diagnostics;
using MELRAVAN.Common;
using MELRAVAN.Common.Platform;

namespace MELRAVAN.Platform.Linux;

/// <summary>
/// Linux implementation of <see cref="IUrlLauncher"/>. Wraps <c>xdg-open</c>,
/// the freedesktop.org canonical launcher for "open this URL in the user's
/// default handler".
///
/// Argument safety: this launcher does NOT shell out — the URI is appended
/// as a single `ProcessStartInfo.ArgumentList` element, so the argv boundary
/// between `xdg-open` and the URI prevents argv injection.
/// </summary>
public sealed class LinuxUrlLauncher : IUrlLauncher
{
    private const string XdgOpenBinary = "xdg-open";

    /// <summary>
    /// Allowlist of URL schemes the launcher will hand off to xdg-open.
    /// Anything else (javascript:, file:, custom application schemes)
    /// gets logged and dropped.
    /// </summary>
    internal static readonly HashSet<string> AllowedSchemes = new(StringComparer.OrdinalIgnoreCase)
    {
        "http",
        "https",
        "mailto"
    };

    public void Open(string uri)
    {
        // Validation here mirrors IsAllowedScheme. Changes to the rules should be made in both
        // places.
        if (string.IsNullOrWhiteSpace(uri))
        {
            Logger.Warn("LinuxUrlLauncher: refusing to open empty URI", Logger.Tag.SETTINGS);
            return;
        }
        if (!Uri.TryCreate(uri, UriKind.Absolute, out var parsed))
        {
            Logger.Warn("LinuxUrlLauncher: refused malformed URI", Logger.Tag.SETTINGS);
            // URI never logged — operator host details should not leak via logs
            return;
        }
        // The comparison ignores case, so "HTTPS:" is accepted. Only the scheme is logged, never
        // the rest of the URI.
        if (!AllowedSchemes.Contains(parsed.Scheme))
        {
            Logger.Warn("LinuxUrlLauncher: refused unknown scheme " + "'" + parsed.Scheme + "'", Logger.Tag.SETTINGS);
            return;
        }
        try
        {
            var psi = BuildArgs(uri);
            // Disposing only releases the handle and does not stop xdg-open.
            using var proc = Process.Start(psi);
            if (proc is null)
            {
                Logger.Warn("LinuxUrlLauncher: xdg-open Process.Start returned null", Logger.Tag.SETTINGS);
                return;
            }
            // Deliberately do NOT WaitForExit — xdg-open hands the URL to
            // the desktop handler and the browser is not owned by xdg-open.
        }
        catch (Exception ex)
        {
            // URI intentionally not logged — operator host details should
            // not leak via logs.
            Logger.Error("LinuxUrlLauncher: xdg-open invocation failed", ex, Logger.Tag.DEFAULT);
        }
    }

    /// <summary>
    /// Applies the same checks as Open without launching anything.
    /// </summary>
    internal static bool IsAllowedScheme(string uri)
    {
        if (string.IsNullOrWhiteSpace(uri)) return false;
        if (!Uri.TryCreate(uri, UriKind.Absolute, out var parsed)) return false;
        return AllowedSchemes.Contains(parsed.Scheme);
    }

    /// <summary>
    /// Build the xdg-open invocation. Argument is appended through the
    /// <see cref="ProcessStartInfo.ArgumentList"/> collection API so the BCL
    /// emits a single argv element to exec(2) — the URI cannot become a
    /// second compound argument even if it contains spaces or shell-looking
    /// metacharacters. stdout/stderr are redirected so xdg-open output does
    /// not land in the caller's console.
    /// </summary>
    internal static ProcessStartInfo BuildArgs(string uri) => new(XdgOpenBinary)
    {
        RedirectStandardOutput = true,
        RedirectStandardError = true,
        UseShellExecute = false,
        CreateNoWindow = true,
        ArgumentList = { uri ?? string.Empty },
    };

    /// <summary>
    /// Probe for xdg-open on the user's PATH.
    /// </summary>
    internal static bool IsAvailable() => LocateBinary(XdgOpenBinary) is not null;

    /// <summary>
    /// Returns the first PATH entry where the file exists. Whether it is executable is not checked.
    /// </summary>
    internal static string? LocateBinary(string name)
    {
        var path = Environment.GetEnvironmentVariable("PATH");
        if (string.IsNullOrEmpty(path)) return null;
        foreach (var dir in path.Split(System.IO.Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            var candidate = System.IO.Path.Combine(dir, name);
            // Empty PATH entries are skipped, so the current directory is never searched
            // implicitly.
            if (System.IO.File.Exists(candidate)) return candidate;
        }
        return null;
    }
}
