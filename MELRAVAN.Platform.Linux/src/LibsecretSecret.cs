using System.Diagnostics;
using System.Security.Cryptography;
using MELRAVAN.Common;

namespace MELRAVAN.Platform.Linux;

/// <summary>
/// Reads/writes secret values in the system keyring via libsecret's `secret-tool` CLI.
/// Talks to whatever provider the session has bound to org.freedesktop.secrets
/// (gnome-keyring-daemon under GNOME/GDM, kwallet's secret-service compat, or
/// keepassxc itself if that's the desktop's secret store). MELRAVAN never links
/// against libsecret-1.so directly — the `secret-tool` subprocess is the only
/// linkage.
/// </summary>
internal static class LibsecretSecret
{
    /// <summary>
    /// The CLI is resolved by name through PATH on every start; IsAvailable re-checks that it can
    /// still be located before each public operation.
    /// </summary>
    private const string ToolName = "secret-tool";
    /// <summary>
    /// Upper bound for every secret-tool call; a locked keyring waiting on an unlock prompt hits
    /// this and the call is treated as a failure.
    /// </summary>
    private const int ProcessTimeoutMs = 10000;
    /// <summary>
    /// Attribute value shared by WriteSmbCredential, LookupSmbCredential and ClearSmbCredential;
    /// changing it orphans every item already stored.
    /// </summary>
    private const string SmbService = "brariria-endpoint-smb";

    /// <summary>
    /// Keyed by service and purpose joined with a NUL, so ("a","bc") and ("ab","c") stay distinct.
    /// Entries are never evicted for the life of the process.
    /// </summary>
    private static readonly Dictionary<string, byte[]> _keyCache = new(StringComparer.Ordinal);
    private static readonly object _cacheLock = new();
    // Set by LookupBase64 (always called under _cacheLock): true when the last lookup could not
    // tell whether a value exists (timeout, backend error, exception).
    private static bool _lookupFailed;

    // Binary presence is re-checked on every call. The backend probe result is
    // cached while the binary stays present; once the binary disappears the
    // cache is cleared so the next call re-probes the secret-service backend.
    private static bool? _backendResponds;
    private static int _binaryPresent = -1;  // -1 unknown, 0 absent, 1 present
    private static readonly object _availLock = new();

    public static bool IsAvailable
    {
        get
        {
            // Checked outside the lock on every read, so removing the binary is noticed even while
            // a probe result is cached.
            if (LinuxProcessUtil.LocateBinary(ToolName) is null)
            {
                lock (_availLock)
                {
                    _binaryPresent = 0;
                    _backendResponds = null;
                }
                return false;
            }

            // Fast path: still cached, binary not known to be absent.
            lock (_availLock)
            {
                // A cached probe result is reused only when the binary was not last seen absent;
                // after an absence the backend is probed again.
                if (_backendResponds.HasValue && _binaryPresent != 0)
                {
                    _binaryPresent = 1;
                    return _backendResponds.Value;
                }
            }

            // Slow path: probe once.
            bool result = ProbeAvailability();

            lock (_availLock)
            {
                _backendResponds = result;
                _binaryPresent = 1;
            }

            return result;
        }
    }

    // Process-lifetime cache: the first call per (service, purpose) per process
    // looks up or generates and stores the key; subsequent calls are served
    // from the in-memory map.
    public static byte[]? GetOrCreateKey(string service, string purpose, int byteLen, string label)
    {
        // Fails soft: callers get null rather than an exception when the keyring cannot be
        // reached.
        if (!IsAvailable)
        {
            return null;
        }

        string cacheKey = service + "\0" + purpose;
        lock (_cacheLock)
        {
            if (_keyCache.TryGetValue(cacheKey, out byte[]? cached))
            {
                return cached;
            }

            // Subprocess I/O holds _cacheLock so two concurrent callers
            // can't race-generate two different keys (the second winner
            // would invalidate every encrypted payload minted by the first
            // caller).
            string? existingB64 = LookupBase64(service, purpose);
            if (existingB64 is null && _lookupFailed)
            {
                return null;
            }
            byte[]? existingKey = null;
            if (existingB64 is not null)
            {
                try
                {
                    existingKey = Convert.FromBase64String(existingB64);
                }
                catch (FormatException)
                {
                    // Corrupt or non-base64 value stored under our (service, purpose).
                    // Fall through to regenerate (overwrite the bad entry); the
                    // warning below surfaces the regeneration so the invalidation
                    // of existing encrypted payloads isn't silent.
                    existingKey = null;
                }
            }

            byte[] key;
            // A stored value of the wrong length is treated like a missing one; for example a
            // 16-byte value is replaced when 32 bytes are requested.
            if (existingKey is not null && existingKey.Length == byteLen)
            {
                key = existingKey;
            }
            else
            {
                if (existingB64 is not null)
                {
                    // Length mismatch means key material was replaced or
                    // hand-edited under our (service, purpose). Treat as missing
                    // and regenerate rather than failing the auth flow.
                    Logger.Warn($"libsecret: stored key for {service}/{purpose} invalid (bad base64 or wrong length, expected {byteLen} bytes); regenerating", "[SETTINGS]");
                }

                key = RandomNumberGenerator.GetBytes(byteLen);
                // If the store fails, the fresh key is not cached, so no payload can be encrypted
                // with a key the keyring never kept.
                if (!StoreBase64(service, purpose, label, Convert.ToBase64String(key)))
                {
                    return null;
                }
            }

            // Only reached once the key is known to be in the keyring, either read back or just
            // stored.
            _keyCache[cacheKey] = key;

            return key;
        }
    }

    /// <summary>
    /// Probes whether secret-service is reachable without exercising MELRAVAN's data —
    /// `secret-tool lookup` with a sentinel attribute that no caller would use,
    /// then exit-code-check it: 0 = found (improbable), 1 = no-match (expected), any
    /// other exit code = service unavailable. Distinguishes "vault present but no
    /// secret yet" (fresh install) from "secret-service backend is down or locked".
    /// </summary>
    private static bool ProbeAvailability()
    {
        try
        {
            // The sentinel attribute pair is never used for real data, so this probe never reads
            // or changes MELRAVAN secrets.
            ProcessStartInfo psi = NewPsi();
            psi.ArgumentList.Add("lookup");
            psi.ArgumentList.Add("melravan-probe");
            psi.ArgumentList.Add("availability-check");

            using var process = Process.Start(psi);
            if (process is null)
            {
                return false;
            }
            // Both pipes are read asynchronously before waiting, so a child that fills a pipe
            // buffer cannot block WaitForExit.
            System.Threading.Tasks.Task<string> outTask = process.StandardOutput.ReadToEndAsync();
            System.Threading.Tasks.Task<string> errTask = process.StandardError.ReadToEndAsync();
            if (!process.WaitForExit(ProcessTimeoutMs))
            {
                KillAndWait(process);
                // Each read task is observed after the kill so that pipe errors from the killed
                // process are not left unobserved.
                try { outTask.GetAwaiter().GetResult(); } catch (System.IO.IOException) { }
                try { errTask.GetAwaiter().GetResult(); } catch (System.IO.IOException) { }

                return false;
            }

            // Drain both pipes before reading ExitCode.
            outTask.GetAwaiter().GetResult();
            errTask.GetAwaiter().GetResult();

            // 0 = found, 1 = no match (queried attribute is unique to us, so
            // 1 is the expected "service reachable but no secret with this
            // attribute" answer). Anything else means secret-service is gone.
            return process.ExitCode is 0 or 1;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return false;
        }
        catch (Exception ex)
        {
            Logger.Warn("libsecret: probe failed: " + ex.Message, "[SETTINGS]");
            return false;
        }
    }

    // Only reached on a cold cache; GetOrCreateKey keeps the result for the
    // rest of the process lifetime.
    private static string? LookupBase64(string service, string purpose)
    {
        _lookupFailed = true;
        try
        {
            ProcessStartInfo psi = NewPsi();
            psi.ArgumentList.Add("lookup");
            psi.ArgumentList.Add("service");
            psi.ArgumentList.Add(service);
            psi.ArgumentList.Add("purpose");
            psi.ArgumentList.Add(purpose);

            using var process = Process.Start(psi);
            if (process is null)
            {
                return null;
            }

            System.Threading.Tasks.Task<string> outTask = process.StandardOutput.ReadToEndAsync();
            System.Threading.Tasks.Task<string> errTask = process.StandardError.ReadToEndAsync();

            if (!process.WaitForExit(ProcessTimeoutMs))
            {
                KillAndWait(process);
                // ReadToEndAsync may have thrown already on the killed process —
                // observe each task so the unobserved-exception finalizer doesn't
                // log a separate warning on every timeout.
                try { outTask.GetAwaiter().GetResult(); } catch (System.IO.IOException) { }
                try { errTask.GetAwaiter().GetResult(); } catch (System.IO.IOException) { }

                return null;
            }

            // secret-tool ends its output with a line break; trimming it keeps the trailing
            // newline out of the base64 text and the passwords.
            string stdout = outTask.GetAwaiter().GetResult().TrimEnd('\n', '\r');
            string stderr = errTask.GetAwaiter().GetResult();

            if (process.ExitCode != 0)
            {
                // Exit code 1 with nothing on stderr = lookup found nothing (normal "no secret
                // yet" path); secret-tool reports a secret-service error as 1 with its message on
                // stderr, and any other code means the backend is gone.
                _lookupFailed = process.ExitCode != 1 || !string.IsNullOrWhiteSpace(stderr);
                return null;
            }

            _lookupFailed = false;
            // An empty stored value is reported the same as no value at all.
            return string.IsNullOrEmpty(stdout) ? null : stdout;
        }
        catch (Exception ex)
        {
            Logger.Warn($"libsecret: lookup({service}/{purpose}) failed: {ex.Message}", "[SETTINGS]");
            return null;
        }
    }

    private static bool StoreBase64(string service, string purpose, string label, string secretValueB64)
    {
        try
        {
            ProcessStartInfo psi = NewPsi();
            psi.RedirectStandardInput = true;
            psi.ArgumentList.Add("store");
            psi.ArgumentList.Add("--label");
            psi.ArgumentList.Add(label);
            psi.ArgumentList.Add("service");
            psi.ArgumentList.Add(service);
            psi.ArgumentList.Add("purpose");
            psi.ArgumentList.Add(purpose);

            using var process = Process.Start(psi);
            if (process is null)
            {
                return false;
            }

            // Drain stdout/stderr concurrently with the stdin write so a
            // secret-tool that fills the pipe buffer while we're still
            // writing the secret doesn't deadlock.
            System.Threading.Tasks.Task<string> outTask = process.StandardOutput.ReadToEndAsync();
            System.Threading.Tasks.Task<string> errTask = process.StandardError.ReadToEndAsync();

            // The secret goes in through stdin and never as an argument, so it does not show up in
            // the process command line.
            process.StandardInput.Write(secretValueB64);
            // Closing stdin marks end of input; secret-tool waits for it before it stores
            // anything.
            process.StandardInput.Close();

            if (!process.WaitForExit(ProcessTimeoutMs))
            {
                KillAndWait(process);
                return false;
            }

            outTask.GetAwaiter().GetResult();
            errTask.GetAwaiter().GetResult();

            return process.ExitCode == 0;
        }
        catch (Exception ex)
        {
            Logger.Warn($"libsecret: store({service}/{purpose}) failed: {ex.Message}", "[SETTINGS]");
            return false;
        }
    }

    private static void KillAndWait(Process p)
    {
        try
        {
            // Kills the whole process tree so no child process outlives the timeout.
            p.Kill(entireProcessTree: true);
        }
        catch (InvalidOperationException)
        {
            // Process already exited between caller's WaitForExit timeout
            // and our Kill — fall through to WaitForExit so we reap it.
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            // Reap is what matters, not whether the kill itself succeeded.
            Logger.Warn("libsecret: Kill failed: " + ex.Message, "[SETTINGS]");
        }
        // An unbounded wait after the kill, so the process is reaped before it is disposed.
        try { p.WaitForExit(); } catch (InvalidOperationException) { }
    }

    private static ProcessStartInfo NewPsi() =>
        new ProcessStartInfo(ToolName)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };

    /// <summary>
    /// Write a UNAS SMB credential to the system keyring (secret-service).
    /// Distinct from the LibsecretMasterKey schema — these items use service=
    /// "brariria-endpoint-smb", target=&lt;target&gt; and username=&lt;user&gt;; values
    /// are user-visible passwords rather than opaque master-key bytes. Returns
    /// false on any failure (no exception) — same fail-soft contract as GetOrCreateKey.
    /// </summary>
    public static bool WriteSmbCredential(string target, string username, string password, string label)
    {
        if (!IsAvailable)
        {
            return false;
        }

        // An empty password is allowed; only a null password is rejected.
        if (string.IsNullOrEmpty(target) || string.IsNullOrEmpty(username) || password is null)
        {
            return false;
        }

        try
        {
            ProcessStartInfo psi = NewPsi();
            psi.RedirectStandardInput = true;
            psi.ArgumentList.Add("store");
            psi.ArgumentList.Add("--label");
            psi.ArgumentList.Add(label);
            psi.ArgumentList.Add("service");
            psi.ArgumentList.Add(SmbService);
            psi.ArgumentList.Add("target");
            psi.ArgumentList.Add(target);
            psi.ArgumentList.Add("username");
            psi.ArgumentList.Add(username);

            using var process = Process.Start(psi);
            if (process is null)
            {
                return false;
            }

            // Drain output concurrently with the stdin write — see StoreBase64
            // for the deadlock rationale.
            System.Threading.Tasks.Task<string> outTask = process.StandardOutput.ReadToEndAsync();
            System.Threading.Tasks.Task<string> errTask = process.StandardError.ReadToEndAsync();

            process.StandardInput.Write(password);
            process.StandardInput.Close();

            if (!process.WaitForExit(ProcessTimeoutMs))
            {
                KillAndWait(process);
                return false;
            }

            outTask.GetAwaiter().GetResult();
            errTask.GetAwaiter().GetResult();

            return process.ExitCode == 0;
        }
        catch (Exception ex)
        {
            Logger.Warn("libsecret: smb store(" + target + ") failed: " + ex.Message, "[UNAS]");

            return false;
        }
    }

    /// <summary>
    /// Read a UNAS SMB credential from the system keyring. Returns null on any
    /// failure (no exception) — see WriteSmbCredential.
    /// </summary>
    public static string? LookupSmbCredential(string target, string username)
    {
        if (!IsAvailable)
        {
            return null;
        }

        if (string.IsNullOrEmpty(target) || string.IsNullOrEmpty(username))
        {
            return null;
        }

        try
        {
            ProcessStartInfo psi = NewPsi();
            psi.ArgumentList.Add("lookup");
            psi.ArgumentList.Add("service");
            psi.ArgumentList.Add(SmbService);
            psi.ArgumentList.Add("target");
            psi.ArgumentList.Add(target);
            psi.ArgumentList.Add("username");
            psi.ArgumentList.Add(username);

            using var process = Process.Start(psi);
            if (process is null)
            {
                return null;
            }

            System.Threading.Tasks.Task<string> outTask = process.StandardOutput.ReadToEndAsync();
            System.Threading.Tasks.Task<string> errTask = process.StandardError.ReadToEndAsync();

            if (!process.WaitForExit(ProcessTimeoutMs))
            {
                KillAndWait(process);
                try { outTask.GetAwaiter().GetResult(); } catch (System.IO.IOException) { }
                try { errTask.GetAwaiter().GetResult(); } catch (System.IO.IOException) { }

                return null;
            }

            string stdout = outTask.GetAwaiter().GetResult().TrimEnd('\n', '\r');
            errTask.GetAwaiter().GetResult();

            if (process.ExitCode != 0)
            {
                return null;
            }

            return string.IsNullOrEmpty(stdout) ? null : stdout;
        }
        catch (Exception ex)
        {
            Logger.Warn("libsecret: smb lookup(" + target + ") failed: " + ex.Message, "[UNAS]");

            return null;
        }
    }

    /// <summary>
    /// Returns true if a UNAS SMB credential exists for the given target+username.
    /// Cheap existence check by running lookup and discarding the value.
    /// </summary>
    public static bool HasSmbCredential(string target, string username)
    {
        // Any lookup failure, including an unreachable keyring, reads as "no credential".
        return LookupSmbCredential(target, username) is not null;
    }

    /// <summary>
    /// Write a UNAS SMB credential under the org.gnome.keyring.NetworkPassword
    /// schema gvfs uses natively. The login attribute key is "user" (not
    /// "username") and there is no "target" attribute; the match attributes are
    /// xdg:schema/protocol/server/user (+domain when present). Password is piped
    /// on stdin, never passed as an argument.
    /// </summary>
    public static bool WriteGvfsSmbCredential(string server, string user, string? domain, string password,
        string label)
    {
        if (!IsAvailable)
        {
            return false;
        }

        if (string.IsNullOrEmpty(server) || string.IsNullOrEmpty(user) || password is null)
        {
            return false;
        }

        try
        {
            ProcessStartInfo psi = NewPsi();
            psi.RedirectStandardInput = true;
            // Keep the label for inspection parity with the other secret
            // schemas (org.brariria.endpoint item).
            psi.ArgumentList.Add("store");
            psi.ArgumentList.Add("--label");
            psi.ArgumentList.Add(label);
            psi.ArgumentList.Add("xdg:schema");
            psi.ArgumentList.Add("org.gnome.keyring.NetworkPassword");
            psi.ArgumentList.Add("protocol");
            psi.ArgumentList.Add("smb");
            psi.ArgumentList.Add("server");
            psi.ArgumentList.Add(server);
            psi.ArgumentList.Add("user");
            psi.ArgumentList.Add(user);
            // The domain attribute is added only when given, so items with and without a domain
            // are stored and matched as separate entries.
            if (!string.IsNullOrEmpty(domain))
            {
                psi.ArgumentList.Add("domain");
                psi.ArgumentList.Add(domain);
            }

            using var process = Process.Start(psi);
            if (process is null)
            {
                return false;
            }

            System.Threading.Tasks.Task<string> outTask = process.StandardOutput.ReadToEndAsync();
            System.Threading.Tasks.Task<string> errTask = process.StandardError.ReadToEndAsync();

            process.StandardInput.Write(password);
            process.StandardInput.Close();

            if (!process.WaitForExit(ProcessTimeoutMs))
            {
                KillAndWait(process);
                return false;
            }

            outTask.GetAwaiter().GetResult();
            errTask.GetAwaiter().GetResult();

            return process.ExitCode == 0;
        }
        catch (Exception ex)
        {
            Logger.Warn($"libsecret: gvfs smb store({server}/{user}) failed: {ex.Message}", "[UNAS]");

            return false;
        }
    }

    /// <summary>
    /// Clear a gvfs-schema SMB credential by its match attributes
    /// (xdg:schema/protocol/server/user, +domain when present) — the counterpart
    /// of WriteGvfsSmbCredential. Returns false on any failure (no
    /// exception) — same fail-soft contract as WriteGvfsSmbCredential.
    /// </summary>
    public static bool ClearGvfsSmbCredential(string server, string user, string? domain)
    {
        if (!IsAvailable)
        {
            return false;
        }

        if (string.IsNullOrEmpty(server) || string.IsNullOrEmpty(user))
        {
            return false;
        }

        try
        {
            ProcessStartInfo psi = NewPsi();
            psi.ArgumentList.Add("clear");
            psi.ArgumentList.Add("xdg:schema");
            psi.ArgumentList.Add("org.gnome.keyring.NetworkPassword");
            psi.ArgumentList.Add("protocol");
            psi.ArgumentList.Add("smb");
            psi.ArgumentList.Add("server");
            psi.ArgumentList.Add(server);
            psi.ArgumentList.Add("user");
            psi.ArgumentList.Add(user);
            if (!string.IsNullOrEmpty(domain))
            {
                psi.ArgumentList.Add("domain");
                psi.ArgumentList.Add(domain);
            }

            using var process = Process.Start(psi);
            if (process is null)
            {
                return false;
            }

            // Nothing is redirected-read here; clear produces only a little output, so the output
            // pipes are not drained before the wait.
            if (!process.WaitForExit(ProcessTimeoutMs))
            {
                KillAndWait(process);
                return false;
            }

            return process.ExitCode == 0;
        }
        catch (Exception ex)
        {
            Logger.Warn($"libsecret: gvfs smb clear({server}/{user}) failed: {ex.Message}", "[UNAS]");

            return false;
        }
    }

    /// <summary>
    /// Clear a UNAS SMB credential stored under the service/target schema.
    /// gvfs-schema items are matched by xdg:schema / protocol / server / user
    /// instead; use ClearGvfsSmbCredential for those.
    /// </summary>
    public static bool ClearSmbCredential(string target)
    {
        if (!IsAvailable)
        {
            return false;
        }

        if (string.IsNullOrEmpty(target))
        {
            return false;
        }

        try
        {
            ProcessStartInfo psi = NewPsi();
            psi.ArgumentList.Add("clear");
            psi.ArgumentList.Add("service");
            psi.ArgumentList.Add(SmbService);
            psi.ArgumentList.Add("target");
            // Matches on target alone, so this clears the items for every username stored under
            // the same target.
            psi.ArgumentList.Add(target);

            using var process = Process.Start(psi);
            if (process is null)
            {
                return false;
            }

            if (!process.WaitForExit(ProcessTimeoutMs))
            {
                KillAndWait(process);
                return false;
            }

            return process.ExitCode == 0;
        }
        catch (Exception ex)
        {
            Logger.Warn("libsecret: smb clear(" + target + ") failed: " + ex.Message, "[UNAS]");

            return false;
        }
    }
}
