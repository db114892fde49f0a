/*
 * Maintains one MQTT connection per site for screenshare viewing. ConnectAsync runs the setup in
 * order: it mints an EC user token, exchanges it for STS credentials, loads the cloud access
 * config once, connects with a fresh client id, subscribes to the forwarded-screenshare wildcard
 * topic and schedules a credential refresh. Incoming messages and connection changes leave through
 * the two events, and PublishAsync sends over whatever connector is current. A failed step arms a
 * one-shot reconnect timer with exponential backoff, while the refresh timer swaps in a new
 * connector ahead of STS expiry. _mqttConnector is the shared state all paths check;
 * DisconnectAsync and Dispose null it first so the disconnect handler does not re-arm the loop.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Identity.Net.Security;
using log4net;
using GlobalContext = MELRAVAN.Common.Context.GlobalContext;
using log4net.Core;
using Newtonsoft.Json.Linq;
using MELRAVAN.Common.ConsoleConnection.Data;
using MELRAVAN.Common.Context;
using MELRAVAN.Common.Http;
using MELRAVAN.Common.Platform;
using BrariRia.Net.MQTT;
using BrariRia.Net.MQTT.Data;
using MQTTnet;
using MQTTnet.Internal;
using MELRAVAN.Common.Json.Credential;

namespace MELRAVAN.Common.ScreenShare
{
    /// <summary>
    /// Per-site MQTT connection for viewer-initiated screenshare.
    /// Owns its own MQTT + credential cycle — independent of SignalrManager.
    /// </summary>
    internal class SiteConnection : IDisposable
    {
        /// <summary>
        /// Every log line here goes to the "screen-share" logger with a [SCREENSHARE]
        /// SiteConnection(LogId) prefix so one site's lifecycle can be followed; LogId repeats the
        /// context lookup on each use.
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger("screen-share", "screen-share");

        /// <summary>
        /// Base reconnect delay: the first attempt fires 10 s after the loop is armed, and later
        /// delays double from this value until capped.
        /// </summary>
        private const int RECONNECT_INTERVAL_MS = 10_000;
        /// <summary>
        /// Cap applied after doubling: attempt 5 would be 10 000 × 32 = 320 000 ms, so it is
        /// clamped to 300 000 ms, as is every later attempt.
        /// </summary>
        private const int RECONNECT_MAX_INTERVAL_MS = 5 * 60_000; // 5 min cap for backoff
        /// <summary>
        /// Lead time before STS expiry at which the refresh fires; a credential that expires in 60
        /// minutes is refreshed after about 50.
        /// </summary>
        private const int STS_REFRESH_BUFFER_MINUTES = 10;

        private readonly string _siteId;
        private readonly EnterpriseCloudUserTokenProvider _ecTokenProvider;

        /// <summary>
        /// Current MQTT connector; null means no live connection is wanted or one is being torn
        /// down, and OnMqttDisconnected relies on that to decide whether to re-arm. Several paths
        /// clear or replace it before disconnecting the old instance.
        /// </summary>
        private Connector _mqttConnector;
        /// <summary>
        /// Last STS credential; it supplies the MQTT keys, the region, the topic identity and the
        /// expiry used by both refresh scheduling and IsCredentialExpired. Dispose clears it.
        /// </summary>
        private STSCredentialData _stsCredential;
        /// <summary>
        /// Fetched once and reused for every later connect; only a null result makes the next call
        /// fetch again.
        /// </summary>
        private CloudAccessConfigData _cloudAccessConfig;

        /// <summary>
        /// Both timers are one-shot (period Infinite): the refresh timer fires once per credential,
        /// and the reconnect timer is re-armed by hand with Change after each failed attempt.
        /// </summary>
        private Timer _refreshTimer;
        private Timer _reconnectTimer;
        /// <summary>
        /// Set while a reconnect attempt runs on the thread pool, so a tick that arrives meanwhile
        /// (for example from RetryNow) returns without starting a second attempt.
        /// </summary>
        private volatile bool _reconnecting;
        /// <summary>
        /// Failed attempts since the loop was armed; it drives the backoff exponent and is reset to
        /// 0 on arming, on success and by RetryNow.
        /// </summary>
        private int _reconnectAttempt;
        private volatile bool _disposed;

        public string SiteId => _siteId;
        /// <summary>
        /// False both when there is no connector and when the current one reports it is not
        /// connected.
        /// </summary>
        public virtual bool IsConnected => _mqttConnector?.IsConnected ?? false;

        /// <summary>
        /// Display-safe identifier for log lines. Prefers "orgName / siteId"
        /// from the site's DataContext; falls back to the raw siteId when the
        /// context or org name isn't available (e.g. early in lifecycle).
        /// </summary>
        public string LogId => FormatLogId(_siteId);

        /// <summary>
        /// Static so the lookup can be used without constructing a full
        /// SiteConnection. The instance LogId delegates here.
        /// </summary>
        internal static string FormatLogId(string siteId)
        {
            // GlobalCred.WorkspaceName first; fall back to IdpInfo.OrgName
            // when GlobalCred isn't yet populated.
            var ctx = GlobalContext.Instance.GetContext(siteId);
            var orgName = ctx?.GlobalCred?.WorkspaceName
                       ?? ctx?.InviteData?.IdpInfo?.OrgName;

            // A null or empty name from both sources gives the bare siteId, for example before the
            // site's context exists.
            if (string.IsNullOrEmpty(orgName))
                return siteId;

            // Desensitize the org name before building the log prefix.
            // siteId is passed raw.
            return Desensitizer.GetDesenValue(orgName, false) + " / " + siteId;
        }

        /// <summary>
        /// Raised from the MQTT connect and disconnect callbacks and after a failed STS refresh
        /// tears the connection down; handlers read IsConnected for the new state. The teardown
        /// case fires on a thread-pool thread.
        /// </summary>
        public event Action<SiteConnection> ConnectionStateChanged;
        /// <summary>
        /// Arguments are this connection, the MQTT topic and the raw payload; TryParseTopic can
        /// extract the peer and request ids from the topic.
        /// </summary>
        public event Action<SiteConnection, string, string> MessageReceived;

        /// <summary>
        /// Held around every read and write of _reconnectTimer and around the backoff update in the
        /// reconnect task, so arming, re-arming and stopping cannot interleave.
        /// </summary>
        private readonly object _lock = new object();

        /// <summary>
        /// Does no I/O; nothing connects until ConnectAsync is called.
        /// </summary>
        public SiteConnection(string siteId)
        {
            _siteId = siteId;
            _ecTokenProvider = new EnterpriseCloudUserTokenProvider(siteId);
        }

        // ──────────────────────────────────────────────
        // Connection lifecycle
        // ──────────────────────────────────────────────

        public async Task<bool> ConnectAsync()
        {
            // A disposed connection returns false without arming the reconnect timer, and
            // StartReconnectTimer would refuse anyway.
            if (_disposed)
                return false;

            try
            {
                // The order matters: credentials are needed to connect, and the access config
                // supplies the host. Each failure arms the reconnect loop, which repeats these
                // steps through TryReconnectOnceAsync.
                if (!await FetchStsCredentialsAsync())
                {
                    Log.Warn($"[SCREENSHARE] SiteConnection({LogId}): STS credential fetch failed");
                    StartReconnectTimer();
                    return false;
                }

                if (!await FetchCloudAccessConfigAsync())
                {
                    Log.Warn($"[SCREENSHARE] SiteConnection({LogId}): cloud access config fetch failed");
                    StartReconnectTimer();
                    return false;
                }

                if (!await ConnectMqttAsync())
                {
                    Log.Warn($"[SCREENSHARE] SiteConnection({LogId}): MQTT connect failed");
                    StartReconnectTimer();
                    return false;
                }

                // Subscribing and refresh scheduling happen only after a successful connect;
                // SubscribeWildcardAsync returns quietly if the connector dropped in between.
                await SubscribeWildcardAsync();
                ScheduleRefreshTimer();

                Log.Info($"[SCREENSHARE] SiteConnection({LogId}): connected and subscribed");
                return true;
            }
            catch (Exception ex)
            {
                // Unexpected exceptions, such as a failed subscribe, also fall back to the
                // reconnect loop instead of propagating.
                Log.Error($"[SCREENSHARE] SiteConnection({LogId}): connect failed: {ex.Message}", ex);
                StartReconnectTimer();
                return false;
            }
        }

        public async Task DisconnectAsync()
        {
            // Both timers stop first so no tick or refresh can build a new connection while this
            // one closes.
            StopReconnectTimer();
            StopRefreshTimer();

            // The field is cleared before awaiting Disconnect, so the resulting OnMqttDisconnected
            // sees null and does not re-arm the loop.
            var connector = _mqttConnector;
            _mqttConnector = null;

            if (connector != null)
            {
                try
                {
                    await connector.Disconnect();
                }
                catch (Exception ex)
                {
                    // Disconnect errors are only logged at debug level; the connection counts as
                    // gone either way.
                    Log.Debug($"[SCREENSHARE] SiteConnection({LogId}): disconnect: {ex.Message}");
                }
            }
        }

        // ──────────────────────────────────────────────
        // STS credentials
        // ──────────────────────────────────────────────

        protected virtual async Task<bool> FetchStsCredentialsAsync()
        {
            // Credentials are derived from the site's DataContext; without one there is nothing to
            // exchange.
            var ctx = GlobalContext.Instance.GetContext(_siteId);
            if (ctx == null)
            {
                Log.Warn($"[SCREENSHARE] SiteConnection({LogId}): DataContext not found");
                return false;
            }

            try
            {
                // Mint our own EC user-token (NOT EnterpriseCloudLogin,
                // which would clobber the plugin's workspace state).
                var orgId = ctx.InviteData?.IdpInfo?.OrgId;
                var consoleId = ctx.GlobalCred?.ConsoleId;
                var keyValue = ctx.UserCred?.UserTokenExchangeKey;
                // orgId, consoleId and keyValue may each be null here; a null or empty token id
                // counts as failure.
                var userTokenId = await _ecTokenProvider.GetUserTokenIdAsync(orgId, consoleId, keyValue);
                if (string.IsNullOrEmpty(userTokenId))
                {
                    Log.Warn($"[SCREENSHARE] SiteConnection({LogId}): EC user-token mint returned null");
                    return false;
                }
                STSCredentialData stsData;
                try
                {
                    // The user token is exchanged once for STS credentials. The finally calls
                    // Invalidate whether the post returned or threw, so each fetch works from a
                    // freshly minted token.
                    stsData = await UIDHttp.PostRemoteCredentialData(userTokenId);
                }
                finally
                {
                    _ecTokenProvider.Invalidate();
                }
                if (stsData == null)
                {
                    Log.Warn($"[SCREENSHARE] SiteConnection({LogId}): PostRemoteCredentialData returned null");
                    return false;
                }

                // Only a non-null result replaces the stored credential; after any failure the
                // previous one stays in place.
                _stsCredential = stsData;
                return true;
            }
            catch (Exception ex)
            {
                // Exceptions turn into false so every caller handles failure the same way.
                Log.Warn($"[SCREENSHARE] SiteConnection({LogId}): STS fetch error: {ex.Message}");
                return false;
            }
        }

        protected virtual async Task<bool> FetchCloudAccessConfigAsync()
        {
            // After the first success the cached config is reused without a network call.
            if (_cloudAccessConfig != null)
                return true;

            try
            {
                // A null response leaves the field null, so the next call tries again.
                _cloudAccessConfig = await UIDHttp.GetCloudAccessConfigData();
                return _cloudAccessConfig != null;
            }
            catch (Exception ex)
            {
                Log.Warn($"[SCREENSHARE] SiteConnection({LogId}): cloud access config error: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// The STS IdentityId becomes the {topicIdentity} segment of the subscribed topic; it is
        /// null before the first fetch and after Dispose.
        /// </summary>
        internal string GetTopicIdentity() => _stsCredential?.IdentityId;

        internal string GetUserId()
        {
            // Read from the DataContext on each call, so it follows changes to the site's user
            // credential; within this class it only feeds log lines.
            var ctx = GlobalContext.Instance.GetContext(_siteId);
            return ctx?.UserCred?.UserId;
        }

        internal STSCredentialData GetStsCredential() => _stsCredential;

        // ──────────────────────────────────────────────
        // MQTT connection
        // ──────────────────────────────────────────────

        private async Task<bool> ConnectMqttAsync()
        {
            // Both fetch steps must have succeeded; otherwise there is nothing to connect with.
            if (_stsCredential == null || _cloudAccessConfig == null)
                return false;

            try
            {
                // A missing AccessConfig or Iot section throws into the catch below and yields
                // false.
                var iot = _cloudAccessConfig.AccessConfig.Iot;
                // Some zones return host=null + mqttHost=xxx; others return
                // host=xxx + mqttHost=null.
                var mqttHostValue = !string.IsNullOrEmpty(iot.MqttHost) ? iot.MqttHost : iot.Host;
                // The host fallback is the zone-mismatch signal field debugging
                // needs, and the line fires once per connect attempt.
                Log.Info($"[SCREENSHARE] SiteConnection({LogId}): " +
                         $"mqtt host={mqttHostValue} (mqttHost={iot.MqttHost ?? "<none>"}, host={iot.Host ?? "<none>"})");

                // Per-attempt unique client id: the broker kicks any existing
                // connection holding the same ClientId, so reusing another
                // component's id would trap us in a kick loop.
                var sitePrefix = !string.IsNullOrEmpty(_siteId) && _siteId.Length >= 8
                    ? _siteId.Substring(0, 8)
                    : "nosite";
                // Example: a siteId beginning "a1b2c3d4" gives "melravan-a1b2c3d4-" plus the first
                // 8 hex digits of a new Guid; a null siteId or one shorter than 8 characters uses
                // "nosite".
                var clientId = $"melravan-{sitePrefix}-{Guid.NewGuid().ToString("N").Substring(0, 8)}";
                Log.Info($"[SCREENSHARE] SiteConnection({LogId}): mqtt clientId={clientId}");
                var connectionData = new ConnectionData
                {
                    Host = mqttHostValue,
                    Region = _stsCredential.Region,
                    AccessKey = _stsCredential.AccessKeyId,
                    SecretKey = _stsCredential.SecretKey,
                    SessionToken = _stsCredential.SessionToken,
                    ClientId = clientId,
                };

                // Callbacks are wired before Connect, so connect, disconnect and message events
                // from this connector reach the handlers below.
                var connector = new Connector
                {
                    OnConnected = OnMqttConnected,
                    OnDisconnected = OnMqttDisconnected,
                    OnTopicMessageReceived = OnMqttTopicMessage
                };
                // The field is set before connecting, so during a refresh it already points at the
                // new connector while the old one is still alive.
                _mqttConnector = connector;

                bool connected;
                try
                {
                    connected = await connector.Connect(connectionData);
                }
                catch
                {
                    // A throwing Connect leaves no half-built connector in the field; the rethrow
                    // reaches the outer catch, which logs it and returns false.
                    _mqttConnector = null;
                    throw;
                }

                if (connected)
                {
                    // A successful connect ends any reconnect loop; when this runs inside the
                    // reconnect task, that task's finally then finds the timer already null.
                    StopReconnectTimer();
                    return true;
                }

                _mqttConnector = null;
                return false;
            }
            catch (Exception ex)
            {
                Log.Warn($"[SCREENSHARE] SiteConnection({LogId}): MQTT connect error: {ex.Message}");
                return false;
            }
        }

        // ──────────────────────────────────────────────
        // MQTT topic subscription
        // ──────────────────────────────────────────────

        private async Task SubscribeWildcardAsync()
        {
            // A local copy keeps a concurrent swap or clear of _mqttConnector from changing the
            // connector between the check and the subscribe.
            var connector = _mqttConnector;
            if (connector == null || !connector.IsConnected)
                return;

            var topicId = GetTopicIdentity();
            if (string.IsNullOrEmpty(topicId))
            {
                Log.Warn($"[SCREENSHARE] SiteConnection({LogId}): cannot subscribe - no topic identity");
                return;
            }

            // Example: identity X gives client/X/peer/+/screenshare/+/forwarded; each + matches
            // any single segment, which is the seven-segment shape TryParseTopic expects.
            var topic = $"client/{topicId}/peer/+/screenshare/+/forwarded";
            var userId = GetUserId() ?? "<none>";
            Log.Info($"[SCREENSHARE] SiteConnection({LogId}): subscribing topic={topic} " +
                     $"(topicId/identityId={Identity.Net.Security.Desensitizer.GetDesenValue(topicId, true)}, userId={Identity.Net.Security.Desensitizer.GetDesenValue(userId, true)})");
            // Subscribe exceptions are not caught here; ConnectAsync and RefreshCredentialsAsync
            // catch them, and in a reconnect attempt the tick's catch does.
            await connector.SubscribeTo(topic);
            Log.Info($"[SCREENSHARE] SiteConnection({LogId}): subscribed OK to {topic}");
        }

        // ──────────────────────────────────────────────
        // MQTT publish
        // ──────────────────────────────────────────────

        internal virtual async Task<bool> PublishAsync(string topic, string jsonPayload)
        {
            // Same snapshot check as subscribing; with no live connector it returns false without
            // throwing.
            var connector = _mqttConnector;
            if (connector == null || !connector.IsConnected)
            {
                Log.Warn($"[SCREENSHARE] SiteConnection({LogId}): publish skipped (not connected), topic={topic}");
                return false;
            }

            Log.Debug($"[SCREENSHARE] SiteConnection({LogId}): publishing topic={topic}, payload={Identity.Net.Security.Desensitizer.DesenJsonString(jsonPayload)}");
            // Returns the connector's own publish result; ConfigureAwait(false) keeps the
            // continuation off the caller's context.
            return await connector.PublishMessage(jsonPayload, topic).ConfigureAwait(false);
        }

        // ──────────────────────────────────────────────
        // MQTT event handlers
        // ──────────────────────────────────────────────

        private void OnMqttConnected(MqttClientConnectedEventArgs args)
        {
            // End-of-connect log with the identityId/userId pair used as
            // topic + body identity, both desensitized.
            var desenTopicId = Identity.Net.Security.Desensitizer.GetDesenValue(_stsCredential?.IdentityId ?? "<none>", true);
            var desenUserId = Identity.Net.Security.Desensitizer.GetDesenValue(GetUserId() ?? "<none>", true);
            Log.Info($"[SCREENSHARE] SiteConnection({LogId}): MQTT connected; identityId={desenTopicId}, userId={desenUserId}");
            // This only notifies listeners; ConnectMqttAsync stops the reconnect timer, not this
            // handler.
            ConnectionStateChanged?.Invoke(this);
        }

        private void OnMqttDisconnected(MqttClientDisconnectedEventArgs args)
        {
            // args.Exception carries the underlying socket / SSL failure;
            // always include the type name + message when present.
            var exDetail = args.Exception == null
                ? "<none>"
                : $"{args.Exception.GetType().Name}: {args.Exception.Message}";
            Log.Warn($"[SCREENSHARE] SiteConnection({LogId}): MQTT disconnected: " +
                     $"reason={args.Reason}, clientWasConnected={args.ClientWasConnected}, reasonString='{args.ReasonString ?? ""}', exception={exDetail}");

            // Listeners are notified before the re-arm decision below.
            ConnectionStateChanged?.Invoke(this);

            // Every disconnect, including one during refresh, attempts to arm the loop unless
            // disposed or the connector was cleared by Disconnect(). StartReconnectTimer ignores
            // the call when a loop is already armed.
            if (!_disposed && _mqttConnector != null)
                StartReconnectTimer();
        }

        private void OnMqttTopicMessage(string topic, string payload)
        {
            Log.Debug($"[SCREENSHARE] SiteConnection({LogId}): recv topic={topic}, len={payload.Length}, payload={Identity.Net.Security.Desensitizer.DesenJsonString(payload)}");
            // Every received message is forwarded unfiltered; parsing the topic is left to
            // subscribers.
            MessageReceived?.Invoke(this, topic, payload);
        }

        // ──────────────────────────────────────────────
        // STS refresh timer
        // ──────────────────────────────────────────────

        private void ScheduleRefreshTimer()
        {
            // Disposing any earlier refresh timer first keeps at most one refresh pending.
            StopRefreshTimer();

            if (_stsCredential == null)
                return;

            // Expiration is in Unix milliseconds. Example: an expiry 60 minutes away gives a
            // 50-minute delay; one 5 minutes away gives a negative delay, clamped to zero so the
            // refresh fires at once.
            var expiration = DateTimeOffset.FromUnixTimeMilliseconds(_stsCredential.Expiration);
            var refreshTime = expiration - TimeSpan.FromMinutes(STS_REFRESH_BUFFER_MINUTES);
            var delay = refreshTime - DateTimeOffset.UtcNow;

            if (delay.TotalMilliseconds <= 0)
                delay = TimeSpan.Zero;

            Log.Info($"[SCREENSHARE] SiteConnection({LogId}): STS refresh scheduled in {delay.TotalMinutes:F1} min");

            _refreshTimer = new Timer(_ =>
            {
                // The callback only hands off to the thread pool; RefreshCredentialsAsync handles
                // its own errors.
                _ = Task.Run(RefreshCredentialsAsync);
            }, null, (long)delay.TotalMilliseconds, Timeout.Infinite);
        }

        private async Task RefreshCredentialsAsync()
        {
            if (_disposed)
                return;

            Log.Info($"[SCREENSHARE] SiteConnection({LogId}): refreshing STS credentials");

            try
            {
                if (!await FetchStsCredentialsAsync())
                {
                    // When the EC user-token is unavailable (revoked or
                    // SDK-side issue), drop the connection rather than
                    // reconnect-loop. The reconnect timer would just hit the
                    // same wall every cycle.
                    Log.Warn($"[SCREENSHARE] SiteConnection({LogId}): STS refresh failed - tearing down");
                    // DisconnectAsync stops both timers and clears the connector, so nothing
                    // re-arms; only RetryNow or a new ConnectAsync brings the site back.
                    await DisconnectAsync();
                    ConnectionStateChanged?.Invoke(this);
                    return;
                }

                // The old connector stays connected while a new one is built with the new
                // credentials, limiting the subscription gap to the switch-over.
                var oldConnector = _mqttConnector;

                if (!await ConnectMqttAsync())
                {
                    Log.Warn($"[SCREENSHARE] SiteConnection({LogId}): MQTT reconnect during refresh failed");
                    // On failure ConnectMqttAsync has already cleared the field, so the old
                    // connector is closed here by hand before the reconnect loop takes over.
                    if (oldConnector != null)
                    {
                        try { await oldConnector.Disconnect(); }
                        catch (Exception ex) { Log.Debug($"[SCREENSHARE] SiteConnection({LogId}): old connector disconnect after failed refresh: {ex.Message}"); }
                    }
                    StartReconnectTimer();
                    return;
                }

                // The new connector subscribes before the old one is closed.
                await SubscribeWildcardAsync();

                // Closing the old connector fires OnMqttDisconnected while the field holds the new
                // one, which can arm the reconnect timer; its first tick then finds a connected
                // connector and stops it.
                if (oldConnector != null)
                {
                    try { await oldConnector.Disconnect(); }
                    catch (Exception ex) { Log.Debug($"[SCREENSHARE] SiteConnection({LogId}): old connector disconnect: {ex.Message}"); }
                }

                // Reschedules against the new credential's expiry.
                ScheduleRefreshTimer();
                Log.Info($"[SCREENSHARE] SiteConnection({LogId}): STS refresh complete");
            }
            catch (Exception ex)
            {
                Log.Error($"[SCREENSHARE] SiteConnection({LogId}): STS refresh error: {ex.Message}", ex);
                // Any other refresh error falls back to the reconnect loop, which fetches
                // credentials again if they are missing or expired.
                StartReconnectTimer();
            }
        }

        private void StopRefreshTimer()
        {
            var t = _refreshTimer;
            _refreshTimer = null;
            t?.Dispose();
        }

        // ──────────────────────────────────────────────
        // Reconnect timer (10s backoff)
        // ──────────────────────────────────────────────

        private void StartReconnectTimer()
        {
            lock (_lock)
            {
                // Arming is idempotent: an armed loop keeps its current delay, and a disposed
                // connection never arms.
                if (_reconnectTimer != null || _disposed)
                    return;

                Log.Info($"[SCREENSHARE] SiteConnection({LogId}): starting reconnect timer");
                _reconnectAttempt = 0;
                _reconnectTimer = new Timer(_ => OnReconnectTick(), null, RECONNECT_INTERVAL_MS, Timeout.Infinite);
            }
        }

        private void OnReconnectTick()
        {
            // Overlapping ticks and ticks after Dispose are dropped; the in-flight attempt's
            // finally sets the next delay.
            if (_reconnecting || _disposed)
                return;

            // If another path, such as a refresh, restored the connection, the loop ends without
            // an attempt.
            if (_mqttConnector?.IsConnected == true)
            {
                StopReconnectTimer();
                return;
            }

            // Set before handing off to the thread pool, so a tick arriving before the task starts
            // is already rejected.
            _reconnecting = true;
            _ = Task.Run(async () =>
            {
                var success = false;
                try
                {
                    Log.Info($"[SCREENSHARE] SiteConnection({LogId}): attempting reconnect (attempt {_reconnectAttempt + 1})");

                    success = await TryReconnectOnceAsync();
                    if (success)
                        return;
                }
                catch (Exception ex)
                {
                    Log.Warn($"[SCREENSHARE] SiteConnection({LogId}): reconnect failed: {ex.Message}");
                }
                finally
                {
                    // This runs on success, on a false return and on an exception alike, clearing
                    // _reconnecting and updating the timer under one lock.
                    lock (_lock)
                    {
                        _reconnecting = false;
                        if (success)
                        {
                            _reconnectAttempt = 0;
                            var t = _reconnectTimer;
                            _reconnectTimer = null;
                            t?.Dispose();
                        }
                        else if (!_disposed && _reconnectTimer != null)
                        {
                            _reconnectAttempt++;
                            // Example: the first failure makes attempt 1, giving 10 000 × 2 = 20
                            // 000 ms; attempt 4 gives 160 000 ms; from attempt 5 the 300 000 ms
                            // cap applies. Math.Min(attempt, 8) limits the multiplier to 256, so
                            // the product stays well inside int range.
                            var backoff = Math.Min(RECONNECT_INTERVAL_MS * (1 << Math.Min(_reconnectAttempt, 8)), RECONNECT_MAX_INTERVAL_MS);
                            _reconnectTimer.Change(backoff, Timeout.Infinite);
                        }
                    }
                }
            });
        }

        internal async Task<bool> TryReconnectOnceAsync()
        {
            // Unlike the refresh timer, this reuses credentials until they have actually expired,
            // with no 10-minute buffer.
            if (_stsCredential == null || IsCredentialExpired())
            {
                if (!await FetchStsCredentialsAsync())
                {
                    Log.Warn($"[SCREENSHARE] SiteConnection({LogId}): reconnect STS fetch failed");
                    return false;
                }
            }

            // This usually returns at once from the cached config.
            if (!await FetchCloudAccessConfigAsync())
            {
                Log.Warn($"[SCREENSHARE] SiteConnection({LogId}): reconnect cloud access config fetch failed");
                return false;
            }

            if (!await ConnectMqttAsync())
                return false;

            // Dispose can run while the connect is awaited; any connector still in the field is
            // closed here and the attempt reports failure.
            if (_disposed)
            {
                var lateConnector = _mqttConnector;
                _mqttConnector = null;
                if (lateConnector != null)
                    await lateConnector.Disconnect();
                return false;
            }

            // Subscribing and scheduling a refresh mirror the tail of ConnectAsync.
            await SubscribeWildcardAsync();
            ScheduleRefreshTimer();

            Log.Info($"[SCREENSHARE] SiteConnection({LogId}): reconnected");
            return true;
        }

        /// <summary>
        /// Tap-to-retry entry. Collapses the current backoff to one immediate
        /// attempt; a busy tick is just postponed one interval. No-op if
        /// disposed; a site that a failed STS refresh tore down has no loop, so one is
        /// armed. Fire-and-forget Timer schedule — safe to call from a UI thread.
        /// </summary>
        internal void RetryNow()
        {
            lock (_lock)
            {
                // If a tick is in flight, the new tick is skipped by _reconnecting, and the finally
                // then rearms with backoff.
                if (_disposed) return;
                // The lock is re-entrant, so StartReconnectTimer can take it again here; because
                // _disposed was checked under the same lock, the timer is non-null after this
                // call.
                StartReconnectTimer();
                // Resetting the count makes a failure after this retry back off from 20 s again.
                _reconnectAttempt = 0;
                // A due time of 0 fires the tick immediately on a thread-pool thread.
                _reconnectTimer!.Change(0, Timeout.Infinite);
            }
        }

        /// <summary>
        /// Internal test seam: pins that ConnectAsync's failure path actually
        /// arms the reconnect timer.
        /// </summary>
        internal bool IsReconnectTimerArmedForTesting
        {
            get { lock (_lock) { return _reconnectTimer != null; } }
        }

        private void StopReconnectTimer()
        {
            lock (_lock)
            {
                var t = _reconnectTimer;
                _reconnectTimer = null;
                t?.Dispose();
            }
        }

        /// <summary>
        /// Compares against the exact expiry; a missing credential counts as expired.
        /// </summary>
        private bool IsCredentialExpired()
        {
            if (_stsCredential == null)
                return true;

            var expiration = DateTimeOffset.FromUnixTimeMilliseconds(_stsCredential.Expiration);
            return DateTimeOffset.UtcNow >= expiration;
        }

        // ──────────────────────────────────────────────
        // Topic parsing
        // ──────────────────────────────────────────────

        internal static bool TryParseTopic(string topic, out string peerId, out string requestId)
        {
            // The outputs are assigned before any check, so a rejected topic yields empty strings.
            peerId = "";
            requestId = "";

            if (string.IsNullOrEmpty(topic))
                return false;

            // client/{topicIdentity}/peer/{peerId}/screenshare/{requestId}/forwarded
            var parts = topic.Split('/');
            // Example: "client/X/peer/p1/screenshare/r9/forwarded" splits into 7 parts and gives
            // peerId "p1" and requestId "r9"; an extra or missing segment fails the count. Segment
            // 1, the identity, is not compared.
            if (parts.Length != 7)
                return false;

            if (parts[0] != "client" || parts[2] != "peer" || parts[4] != "screenshare" || parts[6] != "forwarded")
                return false;

            peerId = parts[3];
            requestId = parts[5];
            // A matching shape with an empty peer or request segment still fails, but the empty
            // values have already been written to the outputs.
            return !string.IsNullOrEmpty(peerId) && !string.IsNullOrEmpty(requestId);
        }

        // ──────────────────────────────────────────────
        // Dispose
        // ──────────────────────────────────────────────

        public void Dispose()
        {
            // Calls after the first return at once; _disposed is set before anything else so
            // handlers and in-flight reconnect tasks see it.
            if (_disposed)
                return;
            _disposed = true;

            StopRefreshTimer();
            StopReconnectTimer();

            // Cleared before disconnecting, so the disconnect callback neither re-arms nor finds a
            // connector.
            var connector = _mqttConnector;
            _mqttConnector = null;

            if (connector != null)
            {
                // Disconnect runs on the thread pool so Dispose returns without waiting; failures
                // are only logged, using the raw siteId.
                _ = Task.Run(async () =>
                {
                    try { await connector.Disconnect(); }
                    catch (Exception ex) { Log.Debug($"[SCREENSHARE] SiteConnection({_siteId}): dispose disconnect: {ex.Message}"); }
                });
            }

            // With the credential dropped, GetTopicIdentity and GetStsCredential return null
            // afterwards.
            _stsCredential = null;
        }
    }
}
