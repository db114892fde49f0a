using System.Diagnostics;
using System.Globalization;

namespace MELRAVAN.Platform.Linux;

/// <summary>
/// Linux cursor-size environment pinning.
///
/// The X11 cursor size is read once when the UI's cursor objects are created.
/// Setting XCURSOR_SIZE in the process environment beforehand makes that read
/// pick up the desktop's configured size.
///
/// SEMANTICS
///
/// If XCURSOR_SIZE is already set by the user or a launcher, do not override —
/// the operator's preference wins.
///
/// If XCURSOR_SIZE is absent, query <c>xrdb -query</c> for
/// <c>Xcursor.size:</c>, parse it, and pin it. If <c>xrdb</c> is not
/// installed or returns no <c>Xcursor.size</c> line, do nothing.
///
/// Safe to call unconditionally — no-op on non-Linux platforms.
/// </summary>
public static class LinuxCursorEnv
{
    private const string XCursorSizeVar = "XCURSOR_SIZE";
    private const string XrdbBinary = "xrdb";
    private const string XcursorSizeKey = "Xcursor.size:";

    /// <summary>
    /// Ensure XCURSOR_SIZE resolves to the system cursor size before any
    /// X11 cursor construction.
    ///
    /// No-op on non-Linux.
    /// No-op if XCURSOR_SIZE is already present in the environment.
    /// No-op if xrdb is not installed or returns no Xcursor.size line.
    /// </summary>
    public static void EnsureCursorSize()
    {
        if (!OperatingSystem.IsLinux())
        {
            return;
        }

        // An empty variable counts as unset, so it is replaced from X resources.
        if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable(XCursorSizeVar)))
        {
            return;
        }

        try
        {
            // Everything that can throw, including process start, sits inside this try so a
            // failure only logs and leaves the environment untouched.
            var xrdbPath = LinuxProcessUtil.LocateBinary(XrdbBinary);
            if (xrdbPath is null)
            {
                return;
            }

            var xrdbOut = QueryXResources(xrdbPath);
            if (xrdbOut is null)
            {
                return;
            }

            if (!TryParseXcursorSize(xrdbOut, out var size))
            {
                return;
            }

            Environment.SetEnvironmentVariable(XCursorSizeVar, size.ToString(CultureInfo.InvariantCulture));
            // Changes only this process's environment and child processes started afterwards, so
            // it must run before cursors are created.
            MELRAVAN.Common.Logger.Info($"LinuxCursorEnv: pinned {XCursorSizeVar}={size} from {XcursorSizeKey} (XWayland cursor-size race fix)", "[SYSTEM]");
        }
        catch (Exception ex)
        {
            MELRAVAN.Common.Logger.Warn("LinuxCursorEnv: failed to resolve cursor size", ex, "[SYSTEM]");
        }
    }

    /// <summary>
    /// Run <c>xrdb -query</c> and return its standard output, or null if the
    /// process could not be started or did not finish in time.
    /// </summary>
    private static string? QueryXResources(string xrdbPath)
    {
        var psi = new ProcessStartInfo(xrdbPath)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        psi.ArgumentList.Add("-query");

        using var proc = Process.Start(psi);
        if (proc is null)
        {
            return null;
        }

        // Stdout is read to the end before waiting; waiting first could block if xrdb filled the
        // pipe. Stderr is redirected but never read.
        var stdout = proc.StandardOutput.ReadToEnd();
        // Timeout in milliseconds: 2000 for xrdb to exit, then 1000 more after a kill.
        if (!proc.WaitForExit(2000))
        {
            try
            {
                proc.Kill(entireProcessTree: true);
                proc.WaitForExit(1000);
            }
            catch (InvalidOperationException)
            {
                // process exited between Start and Kill — no-op.
            }

            return null;
        }

        return stdout;
    }

    /// <summary>
    /// Parse a line like "Xcursor.size:    12" out of an xrdb -query dump and
    /// return the integer. Whitespace-tolerant; ignores other keys; returns
    /// false when the key is absent or its value is not a positive integer.
    /// </summary>
    internal static bool TryParseXcursorSize(string xrdbOutput, out int size)
    {
        size = 0;
        if (string.IsNullOrEmpty(xrdbOutput))
        {
            return false;
        }

        var lines = xrdbOutput.Split('\n');
        foreach (var raw in lines)
        {
            var line = raw.Trim();
            // Case-insensitive, so "xcursor.size:" also matches.
            if (!line.StartsWith(XcursorSizeKey, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Example: "Xcursor.size:    24" leaves "24", giving size 24.
            var rhs = line.Substring(XcursorSizeKey.Length).Trim();
            if (int.TryParse(rhs, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) && value > 0)
            {
                size = value;
                return true;
            }

            // Only the first matching line is tried; a zero, negative or non-numeric value stops
            // the search instead of trying later lines.
            return false;
        }

        return false;
    }
}
