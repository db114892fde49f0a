/*
 * Parses a JSON request carrying a process id and registers that process with the shared
 * AppPresenceMonitor, or deregisters it when Goodbye is true. Handle always returns null, so the
 * caller gets no reply data, and any failure is only logged.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using MELRAVAN.Daemon.Linux;

namespace MELRAVAN.Daemon.Linux.Handlers
{
    internal sealed class AppPresenceHandler : IRequestHandler
    {
        private readonly AppPresenceMonitor _monitor;

        public AppPresenceHandler(AppPresenceMonitor monitor)
        {
            _monitor = monitor;
        }

        public IDictionary<string, object> Handle(string dataJson)
        {
            try
            {
                using JsonDocument doc = JsonDocument.Parse(string.IsNullOrEmpty(dataJson) ? "{}" : dataJson);
                JsonElement root = doc.RootElement;

                // Pid must be a JSON number that fits in Int32. A string such as "42", a value
                // like 4.5, or a missing field all give 0, and the request is dropped.
                int pid = root.TryGetProperty("Pid", out JsonElement p) && p.ValueKind == JsonValueKind.Number && p.TryGetInt32(out int v)
                    ? v : 0;
                if (pid <= 0) { Log.Warn("app presence: missing/invalid Pid"); return null; }

                bool goodbye = root.TryGetProperty("Goodbye", out JsonElement g) && g.ValueKind == JsonValueKind.True;
                if (goodbye) _monitor.Deregister(pid); else _monitor.Register(pid);
            }
            catch (Exception ex)
            {
                Log.Error("app presence handler error", ex);
            }
            return null;
        }
    }
}
