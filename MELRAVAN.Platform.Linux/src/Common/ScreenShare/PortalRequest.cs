using log4net;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Tmds.DBus.Protocol;

namespace MELRAVAN.Platform.Linux.Common.ScreenShare
{
    /// <summary>
    /// Request/Response mediation between the share flow and xdg-desktop-portal.
    /// Portal methods are asynchronous: the method call returns a Request object, and the
    /// actual result is the Response signal emitted on that object.
    /// </summary>
    internal static class PortalRequest
    {
        private static readonly ILog Log = LogManager.GetLogger("screen-share", "screen-share");

        private static int _tokenSequence;

        /// <summary>
        /// A handle_token string for a portal call's options. The handle becomes part of the
        /// request path, so it must also be unique for this client's whole lifetime.
        /// </summary>
        public static string NextToken() => $"melravan{Environment.ProcessId}_{Interlocked.Increment(ref _tokenSequence)}";

        /// <summary>
        /// The object path the portal will register for a request carrying this handle_token,
        /// computed client-side - so the Response subscription can be established BEFORE the
        /// method call, closing the window in which the Response signal could be emitted before
        /// the match rule is in place.
        /// </summary>
        public static string PathFor(Connection connection, string token)
        {
            string unique = connection.UniqueName ?? throw new InvalidOperationException("D-Bus connection has no unique name - not connected");
            // A unique name such as ":1.42" becomes "1_42", with the leading colon dropped and the
            // dots replaced, which gives /org/freedesktop/portal/desktop/request/1_42/token.
            string sender = unique.TrimStart(':').Replace('.', '_');
            return $"/org/freedesktop/portal/desktop/request/{sender}/{token}";
        }

        /// <summary>
        /// Subscribes to the Response signal of the request at this token's path and waits for
        /// it. The subscription is made before the caller's method call can be answered.
        /// </summary>
        public static async Task<PortalResponse> SubscribeAsync(Connection connection, string token, CancellationToken cancellationToken)
        {
            // RunContinuationsAsynchronously keeps the awaiting share flow from running inline on
            // the D-Bus dispatch thread that completes the response.
            var completion = new TaskCompletionSource<PortalResponse>(TaskCreationOptions.RunContinuationsAsynchronously);
            string requestPath = PathFor(connection, token);

            var matchRule = new MatchRule
            {
                Type = MessageType.Signal,
                Sender = "org.freedesktop.portal.Desktop",
                Path = requestPath,
                Interface = "org.freedesktop.portal.Request",
                Member = "Response"
            };

            // The returned subscription is not disposed: the rule stays for the connection's
            // lifetime, and the handle token is unique for this client's lifetime anyway.
            await connection.AddMatchAsync(
                matchRule,
                (Message message, object state) => ReadResponse(message, state),
                (Exception ex, PortalResponse value, object rs, object hs) =>
                {
                    // TrySet is used because the handler may run again if a signal repeats on the
                    // path, and only the first result counts.
                    if (ex != null)
                        completion.TrySetException(ex);
                    else
                        completion.TrySetResult(value);
                },
                emitOnCapturedContext: false,
                subscribe: true).ConfigureAwait(false);

            // The match rule is already installed when this await begins, so a response can
            // complete the task before anyone is waiting on it.
            return await AwaitWithCancellation(completion.Task, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Waits for the portal's Response, but honours a caller cancellation: if the portal
        /// goes away the Response never arrives, and an unbounded wait would hang the share
        /// call forever. With no token this never fires; a caller that passes a token gets
        /// bounded-wait semantics.
        /// </summary>
        private static async Task<PortalResponse> AwaitWithCancellation(Task<PortalResponse> responseTask, CancellationToken cancellationToken)
        {
            // A token that cannot be cancelled waits with no limit, which is the same as a plain
            // await.
            if (!cancellationToken.CanBeCanceled)
                return await responseTask.ConfigureAwait(false);

            var cancellationSignal = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            using (cancellationToken.Register(() => cancellationSignal.TrySetResult(true)))
            {
                // When the token fires first, the response task is left pending and is not
                // observed. Its subscription stays in place.
                if (await Task.WhenAny(responseTask, cancellationSignal.Task).ConfigureAwait(false) != responseTask)
                    throw new OperationCanceledException(cancellationToken);
            }

            return await responseTask.ConfigureAwait(false);
        }

        private static PortalResponse ReadResponse(Message message, object state)
        {
            Reader reader = message.GetBodyReader();
            uint code = reader.ReadUInt32();
            // A key that repeats overwrites the earlier value, so the last one wins.
            var results = new Dictionary<string, VariantValue>(StringComparer.Ordinal);
            ArrayEnd end = reader.ReadArrayStart(DBusType.Struct);
            while (reader.HasNext(end))
            {
                string key = reader.ReadString();
                results[key] = reader.ReadVariantValue();
            }
            return new PortalResponse(code, results);
        }

        /// <summary>
        /// Awaits a portal method call's REPLY and discards its value, for a caller that can
        /// do nothing about a failed call - closing a session whose connection died, say. The
        /// reply itself is still awaited inside; only the value is thrown away.
        /// </summary>
        public static Task CallAndDiscardReplyAsync(Connection connection, MessageBuffer message)
        {
            // The reply is read as an object path, the Request handle. A reply with a different
            // body would make this task fault.
            return connection.CallMethodAsync(message, (Message m, object _) => m.GetBodyReader().ReadObjectPathAsString());
        }

        public static void LogNonSuccess(string step, PortalResponse response)
        {
            // Code 1 is a user choice and is logged as info; any other code that is not success,
            // such as 2, is logged as a warning.
            if (response.Code == 1)
                Log.Info($"[SCREENSHARE] Portal {step} cancelled by the user");
            else
                Log.Warn($"[SCREENSHARE] Portal {step} returned response code {response.Code}");
        }
    }

    /// <summary>The body of a portal Request's Response signal: a u32 return code (0 = success,
    ///  1 = cancelled by the user, 2 = ended for any other reason) and a results dictionary.</summary>
    internal sealed class PortalResponse
    {
        public PortalResponse(uint code, Dictionary<string, VariantValue> results)
        {
            Code = code;
            Results = results;
        }

        public uint Code { get; }
        public Dictionary<string, VariantValue> Results { get; }

        public bool IsSuccess => Code == 0;
        public bool IsCancelled => Code == 1;
    }
}
