using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json.Nodes;

namespace MELRAVAN.PrivilegedHelper.Linux;

/// <summary>
/// Privileged split-tunnel operations. This helper runs AS ROOT and performs
/// the two permit-gated primitives (NOT a CLI-runner):
///
///   1. utunnel is launched DIRECTLY as a child process: no shell, no
///      string-interpolated argv. Arguments reach utunnel's main() verbatim.
///   2. The config (stdin JSON field `utunnelConfig`) is sanitized before it is
///      accepted, and any log.* path that remains must resolve into the
///      invoking user's log directory (~/.local/state/BrariRia-Endpoint/log,
///      derived from PKEXEC_UID). A symlink target, or a target whose parent
///      directory does not resolve to that directory, is rejected. The check
///      resolves the parent directory (standing in for not-yet-created files).
///   3. utunnel's pid is written to /run/BrariRia-Endpoint/utunnel.pid. split-down
///      terminates the agent (SIGTERM, then SIGKILL only after comm
///      verification confirms it is still utunnel).
/// </summary>
internal static class SplitOps
{
    /// <summary>
    /// Candidates are tried in order; a -1 exit that is not a timeout is treated as "binary absent"
    /// and moves on to the next entry, so the bare name is only reached through PATH when both
    /// absolute paths fail.
    /// </summary>
    private static readonly string[] GetentPaths = { "/usr/bin/getent", "/bin/getent", "getent" };

    // Path fields inside the config's `log` object that name the stdout-log
    // and stderr-log files; RejectUnsafeLogPaths refuses a config that points
    // them at an unsafe location.
    private static readonly string[] LogPathFields = { "output", "stderr_redirect_path" };

    internal static string AgentNotFoundMessage(string agentPath)
        => "split-up: agent binary not found at " + agentPath + " (packaging not installed?)";

    public static int Up()
    {
        // ── 1. Validate input ──────────────────────────────────────────────
        System.Text.Json.JsonElement input;
        // Every failure path still returns 0; success or failure reaches the caller only through
        // the WriteResult payload, not the exit code.
        try { input = HelperFraming.ReadInputJsonOrEmpty(); }
        catch (Exception ex) { HelperFraming.WriteResult(false, "split-up: malformed input: " + ex.Message); return 0; }

        if (input.ValueKind != System.Text.Json.JsonValueKind.Object)
        {
            HelperFraming.WriteResult(false, "split-up: missing input JSON object");
            return 0;
        }
        if (!input.TryGetProperty("utunnelConfig", out var configEl) || configEl.ValueKind != System.Text.Json.JsonValueKind.String)
        {
            HelperFraming.WriteResult(false, "split-up: missing utunnelConfig");
            return 0;
        }

        // The ValueKind check above guarantees a string, so GetString cannot return null here.
        string configJson = configEl.GetString()!;
        if (string.IsNullOrEmpty(configJson))
        {
            HelperFraming.WriteResult(false, "split-up: empty utunnelConfig");
            return 0;
        }

        try
        {
            // Sanitize runs first and the containment check runs on its output, so the log paths
            // that are checked are exactly the ones written to config.json.
            string? allowedLogDir = ResolveUserLogDir();
            configJson = SplitConfigSanitizer.Sanitize(configJson, allowedLogDir);
            RejectUnsafeLogPaths(configJson, allowedLogDir);
        }
        catch (Exception ex) { HelperFraming.WriteResult(false, "split-up: " + ex.Message); return 0; }

        // ── 2. Validate utunnel binary ──────────────────────────────────────
        if (!File.Exists("/usr/lib/BrariRia-Endpoint/utunnel"))
        {
            HelperFraming.WriteResult(false, AgentNotFoundMessage("/usr/lib/BrariRia-Endpoint/utunnel"));
            return 0;
        }

        // ── 3. Terminate any existing agent ─────────────────────────────────
        TerminateExistingAgent();

        // ── 4. Create /run/BrariRia-Endpoint/utunnel with root:root 0700 ───────
        try
        {
            // CreateDirectory also creates the parent, so the 0755 mode on /run/BrariRia-Endpoint
            // is set explicitly rather than left to the umask, and only the utunnel subdirectory
            // is narrowed to 0700.
            Directory.CreateDirectory("/run/BrariRia-Endpoint/utunnel");
            File.SetUnixFileMode("/run/BrariRia-Endpoint", UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute
                | UnixFileMode.GroupRead | UnixFileMode.GroupExecute | UnixFileMode.OtherRead | UnixFileMode.OtherExecute);
            File.SetUnixFileMode("/run/BrariRia-Endpoint/utunnel", UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }
        catch (Exception ex) { HelperFraming.WriteResult(false, "split-up: cannot create /run/BrariRia-Endpoint/utunnel: " + ex.Message); return 0; }

        // ── 5. Atomically write config.json (tmp + rename), mode 0600 ──────
        string tmpConfigPath = "/run/BrariRia-Endpoint/utunnel/config.json.tmp";
        bool configMoved = false;
        try
        {
            // The tmp file sits in the same directory as config.json, so the Move below is a
            // rename within one filesystem and readers never see a half-written config.
            File.WriteAllText(tmpConfigPath, configJson, new UTF8Encoding(false));
            // The mode is narrowed before the rename, so config.json is never visible at a wider
            // mode.
            File.SetUnixFileMode(tmpConfigPath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            File.Move(tmpConfigPath, "/run/BrariRia-Endpoint/utunnel/config.json", overwrite: true);
            configMoved = true;
        }
        catch (Exception ex) { HelperFraming.WriteResult(false, "split-up: cannot write /run/BrariRia-Endpoint/utunnel/config.json: " + ex.Message); return 0; }
        finally
        {
            // The finally block also runs after the catch has already returned, so a failed write
            // never leaves a stray config.json.tmp behind.
            if (!configMoved)
            {
                try { File.Delete(tmpConfigPath); }
                catch (Exception cleanupEx)
                {
                    Console.Error.WriteLine("split-up: tmp file cleanup failed: " + cleanupEx.Message);
                }
            }
        }

        // ── 6. Launch utunnel directly (NO SHELL, NO STRING INTERPOLATION) ──
        // Arguments are passed as an argv array: "run" then -c <config>.
        int utunnelPid;
        try
        {
            utunnelPid = ProcessHelpers.StartDetached(
                "/usr/lib/BrariRia-Endpoint/utunnel",
                new[] { "run", "-c", "/run/BrariRia-Endpoint/utunnel/config.json" },
                "/run/BrariRia-Endpoint/utunnel");
        }
        catch (Exception ex) { HelperFraming.WriteResult(false, "split-up: spawn failed: " + ex.Message); return 0; }

        // ── 7. PID file ──────────────────────────────────────────────────────
        string pidTmp = "/run/BrariRia-Endpoint/utunnel.pid.tmp";
        bool pidMoved = false;
        try
        {
            // The pid file is written only after the spawn succeeds, so a pid file always names a
            // process that this helper started.
            File.WriteAllText(pidTmp, utunnelPid.ToString());
            File.SetUnixFileMode(pidTmp, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.GroupRead | UnixFileMode.OtherRead);
            File.Move(pidTmp, "/run/BrariRia-Endpoint/utunnel.pid", overwrite: true);
            pidMoved = true;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("split-up: pid file write failed, terminating spawned agent: " + ex.Message);
            // With no pid file, Down could not find this agent later, so it is sent SIGTERM (15)
            // now instead of being left running untracked.
            ProcessHelpers.Kill(utunnelPid, 15);
            HelperFraming.WriteResult(false, "split-up: pid file write failed: " + ex.Message);
            return 0;
        }
        finally
        {
            if (!pidMoved)
            {
                try { File.Delete(pidTmp); }
                catch (Exception cleanupEx)
                {
                    Console.Error.WriteLine("split-up: pid tmp cleanup failed: " + cleanupEx.Message);
                }
            }
        }

        HelperFraming.WriteResult(true, $"split-up ok (pid={utunnelPid})");
        return 0;
    }

    // ── split-up post-spawn helpers ─────────────────────────────────────────

    // The unprivileged invoking user's uid (PKEXEC_UID) resolved to an allowed
    // log directory under $HOME. null when it cannot be resolved safely
    // (getent failed, HOME not an absolute resolvable path, or any component
    // along it is a symlink), in which case any kept log target is rejected.
    private static string? ResolveUserLogDir()
    {
        try
        {
            string? home;
            string? pkexecUid = Environment.GetEnvironmentVariable("PKEXEC_UID");
            if (!string.IsNullOrEmpty(pkexecUid))
            {
                // A non-numeric PKEXEC_UID yields null here instead of falling back to HOME, so
                // the log dir is unresolvable and any kept log path is rejected.
                home = IsAllDigits(pkexecUid) ? LookupHome(pkexecUid) : null;
            }
            else
            {
                // HOME is read only when PKEXEC_UID is unset or empty.
                home = Environment.GetEnvironmentVariable("HOME");
            }
            if (string.IsNullOrEmpty(home) || !Path.IsPathRooted(home)) return null;
            // The symlink walk starts below $HOME; the home path itself is only required to be
            // absolute.
            if (HasSymlinkComponentUnderHome(home)) return null;
            string candidate = Path.Combine(home, ".local/state/BrariRia-Endpoint/log");
            // A vanished dir re-resolves to null.
            return ProcessHelpers.ResolveRealPath(candidate) != null ? candidate : null;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("split-up: user log dir resolution failed: " + ex.Message);
            return null;
        }
    }

    // Walks every component of the log subdir under $HOME and refuses the
    // candidate when any is a symlink.
    private static bool HasSymlinkComponentUnderHome(string home)
    {
        string current = home;
        foreach (string component in ".local/state/BrariRia-Endpoint/log".Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            // Each prefix is checked in turn: for "/home/u", first "/home/u/.local", then
            // ".../state", and so on down to ".../log".
            current = Path.Combine(current, component);
            if (ProcessHelpers.IsSymlink(current))
            {
                Console.Error.WriteLine("split-up: refusing symlinked component in user log dir path");
                return true;
            }
        }
        return false;
    }

    // Reject a config that still points a log sink at an unsafe location.
    //
    // A log target is acceptable only when it demonstrably names a path inside
    // the invoking user's log dir. Rejected:
    //   * any symlink target,
    //   * a target whose real parent directory is not the real user log
    //     directory, including when the allowed dir is unresolvable
    //     (null -> fail closed).
    private static void RejectUnsafeLogPaths(string configJson, string? allowedLogDir)
        => RejectUnsafeLogPaths(configJson, allowedLogDir, ProcessHelpers.IsSymlink, ProcessHelpers.ResolveRealPath);

    // The resolvers are injectable so the containment/symlink logic can be
    // exercised against fixed inputs.
    internal static void RejectUnsafeLogPaths(string configJson, string? allowedLogDir,
        Func<string, bool> isSymlink, Func<string, string?> resolveRealPath)
    {
        var root = JsonNode.Parse(configJson) as JsonObject;
        if (root == null || root["log"] is not JsonObject logObj) return;

        foreach (string field in LogPathFields)
        {
            if (logObj[field] is JsonValue valNode
                && valNode.TryGetValue<string>(out string? logPath)
                && !string.IsNullOrEmpty(logPath))
            {
                // Checked before the allowed-dir test, so a symlinked log target is rejected even
                // when no log directory could be resolved.
                if (isSymlink(logPath))
                    throw new ArgumentException("log." + field + " is a symlink - rejected as invalid config");
                if (allowedLogDir == null)
                    throw new ArgumentException("log." + field + " kept without an allowed log dir - rejected as invalid config");

                // The target may not exist yet, so resolve the PARENT directory
                // through realpath instead: its real path must be the same real
                // path as the allowed dir.
                string? parent = ParentDirectory(logPath);
                // A bare relative name such as "out.log" has no parent, so it falls through to the
                // mismatch throw and is never accepted.
                string? parentReal = parent == null ? null : resolveRealPath(parent);
                string? allowedReal = resolveRealPath(allowedLogDir);
                // Both sides are compared after realpath with ordinal case, so "/home/u/x/../log"
                // and "/home/u/log" compare equal, while a differently cased path does not.
                if (parentReal == null || allowedReal == null
                    || !string.Equals(parentReal, allowedReal, StringComparison.Ordinal))
                    throw new ArgumentException("log." + field + " does not resolve into the allowed log directory - rejected as invalid config");
            }
        }
    }

    // Directory component of a POSIX path, or null for a bare relative name.
    // "/a/b/c.log" -> "/a/b"; "/c.log" -> "/"; "c.log" -> null.
    internal static string? ParentDirectory(string path)
    {
        int slash = path.LastIndexOf('/');
        if (slash < 0) return null;
        return slash == 0 ? "/" : path.Substring(0, slash);
    }

    private static bool IsAllDigits(string s)
    {
        if (s.Length == 0) return false;
        foreach (char c in s)
            if (c < '0' || c > '9') return false;
        return true;
    }

    private static string? LookupHome(string uid)
    {
        foreach (string getent in GetentPaths)
        {
            ProcessHelpers.ProcessResult result = ProcessHelpers.Run(getent, new[] { "passwd", uid }, timeoutMs: 5000);
            // An exit code of -1 that is not a timeout is read as "binary not found"; any other
            // failure, including a real non-zero getent exit, stops the search with null.
            if (result.ExitCode == -1 && !result.TimedOut) continue; // binary absent — try next path
            if (result.TimedOut || result.ExitCode != 0) return null;
            string[] lines = result.Stdout.Split('\n', StringSplitOptions.RemoveEmptyEntries);
            if (lines.Length == 0) return null;
            string[] fields = lines[0].Split(':');
            // Home is the sixth passwd field, e.g. "u:x:1000:1000::/home/u:/bin/sh" gives
            // "/home/u"; a line with fewer than 7 fields is refused.
            return fields.Length >= 7 && fields[5].Length > 0 ? fields[5] : null;
        }
        return null;
    }

    public static int Down()
    {
        // Drain stdin best-effort: the wrapper sends no payload for split-down.
        try { HelperFraming.ReadInputJsonOrEmpty(); }
        catch (Exception ex) { Console.Error.WriteLine("split-down: stdin drain warning: " + ex.Message); }

        if (!File.Exists("/run/BrariRia-Endpoint/utunnel.pid"))
        {
            HelperFraming.WriteResult(true, "split-down: no pid file (already down)");
            return 0;
        }

        int pid;
        try
        {
            string raw = File.ReadAllText("/run/BrariRia-Endpoint/utunnel.pid").Trim();
            // A pid of 0 or below is refused because kill treats those values as process groups,
            // not a single process.
            if (!int.TryParse(raw, out pid) || pid <= 0)
            {
                Console.Error.WriteLine("split-down: malformed pid file content: '" + raw + "'");
                File.Delete("/run/BrariRia-Endpoint/utunnel.pid");
                HelperFraming.WriteResult(true, "split-down: malformed pid file (cleared)");
                return 0;
            }
        }
        catch (Exception ex) { HelperFraming.WriteResult(false, "split-down: pid file read failed: " + ex.Message); return 0; }

        (bool ok, string message) = TerminateAgent(pid);
        // Both files are removed even when termination fails, so a later split-up starts from a
        // clean state.
        TryDelete("/run/BrariRia-Endpoint/utunnel.pid");
        TryDelete("/run/BrariRia-Endpoint/utunnel/config.json");

        HelperFraming.WriteResult(ok, message);
        return 0;
    }

    // ── termination helpers ─────────────────────────────────────────────────

    private static (bool ok, string message) TerminateAgent(int pid)
    {
        if (!ProcessHelpers.IsProcessAlive(pid))
            return (true, $"split-down: pid {pid} already exited");
        // The comm check guards against signalling an unrelated process that has reused a stale
        // pid.
        if (!ProcessHelpers.IsProcessComm(pid, "utunnel"))
            return (false, $"split-down: pid {pid} comm mismatch (recycled?), refusing to signal");

        if (ProcessHelpers.Kill(pid, 15) != 0)
            return (false, $"split-down: kill SIGTERM pid={pid} failed (errno={Marshal.GetLastWin32Error()})");

        const int sigtermWaitMs = 5000;
        const int pollIntervalMs = 100;
        // Polls every 100 ms for up to 5000 ms, i.e. at most 50 liveness checks before escalating.
        for (int waited = 0; waited < sigtermWaitMs; waited += pollIntervalMs)
        {
            if (!ProcessHelpers.IsProcessAlive(pid))
                return (true, $"split-down: pid {pid} terminated cleanly");
            Thread.Sleep(pollIntervalMs);
        }

        // Re-verify comm before SIGKILL so a recycled PID is never clobbered.
        if (!ProcessHelpers.IsProcessComm(pid, "utunnel"))
            return (false, $"split-down: pid {pid} alive but comm mismatch after SIGTERM, not escalating to SIGKILL");

        ProcessHelpers.Kill(pid, 9);
        // This is a short grace period so the kernel can reap the process before liveness is
        // re-read.
        Thread.Sleep(500);
        bool dead = !ProcessHelpers.IsProcessAlive(pid);
        return (dead, dead ? $"split-down: pid {pid} terminated via SIGKILL" : $"split-down: pid {pid} survived SIGKILL");
    }

    private static void TerminateExistingAgent()
    {
        if (!File.Exists("/run/BrariRia-Endpoint/utunnel.pid")) return;
        try
        {
            string raw = File.ReadAllText("/run/BrariRia-Endpoint/utunnel.pid").Trim();
            if (!int.TryParse(raw, out int pid) || pid <= 0)
            {
                File.Delete("/run/BrariRia-Endpoint/utunnel.pid");
                return;
            }
            if (ProcessHelpers.IsProcessAlive(pid) && ProcessHelpers.IsProcessComm(pid, "utunnel"))
            {
                Console.Error.WriteLine($"split-up: existing agent pid={pid} found, terminating before respawn");
                // The result is ignored; the pid file is deleted and spawning goes ahead even if
                // the old agent survives.
                TerminateAgent(pid);
            }
            File.Delete("/run/BrariRia-Endpoint/utunnel.pid");
        }
        catch (Exception ex) { Console.Error.WriteLine("split-up: existing-agent cleanup failed: " + ex.Message); }
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (Exception ex) { Console.Error.WriteLine($"unlink {path} failed: {ex.Message}"); }
    }
}
