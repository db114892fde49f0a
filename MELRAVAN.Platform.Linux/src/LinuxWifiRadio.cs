using System;
using System.Diagnostics;
using MELRAVAN.Common;
using MELRAVAN.Common.Platform;

namespace MELRAVAN.Platform.Linux;

/// <summary>
/// Linux <see cref="IWifiRadio"/> implementation that shells to <c>nmcli</c> (NetworkManager
/// CLI client) for radio-state queries and uses <see cref="LinuxNmDBusEvents"/> for radio-state
/// change notifications.
/// </summary>
public sealed class LinuxWifiRadio : IWifiRadio
{
    private const string NmcliBinary = "nmcli";

    private readonly LinuxNmDBusEvents? _events;

    public event EventHandler? RadioStateChanged;

    /// <summary>Default ctor — no D-Bus event stream.</summary>
    public LinuxWifiRadio() : this(null)
    {
    }

    /// <summary>
    /// Tri-state cache: -1 = unknown, 1 = available, 0 = unavailable. Used to log only on changes.
    /// </summary>
    private int _availability = -1;

    /// <summary>
    /// DI-supplied ctor. Passing null disables the D-Bus event stream.
    /// </summary>
    public LinuxWifiRadio(LinuxNmDBusEvents? events)
    {
        _events = events;

        if (_events != null)
        {
            // The new wireless state is discarded; subscribers must call IsRadioOn to read it.
            _events.WirelessEnabledChanged += _ => RadioStateChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// <see cref="IWifiRadio.IsRadioOn"/>. Returns false when nmcli is missing.
    /// </summary>
    public bool IsRadioOn()
    {
        // The nmcli PATH lookup is repeated on every call, so installing NetworkManager later
        // takes effect without a restart.
        if (!IsAvailable())
            return false;

        try
        {
            string output = RunAndCapture(BuildRadioStateCommand());
            return ParseRadioState(output);
        }
        catch (Exception ex)
        {
            Logger.Warn("LinuxWifiRadio.IsRadioOn nmcli call failed", ex, "[WIFI]");
            return false;
        }
    }

    /// <summary>
    /// <see cref="IWifiRadio.HasInterface"/>. True when <c>nmcli device</c> reports at least one
    /// device of type <c>wifi</c>. Returns false when nmcli is missing.
    /// </summary>
    public bool HasInterface()
    {
        if (!IsAvailable())
            return false;

        try
        {
            string output = RunAndCapture(BuildDevicesCommand());
            return ParseHasInterface(output);
        }
        catch (Exception ex)
        {
            Logger.Warn("LinuxWifiRadio.HasInterface nmcli call failed", ex, "[WIFI]");
            return false;
        }
    }

    /// <summary>
    /// <see cref="IWifiRadio.TurnOnWifi"/>. Best-effort "nmcli radio wifi on" with a short
    /// timeout guard — if the subprocess does not exit within 5 s, we kill it. Errors are
    /// logged and swallowed.
    /// </summary>
    public void TurnOnWifi()
    {
        if (!IsAvailable())
            return;

        try
        {
            using Process? process = Process.Start(BuildTurnOnCommand());
            if (process == null)
            {
                Logger.Warn("LinuxWifiRadio.TurnOnWifi: Process.Start returned null", "[WIFI]");
                return;
            }

            // A timeout here is not reported as an error; the radio may or may not have switched
            // on.
            if (!process.WaitForExit(5000))
            {
                try
                {
                    // The whole tree is killed so children of nmcli don't outlive it; the 2000 ms
                    // wait then reaps it.
                    process.Kill(entireProcessTree: true);
                    process.WaitForExit(2000);
                }
                catch (Exception killEx)
                {
                    Logger.Warn("LinuxWifiRadio.TurnOnWifi: nmcli kill failed", killEx, "[WIFI]");
                }
            }
        }
        catch (Exception ex)
        {
            Logger.Error("LinuxWifiRadio.TurnOnWifi nmcli invocation failed", ex, "[WIFI]");
        }
    }

    /// <summary>
    /// <inheritdoc cref="IWifiRadio.RegisterNotification"/>. Starts the D-Bus event stream when a
    /// <see cref="LinuxNmDBusEvents"/> instance was injected; no-op when events == null so the
    /// parameterless ctor keeps working for standalone use.
    /// </summary>
    public void RegisterNotification()
    {
        if (_events == null || _events.IsStarted) return;
        // The returned task is not awaited, so startup failures don't reach the caller, and
        // IsStarted alone guards against a second start.
        _events.StartAsync();   // fire-and-forget
    }

    /// <summary>
    /// True when <c>nmcli</c> is discoverable via <c>PATH</c>. Logs only when the result changes.
    /// </summary>
    private bool IsAvailable()
    {
        bool currentlyAvailable = LinuxProcessUtil.LocateBinary(NmcliBinary) != null;

        int newValue = currentlyAvailable ? 1 : 0;
        if (newValue != _availability)
        {
            if (newValue == 0)
            {
                Logger.Warn("LinuxWifiRadio: nmcli not found in PATH; wifi-radio queries will return defaults (install network-manager / NetworkManager to enable)", "[WIFI]");
            }
            else if (_availability == 0)
            {
                Logger.Info("LinuxWifiRadio: nmcli is now available", "[WIFI]");
            }
            _availability = newValue;
        }

        return currentlyAvailable;
    }

    // ---------------------------------------------------------------
    // Command builders
    // ---------------------------------------------------------------

    internal static ProcessStartInfo BuildRadioStateCommand()
    {
        ProcessStartInfo psi = NewPsi();
        psi.ArgumentList.Add("radio");
        psi.ArgumentList.Add("wifi");
        return psi;
    }

    internal static ProcessStartInfo BuildDevicesCommand()
    {
        ProcessStartInfo psi = NewPsi();
        psi.ArgumentList.Add("-t");             // terse (colon separated, one per line)
        psi.ArgumentList.Add("-f");
        psi.ArgumentList.Add("TYPE");           // only show the TYPE column
        psi.ArgumentList.Add("device");
        return psi;
    }

    internal static ProcessStartInfo BuildTurnOnCommand()
    {
        ProcessStartInfo psi = NewPsi();
        psi.ArgumentList.Add("radio");
        psi.ArgumentList.Add("wifi");
        psi.ArgumentList.Add("on");
        return psi;
    }

    /// <summary>
    /// Parse <c>nmcli radio wifi</c> output. The first line that is exactly <c>enabled</c> or
    /// <c>disabled</c> decides; anything else is skipped.
    /// </summary>
    internal static bool ParseRadioState(string? output)
    {
        if (string.IsNullOrEmpty(output))
            return false;

        // Splitting on '\n' with Trim also handles "\r\n" endings; blank lines are skipped so
        // leading whitespace doesn't decide the result.
        foreach (string raw in output.Split('\n', StringSplitOptions.None))
        {
            string line = raw.Trim();
            if (line.Length == 0)
                continue;
            if (string.Equals(line, "enabled", StringComparison.OrdinalIgnoreCase))
                return true;
            if (string.Equals(line, "disabled", StringComparison.OrdinalIgnoreCase))
                return false;
        }

        // Output with neither word, including unexpected text, is treated as radio off.
        return false;
    }

    /// <summary>
    /// Parse <c>nmcli -t -f TYPE device</c> output. Look for any line that is exactly
    /// <c>wifi</c>; NetworkManager emits one line per device so the match is reliable.
    /// </summary>
    internal static bool ParseHasInterface(string? output)
    {
        if (string.IsNullOrEmpty(output))
            return false;

        foreach (string raw in output.Split('\n', StringSplitOptions.None))
        {
            // Terse TYPE output is one bare type per line, so exact match avoids hits on types
            // like "wifi-p2p".
            if (string.Equals(raw.Trim(), "wifi", StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    private static ProcessStartInfo NewPsi()
    {
        return new ProcessStartInfo(NmcliBinary)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            // nmcli is locale sensitive — pin the locale so a translated "enabled"/"disabled"
            // never slips through and trips the parser.
            Environment = { ["LANG"] = "C", ["LC_ALL"] = "C" }
        };
    }

    private static string RunAndCapture(ProcessStartInfo psi)
    {
        using Process? process = Process.Start(psi);
        if (process == null)
            return string.Empty;

        // Stdout is read to the end before waiting, so a full pipe can't block nmcli; this read
        // itself has no timeout.
        string stdout = process.StandardOutput.ReadToEnd();
        // A timeout discards any partial output and returns empty, which the parsers read as off
        // or no interface.
        if (!process.WaitForExit(5000))
        {
            try
            {
                // Standard error is redirected but never read; nmcli writing a lot there could
                // stall until this kill.
                process.Kill(entireProcessTree: true);
                process.WaitForExit(2000);
            }
            catch (InvalidOperationException)
            {
                // Process already exited between the WaitForExit timeout check and the
                // Kill call.
            }
            catch (Exception killEx)
            {
                Logger.Warn("LinuxWifiRadio.RunAndCapture kill failed", killEx, "[WIFI]");
            }

            return string.Empty;
        }

        return stdout;
    }

}
