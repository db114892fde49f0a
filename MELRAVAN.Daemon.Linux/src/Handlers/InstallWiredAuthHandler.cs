/*
 * Checks a wired-auth install or removal request and forwards it to the privileged helper. The
 * connection name must match one fixed pattern in both branches. Removal then goes straight to the
 * helper. Install also requires keyfile text under a size cap, and accepts optional CA certificate
 * text under the same cap. Logs show the connection name only through MaskConnectionName, and
 * error replies carry fixed messages instead of exception text.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.RegularExpressions;
using Identity.Net.Security;
using MELRAVAN.Daemon.Linux.Privilege;

namespace MELRAVAN.Daemon.Linux.Handlers
{
    internal sealed class InstallWiredAuthHandler : IRequestHandler
    {
        /// <summary>
        /// Compared with string.Length, so it limits UTF-16 chars, not bytes. It is applied
        /// separately to the keyfile text and the CA text.
        /// </summary>
        private const int MaxKeyfileChars = 65536; // 64 KiB

        /// <summary>
        /// Requires the fixed prefix, then WiredAuth or Wifi, a dash, and one or more letters,
        /// digits, underscores or dashes. A suffix like Office_2 passes; a space, a dot or an empty
        /// suffix fails. \z anchors at the true end, so a trailing newline is rejected.
        /// </summary>
        private static readonly Regex ConnectionNameRegex = new Regex(
            "^BrariRia-Endpoint-(WiredAuth|Wifi)-[A-Za-z0-9_-]+\\z", RegexOptions.Compiled);

        /// <summary>
        /// These mirror the regex's two alternatives, so MaskConnectionName can keep the readable
        /// prefix and mask only the suffix.
        /// </summary>
        private static readonly string[] ConnectionNamePrefixes = new[]
        {
            "BrariRia-Endpoint-WiredAuth-",
            "BrariRia-Endpoint-Wifi-",
        };

        
        private readonly IPrivilegedHelper _helper;

        public InstallWiredAuthHandler(IPrivilegedHelper helper)
        {
            _helper = helper;
        }

        public IDictionary<string, object> Handle(string dataJson)
        {
            try
            {
                using JsonDocument doc = JsonDocument.Parse(string.IsNullOrEmpty(dataJson) ? "{}" : dataJson);
                JsonElement root = doc.RootElement;

                // Only JSON true installs; any other value, or none, removes.
                bool install = root.TryGetProperty("Install", out JsonElement install_) && install_.ValueKind == JsonValueKind.True;
                string connectionName = root.TryGetProperty("ConnectionName", out JsonElement cn) && cn.ValueKind == JsonValueKind.String
                    ? cn.GetString() ?? string.Empty : string.Empty;

                // Checked before branching, so removal is limited to the same names as install.
                if (!ConnectionNameRegex.IsMatch(connectionName))
                {
                    return Failure("InstallWiredAuth: invalid ConnectionName format");
                }

                if (!install)
                {
                    Log.Info("InstallWiredAuth: uninstall (connection=" + MaskConnectionName(connectionName) + ")");
                    HelperResult uninstalled = _helper.UninstallWiredAuthAsync(connectionName).GetAwaiter().GetResult();
                    return ToDict(uninstalled);
                }

                string keyfileContent = root.TryGetProperty("KeyfileContent", out JsonElement kfEl) && kfEl.ValueKind == JsonValueKind.String
                    ? kfEl.GetString() ?? string.Empty : string.Empty;
                // An empty keyfile is refused. An empty or missing CaCertContent is allowed and
                // forwarded as an empty string.
                if (string.IsNullOrEmpty(keyfileContent))
                {
                    return Failure("InstallWiredAuth: missing KeyfileContent");
                }
                if (keyfileContent.Length > MaxKeyfileChars)
                {
                    // SECURITY: cap attacker-controllable size before forwarding to helper.
                    return Failure($"InstallWiredAuth: KeyfileContent too large ({keyfileContent.Length} chars)");
                }

                string caCertContent = root.TryGetProperty("CaCertContent", out JsonElement caEl) && caEl.ValueKind == JsonValueKind.String
                    ? caEl.GetString() ?? string.Empty : string.Empty;
                if (caCertContent.Length > MaxKeyfileChars)
                {
                    return Failure($"InstallWiredAuth: CaCertContent too large ({caCertContent.Length} chars)");
                }

                // ca= logs only whether CA text was supplied, never its content.
                Log.Info($"InstallWiredAuth: forwarding to helper (connection={MaskConnectionName(connectionName)}, ca={caCertContent.Length > 0})");
                HelperResult result = _helper.InstallWiredAuthAsync(connectionName, keyfileContent, caCertContent).GetAwaiter().GetResult();
                return ToDict(result);
            }
            catch (JsonException jex)
            {
                Log.Warn("InstallWiredAuth: malformed JSON: " + jex.Message);
                // The parser message goes only to the log; the reply gets a fixed string.
                return Failure("InstallWiredAuth: malformed JSON");
            }
            catch (Exception ex)
            {
                Log.Error("InstallWiredAuth handler error", ex);
                return Failure("InstallWiredAuth: handler error (see daemon log)");
            }
        }

        /// <summary>
        /// Example: "BrariRia-Endpoint-Wifi-Office" keeps its prefix and masks only "Office".
        /// </summary>
        internal static string MaskConnectionName(string connectionName)
        {
            // The first matching prefix wins; a name with neither prefix is masked whole.
            foreach (string prefix in ConnectionNamePrefixes)
            {
                if (connectionName.StartsWith(prefix, StringComparison.Ordinal))
                {
                    return prefix + Desensitizer.GetDesenValue(connectionName.Substring(prefix.Length), false);
                }
            }

            return Desensitizer.GetDesenValue(connectionName, false);
        }

        /// <summary>
        /// UserDeclined is copied from the helper, unlike Failure, which always sets it false.
        /// </summary>
        private static IDictionary<string, object> ToDict(HelperResult r)
        {
            Dictionary<string, object> dict = new Dictionary<string, object>();
            dict["Result"] = r.Success;
            dict["Message"] = r.Message;
            dict["UserDeclined"] = r.UserDeclined;
            return dict;
        }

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
