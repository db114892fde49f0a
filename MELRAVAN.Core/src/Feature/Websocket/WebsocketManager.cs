/*
 * Keeps a websocket to the local console open while listening is on, and turns its
 * credential-update messages into OnCredUpdate calls. StartListen and StopListen are queued onto
 * one task chain; a start snapshots the local access data into _lda and spawns a thread that calls
 * Reconnect every 30 seconds, which does nothing while the socket is open. Reconnect gives up
 * after three failed connects in a row by queueing a stop. Network address changes stop listening
 * and hand a restart to _netChangedUnion, and a session unlock starts listening again.
 */
using log4net;
using Newtonsoft.Json;
using System.Net.WebSockets;
using System.Text;
using MELRAVAN.Common;
using MELRAVAN.Common.ConsoleConnection;
using MELRAVAN.Common.Http;
using MELRAVAN.Common.Json;
using MELRAVAN.Common.Platform;
using WebSocketState = System.Net.WebSockets.WebSocketState;

namespace MELRAVAN.Feature.Websocket
{
    internal class WebsocketManager
    {
        /// <summary>
        /// Replaced on each connect; cancelling it is all Disconnect does.
        /// </summary>
        private CancellationTokenSource? _cts;
        private WebsocketConnector? _connector;
        /// <summary>
        /// _lock guards _isListening, _lda and the thread handle inside start and stop; _queueLock
        /// only guards swapping _queued, the tail of the start/stop chain.
        /// </summary>
        private object _lock = new Object();
        private object _queueLock = new Object();
        private Task _queued = Task.CompletedTask;
        private LocalAccessData? _lda;

        private const int NET_CHANGE_INTERVAL = 5000;
        private Identity.Net.Utils.EventUnion _netChangedUnion = new(NET_CHANGE_INTERVAL);

        /// <summary>
        /// Counts connect attempts since the last success; reset to 0 on success and on stop.
        /// </summary>
        private int _reconnectTime = 0;
        private bool _isListening = false;
        private Thread? _listenThread;
        private ILog _logger = LogManager.GetLogger("ws", "ws");

        public Action<bool>? OnCredUpdate;

        public WebsocketManager()
        {
            var netMon = PlatformServices.NetworkMonitor;
            if (netMon is not null)
                netMon.NetworkAddressChanged += OnNetworkChanged;
            else
                Logger.Warn(_logger, "INetworkMonitor not registered - websocket reconnect on network change disabled");

            var sessMon = PlatformServices.SessionMonitor;
            if (sessMon is not null)
            {
                sessMon.SessionLocked += OnSessionLocked;
                sessMon.SessionUnlocked += OnSessionUnlocked;
            }
            else
                Logger.Warn(_logger, "ISessionMonitor not registered - websocket reconnect on session unlock disabled");
        }

        public void StartListen()
        {
            // Start and stop run on the thread pool one after another in the order they were called,
            // so callers on event threads do not block on the thread join and a stop followed by a
            // start always ends listening.
            Queue(() =>
            {
                lock (_lock)
                {
                    if (_isListening)
                        return;

                    _lda = PlatformServices.GlobalContext?.GetCurrentLocalAccessData();
                    if (_lda == null || _lda.IsInvalid())
                        return;

                    Logger.Info(_logger, $"start listening...");

                    _listenThread = new Thread(ListenState);
                    _isListening = true;
                    _listenThread.Start();
                }
            });
        }

        public void StopListen()
        {
            Queue(() =>
            {
                lock (_lock)
                {
                    if (!_isListening)
                        return;

                    Logger.Info(_logger, $"stop listening...");
                    Disconnect();
                    _isListening = false;

                    _listenThread?.Interrupt();
                    // Joining is possible here because this work runs on the thread pool, never on
                    // the listen thread, even when Reconnect itself asked for the stop.
                    _listenThread?.Join();
                    _reconnectTime = 0;
                }
            });
        }

        private void Queue(Action work)
        {
            lock (_queueLock)
                _queued = _queued.ContinueWith(_ => work(), TaskScheduler.Default);
        }

        private void ListenState()
        {
            try
            {
                while (_isListening)
                {
                    Logger.Info(_logger, $"websocket state: {_connector?.State}");

                    Reconnect().GetAwaiter().GetResult();
                    // A stop whose interrupt a catch inside Reconnect took must not wait out the sleep.
                    if (_isListening)
                        Thread.Sleep(30 * 1000);
                }
            }
            catch (ThreadInterruptedException) { }
        }

        private async Task Reconnect()
        {
            if (_connector?.State == WebSocketState.Open)
                return;

            // The counter goes 1, 2, 3 across failed ticks; the third failure queues StopListen,
            // and until that stop resets the counter, a fourth tick sees 4 and does nothing.
            if (++_reconnectTime > 3)
                return;

            Logger.Debug(_logger, $"reconnect times: {_reconnectTime}");
            var result = await Connect();
            Logger.Info(_logger, $"connect result: {result}");

            if (result)
                _reconnectTime = 0;
            else if (_reconnectTime >= 3)
                StopListen();
        }

        private async Task<bool> Connect()
        {
            Disconnect();
            try
            {
                // Nothing is attempted unless the machine is on the console's LAN for the
                // snapshotted _lda, and that counts as a failed attempt.
                if (!await LocalConnector.CheckIfUnderConsoleLAN(_lda!))
                    return false;

                return await ConnectCore(UrlController.GetWSNoticeUrl(_lda!.ip), _lda!.token.ToHeaders());
            }
            catch (Exception e)
            {
                Logger.Error(_logger, "connect error: ", e);
            }
            return false;
        }

        private async Task<bool> ConnectCore(string url, Dictionary<string, string> headers)
        {
            Logger.Info(_logger, $"try connect websocket...");
            _cts = new CancellationTokenSource();
            _connector = new WebsocketConnector(_cts, OnMessageReceived);
            if (!await _connector!.Connect(url, headers))
                return false;

            // Not awaited here; receiving goes on after ConnectCore returns, with messages passed
            // to OnMessageReceived.
            _connector.ReceiveMessage();
            return true;
        }

        private void Disconnect()
        {
            // Exceptions from cancelling, such as on a disposed source, are ignored.
            try { _cts?.Cancel(); } catch { }
        }

        private void OnNetworkChanged(object? sender, EventArgs e)
        {
            // Stops at once, while the restart goes through _netChangedUnion, which was built with
            // NET_CHANGE_INTERVAL (5000).
            StopListen();
            _netChangedUnion.Run(() => { StartListen(); });
        }

        private void OnSessionLocked(object? sender, EventArgs e)
        {
            Logger.Warn(_logger, $"SessionLock");
        }

        private void OnSessionUnlocked(object? sender, EventArgs e)
        {
            Logger.Warn(_logger, $"SessionUnlock");
            StartListen();
        }

        private void OnMessageReceived(byte[] data)
        {
            Logger.Info(_logger, $"recv data, length: {data?.Length}");
            Logger.Debug(_logger, $"{Encoding.UTF8.GetString(data!)}");

            var message = JsonConvert.DeserializeObject<WsMessage>(Encoding.UTF8.GetString(data!));
            // Only global or user credential updates are passed on; any other message is ignored.
            if (!message!.IsGlobalCredUpdate && !message!.IsUserCredUpdate)
                return;

            Logger.Info($"ws recv cred update event", Logger.Tag.CRED);
            OnCredUpdate?.Invoke(true);
        }
    }
}
