/*
 * Wraps a ClientWebSocket. Connect applies request headers and opens the socket, while
 * ReceiveMessage loops, joins fragmented frames into whole messages and hands each text message to
 * OnMessageHandler on a thread-pool task. A close frame leads to Disconnect. The
 * CancellationTokenSource passed in is shared with the caller and stops connect and receive.
 * Server certificates are checked by ConsoleTrustManager using the TLS target host name.
 */
using System.Collections.Generic;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;

namespace MELRAVAN.Common.ConsoleConnection
{
    internal class WebsocketConnector
    {
        public Action<byte[]> OnMessageHandler = null;
        public WebSocketState State => _client?.State ?? WebSocketState.None;
        public bool Connected => State == WebSocketState.Open;
        private const int BUFFSIZE = 1024;
        /// <summary>
        /// The constructor replaces this initial source with the caller's. Cancel swallows
        /// ObjectDisposedException in case the owner has already disposed that source.
        /// </summary>
        private CancellationTokenSource _cts = new CancellationTokenSource();
        private ClientWebSocket _client;

        public void Cancel()
        {
            try { _cts?.Cancel(); }
            catch (ObjectDisposedException) { }
        }

        private log4net.ILog _logger = log4net.LogManager.GetLogger("ws", "ws");

        public WebsocketConnector(CancellationTokenSource cts, Action<byte[]> msgHandler)
        {
            _cts = cts;
            _client = new ClientWebSocket();
            // Certificate validation is delegated to the console trust manager.
            _client.Options.RemoteCertificateValidationCallback = ValidateConsoleCertificate;
            OnMessageHandler = msgHandler;
        }

        internal static bool ValidateConsoleCertificate(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            // When the sender is not an SslStream, the target host passed on is null.
            var targetHost = (sender as System.Net.Security.SslStream)?.TargetHostName;
            return ConsoleTrustManager.GetInstance().ValidateCertificate(targetHost, null, certificate, chain, sslPolicyErrors);
        }

        internal System.Net.Security.RemoteCertificateValidationCallback CertificateValidationCallbackForTesting => _client.Options.RemoteCertificateValidationCallback;

        private void InitClientOption(Dictionary<string, string> headers)
        {
            // Headers have to be set on the options before ConnectAsync, which is why Connect
            // applies them first. SetRequestHeader replaces any earlier value with the same name.
            foreach (var val in headers)
            {
                _client.Options.SetRequestHeader(val.Key, val.Value);
            }
        }

        public async Task<bool> Connect(string url, Dictionary<string, string> headers)
        {
            // An already open socket returns true without reapplying the headers.
            if (_client.State == WebSocketState.Open)
            {
                return true;
            }
            Logger.Info(_logger, "connect websocket...", "[COMMON]");
            Uri uri = new Uri(url);
            InitClientOption(headers);
            // Exceptions from ConnectAsync, including cancellation through the shared token,
            // propagate to the caller.
            await _client.ConnectAsync(uri, _cts.Token);
            bool result = _client.State == WebSocketState.Open;
            Logger.Info(_logger, $"connect websocket result: {result}", "[COMMON]");

            return result;
        }

        public async Task Disconnect()
        {
            Logger.Info(_logger, "disconnect websocket...", "[COMMON]");
            // Uses CancellationToken.None so that a shared token that is already cancelled can't
            // abort the close handshake.
            await _client.CloseAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None);
        }

        public async Task ReceiveMessage()
        {
            using (var ms = new System.IO.MemoryStream())
            {
                // The loop stops when the socket leaves Open or cancellation is requested. A
                // cancel during ReceiveAsync throws OperationCanceledException out of this method.
                while (_client.State == WebSocketState.Open && !_cts.IsCancellationRequested)
                {
                    var count = 0;
                    WebSocketReceiveResult result;
                    // One message can arrive over several reads. Each read is appended to ms until
                    // EndOfMessage, and count totals the bytes. For example, a 2500-byte message
                    // arrives as 1024, 1024 and 452, giving count 2500.
                    do
                    {
                        ArraySegment<byte> segmentBuf = WebSocket.CreateClientBuffer(BUFFSIZE, BUFFSIZE);
                        result = await _client.ReceiveAsync(segmentBuf, _cts.Token);
                        ms.Write(segmentBuf.Array, segmentBuf.Offset, result.Count);
                        count += result.Count;
                    } while (!result.EndOfMessage);

                    // Binary messages match neither branch and are discarded.
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        Logger.Warn(_logger, "websocket received close", "[COMMON]");
                        await Disconnect();
                    }
                    else if (result.MessageType == WebSocketMessageType.Text)
                    {
                        byte[] data = new byte[count];
                        // ms is rewound but never truncated, so ToArray can include leftover bytes
                        // from an earlier, longer message. Copying only count bytes keeps them
                        // out.
                        Array.Copy(ms.ToArray(), 0, data, 0, count);

                        // Handlers run on the thread pool, so several messages can be handled at
                        // once and out of order. Exceptions thrown there are not seen by this
                        // loop.
                        _ = Task.Run(() =>
                        {
                            OnMessageHandler?.Invoke(data);
                        });
                    }
                    // Rewinding reuses the stream for the next message without shrinking its
                    // Length, which is why count is tracked separately.
                    ms.Seek(0, System.IO.SeekOrigin.Begin);
                    ms.Position = 0;
                }
                Logger.Warn(_logger, $"websocket state: {_client.State}", "[COMMON]");
            }
        }
    }
}
