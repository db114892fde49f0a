/*
 * Checks a certificate install or uninstall request and forwards it to the privileged helper.
 * Handle parses the JSON, normalizes and checks the fingerprint, then branches. Uninstall goes
 * straight to the helper. Install must name a PEM file that passes a chain of checks before its
 * text is read and sent: a prefix test against the local application data folder, a size cap,
 * symlink resolution, and a recheck of the opened descriptor's real path. Every outcome, failures
 * included, returns the same three reply keys: Result, Message and UserDeclined.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Identity.Net.Security;
using MELRAVAN.Daemon.Linux.Privilege;

namespace MELRAVAN.Daemon.Linux.Handlers
{
    internal sealed class InstallCertHandler : IRequestHandler
    {
        /// <summary>
        /// Applied twice: once to FileInfo.Length before opening and once to the opened stream's
        /// length, since the file can change between the two.
        /// </summary>
        private const long MaxCertFileBytes = 1_048_576; // 1 MiB upper bound

        /// <summary>
        /// Matches exactly 40 hex digits after NormalizeFingerprint has removed colons. Twenty
        /// colon-separated pairs pass, while embedded spaces or a 64-digit value fail.
        /// </summary>
        private static readonly Regex FingerprintRegex = new Regex(
            "^[0-9A-Fa-f]{40}$", RegexOptions.Compiled);

        
        /// <summary>
        /// Does the privileged install and uninstall work; this class blocks on its tasks
        /// synchronously.
        /// </summary>
        private readonly IPrivilegedHelper _helper;

        /// <summary>
        /// realpath called with a null buffer allocates the result with malloc, which is why
        /// RealPath must release it with free.
        /// </summary>
        [DllImport("libc", SetLastError = true)]
        private static extern IntPtr realpath(string path, IntPtr resolvedPath);

        [DllImport("libc")]
        private static extern void free(IntPtr ptr);

        /// <summary>
        /// Returns the canonical absolute path with every symlink, '.' and '..' resolved, or an
        /// empty string when realpath fails (for example, on a missing path). IsAcceptablePath
        /// rejects that empty result.
        /// </summary>
        private static string RealPath(string path)
        {
            IntPtr p = realpath(path, IntPtr.Zero);
            if (p == IntPtr.Zero)
            {
                return string.Empty;
            }

            try
            {
                return Marshal.PtrToStringUTF8(p) ?? string.Empty;
            }
            finally
            {
                // Frees in finally so the native buffer is released even if marshalling throws.
                free(p);
            }
        }

        public InstallCertHandler(IPrivilegedHelper helper)
        {
            _helper = helper;
        }

        /// <summary>
        /// An empty or null request is parsed as {}. That has no FingerPrint, so it fails the
        /// format check instead of throwing.
        /// </summary>
        public IDictionary<string, object> Handle(string dataJson)
        {
            try
            {
                using JsonDocument doc = JsonDocument.Parse(string.IsNullOrEmpty(dataJson) ? "{}" : dataJson);
                JsonElement root = doc.RootElement;

                // Only the literal JSON true selects install. False, a missing field, or the
                // string "true" all select uninstall.
                bool install = root.TryGetProperty("Install", out JsonElement install_) && install_.ValueKind == JsonValueKind.True;
                string fingerprint = root.TryGetProperty("FingerPrint", out JsonElement fp) && fp.ValueKind == JsonValueKind.String
                    ? fp.GetString() ?? string.Empty : string.Empty;
                // Runs before the regex so colon-separated and lower-case input is accepted; for
                // example "aa:bb:..." becomes "AABB...".
                fingerprint = NormalizeFingerprint(fingerprint);

                if (!FingerprintRegex.IsMatch(fingerprint))
                {
                    return Failure("InstallCert: invalid fingerprint format");
                }

                // The install branch needs the whole root to read Path; uninstall needs only the
                // fingerprint.
                return install ? HandleInstall(root, fingerprint) : HandleUninstall(fingerprint);
            }
            catch (JsonException jex)
            {
                // Malformed JSON is logged as a warning and the parser's message is returned to
                // the caller; any other exception is logged as an error.
                Log.Warn("InstallCert: malformed JSON: " + jex.Message);
                return Failure("malformed JSON: " + jex.Message);
            }
            catch (Exception ex)
            {
                Log.Error("InstallCert handler error", ex);
                return Failure("handler error: " + ex.Message);
            }
        }

        /// <summary>
        /// Checks run cheapest first: a prefix test on the raw path, existence and size via
        /// FileInfo, symlink resolution, then a check on the opened handle. Each failure returns
        /// early with its own message.
        /// </summary>
        private IDictionary<string, object> HandleInstall(JsonElement root, string fingerprint)
        {
            string certPath = root.TryGetProperty("Path", out JsonElement pathEl) && pathEl.ValueKind == JsonValueKind.String
                ? pathEl.GetString() ?? string.Empty : string.Empty;

            if (string.IsNullOrEmpty(certPath))
            {
                return Failure("InstallCert: missing Path");
            }

            // SECURITY: only accept paths inside the allowed roots, so the desktop
            // process cannot point the privileged helper at arbitrary PEM files.
            if (!IsAcceptablePath(certPath))
            {
                return Failure("InstallCert: path outside allowed directories");
            }

            FileInfo info;
            try
            {
                // The FileInfo constructor throws on malformed or overlong paths; those become a
                // failure reply instead of reaching the general catch.
                info = new FileInfo(certPath);
            }
            catch (Exception ex) when (ex is ArgumentException || ex is PathTooLongException)
            {
                return Failure("InstallCert: invalid path: " + ex.Message);
            }

            if (!info.Exists)
            {
                return Failure("InstallCert: cert file does not exist: " + certPath);
            }

            // Example: a 1,048,577-byte file is refused, while exactly 1,048,576 bytes passes.
            if (info.Length > MaxCertFileBytes)
            {
                // SECURITY: cap attacker-controllable file size before reading into memory.
                return Failure($"InstallCert: cert file too large ({info.Length} bytes)");
            }

            // The raw path has only passed a text prefix test. This step follows links and
            // requires the real target to lie inside the root too, and the resolved path is what
            // gets opened.
            if (!TryResolveAcceptablePath(certPath, out string resolvedPath))
            {
                return Failure("InstallCert: path resolution failed (symlink target outside allowed dirs?)");
            }

            string pem;
            try
            {
                using FileStream stream = new FileStream(resolvedPath, FileMode.Open, FileAccess.Read, FileShare.Read);
                // After opening, /proc/self/fd/<n> is resolved to the file actually held open, so
                // a link swapped in between resolution and open is still caught. The descriptor
                // number comes from the handle's raw value.
                if (!IsAcceptablePath(RealPath("/proc/self/fd/" + stream.SafeFileHandle.DangerousGetHandle().ToInt64())))
                {
                    return Failure("InstallCert: path resolution failed (symlink target outside allowed dirs?)");
                }

                // Rechecked on the open stream because the size FileInfo saw may differ from the
                // file now held open.
                if (stream.Length > MaxCertFileBytes)
                {
                    return Failure($"InstallCert: cert file too large ({stream.Length} bytes)");
                }

                // The buffer is sized from a length the cap keeps at or below 1 MiB, and only the
                // bytes Read actually returned are decoded.
                byte[] buffer = new byte[stream.Length];
                int read = stream.Read(buffer, 0, buffer.Length);
                pem = Encoding.UTF8.GetString(buffer, 0, read);
                // Strip a leading UTF-8 BOM if present.
                if (pem.Length > 0 && pem[0] == '\uFEFF')
                {
                    pem = pem.Substring(1);
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                return Failure("InstallCert: cannot read cert file: " + ex.Message);
            }

            // Whitespace-only content also counts as empty.
            if (string.IsNullOrWhiteSpace(pem))
            {
                return Failure("InstallCert: cert file is empty");
            }

            Log.Info("InstallCert: forwarding to helper (fingerprint=" + Desensitizer.GetDesenValue(fingerprint, true) + ")");
            // Blocks this thread until the helper finishes; its Success, Message and UserDeclined
            // are copied into the reply.
            HelperResult result = _helper.InstallCertAsync(pem, fingerprint).GetAwaiter().GetResult();
            return ToDict(result);
        }

        private IDictionary<string, object> HandleUninstall(string fingerprint)
        {
            Log.Info("InstallCert: uninstall (fingerprint=" + Desensitizer.GetDesenValue(fingerprint, true) + ")");
            HelperResult result = _helper.UninstallCertAsync(fingerprint).GetAwaiter().GetResult();
            return ToDict(result);
        }

        /// <summary>
        /// Null or empty gives an empty string, which then fails the regex. Only colons are
        /// removed, so "AB CD" keeps its space and is rejected.
        /// </summary>
        internal static string NormalizeFingerprint(string fingerprint)
        {
            if (string.IsNullOrEmpty(fingerprint))
            {
                return string.Empty;
            }

            return fingerprint.Replace(":", string.Empty).ToUpperInvariant();
        }

        /// <summary>
        /// A purely text-based test. Path.GetFullPath collapses '.' and '..' but follows no links,
        /// so callers that need the real target also pass a realpath result through here.
        /// </summary>
        internal static bool IsAcceptablePath(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return false;
            }

            string fullPath;
            try
            {
                fullPath = Path.GetFullPath(path);
            }
            catch (Exception ex) when (ex is ArgumentException || ex is PathTooLongException || ex is NotSupportedException)
            {
                return false;
            }

            // The only allowed root, taken for the account the daemon runs as; on Linux .NET maps
            // it to XDG_DATA_HOME or ~/.local/share.
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

            List<string> roots = new List<string>();
            roots.Add(localAppData);
            // Its real path too, as resolved paths are compared, so a folder reached through a
            // link still admits its own files.
            roots.Add(RealPath(localAppData));
            foreach (string root in roots)
            {
                // An unset folder or a failed realpath yields an empty entry, which is skipped so
                // it cannot match every path.
                if (string.IsNullOrEmpty(root))
                {
                    continue;
                }

                // Example: with root /home/u/.local/share, /home/u/.local/share/x.pem passes but
                // /home/u/.local/share-x/a.pem fails, because a separator is appended before the
                // ordinal prefix comparison.
                string fullRoot;
                try
                {
                    fullRoot = Path.GetFullPath(root);
                }
                catch (Exception ex) when (ex is ArgumentException || ex is PathTooLongException || ex is NotSupportedException)
                {
                    continue;
                }

                // Path must be STRICTLY INSIDE one of the allowed roots — equal-to-root
                // is rejected.
                if (fullPath.StartsWith(fullRoot + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Three gates: the given path must pass IsAcceptablePath, must exist as a file, and its
        /// realpath must pass again. resolvedPath stays empty unless all three succeed.
        /// </summary>
        internal static bool TryResolveAcceptablePath(string path, out string resolvedPath)
        {
            resolvedPath = string.Empty;

            if (!IsAcceptablePath(path))
            {
                return false;
            }

            try
            {
                // SECURITY: resolve symlinks so that a symlink placed inside the allowed
                // dir cannot redirect to e.g. /etc/shadow. Every component of the path,
                // directories included, is resolved.
                FileInfo info = new FileInfo(path);
                // Exists is false for directories as well as missing files, so a directory path is
                // refused here.
                if (!info.Exists)
                {
                    return false;
                }

                // The whole chain of links is followed, and the final target must
                // also be inside the root.
                string resolved = RealPath(info.FullName);
                // A failed realpath gives an empty string, which IsAcceptablePath rejects.
                if (!IsAcceptablePath(resolved))
                {
                    return false;
                }

                resolvedPath = resolved;
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException)
            {
                Log.Warn("InstallCert: path resolution failed for '" + path + "': " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Same reply shape as Failure; UserDeclined can be true only here, where it comes from the
        /// helper result.
        /// </summary>
        private static IDictionary<string, object> ToDict(HelperResult r)
        {
            Dictionary<string, object> dict = new Dictionary<string, object>();
            dict["Result"] = r.Success;
            dict["Message"] = r.Message;
            dict["UserDeclined"] = r.UserDeclined;
            return dict;
        }

        /// <summary>
        /// Local rejection: Result and UserDeclined are false, and the reason goes in Message.
        /// </summary>
        private static IDictionary<string, object> Failure(string message)
        {
            Dictionary<string, object> dict = new Dictionary<string, object>();
            dict["Result"] = false;
            dict["Message"] = message;
            dict["UserDeclined"] = false;
            return dict;
        }
    }
}
