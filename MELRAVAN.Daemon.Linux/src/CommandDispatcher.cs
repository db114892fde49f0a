using System;
using System.Collections.Generic;
using System.Text.Json;
using MELRAVAN.Common.Pipes;
using MELRAVAN.Daemon.Linux.Handlers;

namespace MELRAVAN.Daemon.Linux;

/// <summary>
/// Reads the app's envelope {"MsgType": n, "Data": "&lt;JSON string&gt;"}, hands Data to the
/// handler registered for n and returns the handler's reply as JSON, or null for no reply frame.
/// A peer that SocketServer could not verify as the app binary is refused before any handler.
/// </summary>
internal sealed class CommandDispatcher {
    private readonly IReadOnlyDictionary<STDMessageType, IRequestHandler> _handlers;

    public CommandDispatcher(IReadOnlyDictionary<STDMessageType, IRequestHandler> handlers) {
        _handlers = handlers;
    }

    public byte[] Dispatch(byte[] request, bool verified) {
        if (!verified) return Refuse("request refused: peer is not the app");

        STDMessageType type;
        string data;
        try {
            using JsonDocument doc = JsonDocument.Parse(request);
            JsonElement root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("MsgType", out JsonElement typeEl)
                || !typeEl.TryGetByte(out byte typeId)) {
                return Refuse("request refused: missing MsgType");
            }
            type = (STDMessageType)typeId;
            data = root.TryGetProperty("Data", out JsonElement dataEl) && dataEl.ValueKind == JsonValueKind.String
                ? dataEl.GetString() : null;
        } catch (JsonException ex) {
            Log.Warn("dispatch: malformed envelope: " + ex.Message);
            return Refuse("request refused: malformed envelope");
        }

        if (!_handlers.TryGetValue(type, out IRequestHandler handler)) {
            Log.Warn($"dispatch: no handler for MsgType {(byte)type}");
            return Refuse($"request refused: unknown MsgType {(byte)type}");
        }

        IDictionary<string, object> reply = handler.Handle(data);
        return reply is null ? null : JsonSerializer.SerializeToUtf8Bytes(reply);
    }

    private static byte[] Refuse(string message) =>
        JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object> {
            ["Result"] = false,
            ["Message"] = message,
            ["UserDeclined"] = false,
        });
}
