using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using MELRAVAN.Common;
using MELRAVAN.Common.Platform;
using MELRAVAN.Common.Pipes;

namespace MELRAVAN.Platform.Linux
{
    /// <summary>
    /// Linux <see cref="IServiceIpc"/> — UNIX domain socket client to the
    /// LocalService daemon's <c>BrariRia-Endpoint-service.sock</c> listener.
    ///
    /// <para>
    /// Wire format:
    /// </para>
    /// <list type="bullet">
    ///   <item><description>
    ///     4-byte little-endian length prefix followed by a UTF-8 JSON body.
    ///     Frames larger than 1 MiB are rejected in both directions.
    ///   </description></item>
    ///   <item><description>
    ///     Outer envelope: <c>{"MsgType": int, "Data": "&lt;JSON string&gt;"}</c>.
    ///   </description></item>
    /// </list>
    ///
    /// <para>
    /// Failures are logged and swallowed so a missing or unresponsive daemon
    /// does not crash callers.
    /// </para>
    /// </summary>
    public partial class LinuxServiceIpc : IServiceIpc
    {
        /// <summary>
        /// Default socket filename, resolved against the runtime directory.
        /// </summary>
        public const string SocketFileName = "BrariRia-Endpoint-service.sock";

        // Connect timeout — well above normal local-socket connect time, but low
        // enough to fail fast if the daemon isn't running.
        internal const int ConnectTimeoutMs = 3000;

        // Spinning indefinitely on a wedged daemon would hang the caller, so we
        // always set a finite timeout.
        internal const int SendTimeoutMs = 5_000;
        /// <summary>
        /// A request that waits for a reply may block this long in Receive, so the daemon has up to
        /// 70 seconds to answer before the read fails.
        /// </summary>
        internal const int ReceiveTimeoutMs = 70_000;

        // Bootstrap window: at install / first-boot, the service may still be
        // starting while the client already fires its IPC.
        internal const int ConnectMaxAttempts = 4;
        /// <summary>
        /// Four attempts with 250 ms between them wait about 750 ms in total before the last
        /// no-listener failure is rethrown.
        /// </summary>
        internal const int ConnectRetryBackoffMs = 250;

        /// <summary>
        /// Fire-and-forget: the envelope is written and the socket closed without reading anything
        /// back.
        /// </summary>
        public void Send(STDMessageType type, object data)
        {
            SendInternal(type, data, getResponse: false);
        }

        /// <summary>
        /// Returns null when the daemon cannot be reached or any step fails, so callers must check
        /// for null before reading keys.
        /// </summary>
        public IDictionary<string, object> SendAndWait(STDMessageType type, object data)
        {
            return SendInternal(type, data, getResponse: true);
        }

        /// <summary>
        /// Each call opens its own connection and disposes it in finally, so no socket is shared
        /// between calls or threads.
        /// </summary>
        private static IDictionary<string, object> SendInternal(STDMessageType type, object data, bool getResponse)
        {
            // The path is resolved on every call rather than cached, so a runtime directory that
            // appears after startup is still found.
            var socketPath = Path.Combine(LinuxRuntimePaths.ResolveRuntimeDir(), SocketFileName);

            Socket? client = null;
            try
            {
                client = ConnectWithRetry(socketPath);

                // Wire: outer envelope is a UTF-8 JSON dictionary with two fields —
                // MsgType (byte) and Data (string-encoded JSON). The daemon parses
                // the outer JSON then re-parses .Data based on MsgType.
                var dataJson = JsonSerializer.Serialize(data);
                // Data is carried as a JSON string inside the envelope, so it is escaped twice on
                // the wire. MsgType is cast to byte, so a value above 255 would be truncated.
                var envelopeBytes = JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object?>
                {
                    ["MsgType"] = (byte)type,
                    ["Data"] = dataJson
                });

                WriteFramed(client, envelopeBytes);

                // The caller gets null rather than an empty dictionary, matching the failure path
                // below.
                if (!getResponse)
                {
                    return null!;
                }

                var responsePayload = ReadFramed(client);
                // A JSON "null" body deserializes to null, and that becomes an empty dictionary
                // here. A body that is not a JSON object throws and is logged below.
                var jsonObj = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(responsePayload)
                              ?? new Dictionary<string, JsonElement>();

                // Translate JsonElement values into plain .NET types so caller
                // code can do simple type-pattern switches on these values.
                var output = new Dictionary<string, object>(jsonObj.Count);
                foreach (var (key, value) in jsonObj)
                {
                    // Null members are dropped rather than stored, so a missing key and a null
                    // value look the same to callers.
                    if (value.ValueKind != JsonValueKind.Null)
                    {
                        output[key] = UnwrapJsonElement(value);
                    }
                }
                return output;
            }
            catch (Exception ex)
            {
                // The LocalService daemon legitimately may not be installed yet
                // or may be temporarily unreachable during boot / service mgmt.
                if (IsNoDaemonException(ex))
                {
                    Logger.Warn($"LinuxServiceIpc: send {type} skipped (no daemon listening at {socketPath}): {ex.Message}", "[COMMON]");
                    // Surface to the user so they can act (install / start the
                    // LocalService daemon — sudo and privileged actions won't
                    // work without it).
                    PlatformServices.Notifications?.ShowServiceUnavailable();
                }
                else
                {
                    Logger.Error($"LinuxServiceIpc: send {type} failed", ex, "[COMMON]");
                }
                // Errors are swallowed here, so neither Send nor SendAndWait ever throws for IPC
                // failures.
                return null!;
            }
            finally
            {
                client?.Dispose();
            }
        }

        /// <summary>
        /// Connect to the daemon over UDS, retrying with a small backoff covering
        /// the bootstrap window when the client is faster than the daemon's
        /// startup. Each attempt uses a per-attempt
        /// <see cref="CancellationTokenSource"/> with the configured
        /// <see cref="ConnectTimeoutMs"/>.
        /// </summary>
        private static Socket ConnectWithRetry(string socketPath)
        {
            Exception? lastError = null;
            // Only failures that mean no listener are retried; every other connect error is
            // rethrown on the first attempt.
            for (int attempt = 0; attempt < ConnectMaxAttempts; attempt++)
            {
                var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
                try
                {
                    socket.SendTimeout = SendTimeoutMs;
                    socket.ReceiveTimeout = ReceiveTimeoutMs;

                    // Bound the connect with a per-attempt timeout via cancellation
                    // rather than relying on Socket.SendTimeout (which doesn't apply
                    // to ConnectAsync).
                    using var ct = new CancellationTokenSource(ConnectTimeoutMs);
                    // A cancelled connect throws OperationCanceledException, which
                    // IsNoDaemonException rejects, so a timed-out attempt is never retried.
                    socket.ConnectAsync(new UnixDomainSocketEndPoint(socketPath), ct.Token).AsTask().GetAwaiter().GetResult();
                    return socket;
                }
                catch (Exception ex)
                {
                    lastError = ex;
                    // Each failed attempt disposes its socket, because a socket whose connect has
                    // failed cannot be connected again.
                    socket.Dispose();

                    // Backoff only for the boot-race shape (no listener yet).
                    // Other failures won't be helped by retrying.
                    if (!IsNoDaemonException(ex) || attempt + 1 >= ConnectMaxAttempts)
                    {
                        throw;
                    }

                    System.Threading.Thread.Sleep(ConnectRetryBackoffMs);
                }
            }
            // Unreachable in practice — either we returned in the loop or the
            // last attempt rethrew — but the compiler can't prove that.
            throw lastError ?? new InvalidOperationException("Connect retry exhausted with no exception");
        }

        /// <summary>
        /// True when the failure is a <see cref="SocketException"/> reporting
        /// that the address is not available or the connection was refused,
        /// i.e. no daemon is listening. Any other failure is treated as a real
        /// error.
        /// </summary>
        private static bool IsNoDaemonException(Exception ex)
        {
            // A missing socket file and a stale socket with no listener both fall into this test,
            // so both count as boot-race failures.
            return ex is SocketException sockEx && (
                sockEx.SocketErrorCode == SocketError.AddressNotAvailable
                || sockEx.SocketErrorCode == SocketError.ConnectionRefused);
        }

        /// <summary>
        /// Convert a <see cref="JsonElement"/> to the .NET primitive type the
        /// rest of the Linux tree expects, walking objects and arrays recursively.
        /// </summary>
        internal static object UnwrapJsonElement(JsonElement element)
        {
            // Numbers become the narrowest of int, long or double that fits, so callers must match
            // on all three. For example 5 becomes int, 3000000000 becomes long, and 1.5 becomes
            // double.
            return element.ValueKind switch
            {
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                JsonValueKind.String => element.GetString() ?? string.Empty,
                JsonValueKind.Number
                    => element.TryGetInt32(out var i) ? (object)i
                     : element.TryGetInt64(out var l) ? (object)l
                     : element.GetDouble(),
                JsonValueKind.Object => UnwrapObject(element),
                JsonValueKind.Array => UnwrapArray(element),
                _ => element.GetRawText()
            };
        }

        /// <summary>
        /// Null properties are left out of nested objects too, consistent with the top level.
        /// </summary>
        private static Dictionary<string, object?> UnwrapObject(JsonElement element)
        {
            var dict = new Dictionary<string, object?>();
            foreach (var prop in element.EnumerateObject())
            {
                if (prop.Value.ValueKind != JsonValueKind.Null)
                {
                    dict[prop.Name] = UnwrapJsonElement(prop.Value);
                }
            }
            return dict;
        }

        private static List<object?> UnwrapArray(JsonElement element)
        {
            var list = new List<object?>(element.GetArrayLength());
            foreach (var item in element.EnumerateArray())
            {
                // Arrays keep null entries so that element positions are preserved, unlike
                // objects, which drop nulls.
                list.Add(item.ValueKind == JsonValueKind.Null ? null : UnwrapJsonElement(item));
            }
            return list;
        }
    }
}
