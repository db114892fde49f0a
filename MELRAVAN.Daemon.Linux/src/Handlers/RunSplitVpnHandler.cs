/*
 * Starts or stops a split VPN session through the privileged helper. Unless Run is literally true,
 * the request means stop and needs no other fields. Start requires a ConfigPath that
 * LinuxPathValidator accepts and resolves, reads the resolved file up to 1 MiB, and passes its
 * text to the helper. Each outcome is returned as Result, Message and UserDeclined.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using MELRAVAN.Daemon.Linux.Privilege;

namespace MELRAVAN.Daemon.Linux.Handlers
{
    /// <summary>
    /// Daemon-side handler for the Linux Split VPN channel.
    /// </summary>
    internal sealed class RunSplitVpnHandler : IRequestHandler
    {
        /// <summary>
        /// Compared with the opened stream's byte length before reading, so an oversized file is
        /// never read into memory.
        /// </summary>
        private const int MaxConfigBytes = 1024 * 1024;

        private readonly IPrivilegedHelper _helper;

        public RunSplitVpnHandler(IPrivilegedHelper helper)
        {
            _helper = helper;
        }

        public IDictionary<string, object> Handle(string dataJson)
        {
            try
            {
                using JsonDocument doc = JsonDocument.Parse(string.IsNullOrEmpty(dataJson) ? "{}" : dataJson);
                JsonElement root = doc.RootElement;

                // The default is stop: a missing Run, or any value other than JSON true, tears the
                // session down.
                bool run = root.TryGetProperty("Run", out JsonElement runEl) && runEl.ValueKind == JsonValueKind.True;
                if (!run)
                {
                    Log.Info("RunSplitVpn: tearing down utunnel agent");
                    HelperResult downResult = _helper.SplitVpnDownAsync().GetAwaiter().GetResult();
                    return ToDict(downResult);
                }

                if (!root.TryGetProperty("ConfigPath", out JsonElement cfgEl) || cfgEl.ValueKind != JsonValueKind.String)
                {
                    return Failure("RunSplitVpn: missing ConfigPath");
                }

                string configPath = cfgEl.GetString() ?? string.Empty;
                // Only resolvedPath is opened afterwards; the raw ConfigPath appears only in log
                // and reply text.
                if (!LinuxPathValidator.TryResolveAllowedConfigPath(configPath, out string resolvedPath))
                {
                    Log.Warn("RunSplitVpn: ConfigPath outside allowed roots: " + configPath);
                    return Failure("RunSplitVpn: ConfigPath '" + configPath + "' outside allowed XDG roots");
                }

                string configText;
                try
                {
                    using FileStream stream = File.OpenRead(resolvedPath);
                    if (stream.Length > MaxConfigBytes)
                    {
                        return Failure($"RunSplitVpn: config too large ({stream.Length} bytes)");
                    }

                    using StreamReader reader = new StreamReader(stream);
                    configText = reader.ReadToEnd();
                }
                catch (Exception ex)
                {
                    // Any open or read failure, including a missing file, becomes a failure reply
                    // carrying the exception message.
                    return Failure("RunSplitVpn: cannot read ConfigPath: " + ex.Message);
                }

                // Logs only the character count of the config, not its contents.
                Log.Info($"RunSplitVpn: bringing up utunnel (config size={configText.Length})");
                HelperResult upResult = _helper.SplitVpnUpAsync(configText).GetAwaiter().GetResult();
                return ToDict(upResult);
            }
            catch (JsonException jex)
            {
                Log.Warn("RunSplitVpn: malformed JSON: " + jex.Message);
                return Failure("malformed JSON: " + jex.Message);
            }
            catch (Exception ex)
            {
                Log.Error("RunSplitVpn handler error", ex);
                return Failure("handler error: " + ex.Message);
            }
        }

        /// <summary>
        /// UserDeclined is copied from the helper result; Failure always sets it false.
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
