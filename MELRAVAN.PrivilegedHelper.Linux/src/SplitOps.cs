using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;

namespace MELRAVAN.PrivilegedHelper.Linux;

internal static class SplitOps
{
    // Candidate locations for getent, tried in order. The bare name at the end
    // falls back to a PATH lookup as a last resort.
    private static readonly string[] GetentPaths = new[] { "/usr/bin/getent", "/bin/getent", "getent" };

    internal static string AgentNotFoundMessage(string agentPath) =>
        $"split-up: agent binary not found at {agentPath} (packaging not installed?)";

    /// <summary>
    /// Order matters: validate and sanitize, check the agent binary, stop any previous agent, write
    /// the config, spawn, then record the pid. This always returns 0; the outcome is carried only
    /// by the WriteResult payload.
    /// </summary>
    public static int Up()
    {
        JsonElement inputObj;
        try
        {
            inputObj = HelperFraming.ReadInputJsonOrEmpty();
        }
        catch (Exception e)
        {
            HelperFraming.WriteResult(false, "split-up: malformed input: " + e.Message);
            return 0;
        }

        if (inputObj.ValueKind != JsonValueKind.Object)
        {
            HelperFraming.WriteResult(false, "split-up: missing input JSON object");
            return 0;
        }

        // utunnelConfig must be a JSON string holding the whole config document, not a nested
        // object; the sanitizer parses it a second time.
        if (!inputObj.TryGetProperty("utunnelConfig", out var configEl) || configEl.ValueKind != JsonValueKind.String)
        {
            HelperFraming.WriteResult(false, "split-up: missing utunnelConfig");
            return 0;
        }
        var config = configEl.GetString();
        if (string.IsNullOrEmpty(config))
        {
            HelperFraming.WriteResult(false, "split-up: empty utunnelConfig");
            return 0;
        }

        try
        {
            // Resolve the user's log dir (~/.local/state/BrariRia-Endpoint/log)
            // from the pkexec-provided UID. Null is safe - sanitizer then
            // drops log.output and the agent does not log to a file.
            config = SplitConfigSanitizer.Sanitize(config, ResolveUserLogDir());
        }
        catch (Exception e)
        {
            HelperFraming.WriteResult(false, "split-up: " + e.Message);
            return 0;
        }

        // Down and TerminateExistingAgent repeat these same paths, and the spawn arguments repeat
        // configPath, so a change here must be made in every copy.
        const string runDir = "/run/BrariRia-Endpoint/utunnel";
        const string configPath = runDir + "/config.json";
        const string agentPath  = "/usr/lib/BrariRia-Endpoint/utunnel";
        const string pidPath    = "/run/BrariRia-Endpoint/utunnel.pid";
        const string pidTmpPath = pidPath + ".tmp";

        // Existence check runs AFTER sanitize/payload validation but BEFORE
        // any FS writes or TerminateExistingAgent - a missing agent binary
        // must not tear down a healthy live agent over a packaging error.
        if (!System.IO.File.Exists(agentPath))
        {
            HelperFraming.WriteResult(false, AgentNotFoundMessage(agentPath));
            return 0;
        }

        TerminateExistingAgent();

        try
        {
            System.IO.Directory.CreateDirectory(runDir);
            // The parent gets 0755 so others can traverse it and read the pid file. The utunnel
            // dir gets 0700 because the config holds private keys.
            System.IO.File.SetUnixFileMode("/run/BrariRia-Endpoint", UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute | UnixFileMode.GroupRead | UnixFileMode.GroupExecute | UnixFileMode.OtherRead | UnixFileMode.OtherExecute);
            System.IO.File.SetUnixFileMode(runDir, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }
        catch (Exception e)
        {
            HelperFraming.WriteResult(false, "split-up: cannot create /run/BrariRia-Endpoint/utunnel: " + e.Message);
            return 0;
        }

        var configTmpPath = configPath + ".tmp";
        var configTmpKept = false;
        try
        {
            // The config is written to a temp file, set to 0600, then renamed over the target, so
            // the agent never reads a half-written config.
            System.IO.File.WriteAllText(configTmpPath, config, new UTF8Encoding(false));
            System.IO.File.SetUnixFileMode(configTmpPath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            System.IO.File.Move(configTmpPath, configPath, overwrite: true);
            // This is set only after the rename succeeds. On any earlier failure, the finally
            // block removes the leftover temp file.
            configTmpKept = true;
        }
        catch (Exception e)
        {
            HelperFraming.WriteResult(false, "split-up: cannot write " + configPath + ": " + e.Message);
            return 0;
        }
        finally
        {
            if (!configTmpKept)
            {
                try { System.IO.File.Delete(configTmpPath); }
                catch (Exception cleanupErr)
                {
                    Console.Error.WriteLine("split-up: tmp file cleanup failed: " + cleanupErr.Message);
                }
            }
        }

        int childPid;
        try
        {
            // Do not wait on the agent - it is meant to outlive this helper.
            childPid = ProcessHelpers.StartDetached(agentPath,
                new[] { "run", "-c", "/run/BrariRia-Endpoint/utunnel/config.json" },
                runDir);
        }
        catch (Exception e)
        {
            HelperFraming.WriteResult(false, "split-up: spawn failed: " + e.Message);
            return 0;
        }

        var pidTmpKept = false;
        try
        {
            System.IO.File.WriteAllText(pidTmpPath, childPid.ToString());
            // The pid file is 0644, readable by anyone. The config stays 0600.
            System.IO.File.SetUnixFileMode(pidTmpPath, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.GroupRead | UnixFileMode.OtherRead);
            System.IO.File.Move(pidTmpPath, pidPath, overwrite: true);
            pidTmpKept = true;
        }
        catch (Exception e)
        {
            Console.Error.WriteLine("split-up: pid file write failed, terminating spawned agent: " + e.Message);
            // A running agent with no pid file cannot be found by Down, so it is stopped with
            // SIGTERM before the failure is reported.
            ProcessHelpers.Kill(childPid, 15);
            HelperFraming.WriteResult(false, "split-up: pid file write failed: " + e.Message);
            return 0;
        }
        finally
        {
            if (!pidTmpKept)
            {
                try { System.IO.File.Delete(pidTmpPath); }
                catch (Exception cleanupErr)
                {
                    Console.Error.WriteLine("split-up: pid tmp cleanup failed: " + cleanupErr.Message);
                }
            }
        }

        HelperFraming.WriteResult(true, $"split-up ok (pid={childPid})");
        return 0;
    }

    // Resolve the invoking user's log dir without hardcoding the account.
    // pkexec exposes the caller's UID via PKEXEC_UID; when the caller
    // escalated without pkexec, fall back to reading HOME directly. Null is a
    // first-class outcome - sanitizer drops log.output.
    private static string? ResolveUserLogDir()
    {
        try
        {
            // Helper runs as root under pkexec, uid=0 HOME=/root; using
            // $HOME would land logs in /root/.local/state/... with no access
            // for the target user. Prefer PKEXEC_UID to resolve the uid's home
            // via getent passwd; fall back to HOME only if pkexec sets nothing.
            // A non-numeric PKEXEC_UID yields no log dir.
            string? home;
            var pkexecUid = Environment.GetEnvironmentVariable("PKEXEC_UID");
            if (!string.IsNullOrEmpty(pkexecUid))
            {
                home = IsAllDigits(pkexecUid) ? LookupHome(pkexecUid) : null;
            }
            else
            {
                // Fallback: dev/root invocation without pkexec. Accept $HOME.
                home = Environment.GetEnvironmentVariable("HOME");
            }
            // An empty or relative home yields no log dir, because the sanitizer's containment
            // check needs a rooted base. Example: home /home/u gives
            // /home/u/.local/state/BrariRia-Endpoint/log.
            if (string.IsNullOrEmpty(home) || !Path.IsPathRooted(home)) return null;
            return Path.Combine(home, ".local", "state", "BrariRia-Endpoint", "log");
        }
        catch (Exception e)
        {
            Console.Error.WriteLine("split-up: user log dir resolution failed: " + e.Message);
            return null;
        }
    }

    private static bool IsAllDigits(string s)
    {
        // Digits-only validation keeps a crafted PKEXEC_UID such as
        // "0 --badoption" from reaching getent as an option.
        if (s.Length == 0) return false;
        // Only ASCII 0-9 is accepted; char.IsDigit would also let other Unicode digits through.
        foreach (var c in s) if (c < '0' || c > '9') return false;
        return true;
    }

    private static string? LookupHome(string uid)
    {
        foreach (var getentPath in GetentPaths)
        {
            // Each candidate has a 5000 ms timeout.
            var lookup = ProcessHelpers.Run(getentPath, new[] { "passwd", uid }, 5000);
            if (lookup.ExitCode == -1 && !lookup.TimedOut)
            {
                continue; // -1 + non-timeout usually means ENOENT - try next candidate
            }
            // A timeout or non-zero exit ends the search; only an exit code of -1 without a
            // timeout moves on to the next path.
            if (lookup.TimedOut || lookup.ExitCode != 0) return null;
            // Format: name:passwd:uid:gid:gecos:home:shell
            var lines = lookup.Stdout.Split('\n', StringSplitOptions.RemoveEmptyEntries);
            if (lines.Length == 0) return null;
            // Only the first line is used. Example: "u:x:1000:1000::/home/u:/bin/sh" has 7 fields,
            // with fields[5] = "/home/u".
            var fields = lines[0].Split(':');
            if (fields.Length < 7 || string.IsNullOrEmpty(fields[5])) return null;
            return fields[5];
        }
        return null;
    }

    // Input is drained but unused. A missing pid file counts as already down
    // and a malformed one is cleared; after termination the pid and config
    // files are removed whatever the outcome.
    public static int Down()
    {
        // A read failure is only logged; Down continues either way.
        try { HelperFraming.ReadInputJsonOrEmpty(); }
        catch (Exception e) { Console.Error.WriteLine("split-down: stdin drain warning: " + e.Message); }

        const string pidPath    = "/run/BrariRia-Endpoint/utunnel.pid";
        const string configPath = "/run/BrariRia-Endpoint/utunnel/config.json";

        if (!System.IO.File.Exists(pidPath))
        {
            HelperFraming.WriteResult(true, "split-down: no pid file (already down)");
            return 0;
        }

        int pid;
        try
        {
            var text = System.IO.File.ReadAllText(pidPath).Trim();
            // Zero and negative values are refused because they do not name a single process.
            if (!int.TryParse(text, out pid) || pid <= 0)
            {
                Console.Error.WriteLine("split-down: malformed pid file content: '" + text + "'");
                System.IO.File.Delete(pidPath);
                HelperFraming.WriteResult(true, "split-down: malformed pid file (cleared)");
                return 0;
            }
        }
        catch (Exception e)
        {
            HelperFraming.WriteResult(false, "split-down: pid file read failed: " + e.Message);
            return 0;
        }

        // Both files are removed even when termination fails or is refused, so a later Up starts
        // from scratch.
        var (ok, msg) = TerminateAgent(pid);

        TryDelete(pidPath);
        TryDelete(configPath);

        HelperFraming.WriteResult(ok, msg);
        return 0;
    }

    // SIGTERM with a 5 s grace period, then SIGKILL. The process name is
    // checked before each signal so a recycled pid is never hit.
    private static (bool ok, string msg) TerminateAgent(int pid)
    {
        if (!ProcessHelpers.IsProcessAlive(pid))
        {
            return (true, $"split-down: pid {pid} already exited");
        }

        // Identity check right before signaling - the pid may have been recycled.
        if (!ProcessHelpers.IsProcessComm(pid, "utunnel"))
        {
            return (false, $"split-down: pid {pid} comm mismatch (recycled?), refusing to signal");
        }

        if (ProcessHelpers.Kill(pid, 15) != 0)
        {
            var errnoSig = Marshal.GetLastWin32Error();
            return (false, $"split-down: kill SIGTERM pid={pid} failed (errno={errnoSig})");
        }

        // Polls every 100 ms, about 50 checks in total, before escalating to SIGKILL.
        for (var waited = 0; waited < 5000; waited += 100)
        {
            if (!ProcessHelpers.IsProcessAlive(pid))
            {
                return (true, $"split-down: pid {pid} terminated cleanly");
            }
            Thread.Sleep(100);
        }

        // Re-check comm before escalating - don't SIGKILL a pid that got recycled
        // into a different process during the grace period.
        if (!ProcessHelpers.IsProcessComm(pid, "utunnel"))
        {
            return (false, $"split-down: pid {pid} alive but comm mismatch after SIGTERM, not escalating to SIGKILL");
        }

        // The return value is ignored; success is judged only by liveness after a 500 ms pause.
        ProcessHelpers.Kill(pid, 9);
        Thread.Sleep(500);
        var stillAliveAfterKill = ProcessHelpers.IsProcessAlive(pid);
        return (!stillAliveAfterKill, stillAliveAfterKill
            ? $"split-down: pid {pid} survived SIGKILL"
            : $"split-down: pid {pid} terminated via SIGKILL");
    }

    // Best-effort: stops a previous agent before a respawn. Failures are
    // logged and the spawn still proceeds.
    private static void TerminateExistingAgent()
    {
        const string pidPath    = "/run/BrariRia-Endpoint/utunnel.pid";
        if (!System.IO.File.Exists(pidPath)) return;

        try
        {
            var text = System.IO.File.ReadAllText(pidPath).Trim();
            if (!int.TryParse(text, out var pid) || pid <= 0)
            {
                System.IO.File.Delete(pidPath);
                return;
            }
            // A pid that is dead or not utunnel makes the file stale; it is removed without
            // sending any signal.
            if (!ProcessHelpers.IsProcessAlive(pid) || !ProcessHelpers.IsProcessComm(pid, "utunnel"))
            {
                System.IO.File.Delete(pidPath);
                return;
            }
            Console.Error.WriteLine($"split-up: existing agent pid={pid} found, terminating before respawn");
            // The result is ignored. The pid file is deleted and the spawn goes ahead even if the
            // old agent survived.
            TerminateAgent(pid);
            System.IO.File.Delete(pidPath);
        }
        catch (Exception e)
        {
            Console.Error.WriteLine("split-up: existing-agent cleanup failed: " + e.Message);
        }
    }

    private static void TryDelete(string path)
    {
        try { System.IO.File.Delete(path); }
        catch (Exception e) { Console.Error.WriteLine("unlink " + path + " failed: " + e.Message); }
    }

}
