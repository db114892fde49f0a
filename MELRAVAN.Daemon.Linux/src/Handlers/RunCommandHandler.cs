/*
 * Dispatches VPN start and stop commands to the privileged helper by the numeric Type field. Start
 * requires non-empty config text, always brings up the fixed interface name, and takes an optional
 * site name. Stop reads an interface name from ArgumentValue, falls back to the fixed name, and
 * checks it against the kernel name rules. Any other Type gets a not-supported reply, and every
 * path returns Result, Message and UserDeclined.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.RegularExpressions;
using MELRAVAN.Daemon.Linux.Privilege;

namespace MELRAVAN.Daemon.Linux.Handlers
{
    /// <summary>
    /// Daemon-side VPN command handler:
    ///   Type=0  → START_VPN  (config text + site name) → up on fixed iface "ui-vpn"
    ///   Type=1  → STOP_VPN   (interface name)          → down on the given iface
    /// </summary>
    internal sealed class RunCommandHandler : IRequestHandler
    {
        /// <summary>
        /// Values of the request's Type field; Handle answers any other number with a not-supported
        /// reply.
        /// </summary>
        private const int CmdStartVpn = 0;
        private const int CmdStopVpn = 1;

        /// <summary>
        /// Fixed Linux WireGuard interface name.
        /// </summary>
        public const string LinuxInterfaceName = "ui-vpn";

        // Linux kernel IFNAMSIZ is 16 (incl. NUL). Restricted to ASCII.
        private static readonly Regex InterfaceNameRegex = new Regex(
            "^[A-Za-z][A-Za-z0-9_-]{0,14}$", RegexOptions.Compiled);

        /// <summary>
        /// Adds a null guard to the same pattern HandleStopVpn uses, since Regex.IsMatch throws on
        /// null. "ui-vpn" passes; a leading digit or 16 characters fail.
        /// </summary>
        internal static bool IsValidInterfaceName(string name) =>
            !string.IsNullOrEmpty(name) && InterfaceNameRegex.IsMatch(name);

        
        private readonly IPrivilegedHelper _helper;

        public RunCommandHandler(IPrivilegedHelper helper)
        {
            _helper = helper;
        }

        public IDictionary<string, object> Handle(string dataJson)
        {
            try
            {
                using JsonDocument doc = JsonDocument.Parse(string.IsNullOrEmpty(dataJson) ? "{}" : dataJson);
                JsonElement root = doc.RootElement;

                // A string such as "0" is not a JSON number and fails here.
                if (!root.TryGetProperty("Type", out JsonElement typeEl) || typeEl.ValueKind != JsonValueKind.Number)
                {
                    return Failure("RunCommand: missing Type");
                }

                // GetInt32 throws for 1.5 or for values outside Int32, and the general catch turns
                // that into a handler-error reply.
                int commandType = typeEl.GetInt32();

                // Example: Type 2 yields "RunCommand: CmdType 2 not supported on Linux".
                return commandType switch
                {
                    CmdStartVpn => HandleStartVpn(root),
                    CmdStopVpn => HandleStopVpn(root),
                    _ => Failure($"RunCommand: CmdType {commandType} not supported on Linux"),
                };
            }
            catch (JsonException jex)
            {
                Log.Warn("RunCommand: malformed JSON: " + jex.Message);
                return Failure("malformed JSON: " + jex.Message);
            }
            catch (Exception ex)
            {
                Log.Error("RunCommand handler error", ex);
                return Failure("handler error: " + ex.Message);
            }
        }

        /// <summary>
        /// The interface name is never taken from the request; only the config text and SiteName
        /// are. A missing SiteName becomes an empty string.
        /// </summary>
        private IDictionary<string, object> HandleStartVpn(JsonElement root)
        {
            if (!root.TryGetProperty("ArgumentValue", out JsonElement cfgEl) || cfgEl.ValueKind != JsonValueKind.String)
            {
                return Failure("START_VPN: missing ArgumentValue (config text)");
            }

            string configText = cfgEl.GetString();
            if (string.IsNullOrEmpty(configText))
            {
                return Failure("START_VPN: empty config text");
            }

            string siteName = root.TryGetProperty("SiteName", out JsonElement siteEl) && siteEl.ValueKind == JsonValueKind.String
                ? siteEl.GetString() ?? string.Empty : string.Empty;

            Log.Info("START_VPN: bringing up " + LinuxInterfaceName);
            HelperResult result = _helper.WireGuardUpAsync(LinuxInterfaceName, configText, siteName).GetAwaiter().GetResult();
            return ToDict(result);
        }

        private IDictionary<string, object> HandleStopVpn(JsonElement root)
        {
            // A missing or non-string ArgumentValue already yields the fixed name. The check below
            // handles an explicit empty string.
            string interfaceName = root.TryGetProperty("ArgumentValue", out JsonElement ifaceEl) && ifaceEl.ValueKind == JsonValueKind.String
                ? ifaceEl.GetString() ?? string.Empty : LinuxInterfaceName;

            // Fall back to the fixed iface when the caller omits the field.
            if (string.IsNullOrEmpty(interfaceName))
            {
                interfaceName = LinuxInterfaceName;
            }

            // Allows a letter plus at most 14 more characters. "wg0" passes, while "a;b" or any
            // 16-character name is refused before reaching the helper.
            if (!InterfaceNameRegex.IsMatch(interfaceName))
            {
                return Failure("STOP_VPN: invalid interface name '" + interfaceName + "'");
            }

            Log.Info("STOP_VPN: tearing down " + interfaceName);
            HelperResult result = _helper.WireGuardDownAsync(interfaceName).GetAwaiter().GetResult();
            return ToDict(result);
        }

        /// <summary>
        /// UserDeclined is copied from the helper, whereas Failure always sets it false.
        /// </summary>
        private static IDictionary<string, object> ToDict(HelperResult r)
        {
            var dict = new System.Collections.Generic.Dictionary<string, object>();
            dict["Result"] = r.Success;
            dict["Message"] = r.Message;
            dict["UserDeclined"] = r.UserDeclined;
            return dict;
        }

        private static IDictionary<string, object> Failure(string message)
        {
            var dict = new System.Collections.Generic.Dictionary<string, object>();
            dict["Result"] = false;
            dict["Message"] = message;
            dict["UserDeclined"] = false;
            return dict;
        }
    }
}
