/*
 * Installs or removes a PEM CA certificate in the host's system trust store for a caller who
 * passes the group check, then runs the store's rebuild tool. Install and Uninstall follow the
 * same sequence: run the group gate, read one JSON object from stdin, normalize and pattern-check
 * the fingerprint, choose a backend by probing paths, change the anchor directory, then rebuild
 * through RunTrustRebuild. Each outcome is reported as one JSON result via
 * HelperFraming.WriteResult, and both methods return 0, so callers must read success from the JSON
 * rather than the exit code. Anchor files are named after the uppercase fingerprint, which is how
 * Uninstall finds them again.
 */
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace MELRAVAN.PrivilegedHelper.Linux;

internal static class CertOps
{
    /// <summary>
    /// Matches exactly 40 hex digits, the length of the SHA-1 hash string GetCertHashString
    /// produces. It is applied after colons are stripped and the value is uppercased.
    /// </summary>
    private static readonly Regex FingerprintRegex = new("^[0-9A-Fa-f]{40}$", RegexOptions.Compiled);

    /// <summary>
    /// If a rooted update-ca-certificates path exists, the presence of /etc/pki/trust/anchors
    /// decides between SuseBackend and DebianBackend. Otherwise a rooted update-ca-trust path
    /// selects FedoraBackend. When neither tool is found, DebianBackend is the fallback, so Install
    /// still creates its anchor directory and the rebuild falls back to the bare command name. The
    /// probe is passed in so the choice can be exercised without a real filesystem.
    /// </summary>
    internal static TrustStoreBackend ResolveTrustStoreBackend(Func<string, bool> pathExists)
    {
        if (HasAbsoluteTool(DebianBackend, pathExists))
        {
            return pathExists("/etc/pki/trust/anchors") ? SuseBackend : DebianBackend;
        }

        return HasAbsoluteTool(FedoraBackend, pathExists)
            ? FedoraBackend
            : DebianBackend;
    }

    /// <summary>
    /// Only rooted entries are probed. The bare command name at the end of ToolPaths would be
    /// checked against the working directory, not PATH, so it is skipped.
    /// </summary>
    private static bool HasAbsoluteTool(TrustStoreBackend backend, Func<string, bool> pathExists)
    {
        foreach (var p in backend.ToolPaths)
        {
            if (Path.IsPathRooted(p) && pathExists(p))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Directories count as existing, which the anchor-directory probe in ResolveTrustStoreBackend
    /// relies on.
    /// </summary>
    private static bool TrustStorePathExists(string path)
        => File.Exists(path) || Directory.Exists(path);

    /// <summary>
    /// DebianBackend and SuseBackend share the tool, ToolPaths and arguments, and differ only in
    /// AnchorDir.
    /// </summary>
    internal static readonly TrustStoreBackend DebianBackend = new(
        Name: "update-ca-certificates",
        AnchorDir: "/usr/local/share/ca-certificates",
        ToolPaths: ["/usr/sbin/update-ca-certificates", "/usr/bin/update-ca-certificates", "update-ca-certificates"],
        InstallArgs: [],
        RefreshArgs: ["--fresh"]
    );

    // Fedora's trust anchor dir is /etc/pki/ca-trust/source/anchors, and
    // the command is `update-ca-trust extract`.
    internal static readonly TrustStoreBackend FedoraBackend = new(
        Name: "update-ca-trust",
        AnchorDir: "/etc/pki/ca-trust/source/anchors",
        ToolPaths: ["/usr/bin/update-ca-trust", "/usr/sbin/update-ca-trust", "update-ca-trust"],
        InstallArgs: ["extract"],
        RefreshArgs: ["extract"]
    );

    internal static readonly TrustStoreBackend SuseBackend = new(
        Name: "update-ca-certificates",
        AnchorDir: "/etc/pki/trust/anchors",
        ToolPaths: ["/usr/sbin/update-ca-certificates", "/usr/bin/update-ca-certificates", "update-ca-certificates"],
        InstallArgs: [],
        RefreshArgs: ["--fresh"]
    );

    /// <summary>
    /// InstallArgs are passed to the rebuild after an anchor is written, and RefreshArgs after
    /// removal. RunTrustRebuild tries ToolPaths in order.
    /// </summary>
    internal sealed record TrustStoreBackend(
        string Name,
        string AnchorDir,
        string[] ToolPaths,
        string[] InstallArgs,
        string[] RefreshArgs
    );

    public static int Install()
    {
        // The gate runs before stdin is read, so an unauthorized call reports its error without
        // parsing any input.
        if (!GroupGate.CallerInRequiredGroup(out var authError))
        {
            HelperFraming.WriteResult(success: false, message: "cert-install: not authorized: " + authError);
            return 0;
        }

        JsonElement input;
        try
        {
            // Empty stdin yields a default JsonElement whose ValueKind is Undefined, which the
            // object check below rejects. Oversized or invalid JSON throws and lands in the catch.
            input = HelperFraming.ReadInputJsonOrEmpty();
        }
        catch (Exception ex)
        {
            HelperFraming.WriteResult(success: false, message: "cert-install: malformed input: " + ex.Message);
            return 0;
        }

        if (input.ValueKind != JsonValueKind.Object)
        {
            HelperFraming.WriteResult(success: false, message: "cert-install: missing input JSON object");
            return 0;
        }

        if (!TryGetString(input, "certPem", out var certPem) || string.IsNullOrEmpty(certPem))
        {
            HelperFraming.WriteResult(success: false, message: "cert-install: missing or empty certPem");
            return 0;
        }
        // An empty fingerprint passes this check, but it normalizes to an empty string and then
        // fails the regex.
        if (!TryGetString(input, "fingerprint", out var fingerprint))
        {
            HelperFraming.WriteResult(success: false, message: "cert-install: missing fingerprint");
            return 0;
        }

        // Example: twenty colon-separated pairs such as "ab:cd:…" become 40 uppercase hex
        // characters. Other separators, such as spaces, are kept and make the regex fail.
        var normalizedFp = NormalizeFingerprint(fingerprint);
        if (!FingerprintRegex.IsMatch(normalizedFp))
        {
            HelperFraming.WriteResult(success: false, message: "cert-install: invalid fingerprint format");
            return 0;
        }

        // Confirms that the parsed certificate hashes to the given fingerprint, so the file name
        // below describes the certificate actually written.
        if (!TryCanonicalizeValidatedCert(certPem, normalizedFp, out var canonicalPem, out var certError))
        {
            HelperFraming.WriteResult(success: false, message: "cert-install: " + certError);
            return 0;
        }

        var backend = ResolveTrustStoreBackend(TrustStorePathExists);

        try
        {
            Directory.CreateDirectory(backend.AnchorDir);
        }
        catch (Exception ex)
        {
            HelperFraming.WriteResult(success: false, message: "cert-install: cannot create " + backend.AnchorDir + ": " + ex.Message);
            return 0;
        }

        // The name is built only from the validated 40-hex fingerprint, so it cannot contain path
        // separators. Reinstalling the same certificate targets the same file.
        var fileName = "BrariRia-Endpoint-" + normalizedFp + ".crt";
        var finalPath = Path.Combine(backend.AnchorDir, fileName);

        // Remember whether the anchor already existed, so a failed rebuild
        // only rolls back a file this call created.
        var preInstallFileExisted = File.Exists(finalPath);
        try
        {
            // The temp file sits in the same directory as the target, so File.Move replaces the
            // anchor with a single rename. The rebuild tool sees either the old file or the new
            // one, never a partial write.
            var tempPath = finalPath + ".tmp";
            // Write the canonical PEM to a temp file, then move it into place.
            File.WriteAllText(tempPath, canonicalPem, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
            // Mode 0644 is set on the temp file before the move, so the anchor never appears in
            // the directory with different permissions.
            File.SetUnixFileMode(tempPath, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.GroupRead | UnixFileMode.OtherRead);
            File.Move(tempPath, finalPath, overwrite: true);
        }
        catch (Exception ex)
        {
            HelperFraming.WriteResult(success: false, message: "cert-install: cannot write " + finalPath + ": " + ex.Message);
            return 0;
        }

        // Set only after a zero exit code. The finally block reads it to decide whether to roll
        // back, and this also covers each early return below.
        var rebuildSucceeded = false;
        try
        {
            // Debian/Ubuntu/openSUSE rebuild with update-ca-certificates;
            // RHEL/Fedora use `update-ca-trust extract`.
            var rebuild = RunTrustRebuild(backend, backend.InstallArgs, 30_000);
            if (rebuild.TimedOut)
            {
                HelperFraming.WriteResult(success: false, message: backend.Name + " timed out: " + Trim(rebuild.Stderr));
                return 0;
            }
            // An exit code of -1 means no entry in ToolPaths could be started.
            if (rebuild.ExitCode == -1 && !rebuild.TimedOut)
            {
                HelperFraming.WriteResult(success: false, message: backend.Name + " failed to start: " + Trim(rebuild.Stderr) + " (is the ca-certificates package installed?)");
                return 0;
            }
            if (rebuild.ExitCode != 0)
            {
                HelperFraming.WriteResult(success: false, message: $"{backend.Name} exit={rebuild.ExitCode}: {Trim(rebuild.Stderr)}");
                return 0;
            }

            rebuildSucceeded = true;
            HelperFraming.WriteResult(success: true, message: "cert-install ok");
            return 0;
        }
        finally
        {
            // If the rebuild did not succeed, remove the anchor this call
            // wrote so the trust store has no dangling file. Pre-existing
            // anchors are left alone.
            if (!rebuildSucceeded && !preInstallFileExisted)
            {
                // Example: a fresh install whose rebuild exits 1 deletes the new anchor. A
                // reinstall over an existing anchor keeps the file even though it was just
                // overwritten.
                try
                {
                    File.Delete(finalPath);
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    // Rollback failures go only to stderr, because this call's result object has
                    // already been written.
                    Console.Error.WriteLine("cert-install rollback failed: " + ex.Message);
                }
            }
        }
    }

    public static int Uninstall()
    {
        if (!GroupGate.CallerInRequiredGroup(out var authError))
        {
            HelperFraming.WriteResult(success: false, message: "cert-uninstall: not authorized: " + authError);
            return 0;
        }

        JsonElement input;
        try
        {
            input = HelperFraming.ReadInputJsonOrEmpty();
        }
        catch (Exception ex)
        {
            HelperFraming.WriteResult(success: false, message: "cert-uninstall: malformed input: " + ex.Message);
            return 0;
        }

        if (input.ValueKind != JsonValueKind.Object)
        {
            HelperFraming.WriteResult(success: false, message: "cert-uninstall: missing input JSON object");
            return 0;
        }

        // Uninstall needs only the fingerprint; certPem is not read.
        if (!TryGetString(input, "fingerprint", out var fingerprint))
        {
            HelperFraming.WriteResult(success: false, message: "cert-uninstall: missing fingerprint");
            return 0;
        }

        var normalizedFp = NormalizeFingerprint(fingerprint);
        if (!FingerprintRegex.IsMatch(normalizedFp))
        {
            HelperFraming.WriteResult(success: false, message: "cert-uninstall: invalid fingerprint format");
            return 0;
        }

        var backend = ResolveTrustStoreBackend(TrustStorePathExists);
        var dir = new DirectoryInfo(backend.AnchorDir);
        if (!dir.Exists)
        {
            // A missing anchor directory is reported as success with nothing removed, and no
            // rebuild is run.
            HelperFraming.WriteResult(success: true, message: "cert-uninstall: anchor dir does not exist");
            return 0;
        }

        var removed = 0;
        var inspected = 0;
        // Only files with the install prefix are considered. Each file is matched by parsing its
        // contents, so a file whose name carries this fingerprint but which holds another
        // certificate is kept.
        foreach (var file in dir.EnumerateFiles("BrariRia-Endpoint-*.crt"))
        {
            inspected++;
            try
            {
                // FileMatchesFingerprint already returns false for unreadable or unparsable files.
                // This catch mainly covers Delete failures, which are logged so the remaining
                // files are still processed.
                if (!FileMatchesFingerprint(file.FullName, normalizedFp))
                {
                    continue;
                }
                file.Delete();
                removed++;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("cert-uninstall: failed to inspect " + file.Name + ": " + ex.Message);
            }
        }

        // Example: "update-ca-certificates --fresh" or "update-ca-trust extract". TrimEnd drops
        // the trailing space when RefreshArgs is empty.
        var rebuildLabel = (backend.Name + " " + string.Join(' ', backend.RefreshArgs)).TrimEnd();
        // The rebuild runs even when no file was removed.
        var rebuild = RunTrustRebuild(backend, backend.RefreshArgs, 30_000);
        if (rebuild.TimedOut)
        {
            HelperFraming.WriteResult(success: false, message: rebuildLabel + " timed out: " + Trim(rebuild.Stderr));
            return 0;
        }
        if (rebuild.ExitCode == -1 && !rebuild.TimedOut)
        {
            HelperFraming.WriteResult(success: false, message: rebuildLabel + " failed to start: " + Trim(rebuild.Stderr) + " (is the ca-certificates package installed?)");
            return 0;
        }
        if (rebuild.ExitCode != 0)
        {
            HelperFraming.WriteResult(success: false, message: $"{rebuildLabel} exit={rebuild.ExitCode}: {Trim(rebuild.Stderr)}");
            return 0;
        }

        // inspected counts every prefix match, including files whose inspection or deletion
        // failed.
        HelperFraming.WriteResult(
            success: true,
            message: removed == 0 ? $"cert-uninstall: no certs matched (inspected {inspected})" : $"cert-uninstall ok (removed {removed} cert(s))"
        );
        return 0;
    }

    // --- normalization helpers ---

    internal static string NormalizeFingerprint(string fingerprint)
    {
        // Null or empty input yields an empty string, which FingerprintRegex rejects.
        if (string.IsNullOrEmpty(fingerprint)) return string.Empty;
        return fingerprint.Replace(":", string.Empty).ToUpperInvariant();
    }

    internal static bool TryCanonicalizeValidatedCert(
        string pem,
        string expectedFingerprint,
        out string canonicalPem,
        out string error
    )
    {
        canonicalPem = string.Empty;
        error = string.Empty;

        X509Certificate2 cert;
        try
        {
            // A parse failure becomes an error string and a false return instead of an exception.
            cert = X509Certificate2.CreateFromPem(pem.AsSpan());
        }
        catch (Exception ex)
        {
            error = "cannot parse PEM: " + ex.Message;
            return false;
        }

        using var _ = cert;
        // The certificate's own hash is compared ordinally with the already uppercase expected
        // value. A certificate whose PEM parses but whose hash differs is refused before anything
        // is written.
        if (!string.Equals(cert.GetCertHashString().ToUpperInvariant(), expectedFingerprint, StringComparison.Ordinal))
        {
            error = "fingerprint mismatch";
            return false;
        }

        // Re-render through .NET's PEM export so the file on disk is
        // canonical regardless of the input bytes.
        canonicalPem = cert.ExportCertificatePem() + "\n";
        return true;
    }

    /// <summary>
    /// Used by Uninstall. Read and parse failures map to false, so a bad file is skipped rather
    /// than deleted.
    /// </summary>
    internal static bool FileMatchesFingerprint(string path, string expectedFingerprint)
    {
        string pem;
        try
        {
            pem = File.ReadAllText(path);
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }

        X509Certificate2? cert = null;
        try
        {
            cert = X509Certificate2.CreateFromPem(pem.AsSpan());
            return string.Equals(cert.GetCertHashString().ToUpperInvariant(), expectedFingerprint, StringComparison.Ordinal);
        }
        catch (System.Security.Cryptography.CryptographicException) { return false; }
        catch (ArgumentException) { return false; }
        finally { cert?.Dispose(); }
    }

    // --- trust-store rebuild helpers ---

    private static ProcessHelpers.ProcessResult RunTrustRebuild(TrustStoreBackend backend, string[] args, int timeoutMs)
    {
        // This initial result is returned only if ToolPaths is empty. It has the same shape
        // callers treat as "failed to start".
        var last = new ProcessHelpers.ProcessResult(-1, string.Empty, "no candidate paths tried", TimedOut: false);
        foreach (var path in backend.ToolPaths)
        {
            // Example: if /usr/sbin/update-ca-certificates cannot be started, the /usr/bin path is
            // tried next. A nonzero exit or a timeout from any path is returned as-is without
            // trying further paths.
            last = ProcessHelpers.Run(path, args, timeoutMs);
            // -1 without a timeout means the tool could not be started at this path — keep walking
            if (last.ExitCode != -1 || last.TimedOut) break;
        }
        return last;
    }

    /// <summary>
    /// Absent keys and non-string values such as numbers or null return false. For example,
    /// "fingerprint": 123 is reported as a missing fingerprint.
    /// </summary>
    private static bool TryGetString(JsonElement obj, string property, out string value)
    {
        value = string.Empty;
        if (!obj.TryGetProperty(property, out var el)) return false;
        if (el.ValueKind != JsonValueKind.String) return false;
        var s = el.GetString();
        if (s is null) return false;
        value = s;
        return true;
    }

    /// <summary>
    /// Strips whitespace only at the ends, so multi-line stderr keeps its inner line breaks in the
    /// result message.
    /// </summary>
    private static string Trim(string s) => s.Trim('\n', '\r', ' ', '\t');
}
