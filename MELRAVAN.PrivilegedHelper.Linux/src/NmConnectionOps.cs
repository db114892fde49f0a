using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace MELRAVAN.PrivilegedHelper.Linux;

/// <summary>
/// Operations that manipulate NetworkManager connection profiles on
/// disk: write a `.nmconnection` keyfile then ask NM to reload, or
/// remove the keyfile and reload. Used by the AppliedNetworkConfig
/// source-file marker lane for Linux wired-auth 802.1X profiles - the
/// helper writes the keyfile then drives `nmcli connection reload` so
/// the agent doesn't have to race NM's inotify watcher. If reload
/// doesn't fire (nmcli crash, slow startup), NM still picks up the
/// new file via inotify within seconds.
/// </summary>
internal static class NmConnectionOps
{
    private const string NmConnectionDirectory = "/etc/NetworkManager/system-connections";
    private const string NmCaCertDirectory = "/etc/pki/brariria-endpoint/nm-ca";

    /// <summary>Allowlisted connection names. Drift here = helper can't write the file.</summary>
    internal static readonly System.Text.RegularExpressions.Regex ConnectionNameRegex =
        new("^BrariRia-Endpoint-(WiredAuth|Wifi)-[A-Za-z0-9_-]+\\z", System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>Section headers a keyfile body may contain.</summary>
    private static readonly HashSet<string> AllowedKeyfileSections = new(StringComparer.Ordinal)
    {
        "connection",
        "ethernet",
        "wifi",
        "wifi-security",
        "802-1x",
        "ipv4",
        "ipv6",
    };

    /// <summary>Keys a keyfile body may set, per section.</summary>
    private static readonly Dictionary<string, HashSet<string>> AllowedKeyfileKeys = new(StringComparer.Ordinal)
    {
        ["connection"] = new(StringComparer.Ordinal) { "id", "uuid", "type", "interface-name", "autoconnect" },
        ["ethernet"] = new(StringComparer.Ordinal),
        ["wifi"] = new(StringComparer.Ordinal) { "mode", "ssid" },
        ["wifi-security"] = new(StringComparer.Ordinal) { "key-mgmt", "psk" },
        ["802-1x"] = new(StringComparer.Ordinal) { "eap", "identity", "anonymous-identity", "phase2-auth", "password", "ca-cert" },
        ["ipv4"] = new(StringComparer.Ordinal) { "method" },
        ["ipv6"] = new(StringComparer.Ordinal) { "method" },
    };

    /// <summary>
    /// Installs one validated keyfile and its optional CA cert. Every outcome is reported through
    /// WriteResult and the process exit code is always 0, so callers must read the result message
    /// and not the exit status.
    /// </summary>
    public static int Install()
    {
        JsonElement input;
        try { input = HelperFraming.ReadInputJsonOrEmpty(); }
        catch (Exception ex) { HelperFraming.WriteResult(false, $"wired-auth-install: malformed input: {ex.GetType().Name}"); return 0; }
        if (input.ValueKind != JsonValueKind.Object)
        {
            HelperFraming.WriteResult(false, "wired-auth-install: missing input JSON object");
            return 0;
        }

        // A missing property, a non-string value and an empty string are all rejected in the same
        // way.
        if (!TryGetString(input, "connectionName", out var connectionName) || string.IsNullOrEmpty(connectionName))
        {
            HelperFraming.WriteResult(false, "wired-auth-install: missing connectionName");
            return 0;
        }
        // The regex is anchored with \z, so a trailing newline fails the match. The name is later
        // used as a file name, and the allowed characters keep it free of '/' and "..".
        if (!ConnectionNameRegex.IsMatch(connectionName))
        {
            HelperFraming.WriteResult(false, "wired-auth-install: invalid connectionName format");
            return 0;
        }
        if (!TryGetString(input, "keyfileContent", out var keyfileContent) || string.IsNullOrEmpty(keyfileContent))
        {
            HelperFraming.WriteResult(false, "wired-auth-install: missing keyfileContent");
            return 0;
        }
        // The limit counts UTF-16 chars, not bytes, so a body of 65536 non-ASCII chars can take
        // more than 64 KiB on disk.
        if (keyfileContent.Length > 65536)
        {
            HelperFraming.WriteResult(false, $"wired-auth-install: keyfile too large ({keyfileContent.Length} chars)");
            return 0;
        }
        // Defense-in-depth keyfile-shape validation. The keyfile body is
        // written verbatim to /etc/NetworkManager/system-connections, so a
        // body smuggling a new `[section]` header or an NM directive (e.g.
        // dispatcher.d script paths) would let the unprivileged agent get an
        // executable NM config into place. Reject unless it's an INI body
        // whose sections and keys are both allowlisted for the 802.1X and
        // Wi-Fi profiles the agent emits.
        if (!IsValidKeyfileBody(keyfileContent, out var keyfileError, connectionName))
        {
            HelperFraming.WriteResult(false, keyfileError);
            return 0;
        }

        // Pre-remove any conflicting keyfile before installing the new one,
        // mirroring the wired path's `connection delete` and wireless's `dot1x
        // remove`. Closes the gap where a tampered keyfile survived a marker
        // reset (or sits in place from manual operator action) and bypassed
        // reapply's cleanup branch. Best-effort: if `nmcli connection delete`
        // fails because the connection isn't there, that's the success path.
        RunNmcli(new[] { "connection", "delete", connectionName }, timeoutMs: 10_000);

        // Optional: write the EAP CA cert and reference it from the keyfile.
        // The cert is delivered as a separate field rather than embedded
        // inline because NM's parser handles the `ca-cert=/path/to.pem`
        // form best. Absent/empty = no ca-cert (the keyfile references the
        // expected path and a missing file flows state through to NM's
        // "Could not read file ''" error which is a cleaner operator FAQ
        // signal than a translation layer that has to know what's
        // sufficient vs required).
        var hasCaCert = TryGetString(input, "caCertContent", out var caCertContent) && !string.IsNullOrEmpty(caCertContent);
        // The CA cert is checked and written before the keyfile. If it fails, nothing is written
        // to system-connections, but the connection deleted above stays deleted.
        if (hasCaCert && caCertContent!.Length > 65536)
        {
            HelperFraming.WriteResult(false, $"wired-auth-install: CA cert too large ({caCertContent.Length} chars)");
            return 0;
        }
        if (hasCaCert && !TryWriteCaCert(connectionName, caCertContent!, out var caCertError))
        {
            HelperFraming.WriteResult(false, caCertError);
            return 0;
        }

        // /etc/NetworkManager/system-connections is mode 0755 on a fresh
        // install and root-owned. CreateDirectory is idempotent; the chmod
        // to 0700 keeps the unprivileged agent from reading or tampering
        // with the profiles in it.
        try
        {
            Directory.CreateDirectory(NmConnectionDirectory);
            // The mode is set on every install, not only when the directory is first created, so a
            // directory that was loosened later is brought back to 0700.
            File.SetUnixFileMode(NmConnectionDirectory,
                UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            HelperFraming.WriteResult(false, "wired-auth-install: cannot create /etc/NetworkManager/system-connections");
            return 0;
        }

        var keyfilePath = Path.Combine(NmConnectionDirectory, connectionName + ".nmconnection");
        try
        {
            // Write to .tmp then move - the tmp dance avoids a window
            // where NM might inotify a partial file before we finish
            // writing permissions. Same path the wireless arm uses for
            // wpa_supplicant.conf.
            var tmpPath = keyfilePath + ".tmp";
            // The file is written without a BOM, so the first line is a clean section header. The
            // tmp name is fixed, so a leftover .tmp from a failed run is simply overwritten.
            File.WriteAllText(tmpPath, keyfileContent, new UTF8Encoding(false));
            // The mode is tightened to 0600 before the rename, so the final path is never visible
            // with looser permissions.
            File.SetUnixFileMode(tmpPath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            File.Move(tmpPath, keyfilePath, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            HelperFraming.WriteResult(false, $"wired-auth-install: cannot write keyfile (type={ex.GetType().Name})");
            return 0;
        }

        // Drive NM's reload directly. A timeout or a missing nmcli is
        // reported as a failure; a non-zero reload exit still succeeds
        // because NM's inotify watcher will pick the file up.
        var result = RunNmcli(new[] { "connection", "reload" }, timeoutMs: 10_000);
        if (result.TimedOut)
        {
            HelperFraming.WriteResult(false, "wired-auth-install: nmcli connection reload timed out");
            return 0;
        }
        // Run maps both a failed process start and a timeout to -1. TimedOut has already been
        // ruled out above, so here -1 means the start failed.
        if (result.ExitCode == -1)
        {
            // nmcli wasn't found - NM is supposed to be present, so the
            // install is reported as failed.
            HelperFraming.WriteResult(false, "wired-auth-install: nmcli not found (is NetworkManager installed?)");
            return 0;
        }
        if (result.ExitCode != 0)
        {
            // reload returned non-zero - log it but still report success
            // since the keyfile is in place; NM's own inotify watcher will
            // pick it up.
            HelperFraming.WriteResult(true, $"wired-auth-install ok (nmcli reload exit={result.ExitCode}; NM inotify will catch up)");
            return 0;
        }

        HelperFraming.WriteResult(true, "wired-auth-install ok");
        return 0;
    }

    /// <summary>
    /// Removal is idempotent. An absent keyfile still returns success, with a different message,
    /// and every path returns 0.
    /// </summary>
    public static int Uninstall()
    {
        JsonElement input;
        try { input = HelperFraming.ReadInputJsonOrEmpty(); }
        catch (Exception ex) { HelperFraming.WriteResult(false, $"wired-auth-uninstall: malformed input: {ex.GetType().Name}"); return 0; }
        if (input.ValueKind != JsonValueKind.Object)
        {
            HelperFraming.WriteResult(false, "wired-auth-uninstall: missing input JSON object");
            return 0;
        }

        if (!TryGetString(input, "connectionName", out var connectionName) || string.IsNullOrEmpty(connectionName))
        {
            HelperFraming.WriteResult(false, "wired-auth-uninstall: missing connectionName");
            return 0;
        }
        // The name is validated before it is used in a path, so uninstall cannot delete files
        // outside the two fixed directories.
        if (!ConnectionNameRegex.IsMatch(connectionName))
        {
            HelperFraming.WriteResult(false, "wired-auth-uninstall: invalid connectionName format");
            return 0;
        }

        var keyfilePath = Path.Combine(NmConnectionDirectory, connectionName + ".nmconnection");

        // Bring the connection down before deleting the file. Without
        // this, a wired-auth profile that the agent installed but never
        // activated would orphan as a NetworkManager-tracked connection
        // even after the keyfile vanishes - `nmcli connection show`
        // would still list it. `nmcli connection down <name>` is a
        // no-op when the connection wasn't active and tears it down
        // otherwise. Best-effort either way: if nmcli is missing (NM
        // not running), the file delete still proceeds.
        var downResult = RunNmcli(new[] { "connection", "down", connectionName }, timeoutMs: 10_000);

        var removedKeyfile = false;
        try
        {
            if (File.Exists(keyfilePath))
            {
                File.Delete(keyfilePath);
                removedKeyfile = true;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            HelperFraming.WriteResult(false, $"wired-auth-uninstall: cannot delete keyfile (type={ex.GetType().Name})");
            return 0;
        }
        // The CA cert is removed even when no keyfile was present, which clears a cert left over
        // from a partial install.
        DeleteCaCert(connectionName);

        // If `nmcli connection down` hit the timeout we skip the reload
        // and report success measured against the keyfile-delete state.
        // The down result itself doesn't drive the success message -
        // the connection is going to linger regardless if NM is wedged,
        // and surfacing that as a failure here would mask the main
        // contract (keyfile absent now) which the caller cares about.
        if (downResult.TimedOut)
        {
            HelperFraming.WriteResult(true, removedKeyfile
                ? "wired-auth-uninstall ok (keyfile deleted; nmcli connection down timed out, NM inotify will catch up)"
                : "wired-auth-uninstall: no keyfile present (already removed; nmcli connection down timed out)");
            return 0;
        }

        var result = RunNmcli(new[] { "connection", "reload" }, timeoutMs: 10_000);
        if (result.TimedOut)
        {
            HelperFraming.WriteResult(true, removedKeyfile
                ? "wired-auth-uninstall ok (keyfile deleted; nmcli connection reload timed out, NM inotify will catch up)"
                : "wired-auth-uninstall: no keyfile present (already removed; nmcli connection reload timed out)");
            return 0;
        }
        // After the timeout check, -1 means nmcli could not be started. Uninstall still treats
        // this as success.
        if (result.ExitCode == -1)
        {
            // [nm-not-found] -> treat as benign success: keyfile is gone
            // (or wasn't there), NM isn't there to care either way.
            HelperFraming.WriteResult(true, removedKeyfile
                ? "wired-auth-uninstall ok (keyfile deleted; nmcli not found, NM not running)"
                : "wired-auth-uninstall: no keyfile present (already removed; nmcli not found)");
            return 0;
        }

        // A reload that returns a non-zero exit code also ends up here and is reported as plain
        // success.
        HelperFraming.WriteResult(true, removedKeyfile
            ? "wired-auth-uninstall ok"
            : "wired-auth-uninstall: no keyfile present (already removed)");
        return 0;
    }

    /// <summary>
    /// Canonical path for the EAP CA cert that NM's 802.1X
    /// client reads. Lives next to the existing /etc/pki/ca-trust
    /// directory so the cert is system-trust-readable. Drift here
    /// changes the path the agent renders into the keyfile's
    /// `ca-cert=` key.
    /// </summary>
    internal static string CaCertPath(string connectionName) =>
        Path.Combine(NmCaCertDirectory, connectionName + ".pem");

    /// <summary>
    /// Writes the EAP CA cert PEM to the canonical location with
    /// permissions 0644 (world-readable, root-writable). Called
    /// from Install only when the caller passed a non-empty
    /// caCertContent field.
    /// </summary>
    private static bool TryWriteCaCert(string connectionName, string caCertContent, out string error)
    {
        error = string.Empty;
        // The `ca-cert=` keyfile entry hands NetworkManager's EAP client this PEM verbatim, and it
        // is root-owned and deliberately group/world-readable, so reduce the operator input to its
        // canonical base64 body before writing: the helper always writes a well-formed cert block,
        // and non-certificate bytes never land inside system-trust-readable path content.
        if (!TryCanonicalizeCaCert(caCertContent, out var canonicalPem, out error))
        {
            return false;
        }
        try
        {
            Directory.CreateDirectory(NmCaCertDirectory);
            // Runs on every write and forces the directory to 0755 so that non-root readers can
            // reach the 0644 certs inside it.
            File.SetUnixFileMode(NmCaCertDirectory,
                UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute |
                UnixFileMode.GroupRead | UnixFileMode.GroupExecute |
                UnixFileMode.OtherRead | UnixFileMode.OtherExecute);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            error = "wired-auth-install: cannot create /etc/pki/brariria-endpoint/nm-ca";
            return false;
        }
        var path = CaCertPath(connectionName);
        try
        {
            // Atomic write: write to a tmp path then rename, matching the
            // keyfile and wpa_supplicant.conf patterns elsewhere in the
            // helper. Avoids NM inotifying a half-written PEM and
            // confusing OpenSSL's PEM parser.
            var tmpPath = path + ".tmp";
            File.WriteAllText(tmpPath, canonicalPem, new UTF8Encoding(false));
            // 0644 not 0600 - NM reads the cert as the system root, but
            // operators may want to inspect it as a regular user.
            File.SetUnixFileMode(tmpPath,
                UnixFileMode.UserRead | UnixFileMode.UserWrite |
                UnixFileMode.GroupRead |
                UnixFileMode.OtherRead);
            File.Move(tmpPath, path, true);
            // /etc/pki/* is a system-trust location under SELinux. Relabel the
            // directory so the new cert carries the context NM's EAP reader
            // is allowed to read, regardless of how it was labeled on create.
            Selinux.Restore(NmCaCertDirectory);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            error = $"wired-auth-install: cannot write CA cert (type={ex.GetType().Name})";
            return false;
        }
    }

    /// <summary>
    /// Whitelist for the keyfile body the agent hands the helper. NM
    /// keyfiles are INI: named sections in `[square brackets]`, then
    /// indented `key=value` lines underneath. A smuggled body that adds
    /// a new section (e.g. `[vpn]`) or a rogue key such as
    /// `secondaries=` would let an unprivileged caller get NM to do
    /// something the agent never asked for; rejecting on shape alone
    /// covers that.
    ///
    /// Allowed sections cover the two NM profile shapes the agent
    /// emits: 802.1X ethernet (`[connection]`, `[ethernet]`, `[802-1x]`,
    /// `[ipv4]`, `[ipv6]`) and wireless (`[connection]`, `[wifi]`,
    /// `[wifi-security]`, `[ipv4]`, `[ipv6]`). Any other section header
    /// rejects the call.
    /// </summary>
    internal static bool IsValidKeyfileBody(string body, out string error, string? connectionName = null)
    {
        error = string.Empty;
        if (string.IsNullOrEmpty(body))
        {
            error = "wired-auth-install: empty keyfile body";
            return false;
        }
        // A NUL is rejected up front, because Split('\n') and Trim would otherwise let it pass
        // inside a value.
        if (body.IndexOf('\0') >= 0)
        {
            error = "wired-auth-install: keyfile body contains NUL";
            return false;
        }

        var currentSection = string.Empty;
        // Validation is line by line and keeps one piece of state, the last section header seen. A
        // section that repeats is accepted.
        foreach (var rawLine in body.Split('\n'))
        {
            // Strip a single trailing CR (CRLF body from a Windows-side
            // generator); reject embedded CR elsewhere - NM's parser
            // can mis-handle mixed line endings.
            var line = rawLine.EndsWith('\r') ? rawLine[..^1] : rawLine;
            if (line.IndexOf('\r') >= 0)
            {
                error = "wired-auth-install: embedded CR in keyfile body";
                return false;
            }

            // Skip blank/comment lines.
            var trimmed = line.Trim(' ', '\t');
            if (trimmed.Length == 0) continue;
            // Only '#' counts as a comment marker. A line starting with ';' goes on to the
            // key=value check.
            if (trimmed[0] == '#') continue;

            if (trimmed[0] == '[')
            {
                // A lone "[" has the same first and last char, so it passes this check, and
                // [1..^1] would then throw on a length-1 string.
                if (trimmed[^1] != ']')
                {
                    error = "wired-auth-install: malformed section header in keyfile body";
                    return false;
                }
                // Matching is ordinal, so "[Connection]" is rejected. Spaces inside the brackets
                // are trimmed, so "[ wifi ]" maps to "wifi".
                var sectionName = trimmed[1..^1].Trim();
                if (!AllowedKeyfileSections.Contains(sectionName))
                {
                    error = "wired-auth-install: unexpected section in keyfile body";
                    return false;
                }
                currentSection = sectionName;
                continue;
            }

            var equalsIdx = trimmed.IndexOf('=');
            // An index of 0 means an empty key, as in "=x", and is rejected the same as a line
            // with no '='.
            if (equalsIdx <= 0)
            {
                error = "wired-auth-install: non key=value line in keyfile body";
                return false;
            }
            if (currentSection.Length == 0)
            {
                // Key=value before any section header - NM keyfiles always
                // have a section first; treat as malformed rather than
                // silently dropping into NM's `[connection]` default.
                error = "wired-auth-install: key=value line before any section in keyfile body";
                return false;
            }
            var keyName = trimmed[..equalsIdx].Trim();
            // The agent only ever tunes keys inside the per-section
            // allowlist; a `[802-1x]` jammed `priority=` line, for
            // example, isn't a meaningful NM 802.1X configuration
            // but its presence in a hostile body wants a reject.
            if (!AllowedKeyfileKeys.TryGetValue(currentSection, out var allowedKeys) ||
                !allowedKeys.Contains(keyName))
            {
                error = "wired-auth-install: disallowed key in keyfile body";
                return false;
            }

            // `[802-1x] ca-cert=<path>` must point at the connection's own canonical CA cert, not
            // an arbitrary path. A caller (possible via the helper IPC) could otherwise aim
            // NetworkManager's EAP client at any root-readable PEM it likes, and the body would
            // otherwise pass validation on shape alone. The canonical path is the only one the
            // installer ever writes, so anchoring the value to it costs nothing on the legitimate
            // path while closing that surface. Uninstall never goes through here.
            if (string.Equals(currentSection, "802-1x", StringComparison.Ordinal) &&
                string.Equals(keyName, "ca-cert", StringComparison.Ordinal))
            {
                if (connectionName is null)
                {
                    // No name to anchor against -> refuse rather than guess.
                    error = "wired-auth-install: ca-cert present but no connection name to validate it against";
                    return false;
                }
                // The value is trimmed before the compare. For connectionName
                // "BrariRia-Endpoint-Wifi-a", the only accepted value is
                // /etc/pki/brariria-endpoint/nm-ca/BrariRia-Endpoint-Wifi-a.pem.
                var caValue = trimmed[(equalsIdx + 1)..].Trim();
                if (!string.Equals(caValue, CaCertPath(connectionName), StringComparison.Ordinal))
                {
                    error = "wired-auth-install: ca-cert does not point at this connection's CA file";
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Validates the operator-supplied CA PEM parses as an X.509
    /// certificate, then re-emits it as a canonical PEM block. The
    /// caller writes the canonical output to disk so a paste with
    /// trailing junk (whitespace, comments, partial trailing block
    /// from a sloppy copy) doesn't land inside a system-trust-readable
    /// path.
    /// </summary>
    internal static bool TryCanonicalizeCaCert(string pem, out string canonicalPem, out string error)
    {
        canonicalPem = string.Empty;
        error = string.Empty;
        X509Certificate2 cert;
        try
        {
            // CreateFromPem uses the first CERTIFICATE block it finds. Text around it and any
            // later blocks are dropped from the output.
            cert = X509Certificate2.CreateFromPem(pem.AsSpan());
        }
        catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException or ArgumentException)
        {
            error = "wired-auth-install: CA cert does not parse as a certificate";
            return false;
        }
        using (cert)
        {
            // ExportCertificatePem has no trailing newline, so one is added to end the file
            // cleanly.
            canonicalPem = cert.ExportCertificatePem() + "\n";
            return true;
        }
    }

    private static void DeleteCaCert(string connectionName)
    {
        try
        {
            var path = CaCertPath(connectionName);
            if (File.Exists(path)) File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Best-effort: leaving a stale CA cert after uninstall is
            // benign (no NM reference points at it) and the marker-driven
            // reapply lane will rewrite or remove it on next install.
        }
    }

    private static ProcessHelpers.ProcessResult RunNmcli(string[] args, int timeoutMs)
        => Nmcli.Run(args, timeoutMs);

    /// <summary>
    /// JSON null, numbers and other non-string values return false, and value is left as an empty
    /// string.
    /// </summary>
    private static bool TryGetString(JsonElement obj, string property, out string value)
    {
        value = string.Empty;
        if (!obj.TryGetProperty(property, out var el) || el.ValueKind != JsonValueKind.String)
        {
            return false;
        }
        var str = el.GetString();
        if (str is null) return false;
        value = str;
        return true;
    }
}
