using System;
using System.Diagnostics;
using System.Threading.Tasks;
using MELRAVAN.Common;

namespace MELRAVAN.Avalonia.Platform;

// Asks the StatusNotifierWatcher over `busctl --user get-property` whether a tray host is
// registered; without one the tray icon would be invisible.
internal static class LinuxSystemTrayProbe
{
    internal static async Task<bool> IsTrayAvailableAsync()
    {
        try
        {
            // Process.Start returns null when no process is started, and that case reads as no
            // tray.
            using var proc = Process.Start(new ProcessStartInfo
            {
                FileName = "busctl",
                Arguments = "--user --no-pager get-property org.kde.StatusNotifierWatcher /StatusNotifierWatcher org.kde.StatusNotifierWatcher IsStatusNotifierHostRegistered",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            });
            if (proc is null)
            {
                return false;
            }
            // A non-zero exit (no watcher) reads as tray-unavailable.
            string output = await proc.StandardOutput.ReadToEndAsync();
            await proc.WaitForExitAsync();
            // A registered host prints a boolean reply containing "true". Any other text, or a
            // non-zero exit, means no tray.
            return proc.ExitCode == 0 && output.Contains("true", StringComparison.Ordinal);
        }
        catch (Exception ex)
        {
            // busctl missing or failing reads as "no tray", logged so it is not misdiagnosed.
            Logger.Warn($"LinuxSystemTrayProbe: tray probe failed, assuming no tray: {ex.Message}", "[WINDOW]");
            return false;
        }
    }
}
