using System;
using System.Diagnostics;
using MELRAVAN.Common;
using MELRAVAN.Common.Platform;
using MELRAVAN.Feature.Unas;

namespace MELRAVAN.Platform.Linux;

/// <summary>
/// Opens an already-mounted SMB share in the desktop's file manager by handing
/// the mount's <c>smb://</c> URL, as reported by the registered mount service, to
/// <c>xdg-open</c>.
///
/// <para>Failure cases:</para>
/// <list type="number">
///   <item>Share is not currently mounted — caller receives <c>false</c>.</item>
///   <item><c>xdg-open</c> exits with non-zero — the wrapper returns <c>false</c>.</item>
///   <item><c>xdg-open</c> cannot be spawned — caught locally, logged at WARN,
///   returns <c>false</c>.</item>
/// </list>
/// </summary>
internal sealed class LinuxFileExplorerLauncher : IFileExplorerLauncher
{
    private const string XdgOpen = "xdg-open";
    private const int XdgWaitMs = 5_000;

    public bool Open(string ip, string shareName)
    {
        // Reject an invalid ip or share name before resolving the mount URL.
        if (!UncSafety.IsValidIpv4Literal(ip))
        {
            // Rejects through UncSafety, and false is still returned to the caller.
            UncSafety.RejectIp(ip);
            return false;
        }
        if (!UncSafety.IsValidShareName(shareName))
        {
            UncSafety.RejectShareName(shareName);
            return false;
        }

        IDriveMountService mounts = PlatformServices.MountService;
        if (mounts is null)
        {
            Logger.Warn(Logger.UnasLogger, $"LinuxFileExplorerLauncher.Open aborted - no MountService registered (ip='{ip}' share='{shareName}')", "[UNAS]");
            return false;
        }

        // Only mounts already listed by gio are opened; this method never mounts anything.
        string url = mounts.GetMountedFileManagerUrl(ip, shareName);
        if (string.IsNullOrEmpty(url))
        {
            Logger.Info(Logger.UnasLogger, $"LinuxFileExplorerLauncher.Open: share not mounted yet (ip='{ip}' share='{shareName}')", "[UNAS]");
            return false;
        }

        try
        {
            ProcessStartInfo psi = new(XdgOpen)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
            };

            // Passed as a single argument; no shell is involved.
            psi.ArgumentList.Add(url);

            using Process proc = Process.Start(psi);
            if (proc is null)
            {
                Logger.Warn(Logger.UnasLogger, $"LinuxFileExplorerLauncher.Open: Process.Start returned null for xdg-open", "[UNAS]");
                return false;
            }

            // Bounded wait; an xdg-open still running afterwards is left running and treated as success.
            if (!proc.WaitForExit(XdgWaitMs))
            {
                Logger.Warn(Logger.UnasLogger, $"LinuxFileExplorerLauncher.Open: xdg-open did not exit within {XdgWaitMs}ms; leaving it running", "[UNAS]");
                return true;
            }

            // A quick non-zero exit from xdg-open, such as no handler for smb URLs, is reported as
            // failure.
            return proc.ExitCode == 0;
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            // xdg-open missing / not on PATH / not executable.
            Logger.Warn(Logger.UnasLogger, $"LinuxFileExplorerLauncher.Open: xdg-open spawn failed for url='{url}': {ex.Message}", "[UNAS]");
            return false;
        }
        catch (Exception ex)
        {
            Logger.Warn(Logger.UnasLogger, $"LinuxFileExplorerLauncher.Open: error for url='{url}': {ex.Message}", "[UNAS]");
            return false;
        }
    }
}
