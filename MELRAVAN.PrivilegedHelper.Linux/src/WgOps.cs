/*
 * Brings a WireGuard interface up or down on request from JSON input. Up validates the interface
 * name and config text, sanitizes the config, and detects the DNS backend. For backends other than
 * systemd-resolved or resolvconf, Up moves the DNS settings out of the config and applies them
 * itself after wg-quick succeeds, through /etc/resolv.conf or NetworkManager global DNS. Down
 * tears the interface down, undoes both DNS mechanisms and deletes the config. The config file
 * under StateDirectory, named by ConfigPath, is the only state the two calls share. Both always
 * return 0 and report the outcome only through HelperFraming.WriteResult.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace MELRAVAN.PrivilegedHelper.Linux;

internal static class WgOps
{
    /// <summary>
    /// Up recreates this directory with owner-only access (0700) on every call, even when it
    /// already exists.
    /// </summary>
    private const string StateDirectory = "/run/BrariRia-Endpoint/wg";
    /// <summary>
    /// Overall budget for wg-quick up plus its cleanup in Up, and each step is capped by what
    /// remains. For example, if up fails after 40000 ms, down gets min(30000, 15000) = 15000 ms,
    /// and ip link delete gets whatever is left, possibly 0.
    /// </summary>
    private const int HelperTimeoutMs = 55000;
    private const int WgQuickTimeoutMs = 30000;
    private const int WgQuickDownMs = 30000;
    private const int IpLinkDeleteMs = 5000;
    private const string DegradedWarningCode = "VPN DNS not applied";

    /// <summary>
    /// Accepts a letter followed by up to 14 letters, digits, underscores or hyphens, which is 1 to
    /// 15 characters and matches the Linux interface-name limit. The \z anchor also rejects a
    /// trailing newline. "wg0" passes, while "0wg" and "wg/../x" fail, so the name is safe to join
    /// into a file path.
    /// </summary>
    private static readonly Regex InterfaceNameRegex =
        new(@"^[A-Za-z][A-Za-z0-9_-]{0,14}\z", RegexOptions.Compiled);

    /// <summary>
    /// Candidates are tried in order, and the next one is tried only when the previous run returned
    /// exit code -1 without timing out.
    /// </summary>
    private static readonly string[] WgQuickPaths =
    {
        "/usr/bin/wg-quick",
        "/bin/wg-quick",
        "wg-quick",
    };

    private static readonly string[] IpPaths =
    {
        "/sbin/ip",
        "/usr/sbin/ip",
        "/bin/ip",
        "ip",
    };

    /// <summary>
    /// The interface name and a non-empty configText are required. Sanitizer rejection, write
    /// failures and wg-quick failures give a false result, while a DNS-apply failure still gives a
    /// true result with a warning.
    /// </summary>
    public static int Up()
    {
        JsonElement root;
        try
        {
            root = HelperFraming.ReadInputJsonOrEmpty();
        }
        catch (Exception ex)
        {
            HelperFraming.WriteResult(false, "wg-up: malformed input: " + ex.Message);
            return 0;
        }

        // TryGetProperty throws on a non-object element, so arrays, strings and other roots are
        // refused here first.
        if (root.ValueKind != JsonValueKind.Object)
        {
            HelperFraming.WriteResult(false, "wg-up: missing input JSON object");
            return 0;
        }

        if (!TryGetString(root, "interfaceName", out var ifaceName))
        {
            HelperFraming.WriteResult(false, "wg-up: missing interfaceName");
            return 0;
        }

        if (!InterfaceNameRegex.IsMatch(ifaceName))
        {
            HelperFraming.WriteResult(
                false,
                "wg-up: invalid interfaceName '" + ifaceName + "'");
            return 0;
        }

        if (!TryGetString(root, "configText", out var configText) ||
            string.IsNullOrEmpty(configText))
        {
            HelperFraming.WriteResult(false, "wg-up: missing or empty configText");
            return 0;
        }

        TryGetString(root, "siteName", out _);

        string sanitized;
        try
        {
            // Rejection is signalled by ArgumentException only, and any other exception type
            // propagates out of Up.
            sanitized = WgConfigSanitizer.Sanitize(configText);
        }
        catch (ArgumentException ex)
        {
            HelperFraming.WriteResult(
                false,
                "wg-up: config rejected by sanitizer: " + ex.Message);
            return 0;
        }

        var configPath = ConfigPath(ifaceName);

        try
        {
            Directory.CreateDirectory(StateDirectory);
            File.SetUnixFileMode(
                StateDirectory,
                UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            HelperFraming.WriteResult(
                false,
                "wg-up: cannot create " + StateDirectory + ": " + ex.Message);
            return 0;
        }

        var backend = DnsBackendDetector.Detect();
        Console.Error.WriteLine($"wg-up: dns backend={backend}");

        // With systemd-resolved or resolvconf, the DNS lines stay in the config and are left to
        // wg-quick. For None and ActivelyManaged, they are extracted and stripped so the helper
        // can apply them after the tunnel is up.
        var legacyGlobalDns = backend == DnsBackend.SystemdResolved || backend == DnsBackend.Resolvconf;
        var dnsExtracted = false;
        var dnsServers = new System.Collections.Generic.List<string>();
        var dnsSearchDomains = new System.Collections.Generic.List<string>();

        var configToWrite = sanitized;
        if (!legacyGlobalDns)
        {
            dnsExtracted = WgConfigSanitizer.TryExtractDns(
                sanitized,
                out dnsServers,
                out dnsSearchDomains);
            WgConfigSanitizer.TryStripDns(sanitized, out configToWrite);
        }

        // The config must exist at configPath before wg-quick runs, because wg-quick reads it from
        // there.
        if (!TryWriteConfig(configToWrite, configPath, out var writeErrorType))
        {
            HelperFraming.WriteResult(false, "wg-up: cannot write config (type=" + writeErrorType + ")");
            return 0;
        }

        // The deadline starts after the config write, so write time does not count against the
        // budget.
        var deadlineMs = Environment.TickCount64 + HelperTimeoutMs;

        int RemainingMs()
        {
            // The result is clamped at 0, and the difference is at most 55000 ms, so the cast to
            // int cannot overflow.
            return (int)Math.Max(0, deadlineMs - Environment.TickCount64);
        }

        var upResult = RunWgQuick(
            new[] { "up", configPath },
            Math.Min(WgQuickTimeoutMs, RemainingMs()));
        // Exit code -1 without a timeout means no wg-quick candidate ran, so nothing was brought
        // up and only the config needs removing.
        if (upResult.ExitCode == -1 && !upResult.TimedOut)
        {
            DeleteConfigBestEffort(configPath);
            HelperFraming.WriteResult(
                false,
                "wg-up: wg-quick not found (is wireguard-tools installed?)");
            return 0;
        }

        // A failed or timed-out up may leave a partial interface. Down runs first because it needs
        // the config file, then ip link delete, and the config is deleted last.
        if (upResult.TimedOut || upResult.ExitCode != 0)
        {
            // Bounded cleanup: each step only gets what remains of the overall deadline.
            RunWgQuick(
                new[] { "down", configPath },
                Math.Min(WgQuickDownMs, RemainingMs()));
            IpLinkDeleteBestEffort(
                ifaceName,
                Math.Min(IpLinkDeleteMs, RemainingMs()));
            DeleteConfigBestEffort(configPath);
            var failMessage = upResult.TimedOut
                ? "wg-up: wg-quick up timed out"
                : $"wg-up: wg-quick exit={upResult.ExitCode}: {Trim(upResult.Stderr)}";
            HelperFraming.WriteResult(false, failMessage);
            return 0;
        }

        // Plain success applies when DNS was left to wg-quick or the config had no DNS to extract.
        if (legacyGlobalDns || !dnsExtracted)
        {
            HelperFraming.WriteResult(true, "wg-up " + ifaceName + " ok");
            return 0;
        }

        if (backend == DnsBackend.None)
        {
            var resolvManager = ResolvConfManager.Real();
            if (resolvManager.Apply(dnsServers, dnsSearchDomains, out var applyError))
            {
                Console.Error.WriteLine(
                    "wg-up: applied VPN DNS to /etc/resolv.conf (none tier)");
                HelperFraming.WriteResult(true, "wg-up " + ifaceName + " ok");
                return 0;
            }

            Console.Error.WriteLine(
                "wg-up: VPN DNS not applied (" + applyError + "); tunnel up without VPN DNS");
            HelperFraming.WriteResult(true, DegradedSuccessMessage(ifaceName));
            return 0;
        }

        // Only ActivelyManaged reaches this point, since the other three backend values have
        // already returned.
        var nmManager = NmGlobalDnsManager.Real();
        if (nmManager.Apply(dnsServers, dnsSearchDomains, out var nmError))
        {
            Console.Error.WriteLine(
                "wg-up: applied VPN DNS via NetworkManager global-dns (actively-managed tier)");
            HelperFraming.WriteResult(true, "wg-up " + ifaceName + " ok");
            return 0;
        }

        Console.Error.WriteLine(
            "wg-up: VPN DNS not applied (" + nmError + "); tunnel up without VPN DNS");
        HelperFraming.WriteResult(true, DegradedSuccessMessage(ifaceName));
        return 0;
    }

    // Staged write to a temp file, then an atomic rename into place.
    private static bool TryWriteConfig(string content, string configPath, out string errorType)
    {
        errorType = string.Empty;
        // The staging file sits beside the target, so the move is a rename within one directory.
        var staging = configPath + ".tmp";
        var committed = false;
        try
        {
            File.WriteAllText(staging, content, new System.Text.UTF8Encoding(false));
            // Owner-only mode (0600) is set before the move, so the config never appears at
            // configPath with wider permissions.
            File.SetUnixFileMode(staging, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            // Overwrite replaces a config left by an earlier Up for the same interface name.
            File.Move(staging, configPath, overwrite: true);
            committed = true;
            return true;
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            errorType = ex.GetType().Name;
            return false;
        }
        finally
        {
            // The staging file is removed whenever the rename did not happen, including on
            // exceptions not caught above. A failed removal is only logged, so the original error
            // type is still returned.
            if (!committed)
            {
                try
                {
                    File.Delete(staging);
                }
                catch (Exception cleanupEx)
                {
                    Console.Error.WriteLine(
                        "wg-up: tmp cleanup failed: " + cleanupEx.Message);
                }
            }
        }
    }

    /// <summary>
    /// Used together with a true result, which tells callers the tunnel is up even though VPN DNS
    /// was not applied.
    /// </summary>
    internal static string DegradedSuccessMessage(string ifaceName)
    {
        return "wg-up " + ifaceName + " ok (warning: "
            + DegradedWarningCode
            + " - could not apply VPN DNS; using existing system resolvers)";
    }

    public static int Down()
    {
        JsonElement root;
        try
        {
            root = HelperFraming.ReadInputJsonOrEmpty();
        }
        catch (Exception ex)
        {
            HelperFraming.WriteResult(false, "wg-down: malformed input: " + ex.Message);
            return 0;
        }

        if (root.ValueKind != JsonValueKind.Object)
        {
            HelperFraming.WriteResult(false, "wg-down: missing input JSON object");
            return 0;
        }

        if (!TryGetString(root, "interfaceName", out var ifaceName))
        {
            HelperFraming.WriteResult(false, "wg-down: missing interfaceName");
            return 0;
        }

        if (!InterfaceNameRegex.IsMatch(ifaceName))
        {
            HelperFraming.WriteResult(
                false,
                "wg-down: invalid interfaceName '" + ifaceName + "'");
            return 0;
        }

        var configPath = ConfigPath(ifaceName);

        // Without a config file, wg-quick down cannot be run, so any leftover interface is removed
        // directly with ip link delete.
        if (File.Exists(configPath))
        {
            var downResult = RunWgQuick(
                new[] { "down", configPath },
                WgQuickDownMs);
            // Any non-zero exit, including -1 when wg-quick is missing, triggers the ip link
            // fallback, and the three branches only change the log text.
            if (downResult.ExitCode != 0)
            {
                IpLinkDeleteBestEffort(ifaceName, IpLinkDeleteMs);
                if (downResult.ExitCode == -1 && !downResult.TimedOut)
                {
                    Console.Error.WriteLine(
                        "wg-down: wg-quick not found; used ip link delete fallback");
                }
                else if (downResult.TimedOut)
                {
                    Console.Error.WriteLine(
                        "wg-down: wg-quick timed out; used ip link delete fallback");
                }
                else
                {
                    Console.Error.WriteLine(
                        $"wg-down: wg-quick exit={downResult.ExitCode}: {Trim(downResult.Stderr)}; used ip link delete fallback");
                }
            }
        }
        else
        {
            IpLinkDeleteBestEffort(ifaceName, IpLinkDeleteMs);
        }

        // Both DNS undo steps run on every Down, whichever tier Up used, and their results are not
        // checked.
        ResolvConfManager.Real().Restore();
        NmGlobalDnsManager.Real().Remove();

        bool removed;
        try
        {
            // A false return means there was no config, which is still reported as success
            // ("already down").
            removed = DeleteConfig(configPath);
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            HelperFraming.WriteResult(
                false,
                "wg-down: cannot delete config (type=" + ex.GetType().Name + ")");
            return 0;
        }

        HelperFraming.WriteResult(
            true,
            removed
                ? "wg-down " + ifaceName + " ok"
                : "wg-down " + ifaceName + ": no config (already down)");
        return 0;
    }

    internal static string ConfigPath(string ifaceName)
    {
        return Path.Combine(StateDirectory, ifaceName + ".conf");
    }

    /// <summary>
    /// Because WgQuickPaths is non-empty, the initial result is always replaced. Each candidate
    /// gets the full timeoutMs, and if every candidate returns -1, the last result is returned.
    /// </summary>
    private static ProcessHelpers.ProcessResult RunWgQuick(string[] args, int timeoutMs)
    {
        var result = new ProcessHelpers.ProcessResult(-1, string.Empty, "no candidate paths tried", false);

        foreach (var candidate in WgQuickPaths)
        {
            result = ProcessHelpers.Run(candidate, args, timeoutMs);
            if (result.ExitCode != -1 || result.TimedOut)
            {
                return result;
            }
        }

        return result;
    }

    /// <summary>
    /// Every ip candidate gets the full timeoutMs, and scanning stops at the first that ran or
    /// timed out. The outcome is ignored.
    /// </summary>
    private static void IpLinkDeleteBestEffort(string ifaceName, int timeoutMs)
    {
        foreach (var candidate in IpPaths)
        {
            var result = ProcessHelpers.Run(
                candidate,
                new[] { "link", "delete", "dev", ifaceName },
                timeoutMs);
            if (result.ExitCode != -1 || result.TimedOut)
            {
                return;
            }
        }
    }

    private static bool DeleteConfig(string configPath)
    {
        if (!File.Exists(configPath))
        {
            return false;
        }

        File.Delete(configPath);
        return true;
    }

    /// <summary>
    /// Used only on Up's failure paths, so its log line carries the wg-up prefix.
    /// </summary>
    private static void DeleteConfigBestEffort(string configPath)
    {
        try
        {
            DeleteConfig(configPath);
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            // Log only the exception type.
            Console.Error.WriteLine("wg-up: config cleanup failed: " + ex.GetType().Name);
        }
    }

    /// <summary>
    /// Returns false, with value left empty, for an absent property or any non-string kind,
    /// including JSON null.
    /// </summary>
    private static bool TryGetString(JsonElement obj, string property, out string value)
    {
        value = string.Empty;
        if (!obj.TryGetProperty(property, out var element))
        {
            return false;
        }

        if (element.ValueKind != JsonValueKind.String)
        {
            return false;
        }

        var text = element.GetString();
        if (text is null)
        {
            return false;
        }

        value = text;
        return true;
    }

    /// <summary>
    /// Strips only newline, carriage return, space and tab from both ends of wg-quick stderr before
    /// it is put into a message.
    /// </summary>
    private static string Trim(string s)
    {
        return s.Trim('\n', '\r', ' ', '\t');
    }
}
