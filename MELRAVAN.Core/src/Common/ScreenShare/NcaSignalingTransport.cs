using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using MELRAVAN.Common.Context;
using MELRAVAN.Common.ConsoleConnection.Data;
using Identity.Net.Security;
using log4net;
using GlobalContext = MELRAVAN.Common.Context.GlobalContext;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SIPSorcery.Net;

namespace MELRAVAN.Common.ScreenShare;

/// <summary>
/// Multi-site transport implementation using NCA WebSocket + per-site MQTT connections.
/// Manages one SiteConnection per UCS site, exposes the same ISignalingTransport interface.
/// </summary>
internal class NcaSignalingTransport : ISignalingTransport
{
    private static readonly ILog Log = LogManager.GetLogger("screen-share", "screen-share");

    // Outbound routing for the active session - the site the session started on (NOT re-derived
    // per publish from the live reconcile dictionary; a site removed/re-added then rebuilds under a
    // different identityId token, so topic-parsing identity can mis-find). Set on session
    // init / first inbound request, repointed on accept via PromoteToActiveSession, cleared on end.
    private volatile string _activeSessionSiteId;
    private volatile string _activeSessionPeerId;
    private volatile string _activeSessionRequestId;

    // Cached so a sessionStart emitted inside the disconnect-grace window can be RE-EMITTED if
    // publish failed because the link was down; marked delivered only once published (or the
    // session clears), so a publish failed inside grace re-sends on reconnect.
    // Synchronized by _latch - read and written only under _latch.MutateUnderLock.
    private DateTime? _sessionStartStartedAt;
    private bool _sessionStartDelivered;

    // Raised-teardown latch for NCA.
    // Cleared on every session-clear event so the next SetActiveSession starts a fresh episode.
    // The grace duration is held in a mutable static so tests can change it.
    private readonly SessionEndLatch _latch;

    // Grace tuning: how long a disconnected site must stay disconnected before its in-progress
    // screen-share session is torn down.
    internal static int DISCONNECT_GRACE_SECONDS = 30;

    // Outbound-routing memory for session REQUESTS, which arrive *before* the session is accepted.
    // Several requests from the same site may be pending at once. Once a session is registered as
    // the active one, the transport must publish the answer under the accepted id while keeping
    // the site + per-request peer routing straight.
    // requestId -> (siteId, peerId, recordedAtUtc). Pruned on use / TTL.
    private readonly Dictionary<string, (string SiteId, string PeerId, DateTime At)> _pendingRequestRoutes = new();
    private readonly object _pendingRequestRoutesLock = new();
    internal static int PendingRequestRoutingTtlSeconds = 300;

    // Grace window after a late `viewer_stopped` - the viewer sends this on a force-quit and the
    // connection drops right after, often before the MQTT delivery lands, so the connection-
    // drop grace timer fires first. If a viewer_stopped arrives within this window AND its
    // requestId AND peerId match the session we just tore down, re-classify the already-fired
    // teardown as a peer-initiated end (raise LateSessionEndReceived).
    internal static int LateSessionEndCorrectionMs = 3000;

    private const int MaxControlDiagLength = 256;

    internal int OutboundPublishAttemptCount;

    private readonly Dictionary<string, SiteConnection> _siteConnections = new();
    private readonly object _connectionsLock = new();
    private bool _initialized;
    private bool _shutdown;

    // The most recent inbound message across all site connections (OBS-only, reset on relaunch).
    private LastInboundMessageEventArgs _lastInboundMessage;
    private readonly object _lastInboundLock = new();

    public NcaSignalingTransport()
    {
        // The latch owns session-end bookkeeping; its clear callback snapshots the ended request
        // and peer before wiping routing, so a viewer_stopped arriving just after a grace teardown
        // can still be matched to the session it belongs to.
        _latch = new SessionEndLatch(
            logPrefix: "NCA",
            getGraceSeconds: () => DISCONNECT_GRACE_SECONDS,
            clearExtraStateUnderLock: () =>
            {
                // These three must be captured before the routing fields are nulled below;
                // reversing the order would leave the late-end correction comparing against nulls
                // and never matching.
                _lastEndedRequestId = _activeSessionRequestId;
                _lastEndedPeerId = _activeSessionPeerId;
                _lastEndedAtUtc = DateTime.UtcNow;
                _activeSessionSiteId = null;
                _activeSessionPeerId = null;
                _activeSessionRequestId = null;
                // Resetting both fields here means a new session never inherits an undelivered
                // sessionStart from the previous one and re-emits it on the next reconnect.
                _sessionStartStartedAt = null;
                _sessionStartDelivered = false;
            });
    }
    private string _lastEndedRequestId;
    private string _lastEndedPeerId;
    private DateTime? _lastEndedAtUtc;
    public bool IsConnected
    {
        get
        {
            lock (_connectionsLock)
            {
                return _siteConnections.Values.Any(c => c.IsConnected);
            }
        }
    }

    public event EventHandler ConnectionStateChanged;
    public event EventHandler<ScreenShareRequestEventArgs> RequestReceived;
    public event EventHandler<NegotiationReadyEventArgs> NegotiationReady;
    public event EventHandler<RemoteDescriptionEventArgs> RemoteDescriptionReceived;
    public event EventHandler<IceCandidateEventArgs> IceCandidateReceived;
    public event EventHandler<SessionEndEventArgs> SessionEndReceived;

    // Raised for a late-end correction of an already torn-down session.
    public event EventHandler<SessionEndEventArgs> LateSessionEndReceived;
    public event EventHandler<ExtendRequestEventArgs> ExtendRequestReceived;
    public event EventHandler<ControlRequestEventArgs> ControlRequestReceived;
    public event EventHandler<ControlReleaseEventArgs> ControlReleaseReceived;
    public event EventHandler<SessionRequestCancelEventArgs> RequestCancelReceived;
    public event EventHandler<SessionExtendCancelEventArgs> ExtendCancelReceived;
    public event EventHandler<SessionControlCancelEventArgs> ControlCancelReceived;

    public event EventHandler<SiteUserIdEventArgs> SiteUserIdAvailable;
    public event EventHandler<SiteIdentityIdEventArgs> SiteIdentityIdAvailable;
    public event EventHandler<LastInboundMessageEventArgs> LastInboundMessageChanged;

    /// <summary>
    /// Surfaces the current user-id for the given site, or null if the transport
    /// is not aware of that site or the site does not have one yet.
    /// </summary>
    public string TryGetUserIdForSite(string siteId)
    {
        if (string.IsNullOrEmpty(siteId))
        {
            return null;
        }

        lock (_connectionsLock)
        {
            return _siteConnections.TryGetValue(siteId, out var connection)
                ? connection.GetUserId()
                : null;
        }
    }

    /// <summary>
    /// Publish a diagnosticPing to the named site/peer. No reply is expected.
    /// Returns the published topic on success, or null if the SiteConnection wasn't found,
    /// is not connected or has no topic identity.
    /// </summary>
    public async Task<string> PublishDiagnosticPingAsync(string siteId, string targetPeerId)
    {
        Log.Info($"[SCREENSHARE] NCA: diagnosticPing requested site={siteId}, peer={targetPeerId}");
        if (string.IsNullOrEmpty(siteId) || string.IsNullOrEmpty(targetPeerId))
        {
            Log.Warn($"[SCREENSHARE] NCA: diagnosticPing skipped - empty siteId or peerId (site='{siteId}', peer='{targetPeerId}')");
            return null;
        }

        SiteConnection connection;
        lock (_connectionsLock)
        {
            if (!_siteConnections.TryGetValue(siteId, out connection))
            {
                var known = string.Join(", ", _siteConnections.Keys);
                Log.Warn($"[SCREENSHARE] NCA: diagnosticPing skipped - no SiteConnection for '{siteId}'. Known sites: [{known}]");
                return null;
            }
        }

        if (!connection.IsConnected)
        {
            Log.Warn($"[SCREENSHARE] NCA: diagnosticPing skipped - site {connection.LogId} MQTT not connected");
            return null;
        }

        var identity = connection.GetTopicIdentity();
        if (string.IsNullOrEmpty(identity))
        {
            Log.Warn($"[SCREENSHARE] NCA: diagnosticPing skipped - no topic identity for site {connection.LogId}");
            return null;
        }

        var correlationId = Guid.NewGuid().ToString();
        var topic = $"client/{identity}/peer/{targetPeerId}/screenshare/{correlationId}";

        var payload = new JObject
        {
            ["type"] = "diagnosticPing",
            ["sentAt"] = SignalingValidation.FormatUtcTimestamp(DateTime.UtcNow),
            ["note"] = "bridge sanity check from endpoint; reply not expected",
        };

        Log.Info($"[SCREENSHARE] NCA: diagnosticPing publishing topic={topic}");
        await connection.PublishAsync(topic, payload.ToString(Formatting.None));
        Log.Debug($"[SCREENSHARE] NCA: diagnosticPing publish returned for topic={topic}");
        return topic;
    }

    /// <summary>
    /// Surfaces the site identity used as the MQTT per-peer topic identity
    /// (client/&lt;identity&gt;/peer/&lt;peerId&gt;/screenshare/&lt;correlationId&gt;). Null
    /// when the transport is unaware of the site or the identity has not fetched yet.
    /// </summary>
    public string TryGetIdentityIdForSite(string siteId)
    {
        if (string.IsNullOrEmpty(siteId))
        {
            return null;
        }

        lock (_connectionsLock)
        {
            return _siteConnections.TryGetValue(siteId, out var connection)
                ? connection.GetTopicIdentity()
                : null;
        }
    }

    /// <summary>
    /// Whether the per-site screen-share link for siteId is currently connected.
    /// False for unknown sites or empty siteId.
    /// </summary>
    public bool TryIsConnectedForSite(string siteId)
    {
        if (string.IsNullOrEmpty(siteId))
        {
            return false;
        }

        lock (_connectionsLock)
        {
            return _siteConnections.TryGetValue(siteId, out var connection) && connection.IsConnected;
        }
    }

    /// <summary>
    /// The most recent inbound screen-share message seen across any site connection (null until
    /// the first one - the OBS feed then stays empty). Best-effort, reset on relaunch.
    /// </summary>
    public LastInboundMessageEventArgs TryGetLastInboundMessage()
    {
        lock (_lastInboundLock)
        {
            return _lastInboundMessage;
        }
    }

    public async Task InitializeAsync()
    {
        // This flag and the shutdown flag are plain fields checked without a lock; a second call
        // only returns early once the first has set them.
        if (_initialized)
        {
            return;
        }

        _initialized = true;

        Log.Info("[SCREENSHARE] NCA transport initializing - subscribing credential/session/network events, running initial reconcile");

        // Subscribe to credential and session changes
        GlobalContext.Instance.OnCredentialChanged += OnCredentialLifecycleChanged;
        GlobalContext.Instance.OnCredentialRemoved += OnCredentialLifecycleChanged;
        GlobalContext.Instance.OnCredentialRotated += OnCredentialLifecycleChanged;
        MELRAVAN.Common.Credential.UcsCredentialManager.OnSessionExpiredAny += OnSiteSessionExpired;

        // Subscribe to network changes for unconditional reconnect
        var networkListener = Network.NetworkListener.GetInstance();
        networkListener.OnNetworkChanged += OnNetworkChanged;

        await ReconcileSiteConnectionsAsync();
    }

    /// <summary>
    /// Event: raised when a site's session expires, so the active session for this site can be
    /// stopped before the transport tears down its MQTT connection.
    /// </summary>
    internal event Action<string> SiteTeardownRequested;

    public void Shutdown()
    {
        if (_shutdown)
        {
            return;
        }

        _shutdown = true;

        // Unsubscribe from events
        GlobalContext.Instance.OnCredentialChanged -= OnCredentialLifecycleChanged;
        GlobalContext.Instance.OnCredentialRemoved -= OnCredentialLifecycleChanged;
        GlobalContext.Instance.OnCredentialRotated -= OnCredentialLifecycleChanged;
        MELRAVAN.Common.Credential.UcsCredentialManager.OnSessionExpiredAny -= OnSiteSessionExpired;

        var networkListener = Network.NetworkListener.GetInstance();
        networkListener.OnNetworkChanged -= OnNetworkChanged;

        // Capture the active session id and cancel any pending disconnect grace.
        var shutdownActiveSessionId = _latch.ActiveSessionId;
        _latch.CancelGrace();

        // Raise SessionEndReceived for an active session before every SiteConnection
        // is disposed, so the upstream teardown still gets a chance to publish sessionEnd.
        if (!string.IsNullOrEmpty(shutdownActiveSessionId))
        {
            Log.Warn("[SCREENSHARE] NCA transport shutdown during active session - raising SessionEndReceived");
            RaiseSessionEndOnce(shutdownActiveSessionId);
        }

        // Dispose all site connections
        List<SiteConnection> connectionsToDispose;
        lock (_connectionsLock)
        {
            // The list is taken and the map cleared under the lock, and disposal runs outside it,
            // so a slow dispose never blocks other lock holders.
            connectionsToDispose = _siteConnections.Values.ToList();
            _siteConnections.Clear();
        }

        foreach (var connection in connectionsToDispose)
        {
            try
            {
                connection.Dispose();
            }
            catch (Exception ex)
            {
                Log.Debug($"[SCREENSHARE] NCA shutdown dispose: {ex.Message}");
            }
        }
    }

    private void OnCredentialLifecycleChanged()
    {
        if (_shutdown)
        {
            return;
        }

        // Reconcile runs off the event thread; exceptions are logged because nothing awaits this
        // task.
        _ = Task.Run(async () =>
        {
            try
            {
                await ReconcileSiteConnectionsAsync();
                // Retry runs after reconcile so freshly added sites, already connecting, are not
                // asked to retry as well.
                RetryDisconnectedSites();
            }
            catch (Exception ex)
            {
                Log.Error($"[SCREENSHARE] NCA reconcile error: {ex.Message}", ex);
            }
        });
    }

    /// <summary>
    /// Per-site session expiry: stop the site's live screen session (via the teardown event)
    /// and remove the MQTT connection so it no longer attempts to authenticate.
    /// </summary>
    private void OnSiteSessionExpired(string siteId)
    {
        if (_shutdown || string.IsNullOrEmpty(siteId))
        {
            return;
        }

        Log.Info($"[SCREENSHARE] NCA: session expired for site {SiteConnection.FormatLogId(siteId)} - stopping any active session and tearing down connection");

        // synchronously stop the site's active session
        SiteTeardownRequested?.Invoke(siteId);

        _ = Task.Run(async () =>
        {
            try
            {
                await RemoveSiteConnectionAsync(siteId);
            }
            catch (Exception ex)
            {
                Log.Error($"[SCREENSHARE] NCA session-expiry teardown error: {ex.Message}", ex);
            }
        });
    }

    /// <summary>
    /// Monotonic count of reconcile runs, for tests.
    /// </summary>
    internal int ReconcileCountForTesting => Volatile.Read(ref _reconcileCount);
    private int _reconcileCount;

    /// <summary>
    /// Monotonic count of RetryDisconnectedSites runs, for tests.
    /// </summary>
    internal int RetryDisconnectedCountForTesting => Volatile.Read(ref _retryDisconnectedCount);
    private int _retryDisconnectedCount;

    /// <summary>
    /// Retry trigger - asks every tracked site that is not connected to reconnect immediately.
    /// Called by the credential-changed handler so a fresh deviceId or relogin does not have to
    /// wait out a stale backoff.
    ///
    /// Connected sites are skipped: retrying them would tear the live MQTT socket down and
    /// reconnect every time any credential rotates on any site. Added and removed sites are
    /// already handled by ReconcileSiteConnectionsAsync.
    /// </summary>
    internal void RetryDisconnectedSites()
    {
        Interlocked.Increment(ref _retryDisconnectedCount);

        List<SiteConnection> disconnected;
        lock (_connectionsLock)
        {
            disconnected = _siteConnections.Values.Where(c => !c.IsConnected).ToList();
        }

        if (disconnected.Count == 0)
        {
            return;
        }

        Log.Info($"[SCREENSHARE] NCA: credential changed, collapsing backoff for {disconnected.Count} disconnected site(s)");

        foreach (var conn in disconnected)
        {
            conn.RetryNow();
        }
    }

    private async Task ReconcileSiteConnectionsAsync()
    {
        Interlocked.Increment(ref _reconcileCount);

        // The snapshot of sites is diffed under the connections lock, but adds and removes run
        // after the lock is released because they await network work.
        var currentSites = GlobalContext.Instance.ContextDict;
        var siteIdsToAdd = new List<string>();
        var siteIdsToRemove = new List<string>();

        lock (_connectionsLock)
        {
            // Find sites to add
            foreach (var kvp in currentSites)
            {
                // Sites failing ShouldConnect are not added, but a tracked site is removed only
                // when it leaves the context entirely, not when it stops qualifying.
                if (!_siteConnections.ContainsKey(kvp.Key) && ShouldConnect(kvp.Key, kvp.Value))
                {
                    siteIdsToAdd.Add(kvp.Key);
                }
            }

            // Find sites to remove
            foreach (var kvp in _siteConnections)
            {
                if (!currentSites.ContainsKey(kvp.Key))
                {
                    siteIdsToRemove.Add(kvp.Key);
                }
            }
        }

        Log.Info(BuildReconcileSummary(currentSites.Count, siteIdsToAdd.Count, siteIdsToRemove.Count));

        // Remove stale connections
        foreach (var siteId in siteIdsToRemove)
        {
            // Removes run before adds, so a site id that vanished and came back in one pass still
            // gets a fresh connection.
            await RemoveSiteConnectionAsync(siteId);
        }

        // Add new connections
        foreach (var siteId in siteIdsToAdd)
        {
            await AddSiteConnectionAsync(siteId);
        }
    }

    internal bool ShouldConnect(string siteId, DataContext context)
    {
        if (!Product.FeatureControl.EnableScreenShare)
        {
            Log.Info($"[SCREENSHARE] NCA: skip site {SiteConnection.FormatLogId(siteId)} - feature disabled");
            return false;
        }

        // A context whose import is pending, that has no credential, or whose session timed out
        // must NOT start a screen-share transport. Returning false makes
        // ReconcileSiteConnectionsAsync skip it; a later reconcile picks it up again.
        if (context.IsImportPending)
        {
            Log.Info($"[SCREENSHARE] NCA: skip site {SiteConnection.FormatLogId(siteId)} - import pending");
            return false;
        }

        if (context.CredUnavailable)
        {
            Log.Info($"[SCREENSHARE] NCA: skip site {SiteConnection.FormatLogId(siteId)} - cred unavailable");
            return false;
        }

        if (context.IsSessionTimedOut)
        {
            Log.Info($"[SCREENSHARE] NCA: skip site {SiteConnection.FormatLogId(siteId)} - session timed out");
            return false;
        }

        return true;
    }

    internal string BuildReconcileSummary(int inContext, int toAdd, int toRemove)
    {
        int tracked, connected;
        lock (_connectionsLock)
        {
            tracked = _siteConnections.Count;
            connected = _siteConnections.Values.Count(c => c.IsConnected);
        }

        return "[SCREENSHARE] NCA reconcile: "
            + $"{inContext} site(s) in context, "
            + $"+{toAdd} to connect, "
            + $"-{toRemove} to remove, "
            + $"{connected}/{tracked} tracked site(s) connected";
    }

    internal void TrackConnectionForTesting(SiteConnection connection)
    {
        lock (_connectionsLock)
        {
            _siteConnections[connection.SiteId] = connection;
        }
    }

    private async Task AddSiteConnectionAsync(string siteId)
    {
        // The connection is created and wired outside the lock; if another reconcile added the
        // same site meanwhile, this one is disposed unconnected.
        var connection = new SiteConnection(siteId);
        connection.ConnectionStateChanged += OnSiteConnectionStateChanged;
        connection.MessageReceived += OnSiteMessageReceived;

        lock (_connectionsLock)
        {
            if (_siteConnections.ContainsKey(siteId))
            {
                connection.Dispose();
                return;
            }
            _siteConnections[siteId] = connection;
        }

        Log.Info($"[SCREENSHARE] NCA: creating SiteConnection for site {connection.LogId}");
        await connection.ConnectAsync();
    }

    private async Task RemoveSiteConnectionAsync(string siteId)
    {
        SiteConnection connectionToDispose;

        lock (_connectionsLock)
        {
            if (!_siteConnections.TryGetValue(siteId, out var connection))
            {
                return;
            }

            _siteConnections.Remove(siteId);
            connectionToDispose = connection;
        }

        Log.Info($"[SCREENSHARE] NCA: removing SiteConnection for site {connectionToDispose.LogId}");
        // Handlers are detached before disconnect so the disconnect's own state change does not
        // feed the grace logic for a site already gone.
        connectionToDispose.ConnectionStateChanged -= OnSiteConnectionStateChanged;
        connectionToDispose.MessageReceived -= OnSiteMessageReceived;

        try
        {
            await connectionToDispose.DisconnectAsync();
        }
        catch (Exception ex)
        {
            Log.Debug($"[SCREENSHARE] NCA remove disconnect: {ex.Message}");
        }

        connectionToDispose.Dispose();
    }

    private void OnNetworkChanged()
    {
        if (_shutdown)
        {
            return;
        }

        List<SiteConnection> disconnected;
        lock (_connectionsLock)
        {
            disconnected = _siteConnections.Values.Where(c => !c.IsConnected).ToList();
        }

        if (disconnected.Count == 0)
        {
            return;
        }

        Log.Info($"[SCREENSHARE] NCA: network changed, {disconnected.Count} disconnected site(s) - triggering reconnect");

        // Unconditional reconnect attempt for all disconnected site connections
        foreach (var conn in disconnected)
        {
            // Each reconnect runs on its own task so one slow site does not delay the others.
            _ = Task.Run(async () =>
            {
                try
                {
                    await conn.ConnectAsync();
                }
                catch (Exception ex)
                {
                    Log.Warn($"[SCREENSHARE] NCA network reconnect failed for {conn.LogId}: {ex.Message}");
                }
            });
        }
    }

    internal void OnSiteConnectionStateChanged(SiteConnection connection)
    {
        // Fires on every state change of any site, not only the session's site.
        ConnectionStateChanged?.Invoke(this, EventArgs.Empty);

        // Expose per-site userId/identityId on every state change where they are known.
        var userId = connection.GetUserId();
        if (!string.IsNullOrEmpty(userId))
        {
            SiteUserIdAvailable?.Invoke(this, new SiteUserIdEventArgs
            {
                SiteId = connection.SiteId,
                UserId = userId
            });
        }

        var identityId = connection.GetTopicIdentity();
        if (!string.IsNullOrEmpty(identityId))
        {
            SiteIdentityIdAvailable?.Invoke(this, new SiteIdentityIdEventArgs
            {
                SiteId = connection.SiteId,
                IdentityId = identityId
            });
        }

        EvaluateDisconnectGrace(connection);
    }

    /// <summary>
    /// If we lost the site MQTT link for the site the active screen-share session
    /// is on, arm a grace timer (see DISCONNECT_GRACE_SECONDS) and, if the link comes back, silently
    /// revert.
    /// </summary>
    private void EvaluateDisconnectGrace(SiteConnection connection)
    {
        // Decide re-emit + latch arm/cancel atomically under the latch lock so the read of
        // ActiveSessionId / _sessionStartDelivered cannot race a concurrent session-clear.
        DateTime? reemitStartedAt = null;
        string reemitSessionId = null;

        // The whole decision runs under the latch lock so a session clear cannot slip between
        // reading the active session id and arming the grace timer.
        _latch.MutateUnderLock(() =>
        {
            if (string.IsNullOrEmpty(_latch.ActiveSessionId))
            {
                return;
            }
            // Only this site's connection going down concerns the active session.
            var siteMatches = string.Equals(_activeSessionSiteId, connection.SiteId, StringComparison.Ordinal);
            if (!siteMatches)
            {
                return;
            }

            // Every state change for the session's site either arms the grace timer (link down) or
            // cancels it (link back), so repeated toggles within the window never end the session.
            if (!connection.IsConnected)
            {
                _latch.ArmGrace(OnDisconnectGraceExpired);
            }
            else if (_latch.IsGraceArmed)
            {
                Log.Info($"[SCREENSHARE] NCA: site {connection.LogId} reconnected within grace - cancelling disconnect grace");
                _latch.CancelGrace();
                // The link recovered while the sessionStart was still undelivered.
                // Re-emit now that MQTT is back.
                if (_sessionStartStartedAt.HasValue && !_sessionStartDelivered)
                {
                    reemitStartedAt = _sessionStartStartedAt;
                    reemitSessionId = _latch.ActiveSessionId;
                }
            }
        });

        // The re-emit happens outside the lock because it awaits a publish; only the values needed
        // for it are captured inside.
        if (reemitStartedAt.HasValue)
        {
            Log.Info($"[SCREENSHARE] NCA: re-emitting undelivered sessionStart after reconnect within grace for session {reemitSessionId}");
            // Fire-and-forget; a fault is only logged, and the cached start stays undelivered, so
            // a later reconnect within grace can retry it.
            _ = TryDeliverSessionStartAsync(reemitSessionId, reemitStartedAt.Value)
                .ContinueWith(t => Log.Warn($"[SCREENSHARE] NCA: sessionStart re-emit faulted: {t.Exception?.InnerException?.Message}"),
                              TaskContinuationOptions.OnlyOnFaulted);
        }
    }

    /// <summary>
    /// Grace expired with the site still down -> raise the session end once.
    /// </summary>
    internal void OnDisconnectGraceExpired(string sessionId)
    {
        Log.Info($"[SCREENSHARE] NCA: disconnect grace expired for session {sessionId} - raising SessionEndReceived");
        RaiseSessionEndOnce(sessionId);
    }

    // Test seam: inspect whether the disconnect-grace is armed without exposing state.
    internal bool IsDisconnectGraceArmed => _latch.IsGraceArmed;

    /// <summary>
    /// Raise <see cref="SessionEndReceived"/> at most once per episode, keyed by session id:
    /// a MQTT drop and an explicit end racing in the same episode must not double-raise the event.
    /// Test seam too.
    /// </summary>
    internal void RaiseSessionEndOnce(string sessionId, string reason = null)
    {
        if (_latch.TryRaiseSessionEnd(sessionId))
        {
            SessionEndReceived?.Invoke(this, new SessionEndEventArgs { SessionId = sessionId, Reason = reason });
        }
    }

    internal void OnSiteMessageReceived(SiteConnection connection, string topic, string payload)
    {
        try
        {
            if (!SiteConnection.TryParseTopic(topic, out var peerId, out var requestId))
            {
                Log.Warn($"[SCREENSHARE] NCA: could not parse topic: {topic}");
                PublishLastInbound(connection.SiteId, topic, payload, null);
                return;
            }

            // Dates are kept as strings so timestamps are parsed by the validation helper rather
            // than converted by the JSON reader.
            var json = JsonConvert.DeserializeObject<JObject>(payload, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
            // A null payload returns here without updating the last-inbound record, unlike a bad
            // topic or a parse exception.
            if (json == null)
            {
                Log.Warn($"[SCREENSHARE] NCA: payload is not a JSON object, topic={topic}");
                return;
            }

            var messageType = json.Value<string>("type");

            // Logged at INFO, so a message dropped without a trace can still be followed.
            Log.Info($"[SCREENSHARE] NCA: inbound type={messageType ?? "<none>"}, site={connection.LogId}, peer={peerId}, requestId={requestId}, activeRequestId={_activeSessionRequestId ?? "<none>"}, activeSessionId={_latch.ActiveSessionId ?? "<none>"}");

            // Surface every inbound (peer-sent) message to the OBS transport feed.
            PublishLastInbound(connection.SiteId, topic, payload, messageType);

            // Dispatch by message type
            switch (messageType)
            {
                case "sessionRequest":
                    HandleInboundRequest(connection, peerId, requestId, json);
                    break;

                case "sessionEnd":
                    HandleInboundEnd(connection, peerId, requestId, json);
                    break;

                case "webrtcAnswer":
                    HandleInboundAnswer(connection, peerId, requestId, json);
                    break;

                case "webrtcIceCandidate":
                    HandleInboundIceCandidate(connection, peerId, requestId, json);
                    break;

                case "sessionExtend":
                    HandleInboundExtend(connection, peerId, requestId, json);
                    break;

                case "controlRequest":
                    HandleInboundControlRequest(connection, peerId, requestId, json);
                    break;

                case "controlRelease":
                    HandleInboundControlRelease(connection, peerId, requestId, json);
                    break;

                case "sessionRequestCancel":
                    HandleInboundRequestCancel(connection, peerId, requestId, json);
                    break;

                case "sessionExtendCancel":
                    HandleInboundExtendCancel(connection, peerId, requestId, json);
                    break;

                case "sessionControlCancel":
                    HandleInboundControlCancel(connection, peerId, requestId, json);
                    break;
                
                case "presencePing":
                    // The returned task is not awaited; the method catches and logs its own
                    // failures.
                    HandleInboundPingAsync(connection, peerId, requestId, json);
                    break;

                default:
                    Log.Debug($"[SCREENSHARE] NCA: ignoring unknown message type '{messageType}' on topic={topic}");
                    break;
            }
        }
        catch (Exception ex)
        {
            Log.Warn($"[SCREENSHARE] NCA: failed to parse message on topic={topic}: {ex.Message}", ex);
            // An inbound message that failed to parse is still an inbound message worth surfacing.
            PublishLastInbound(connection.SiteId, topic, payload, null);
        }
    }

    // Record the most recent inbound message and push it to the OBS feed.
    private void PublishLastInbound(string siteId, string topic, string payload, string msgType)
    {
        var args = new LastInboundMessageEventArgs
        {
            SiteId = siteId,
            Topic = topic,
            Payload = payload,
            MessageType = msgType,
            ReceivedAtUtc = DateTime.UtcNow
        };

        lock (_lastInboundLock)
        {
            _lastInboundMessage = args;
        }

        LastInboundMessageChanged?.Invoke(this, args);
    }

    private void HandleInboundRequest(SiteConnection connection, string peerId, string requestId, JObject json)
    {
        // Each inbound text field is length-capped before it is logged or passed on; a missing
        // userName becomes "Unknown" and a missing duration becomes 0 before clamping.
        var userName = SignalingValidation.TruncateField(json.Value<string>("userName") ?? "Unknown", 128);
        var reason = SignalingValidation.TruncateField(json.Value<string>("reason") ?? "", MaxControlDiagLength);
        var userRole = SignalingValidation.TruncateField(json.Value<string>("userRole"), 64);
        var duration = SignalingValidation.ClampDuration(json.Value<int?>("durationMinutes") ?? 0);
        var requestedAt = SignalingValidation.ParseUtcTimestamp(json.Value<string>("requestedAt"));
        var targetDeviceId = json.Value<string>("targetDeviceId");

        Log.Info($"[SCREENSHARE] NCA: sessionRequest received: requestId={requestId}, user={Desensitizer.GetDesenValue(userName, false)}, role={Desensitizer.GetDesenValue(userRole, false)}, reason={Desensitizer.GetDesenValue(reason, false)}, duration={duration}min, site={connection.LogId}, peer={peerId}");

        // Always remember how to route a reply to THIS request before it is accepted, so the
        // accepted answer can be published to the right site/peer even when several requests from
        // the same site are pending at once.
        RegisterPendingRequestRouting(connection.SiteId, peerId, requestId);

        // Claim the active session only when nothing else owns it. A session request arriving
        // while another request is already active must NOT hijack routing - replies to this
        // request go to its own peerId via the requestId-keyed routing above.
        if (string.IsNullOrEmpty(_activeSessionRequestId)
            || string.Equals(_activeSessionRequestId, requestId, StringComparison.Ordinal))
        {
            TrackSessionContext(connection.SiteId, peerId, requestId);
        }
        else
        {
            Log.Info($"[SCREENSHARE] NCA: sessionRequest requestId={requestId} received while a different session is active ({_activeSessionRequestId}) - active-session routing left untouched, manager will decide accept/decline");
        }

        RequestReceived?.Invoke(this, new ScreenShareRequestEventArgs
        {
            SessionId = requestId,
            RequestId = requestId,
            UserName = userName,
            UserRole = userRole,
            Reason = reason,
            SiteId = connection.SiteId,
            DurationMinutes = duration,
            RequestedAt = requestedAt,
            TargetDeviceId = targetDeviceId,
            PeerId = peerId,
            ClientVersion = ReadCappedDiag(json["clientVersion"]),
            UserAgent = ReadCappedDiag(json["userAgent"])
        });
    }

    private void HandleInboundAnswer(SiteConnection connection, string peerId, string requestId, JObject json)
    {
        if (!IsActiveRequest(requestId))
        {
            Log.Warn($"[SCREENSHARE] NCA: webrtcAnswer dropped (requestId={requestId} does not match active session {_activeSessionRequestId ?? "<none>"})");
            return;
        }

        if (!MatchesSessionPeer(peerId))
        {
            Log.Warn($"[SCREENSHARE] NCA: webrtcAnswer dropped (peerId={peerId} does not match active session peer, requestId={requestId})");
            return;
        }

        var sdp = json.Value<string>("sdp");
        if (string.IsNullOrEmpty(sdp))
        {
            return;
        }

        Log.Info($"[SCREENSHARE] NCA: received webrtcAnswer for requestId={requestId}");
        RemoteDescriptionReceived?.Invoke(this, new RemoteDescriptionEventArgs
        {
            SessionId = _latch.ActiveSessionId ?? "",
            Sdp = sdp
        });
    }

    private void HandleInboundIceCandidate(SiteConnection connection, string peerId, string requestId, JObject json)
    {
        if (!IsActiveRequest(requestId))
        {
            Log.Warn($"[SCREENSHARE] NCA: webrtcIceCandidate dropped (requestId={requestId} does not match active session {_activeSessionRequestId ?? "<none>"})");
            return;
        }

        if (!MatchesSessionPeer(peerId))
        {
            Log.Warn($"[SCREENSHARE] NCA: webrtcIceCandidate dropped (peerId={peerId} does not match active session peer, requestId={requestId})");
            return;
        }

        var candidate = json.Value<string>("candidate");
        if (string.IsNullOrEmpty(candidate))
        {
            return;
        }

        IceCandidateReceived?.Invoke(this, new IceCandidateEventArgs
        {
            SessionId = _latch.ActiveSessionId ?? "",
            Candidate = candidate,
            SdpMid = json.Value<string>("sdpMid") ?? "0",
            SdpMLineIndex = json.Value<ushort>("sdpMLineIndex")
        });
    }

    /// <summary>
    /// Viewer requested a session extension for the active session. Raised as
    /// ExtendRequestReceived with the active sessionId.
    /// </summary>
    private void HandleInboundExtend(SiteConnection connection, string peerId, string requestId, JObject json)
    {
        if (!IsActiveRequest(requestId))
        {
            if (string.IsNullOrEmpty(_activeSessionRequestId))
            {
                Log.Info($"[SCREENSHARE] NCA: sessionExtend dropped (no active session, requestId={requestId})");
                return;
            }
            Log.Warn($"[SCREENSHARE] NCA: sessionExtend dropped (requestId={requestId} does not match active session {_activeSessionRequestId})");
            return;
        }
        if (!MatchesSessionPeer(peerId))
        {
            Log.Warn($"[SCREENSHARE] NCA: sessionExtend dropped (peerId={peerId} does not match active session peer, requestId={requestId})");
            return;
        }

        var duration = SignalingValidation.ClampDuration(json.Value<int?>("durationMinutes") ?? 0);
        // Falls back to the request id when the latch has no session yet, for example before the
        // session is initiated.
        var sessionId = _latch.ActiveSessionId ?? requestId;
        Log.Info($"[SCREENSHARE] NCA: sessionExtend received: requestId={requestId}, duration={duration}min, site={connection.LogId}");

        ExtendRequestReceived?.Invoke(this, new ExtendRequestEventArgs
        {
            SessionId = sessionId,
            DurationMinutes = duration
        });
    }

    private void HandleInboundControlRequest(SiteConnection connection, string peerId, string requestId, JObject json)
    {
        if (!IsActiveRequest(requestId))
        {
            if (string.IsNullOrEmpty(_activeSessionRequestId))
            {
                Log.Info($"[SCREENSHARE] NCA: controlRequest dropped (no active session, requestId={requestId})");
                return;
            }
            Log.Warn($"[SCREENSHARE] NCA: controlRequest dropped (requestId={requestId} does not match active session {_activeSessionRequestId})");
            return;
        }
        if (!MatchesSessionPeer(peerId))
        {
            Log.Warn($"[SCREENSHARE] NCA: controlRequest dropped (peerId={peerId} does not match active session peer, requestId={requestId})");
            return;
        }

        var sessionId = _latch.ActiveSessionId ?? requestId;
        Log.Info($"[SCREENSHARE] NCA: controlRequest received: requestId={requestId}, site={connection.LogId}");
        ControlRequestReceived?.Invoke(this, new ControlRequestEventArgs
        {
            SessionId = sessionId,
            // Bind the confirm responses to the peer the session was approved for
            // (_activeSessionPeerId), which the peer check above has just matched.
            PeerId = _activeSessionPeerId,
            ClientVersion = ReadCappedDiag(json["clientVersion"]),
            UserAgent = ReadCappedDiag(json["userAgent"])
        });
    }

    private void HandleInboundControlRelease(SiteConnection connection, string peerId, string requestId, JObject json)
    {
        if (!IsActiveRequest(requestId))
        {
            if (string.IsNullOrEmpty(_activeSessionRequestId))
            {
                Log.Info($"[SCREENSHARE] NCA: controlRelease dropped (no active session, requestId={requestId})");
                return;
            }
            Log.Warn($"[SCREENSHARE] NCA: controlRelease dropped (requestId={requestId} does not match active session {_activeSessionRequestId})");
            return;
        }
        if (!MatchesSessionPeer(peerId))
        {
            Log.Warn($"[SCREENSHARE] NCA: controlRelease dropped (peerId={peerId} does not match active session peer, requestId={requestId})");
            return;
        }

        var sessionId = _latch.ActiveSessionId ?? requestId;
        Log.Info($"[SCREENSHARE] NCA: controlRelease received: requestId={requestId}, site={connection.LogId}");
        ControlReleaseReceived?.Invoke(this, new ControlReleaseEventArgs { SessionId = sessionId });
    }

    private void HandleInboundRequestCancel(SiteConnection connection, string peerId, string requestId, JObject json)
    {
        if (!IsActiveRequest(requestId))
        {
            if (string.IsNullOrEmpty(_activeSessionRequestId))
            {
                Log.Info($"[SCREENSHARE] NCA: sessionRequestCancel dropped (no active session, requestId={requestId})");
                return;
            }
            Log.Warn($"[SCREENSHARE] NCA: sessionRequestCancel dropped (requestId={requestId} does not match active session {_activeSessionRequestId})");
            return;
        }
        if (!MatchesSessionPeer(peerId))
        {
            Log.Warn($"[SCREENSHARE] NCA: sessionRequestCancel dropped (peerId={peerId} does not match active session peer, requestId={requestId})");
            return;
        }

        var sessionId = _latch.ActiveSessionId ?? requestId;
        Log.Info($"[SCREENSHARE] NCA: sessionRequestCancel received: requestId={requestId}, site={connection.LogId}");
        RequestCancelReceived?.Invoke(this, new SessionRequestCancelEventArgs { SessionId = sessionId });
    }

    private void HandleInboundExtendCancel(SiteConnection connection, string peerId, string requestId, JObject json)
    {
        if (!IsActiveRequest(requestId))
        {
            if (string.IsNullOrEmpty(_activeSessionRequestId))
            {
                Log.Info($"[SCREENSHARE] NCA: sessionExtendCancel dropped (no active session, requestId={requestId})");
                return;
            }
            Log.Warn($"[SCREENSHARE] NCA: sessionExtendCancel dropped (requestId={requestId} does not match active session {_activeSessionRequestId})");
            return;
        }
        if (!MatchesSessionPeer(peerId))
        {
            Log.Warn($"[SCREENSHARE] NCA: sessionExtendCancel dropped (peerId={peerId} does not match active session peer, requestId={requestId})");
            return;
        }

        var sessionId = _latch.ActiveSessionId ?? requestId;
        Log.Info($"[SCREENSHARE] NCA: sessionExtendCancel received: requestId={requestId}, site={connection.LogId}");
        ExtendCancelReceived?.Invoke(this, new SessionExtendCancelEventArgs { SessionId = sessionId });
    }

    private void HandleInboundControlCancel(SiteConnection connection, string peerId, string requestId, JObject json)
    {
        if (!IsActiveRequest(requestId))
        {
            if (string.IsNullOrEmpty(_activeSessionRequestId))
            {
                Log.Info($"[SCREENSHARE] NCA: sessionControlCancel dropped (no active session, requestId={requestId})");
                return;
            }
            Log.Warn($"[SCREENSHARE] NCA: sessionControlCancel dropped (requestId={requestId} does not match active session {_activeSessionRequestId})");
            return;
        }
        if (!MatchesSessionPeer(peerId))
        {
            Log.Warn($"[SCREENSHARE] NCA: sessionControlCancel dropped (peerId={peerId} does not match active session peer, requestId={requestId})");
            return;
        }

        var sessionId = _latch.ActiveSessionId ?? requestId;
        Log.Info($"[SCREENSHARE] NCA: sessionControlCancel received: requestId={requestId}, site={connection.LogId}");
        ControlCancelReceived?.Invoke(this, new SessionControlCancelEventArgs { SessionId = sessionId });
    }

    // Read an optional inbound diagnostic STRING field, memory-capped before it is
    // retained/logged (CWE-400); anything that is not a non-empty string yields null.
    private static string ReadCappedDiag(JToken token)
    {
        // Non-string tokens such as numbers or objects yield null rather than being stringified.
        if (token == null || token.Type != JTokenType.String)
        {
            return null;
        }

        var value = token.Value<string>();
        if (string.IsNullOrEmpty(value))
        {
            return null;
        }

        return SignalingValidation.TruncateField(value, MaxControlDiagLength);
    }

    private void HandleInboundEnd(SiteConnection connection, string peerId, string requestId, JObject json)
    {
        // Every inbound handler below checks requestId first, then peerId; a message matching the
        // request but coming from another peer is still dropped.
        if (!IsActiveRequest(requestId))
        {
            Log.Warn($"[SCREENSHARE] NCA: sessionEnd dropped (requestId={requestId} does not match active session {_activeSessionRequestId ?? "<none>"})");

            // Late viewer_stopped correction: when the viewer's stop reaches us after our own
            // teardown already fired, the requestId check above rejects the message. Compare
            // against the last-ended session within the grace window - a match re-classifies as a
            // peer-initiated end via LateSessionEndReceived.
            TryRaiseLateSessionEndCorrection(peerId, requestId, json);
            return;
        }
        if (!MatchesSessionPeer(peerId))
        {
            Log.Warn($"[SCREENSHARE] NCA: sessionEnd dropped (peerId={peerId} does not match active session peer, requestId={requestId})");
            return;
        }

        // Bridge-side diagnostic string. Memory-capped so a hostile payload cannot
        // bloat the logged/recorded reason (no control-flow dependency).
        var reason = SignalingValidation.TruncateField(json.Value<string>("reason"), MaxControlDiagLength);
         Log.Info($"[SCREENSHARE] NCA: received sessionEnd for requestId={requestId}, reason={Desensitizer.GetDesenValue(reason, false) ?? "<none>"}");
        // Uses the latch's session id when one is set, falling back to the request id;
        // RaiseSessionEndOnce then ensures a drop and an explicit end in the same episode raise
        // the event once.
        RaiseSessionEndOnce(_latch.ActiveSessionId ?? requestId, reason);
    }

    private void TryRaiseLateSessionEndCorrection(string peerId, string requestId, JObject json)
    {
        var reason = json.Value<string>("reason");
        // Only viewer_stopped triggers correction - other late end reasons don't
        // describe a user closing the tab.
        if (!string.Equals(reason, "viewer_stopped", StringComparison.Ordinal))
        {
            return;
        }

        var matched = false;
        // Read under the latch lock so the last-ended snapshot cannot change half-way through the
        // comparison while a concurrent clear is writing it.
        _latch.MutateUnderLock(() =>
        {
            // All four conditions must hold: within the correction window, same request and same
            // peer as the last ended session. With the default of 3000 ms, a viewer_stopped
            // arriving 2.5 s after teardown matches, and one arriving 3.1 s after does not.
            matched = _lastEndedAtUtc is { } lastEnded
                && (DateTime.UtcNow - lastEnded).TotalMilliseconds <= LateSessionEndCorrectionMs
                && string.Equals(requestId, _lastEndedRequestId, StringComparison.Ordinal)
                && string.Equals(peerId, _lastEndedPeerId, StringComparison.Ordinal);
        });

        if (!matched)
        {
            return;
        }

        Log.Info($"[SCREENSHARE] NCA: late sessionEnd (viewer_stopped) for requestId={requestId} reclassifying already-ended session");
        // The event carries the request id, since by now the active session id has been cleared.
        LateSessionEndReceived?.Invoke(this, new SessionEndEventArgs { SessionId = requestId, Reason = reason });
    }

    private bool IsActiveRequest(string requestId) =>
        !string.IsNullOrEmpty(_activeSessionRequestId) && string.Equals(requestId, _activeSessionRequestId, StringComparison.Ordinal);

    /// <summary>
    /// Peer-id check alongside requestId: a message from a peer other than the active
    /// session's peer is dropped.
    /// </summary>
    private bool MatchesSessionPeer(string peerId) =>
        !string.IsNullOrEmpty(_activeSessionPeerId) && string.Equals(peerId, _activeSessionPeerId, StringComparison.Ordinal);

    /// <summary>
    /// Presence heartbeat: respond to the viewer's ping with a presencePong published to the
    /// pinging peer's topic. A ping carrying a targetDeviceId not addressed to us is ignored;
    /// one without a target is answered as fan-out.
    /// </summary>
    private async Task HandleInboundPingAsync(SiteConnection connection, string peerId, string pingId, JObject json)
    {
        try
        {
            // Without a local device id there is nothing to report, so even untargeted pings go
            // unanswered.
            var localDeviceId = GlobalContext.Instance.GetContext(connection.SiteId)?.ImportCredDataV2?.DeviceId;
            if (string.IsNullOrEmpty(localDeviceId))
            {
                 Log.Info($"[SCREENSHARE] NCA: presencePing dropped - no local deviceId for site {connection.LogId}");
                return;
            }

            var target = json.Value<string>("targetDeviceId");
            var targeted = !string.IsNullOrEmpty(target);
            if (targeted && !string.Equals(target, localDeviceId, StringComparison.Ordinal))
            {
                Log.Debug($"[SCREENSHARE] NCA: presencePing dropped - targetDeviceId={Desensitizer.GetDesenValue(target, true)} != local {Desensitizer.GetDesenValue(localDeviceId, true)}");
                return;
            }

            var identityId = connection.GetTopicIdentity();
            if (string.IsNullOrEmpty(identityId))
            {
                Log.Warn($"[SCREENSHARE] NCA: presencePing dropped - no topic identity for site {connection.LogId}");
                return;
            }

            // The reply reuses the ping's correlation id so the viewer can pair pong with ping.
            var topic = $"client/{identityId}/peer/{peerId}/screenshare/{pingId}";
            var reply = new JObject { ["type"] = "presencePong", ["deviceId"] = localDeviceId }.ToString(Formatting.None);
            Log.Info($"[SCREENSHARE] NCA: presencePong mode={(targeted ? "targeted" : "fan-out")}, topic={topic}");
            await connection.PublishAsync(topic, reply);
        }
        catch (Exception ex)
        {
            Log.Warn($"[SCREENSHARE] NCA: presencePong publish failed: {ex.Message}");
        }
    }

    // MARK: - Outbound

    private SiteConnection GetConnectionForSession()
    {
        var siteId = _activeSessionSiteId;
        if (string.IsNullOrEmpty(siteId))
        {
            return null;
        }

        lock (_connectionsLock)
        {
            _siteConnections.TryGetValue(siteId, out var conn);
            return conn;
        }
    }

    /// <summary>
    /// Built only from active-session state; returns null if any of identity, peer or request id is
    /// missing.
    /// </summary>
    private string GetOutboundTopic()
    {
        var connection = GetConnectionForSession();
        if (connection == null)
        {
            return null;
        }

        var identityId = connection.GetTopicIdentity();
        var peerId = _activeSessionPeerId;
        var requestId = _activeSessionRequestId; // SessionId is the requestId

        if (string.IsNullOrEmpty(identityId) || string.IsNullOrEmpty(peerId) || string.IsNullOrEmpty(requestId))
        {
            return null;
        }

        return $"client/{identityId}/peer/{peerId}/screenshare/{requestId}";
    }

    /// <summary>Resolve the connection + outbound topic for the session an outbound message is *for*.</summary>
    /// <remarks>
    /// The active session uses its own route. Any other request is routed once by its recorded
    /// site + peer, so a concurrent request on another peer never re-routes the publish.
    /// </remarks>
    private (SiteConnection Connection, string Topic) ResolveOutboundRoute(string sessionId)
    {
        // An outbound message for the ACTIVE session must stay on the session's own route.
        // Borrowing a pending route here would publish under the wrong site/peer.
        if (!string.IsNullOrEmpty(_activeSessionRequestId)
            && string.Equals(sessionId, _activeSessionRequestId, StringComparison.Ordinal))
        {
            return (GetConnectionForSession(), GetOutboundTopic());
        }

        string siteId = null;
        string peerId = null;

        lock (_pendingRequestRoutesLock)
        {
            if (_pendingRequestRoutes.TryGetValue(sessionId, out var route))
            {
                siteId = route.SiteId;
                peerId = route.PeerId;
                _pendingRequestRoutes.Remove(sessionId);
            }
        }

        if (string.IsNullOrEmpty(siteId) || string.IsNullOrEmpty(peerId))
        {
            return (null, null);
        }

        SiteConnection connection;
        lock (_connectionsLock)
        {
            _siteConnections.TryGetValue(siteId, out connection);
        }

        if (connection == null)
        {
            return (null, null);
        }

        var identityId = connection.GetTopicIdentity();
        if (string.IsNullOrEmpty(identityId))
        {
            // A non-null connection with a null topic still counts as unroutable for the caller,
            // which checks both.
            return (connection, null);
        }

        return (connection, $"client/{identityId}/peer/{peerId}/screenshare/{sessionId}");
    }

    public Task SendResponseAsync(string sessionId, bool accepted, string reason = null, DateTime? expiresAt = null)
    {
        var json = new JObject
        {
            ["type"] = "sessionResponse",
            ["accepted"] = accepted
        };
        if (reason != null)
        {
            json["reason"] = reason;
        }
        if (expiresAt != null)
        {
            json["expiresAt"] = SignalingValidation.FormatUtcTimestamp(expiresAt.Value);
        }

        // Promotion must happen before the publish so the sessionResponse itself goes out on the
        // accepted request's route rather than whatever session was tracked before.
        if (accepted)
        {
            PromoteToActiveSession(sessionId);
        }

        var suffix = $"accepted={accepted}, reason={reason ?? "<none>"}";
        return PublishOnActiveSessionAsync(sessionId, "sessionResponse", json, suffix);
    }

    /// <summary>
    /// On accept, move active-session outbound routing to the accepted requestId, using the
    /// site + peer recorded for it, so the following outbound messages (webrtcOffer/ICE/end)
    /// go to the site + peer that owns the accepted session.
    /// Leaves active-session routing unchanged when no route was recorded for the accepted id.
    /// </summary>
    internal void PromoteToActiveSession(string sessionId)
    {
        // Already active, or no id: nothing to repoint. The recorded route is read but not
        // removed, so it is still present for ResolveOutboundRoute.
        if (string.IsNullOrEmpty(sessionId) || string.Equals(_activeSessionRequestId, sessionId, StringComparison.Ordinal))
        {
            return;
        }

        string siteId = null;
        string peerId = null;

        lock (_pendingRequestRoutesLock)
        {
            if (_pendingRequestRoutes.TryGetValue(sessionId, out var route))
            {
                siteId = route.SiteId;
                peerId = route.PeerId;
            }
        }

        // Without a recorded route, routing stays on the previous session; the response is then
        // resolved through the pending-route path, which also finds nothing.
        if (string.IsNullOrEmpty(siteId) || string.IsNullOrEmpty(peerId))
        {
            Log.Warn($"[SCREENSHARE] NCA: cannot repoint active-session routing to {sessionId} - no recorded route");
            return;
        }

        Log.Info($"[SCREENSHARE] NCA: active-session routing repointed to accepted requestId={sessionId} (was {_activeSessionRequestId ?? "<none>"})");
        TrackSessionContext(siteId, peerId, sessionId);
    }

    private async Task<bool> PublishOnActiveSessionAsync(string sessionId, string messageType, JObject payload, string logSuffix)
    {
        Interlocked.Increment(ref OutboundPublishAttemptCount);

        var (connection, topic) = ResolveOutboundRoute(sessionId);

        if (connection == null || topic == null)
        {
            Log.Warn($"[SCREENSHARE] NCA: {messageType} skipped - no connection for session {sessionId}");
            return false;
        }

        var suffix = string.IsNullOrEmpty(logSuffix) ? "" : $" {logSuffix}";
        Log.Info($"[SCREENSHARE] NCA: sending {messageType}{suffix}, topic={topic}");

        return await connection.PublishAsync(topic, payload.ToString(Formatting.None));
    }

    public Task SendControlStateAsync(string sessionId, string state, string reason = null)
    {
        var json = new JObject { ["type"] = state };

        if (reason != null)
        {
            json["reason"] = reason;
        }

        var suffix = reason != null ? $"reason={reason}" : "";
        return PublishOnActiveSessionAsync(sessionId, state, json, suffix);
    }

    // Cache the one-shot sessionStart so a publish that fails while the link is down is
    // still delivered on reconnect.
    // Writes go through _latch.MutateUnderLock.
    public Task<bool> SendSessionStartAsync(string sessionId, DateTime startedAt)
    {
        // The start time is cached before the first publish attempt, so a reconnect that races
        // this call still finds something to re-emit.
        _latch.MutateUnderLock(() =>
        {
            _sessionStartStartedAt = startedAt;
        });
        return TryDeliverSessionStartAsync(sessionId, startedAt);
    }

    private async Task<bool> TryDeliverSessionStartAsync(string sessionId, DateTime startedAt)
    {
        var payload = new JObject
        {
            ["type"] = "sessionStart",
            ["origin"] = "endpoint",
            ["startedAt"] = SignalingValidation.FormatUtcTimestamp(startedAt),
            // This host is the one being controlled, so it reports its own user and machine name
            // for the viewer to show.
            ["endpointUser"] = Environment.UserName,
            ["endpointHost"] = Environment.MachineName
        };
        var delivered = await PublishOnActiveSessionAsync(sessionId, "sessionStart", payload, "");

        // The delivered flag is set only on a successful publish; a failed publish leaves it false
        // so the reconnect path in EvaluateDisconnectGrace sends it again.
        if (delivered)
        {
            _latch.MutateUnderLock(() =>
            {
                _sessionStartDelivered = true;
            });
        }

        return delivered;
    }

    public Task StartNegotiationAsync(string sessionId)
    {
        var connection = GetConnectionForSession();
        if (connection == null)
        {
            Log.Warn($"[SCREENSHARE] NCA: StartNegotiation - no connection for session {sessionId}");
            return Task.CompletedTask;
        }

        var iceServers = BuildIceServers(connection.GetStsCredential()?.TurnCredentials);
        // The remote description and candidates are null because this side sends the offer and
        // waits for the viewer's answer.
        NegotiationReady?.Invoke(this, new NegotiationReadyEventArgs
        {
            SessionId = sessionId,
            IceServers = iceServers,
            RemoteDescription = null, // Controlled side waits for answer
            RemoteCandidates = null
        });
        return Task.CompletedTask;
    }

    public async Task SendLocalDescriptionAsync(string sessionId, string sdp, DateTime? expiresAt = null)
    {
        Interlocked.Increment(ref OutboundPublishAttemptCount);

        // Offer, ICE and end always go to the active session's route, whatever sessionId is
        // passed; sessionId is only used for logging.
        var connection = GetConnectionForSession();
        var topic = GetOutboundTopic();
        if (connection == null || topic == null)
        {
            Log.Warn($"[SCREENSHARE] NCA: webrtcOffer skipped - no connection for session {sessionId}");
            return;
        }

        var json = new JObject { ["type"] = "webrtcOffer", ["sdp"] = sdp };
        if (expiresAt.HasValue)
        {
            json["expiresAt"] = SignalingValidation.FormatUtcTimestamp(expiresAt.Value);
        }
        await connection.PublishAsync(topic, json.ToString(Formatting.None));
        Log.Info($"[SCREENSHARE] NCA: webrtcOffer published, topic={topic}");
    }

    public async Task SendIceCandidateAsync(string sessionId, string candidate, string sdpMid, ushort sdpMLineIndex)
    {
        Interlocked.Increment(ref OutboundPublishAttemptCount);

        var connection = GetConnectionForSession();
        var topic = GetOutboundTopic();
        if (connection == null || topic == null)
        {
            // ICE candidates with no route are dropped without a log entry.
            return;
        }

        var json = new JObject
        {
            ["type"] = "webrtcIceCandidate",
            ["candidate"] = candidate,
            ["sdpMid"] = sdpMid,
            ["sdpMLineIndex"] = (int)sdpMLineIndex
        };
        await connection.PublishAsync(topic, json.ToString(Formatting.None));
    }

    public async Task SendEndAsync(string sessionId, string reason = null)
    {
        Interlocked.Increment(ref OutboundPublishAttemptCount);

        var connection = GetConnectionForSession();
        var topic = GetOutboundTopic();
        if (connection == null || topic == null)
        {
            Log.Warn($"[SCREENSHARE] NCA: sessionEnd skipped - no connection for session {sessionId}");
            return;
        }

        var json = new JObject { ["type"] = "sessionEnd" };
        if (reason != null)
        {
            json["reason"] = reason;
        }

        Log.Info($"[SCREENSHARE] NCA: sending sessionEnd reason={reason ?? "<none>"}, topic={topic}");
        await connection.PublishAsync(topic, json.ToString(Formatting.None)).ConfigureAwait(false);
    }

    public Task OnSessionInitiated(string sessionId)
    {
        _latch.SetActiveSession(sessionId);
        return Task.CompletedTask;
    }

    public Task OnSessionEnded(string sessionId)
    {
        // The latch clears only when the id matches its active session, which then runs the clear
        // callback that wipes routing.
        _latch.TryClearActiveSession(sessionId);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Test helper: the request id the active session is routed under.
    /// </summary>
    internal string ActiveSessionRequestIdForTesting => _activeSessionRequestId;

    internal void RegisterPendingRequestRoutingForTesting(string siteId, string peerId, string requestId)
    {
        RegisterPendingRequestRouting(siteId, peerId, requestId);
    }

    private void TrackSessionContext(string siteId, string peerId, string requestId)
    {
        _latch.MutateUnderLock(() =>
        {
            // Written under the latch lock so the three routing fields change together relative to
            // session-clear and grace decisions.
            _activeSessionSiteId = siteId;
            _activeSessionPeerId = peerId;
            _activeSessionRequestId = requestId;
        });
    }

    private void RegisterPendingRequestRouting(string siteId, string peerId, string requestId)
    {
        var now = DateTime.UtcNow;
        lock (_pendingRequestRoutesLock)
        {
            // Prune any abandoned entries past the TTL window before recording a new one.
            if (_pendingRequestRoutes.Count > 0)
            {
                List<string> stale = null;
                foreach (var kvp in _pendingRequestRoutes)
                {
                    // Entries older than the TTL are pruned only when a new request is recorded;
                    // with the default 300 s, a request recorded at 10:00:00 is dropped by any
                    // registration at or after 10:05:00.
                    if ((now - kvp.Value.At).TotalSeconds >= PendingRequestRoutingTtlSeconds)
                    {
                        stale ??= new List<string>();
                        stale.Add(kvp.Key);
                    }
                }

                if (stale != null)
                {
                    foreach (var key in stale)
                    {
                        _pendingRequestRoutes.Remove(key);
                    }
                }
            }

            // A repeated requestId overwrites its earlier route and refreshes its timestamp.
            _pendingRequestRoutes[requestId] = (siteId, peerId, now);
        }
    }

    /// <summary>
    /// Only URIs starting with "stun" or "turn" are used, case-insensitively; TURN entries get the
    /// shared username and password, STUN entries none. Missing or empty URI lists yield an empty
    /// array, not null.
    /// </summary>
    internal static RTCIceServer[] BuildIceServers(TurnCredentials turnCredentials)
    {
        if (turnCredentials?.Uris == null || turnCredentials.Uris.Count == 0)
        {
            Log.Warn("[SCREENSHARE] NCA: no TURN credentials available - using empty ICE servers");
            return Array.Empty<RTCIceServer>();
        }

        var servers = new List<RTCIceServer>();
        foreach (var uri in turnCredentials.Uris)
        {
            // A "turns" URI matches the turn branch as well, since only the prefix is tested.
            if (uri.StartsWith("stun", StringComparison.OrdinalIgnoreCase))
            {
                servers.Add(new RTCIceServer { urls = uri });
            }
            else if (uri.StartsWith("turn", StringComparison.OrdinalIgnoreCase))
            {
                servers.Add(new RTCIceServer
                {
                    urls = uri,
                    credential = turnCredentials.Password,
                    username = turnCredentials.Username
                });
            }
            else
            {
                Log.Warn("[SCREENSHARE] NCA: ignoring unrecognized ICE server URI scheme");
            }
        }

        return servers.ToArray();
    }
}
