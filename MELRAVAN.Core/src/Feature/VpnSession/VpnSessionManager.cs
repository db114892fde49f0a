/*
 * Decides whether a VPN connection may proceed for a site that enforces MFA, and runs the SSO
 * browser round-trip that creates or renews the server-side session when it may not.
 * EnsureSessionForSiteAsync, EvaluateAutoConnectGateAsync and MaybeRenewAsync check the cached
 * session against the server. When a new sign-in is needed they call LaunchSsoAndAwaitCallback,
 * which parks a PendingCallback in _pending and awaits its TaskCompletionSource. HandleSsoCallback
 * later takes that entry, calls the create or renew API, stores the result and completes the task.
 * Each stored session arms a per-site expiring-soon timer and an expiry timer, whose handlers
 * probe the server, reschedule or raise events. _stateLock guards _pending and both timer
 * dictionaries, and every cache change is followed by SaveNormalData.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Identity.Net.Security;
using MELRAVAN.Common;
using MELRAVAN.Common.Context;
using MELRAVAN.Common.Http;
using MELRAVAN.Common.Json.Credential;
using MELRAVAN.Common.Json.HttpData;

namespace MELRAVAN.Feature.VpnSession
{
    /// <summary>
    /// SDK implementation of <see cref="IVpnSessionManager"/>. Owns the in-memory
    /// state machine, persistent-cache reads/writes, per-site in-process timers,
    /// and SSO-callback plumbing.
    /// </summary>
    internal sealed class VpnSessionManager : IVpnSessionManager
    {
        /// <summary>
        /// When non-null, Instance returns this instead of the real manager, and the real one is
        /// never built while it is set.
        /// </summary>
        private static IVpnSessionManager _testOverride;
        /// <summary>
        /// Lazy with a factory uses its default thread-safe mode, so the real manager and its
        /// collaborators are built once, on the first Instance read that finds no override.
        /// </summary>
        private static readonly Lazy<VpnSessionManager> _real = new Lazy<VpnSessionManager>(() =>
            new VpnSessionManager(new VpnSessionApi(), new IdpLoginSsoBrowserLauncher(), new VpnSessionContext()));

        /// <summary>
        /// Server calls for status, create, renew and end; the launcher opens the sign-in page; the
        /// context supplies the MFA flag, domain, cache, auth payload, clock in Unix seconds,
        /// persistence and one-shot timers.
        /// </summary>
        private readonly IVpnSessionApi _api;
        private readonly ISsoBrowserLauncher _launcher;
        private readonly IVpnSessionContext _context;

        /// <summary>
        /// Process-wide access point. Tests can swap in a fake via
        /// <see cref="SetInstanceForTesting"/>.
        /// </summary>
        public static IVpnSessionManager Instance
        {
            get
            {
                // Reads the field once so the null check and the returned value come from the same
                // read, even if a test swaps the override at the same moment.
                var over = _testOverride;
                return over ?? _real.Value;
            }
        }

        internal static void SetInstanceForTesting(IVpnSessionManager instance)
        {
            // Replaces whatever override was set before; it stays active until
            // ResetInstanceForTesting.
            _testOverride = instance;
        }

        internal static void ResetInstanceForTesting()
        {
            // The next Instance read falls back to the real singleton, creating it then if it was
            // never touched.
            _testOverride = null;
        }

        /// <summary>
        /// Lock around mutating reads/writes of the cache and timer dictionaries.
        /// All access is short and never holds the lock across an await.
        /// </summary>
        private readonly object _stateLock = new object();

        /// <summary>
        /// Site id to the disposable for that site's expiring-soon timer. ScheduleTimersForSite
        /// cancels before adding, so a site holds at most one entry here.
        /// </summary>
        private readonly Dictionary<string, IDisposable> _expiringSoonTimers = new Dictionary<string, IDisposable>();
        /// <summary>
        /// Site id to the disposable for that site's expiry timer, maintained in step with the
        /// expiring-soon dictionary.
        /// </summary>
        private readonly Dictionary<string, IDisposable> _expiryTimers = new Dictionary<string, IDisposable>();

        /// <summary>
        /// Tracks the single in-flight SSO round-trip. <c>null</c> when no SSO
        /// callback is awaited. Only one pending round-trip is supported at a time
        /// to match the router's single-launcher / single-callback surface.
        /// </summary>
        private PendingCallback _pending;

        internal VpnSessionManager(IVpnSessionApi api, ISsoBrowserLauncher launcher, IVpnSessionContext context)
        {
            // All three collaborators are required; a null fails construction at once rather than
            // at first use.
            _api = api ?? throw new ArgumentNullException(nameof(api));
            _launcher = launcher ?? throw new ArgumentNullException(nameof(launcher));
            _context = context ?? throw new ArgumentNullException(nameof(context));
        }

        // ===== events =====
        public event Action<string, long> OnVpnSessionExpiring;
        /// <summary>
        /// Expired is raised by the expiry timer and by HandleMfaFlipOn; Ended is raised only by
        /// EndSessionAsync, before the server call.
        /// </summary>
        public event Action<string> OnVpnSessionExpired;
        public event Action<string> OnVpnSessionEnded;
        /// <summary>
        /// Raised only by EnsureSessionForSiteAsync, when the auth payload cannot be built or the
        /// status call does not return usable data.
        /// </summary>
        public event Action<string> OnVpnSessionEnsureFailed;
        /// <summary>
        /// The bool is true when the failed SSO round-trip was a renew and false when it was a
        /// create.
        /// </summary>
        public event Action<string, bool> OnVpnSessionSsoFailed;
        /// <summary>
        /// The bool reports whether the stored preshared key differs from the one cached before the
        /// callback.
        /// </summary>
        public event Action<string, bool> OnVpnSessionUpdated;
        public event Action<string> OnVpnSessionMfaCleared;
        public event Action<string> OnVpnAccessRevoked;

        // Invokers used internally and by tests to raise the events.
        internal void RaiseExpiring(string siteId, long expireAt)
        {
            // expireAt is in the same Unix-second scale as NowUnixSec, since the callers compare
            // the two directly.
            OnVpnSessionExpiring?.Invoke(siteId, expireAt);
        }

        internal void RaiseExpired(string siteId)
        {
            OnVpnSessionExpired?.Invoke(siteId);
        }

        internal void RaiseEnded(string siteId)
        {
            OnVpnSessionEnded?.Invoke(siteId);
        }

        // ===== public methods =====

        public async Task<bool> EnsureSessionForSiteAsync(string siteId, CancellationToken ct)
        {
            // With the MFA gate off the method succeeds without reading the cache or calling the
            // server.
            if (!_context.GetMfaEnforced(siteId))
            {
                Logger.Info($"EnsureSessionForSiteAsync site={siteId.GetDesenValue()} gate-off", "[VPN]");
                return true;
            }

            var cached = _context.GetCached(siteId);
            // With no cached session there is nothing to verify, so a fresh create round-trip is
            // launched with the site's configured domain.
            if (cached == null)
            {
                Logger.Info($"EnsureSessionForSiteAsync site={siteId.GetDesenValue()} cache-absent-newauth", "[VPN]");
                var domain = _context.GetDomain(siteId);
                return await LaunchSsoAndAwaitCallback(siteId, domain, OriginatingDecision.Create, null, ct);
            }

            // Cache present — still verify against the server before naked-proceeding,
            // to catch server-side revocation/expiry that the cache cannot know about.
            VpnSessionAuthParam auth;
            try
            {
                // A local failure to build the payload fails closed: it reports EnsureFailed and
                // returns false without launching SSO or touching the cache.
                auth = _context.BuildAuth(siteId);
            }
            catch (Exception ex)
            {
                Logger.Warn($"EnsureSessionForSiteAsync site={siteId.GetDesenValue()} build-auth-failed: {ex.Message}", "[VPN]");
                OnVpnSessionEnsureFailed?.Invoke(siteId);
                return false;
            }

            // There is no try block around this call, so an exception from the status request
            // reaches the caller instead of raising EnsureFailed.
            var statusResult = await _api.GetVpnSessionStatus(auth);
            // A failed or empty status reply fails closed, but leaves the cache and timers in
            // place because it does not prove the session is gone.
            if (!statusResult.IsSuccess || statusResult.data == null)
            {
                Logger.Info($"EnsureSessionForSiteAsync site={siteId.GetDesenValue()} status-call-failed-fail-closed code={statusResult.code} codeStr={statusResult.codeStr}", "[VPN]");
                OnVpnSessionEnsureFailed?.Invoke(siteId);
                return false;
            }

            var info = statusResult.data;
            // The server must report the session active and under the same id as the cache,
            // compared ignoring case; an active but different session counts as rejection.
            var serverSaysActive = info.Active && string.Equals(info.SessionId, cached.SessionId, StringComparison.OrdinalIgnoreCase);
            if (!serverSaysActive)
            {
                Logger.Info($"EnsureSessionForSiteAsync site={siteId.GetDesenValue()} cache-stale-server-rejected-newauth", "[VPN]");
                // The stale entry is removed, persisted and its timers cancelled before the new
                // round-trip, so old timers cannot fire for a session that was discarded.
                _context.RemoveCached(siteId);
                _context.SaveNormalData();
                CancelTimers(siteId);
                return await LaunchSsoAndAwaitCallback(siteId, auth.Domain, OriginatingDecision.Create, null, ct);
            }

            // The server may omit ExpiresAt; the cached value is kept then, so a missing field
            // never shortens the session.
            var refreshedExpiresAt = info.ExpiresAt ?? cached.ExpiresAt;
            var refreshed = new VpnSessionPersisted
            {
                SessionId = cached.SessionId,
                CreatedAt = cached.CreatedAt,
                ExpiresAt = refreshedExpiresAt,
                PresharedKey = cached.PresharedKey,
            };
            // Only the expiry is refreshed; id, creation time and preshared key come from the
            // cache.
            _context.SetCached(siteId, refreshed);
            _context.SaveNormalData();

            // The threshold is half the lifetime, held between 60 and 1800 seconds. Created 0,
            // expires 7200, now 6000: 1200 seconds remain, which is at most 1800, so the session
            // is renewed rather than used.
            long threshold = ComputeThreshold(refreshed.CreatedAt, refreshed.ExpiresAt);
            long now = _context.NowUnixSec();
            if (refreshed.ExpiresAt - now <= threshold)
            {
                Logger.Info($"EnsureSessionForSiteAsync site={siteId.GetDesenValue()} cache-verified-but-in-warning-window-renew", "[VPN]");
                // Renew carries the current session id so HandleSsoCallback can call the renew API
                // before falling back to create.
                return await LaunchSsoAndAwaitCallback(siteId, auth.Domain, OriginatingDecision.Renew, refreshed.SessionId, ct);
            }
            // Rearms both timers for the refreshed expiry, replacing any timers the site already
            // had.
            ScheduleTimersForSite(siteId, refreshed.CreatedAt, refreshed.ExpiresAt);
            Logger.Info($"EnsureSessionForSiteAsync site={siteId.GetDesenValue()} cache-verified-server-confirms-active expiresAt={refreshed.ExpiresAt}", "[VPN]");
            return true;
        }

        /// <summary>
        /// Returns a decision and never opens the browser. Local or transport failures map to Skip,
        /// a server rejection or doubtful expiry maps to NeedSignIn, and only a confirmed session
        /// outside the warning window maps to ProceedConnect.
        /// </summary>
        public async Task<AutoConnectDecision> EvaluateAutoConnectGateAsync(string siteId, CancellationToken ct)
        {
            if (!_context.GetMfaEnforced(siteId))
            {
                Logger.Info($"EvaluateAutoConnectGate site={siteId.GetDesenValue()} auto-connect-gate-off", "[VPN]");
                return AutoConnectDecision.ProceedConnect;
            }

            // Build a status-check payload; any build failure is fail-soft to Skip,
            // not NeedSignIn — the user has no room to recover from a local build error.
            VpnSessionAuthParam auth;
            try
            {
                // A payload build failure gives Skip, as the comment above explains, and no event
                // is raised.
                auth = _context.BuildAuth(siteId);
            }
            catch (Exception ex)
            {
                Logger.Warn($"EvaluateAutoConnectGate site={siteId.GetDesenValue()} auto-connect-gate-build-auth-failed: {ex.Message}", "[VPN]");
                return AutoConnectDecision.Skip;
            }

            MELRAVAN.Common.Http.JsonResult<MELRAVAN.Common.Json.Credential.VpnSessionInfo> statusResult;
            try
            {
                // Unlike EnsureSessionForSiteAsync, an exception from the status call is caught
                // here and turned into Skip.
                statusResult = await _api.GetVpnSessionStatus(auth);
            }
            catch (Exception ex)
            {
                Logger.Info($"EvaluateAutoConnectGate site={siteId.GetDesenValue()} auto-connect-gate-status-failed: {ex.Message}", "[VPN]");
                return AutoConnectDecision.Skip;
            }
            // A null, failed or empty reply is treated like a transport failure: Skip, with the
            // cache left alone.
            if (statusResult == null || !statusResult.IsSuccess || statusResult.data == null)
            {
                Logger.Info($"EvaluateAutoConnectGate site={siteId.GetDesenValue()} auto-connect-gate-status-failed code={statusResult?.code} codeStr={statusResult?.codeStr}", "[VPN]");
                return AutoConnectDecision.Skip;
            }

            var info = statusResult.data;
            var cachedSnapshot = _context.GetCached(siteId);

            // An inactive session or a missing id means the server holds nothing usable; any
            // cached entry and its timers are cleared before asking for sign-in.
            if (!info.Active || string.IsNullOrEmpty(info.SessionId))
            {
                Logger.Info($"EvaluateAutoConnectGate site={siteId.GetDesenValue()} auto-connect-gate-server-rejected-need-signin", "[VPN]");
                if (cachedSnapshot != null)
                {
                    _context.RemoveCached(siteId);
                    _context.SaveNormalData();
                    CancelTimers(siteId);
                }
                return AutoConnectDecision.NeedSignIn;
            }

            // The server has an active session but not the cached one, so the cached entry is
            // discarded and sign-in is requested.
            if (cachedSnapshot != null && !string.Equals(info.SessionId, cachedSnapshot.SessionId, StringComparison.OrdinalIgnoreCase))
            {
                Logger.Info($"EvaluateAutoConnectGate site={siteId.GetDesenValue()} auto-connect-gate-server-rejected-need-signin", "[VPN]");
                _context.RemoveCached(siteId);
                _context.SaveNormalData();
                CancelTimers(siteId);
                return AutoConnectDecision.NeedSignIn;
            }

            // Reached only when the server reports an active session that this process has no
            // cache for.
            if (cachedSnapshot == null)
            {
                // Cache loss mid-sign-out flows: the gate is the only thing preventing
                // disconnect from looking like sign-out, so be conservative.
                Logger.Info($"EvaluateAutoConnectGate site={siteId.GetDesenValue()} auto-connect-gate-cache-loss-need-signin", "[VPN]");
                return AutoConnectDecision.NeedSignIn;
            }

            // Neither source gives a usable expiry (the cached value is zero or negative), so the
            // warning window cannot be computed and sign-in is requested.
            if (!info.ExpiresAt.HasValue && cachedSnapshot.ExpiresAt <= 0L)
            {
                Logger.Warn($"EvaluateAutoConnectGate site={siteId.GetDesenValue()} auto-connect-gate-no-expires-at-need-signin", "[VPN]");
                return AutoConnectDecision.NeedSignIn;
            }

            long refreshedExpiresAt = info.ExpiresAt ?? cachedSnapshot.ExpiresAt;
            var refreshed = new VpnSessionPersisted
            {
                SessionId = info.SessionId,
                CreatedAt = cachedSnapshot.CreatedAt,
                ExpiresAt = refreshedExpiresAt,
                PresharedKey = cachedSnapshot.PresharedKey,
            };
            // The refreshed entry is persisted even on the warning-window path below, so a later
            // renew sees the server's latest expiry.
            _context.SetCached(siteId, refreshed);
            _context.SaveNormalData();

            long threshold = ComputeThreshold(refreshed.CreatedAt, refreshed.ExpiresAt);
            long now = _context.NowUnixSec();
            // Inside the warning window the gate asks for sign-in without arming timers; e.g.
            // lifetime 3600 gives threshold 1800, and 1000 seconds left is inside it.
            if (refreshed.ExpiresAt - now <= threshold)
            {
                Logger.Info($"EvaluateAutoConnectGate site={siteId.GetDesenValue()} auto-connect-gate-in-warning-window-need-signin", "[VPN]");
                return AutoConnectDecision.NeedSignIn;
            }

            ScheduleTimersForSite(siteId, refreshed.CreatedAt, refreshed.ExpiresAt);
            Logger.Info($"EvaluateAutoConnectGate site={siteId.GetDesenValue()} auto-connect-gate-server-confirms-active expiresAt={refreshed.ExpiresAt}", "[VPN]");
            // Only reached when the server confirmed the cached session and more than the
            // threshold remains, with timers now armed for it.
            return AutoConnectDecision.ProceedConnect;
        }

        /// <summary>
        /// Consumes the pending round-trip, exchanges the SSO credential and code for a session
        /// through renew or create, and stores the result. Every path that takes a pending entry
        /// completes its task, so the awaiting LaunchSsoAndAwaitCallback always resumes.
        /// </summary>
        public async Task HandleSsoCallback(string host, string ssoCredentialId, string ssoCode)
        {
            PendingCallback pending;
            lock (_stateLock)
            {
                // A callback for another host leaves _pending in place, so the expected callback
                // can still arrive and complete the round-trip.
                if (_pending != null && !string.Equals(host, _pending.Domain, StringComparison.OrdinalIgnoreCase))
                {
                    Logger.Warn($"HandleSsoCallback host={host.GetDesenValue()} sso-callback-host-mismatch expected={_pending.Domain.GetDesenValue()}", "[VPN]");
                    return;
                }
                // Taking and clearing the entry in one locked step means only one callback can
                // consume a round-trip; a duplicate sees null and returns.
                pending = _pending;
                _pending = null;
            }

            if (pending == null)
            {
                Logger.Info($"HandleSsoCallback host={host.GetDesenValue()} sso-callback-late-no-pending", "[VPN]");
                return;
            }

            // After the entry is taken, a late timeout would find _pending no longer pointing at
            // it and do nothing; disposing the timer also releases it early.
            pending.TimeoutTimer?.Dispose();

            var body = new VpnSessionCreateBody
            {
                SsoCredentialId = ssoCredentialId,
                SsoCode = ssoCode,
            };

            VpnSessionAuthParam auth;
            try
            {
                // The auth payload is built for the site recorded in the pending entry, not from
                // the callback's host.
                auth = _context.BuildAuth(pending.SiteId);
            }
            catch (Exception ex)
            {
                Logger.Warn($"HandleSsoCallback site={pending.SiteId.GetDesenValue()} build-auth-failed: {ex.Message}", "[VPN]");
                // A local build failure reports SSO failure and completes false, but keeps the
                // cache since nothing was learned about the server session.
                OnVpnSessionSsoFailed?.Invoke(pending.SiteId, pending.Decision == OriginatingDecision.Renew);
                pending.Tcs.TrySetResult(false);
                return;
            }

            MELRAVAN.Common.Http.JsonResult<MELRAVAN.Common.Json.Credential.VpnSessionInfo> result = null;
            bool transient = false;
            try
            {
                // Renew is tried only when the round-trip was launched as a renew with a session
                // id; a renew without an id goes straight to create.
                if (pending.Decision == OriginatingDecision.Renew && !string.IsNullOrEmpty(pending.SessionIdForRenew))
                {
                    Logger.Info($"HandleSsoCallback site={pending.SiteId.GetDesenValue()} renew sessionId={pending.SessionIdForRenew.GetDesenValue()}", "[VPN]");
                    result = await _api.RenewVpnSession(auth, pending.SessionIdForRenew, body);
                    // A null or failed renew falls back to create with the same SSO body, so one
                    // sign-in can still produce a session.
                    if (result == null || !result.IsSuccess)
                    {
                        Logger.Info($"HandleSsoCallback site={pending.SiteId.GetDesenValue()} renew-failed-falling-back-to-create code={result?.code} codeStr={result?.codeStr}", "[VPN]");
                        result = await _api.CreateVpnSession(auth, body);
                    }
                }
                else
                {
                    Logger.Info($"HandleSsoCallback site={pending.SiteId.GetDesenValue()} create", "[VPN]");
                    result = await _api.CreateVpnSession(auth, body);
                    // A conflict reply from create is handed to ResolveCreateConflict, whose
                    // result replaces this one.
                    if (result != null && IsConflict(result))
                    {
                        result = await ResolveCreateConflict(pending, auth, body);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception from the API calls, including those inside ResolveCreateConflict,
                // is treated as a transient failure.
                Logger.Error($"HandleSsoCallback site={pending.SiteId.GetDesenValue()} threw: {ex.Message}", "[VPN]");
                result = null;
                transient = true;
            }

            if (result == null)
            {
                // No reply at all is treated like a thrown request: transient.
                transient = true;
            }
            bool callerSucceeded = false;
            // The cache survives only a transient failure of a renew: a timed-out renew keeps the
            // existing session and timers, while a renew rejected by both renew and create clears
            // them.
            bool keepCache = transient && pending.Decision == OriginatingDecision.Renew;

            // A usable reply needs success, data, a non-empty session id and an expiry; missing
            // any one is treated as failure.
            if (result == null || !result.IsSuccess || result.data == null || string.IsNullOrEmpty(result.data.SessionId) || result.data.ExpiresAt == null)
            {
                Logger.Info($"HandleSsoCallback site={pending.SiteId.GetDesenValue()} session-write-failed code={result?.code} codeStr={result?.codeStr} transient={transient} keepCache={keepCache}", "[VPN]");
                if (!keepCache)
                {
                    _context.RemoveCached(pending.SiteId);
                    _context.SaveNormalData();
                    CancelTimers(pending.SiteId);
                }
                OnVpnSessionSsoFailed?.Invoke(pending.SiteId, pending.Decision == OriginatingDecision.Renew);
                pending.Tcs.TrySetResult(false);
                return;
            }

            try
            {
                var prevCached = _context.GetCached(pending.SiteId);
                // With no previous entry the previous key counts as empty, so a first session that
                // carries a key reports a change.
                string previousPsk = prevCached?.PresharedKey ?? string.Empty;

                // FromWire builds the stored entry from the reply and the current time.
                var persisted = VpnSessionPersisted.FromWire(result.data, _context.NowUnixSec());
                if (previousPsk.Length > 0 && persisted.PresharedKey.Length == 0)
                {
                    Logger.Info($"HandleSsoCallback site={pending.SiteId.GetDesenValue()} psk-transition-cleared", "[VPN]");
                }
                // Ordinal comparison: "" to "abc" is a change, "abc" to "abc" is not, and letter
                // case counts.
                bool didPskChange = !string.Equals(previousPsk, persisted.PresharedKey, StringComparison.Ordinal);

                _context.SetCached(pending.SiteId, persisted);
                _context.SaveNormalData();

                // Timers are armed from the new entry, replacing any left from the previous
                // session.
                ScheduleTimersForSite(pending.SiteId, persisted.CreatedAt, persisted.ExpiresAt);
                Logger.Info($"HandleSsoCallback site={pending.SiteId.GetDesenValue()} session-stored expiresAt={persisted.ExpiresAt} didPskChange={didPskChange}", "[VPN]");

                // Set before the event, so an exception from a subscriber is logged but the caller
                // still receives true.
                callerSucceeded = true;
                OnVpnSessionUpdated?.Invoke(pending.SiteId, didPskChange);
            }
            catch (Exception ex)
            {
                Logger.Error($"HandleSsoCallback site={pending.SiteId.GetDesenValue()} post-callback threw: {ex.Message}", "[VPN]");
            }
            finally
            {
                // The finally block completes the task on both success and exception; TrySetResult
                // does nothing if cancellation or timeout already completed it.
                pending.Tcs.TrySetResult(callerSucceeded);
            }
        }

        public async Task EndSessionAsync(string siteId)
        {
            // Without a cached session there is no id to end, so the server is not called and no
            // event is raised.
            var cached = _context.GetCached(siteId);
            if (cached == null)
            {
                Logger.Info($"EndSessionAsync site={siteId.GetDesenValue()} no-cached-session", "[VPN]");
                return;
            }

            // Local-first: caller's UI must not hang on a stalled server call.
            _context.RemoveCached(siteId);
            _context.SaveNormalData();
            CancelTimers(siteId);
            // Ended is raised before the server call, so listeners react even if the server never
            // answers.
            RaiseEnded(siteId);

            // The payload is built after local state is cleared and outside the try block, so a
            // build exception reaches the caller with the cache already gone.
            var auth = _context.BuildAuth(siteId);
            JsonResult<object> result = null;
            try
            {
                // Uses the session id captured before removal, since the cache no longer holds it.
                result = await _api.EndVpnSession(auth, cached.SessionId);
            }
            catch (Exception ex)
            {
                Logger.Error($"EndSessionAsync site={siteId.GetDesenValue()} threw: {ex.Message}", "[VPN]");
            }

            // The server outcome is only logged; the method completes normally either way, and
            // local state stays cleared.
            if (result != null && result.IsSuccess)
            {
                Logger.Info($"EndSessionAsync site={siteId.GetDesenValue()} sign-out-success code={result.code} codeStr={result.codeStr}", "[VPN]");
            }
            else
            {
                Logger.Info($"EndSessionAsync site={siteId.GetDesenValue()} sign-out-server-failed-local-cleared code={result?.code} codeStr={result?.codeStr}", "[VPN]");
            }
        }

        /// <summary>
        /// Skips the MFA gate and the server status check. Renews when a cached id exists,
        /// otherwise creates, and passes CancellationToken.None, so only the callback, the timeout,
        /// a newer round-trip or CancelPendingCallback can end the wait.
        /// </summary>
        public Task MaybeRenewAsync(string siteId)
        {
            var domain = _context.GetDomain(siteId);
            var cached = _context.GetCached(siteId);
            if (cached == null || string.IsNullOrEmpty(cached.SessionId))
            {
                Logger.Info($"MaybeRenewAsync site={siteId.GetDesenValue()} no-cache-fresh-auth", "[VPN]");
                return LaunchSsoAndAwaitCallback(siteId, domain, OriginatingDecision.Create, null, CancellationToken.None);
            }
            return LaunchSsoAndAwaitCallback(siteId, domain, OriginatingDecision.Renew, cached.SessionId, CancellationToken.None);
        }

        public bool TryGetActive(string siteId, out VpnSessionPersisted session)
        {
            // Reads the cache only: no expiry check and no server call, so an entry past its
            // expiry still counts as active until the expiry timer removes it.
            var cached = _context.GetCached(siteId);
            if (cached == null)
            {
                // On a miss the out value is a new empty instance, never null.
                session = new VpnSessionPersisted();
                return false;
            }
            session = cached;
            return true;
        }

        public void ClearForSite(string siteId)
        {
            // ClearForSite, HandleMfaFlipOn and HandleVpnAccessRevoked all clear cache, timers and
            // persistence the same way and differ only in the event raised; none calls the server
            // or touches a pending SSO round-trip.
            _context.RemoveCached(siteId);
            CancelTimers(siteId);
            _context.SaveNormalData();
            Logger.Info($"ClearForSite site={siteId.GetDesenValue()} mfa-flag-cleared", "[VPN]");
            OnVpnSessionMfaCleared?.Invoke(siteId);
        }

        public void HandleMfaFlipOn(string siteId)
        {
            _context.RemoveCached(siteId);
            CancelTimers(siteId);
            _context.SaveNormalData();
            Logger.Info($"HandleMfaFlipOn site={siteId.GetDesenValue()} mfa-flip-on-end", "[VPN]");
            // Turning MFA on is reported to listeners as an expiry, the same event the expiry
            // timer raises.
            RaiseExpired(siteId);
        }

        public void HandleVpnAccessRevoked(string siteId)
        {
            _context.RemoveCached(siteId);
            CancelTimers(siteId);
            _context.SaveNormalData();
            Logger.Info($"HandleVpnAccessRevoked site={siteId.GetDesenValue()} vpn-access-revoked", "[VPN]");
            // Revocation gets its own event rather than Expired or Ended.
            OnVpnAccessRevoked?.Invoke(siteId);
        }

        // ===== helpers =====

        private static long ComputeThreshold(long createdAt, long expiresAt)
        {
            // Half the session lifetime, clamped to between 60 and 1800 seconds. Lifetime 600
            // gives 300; lifetime 60 gives 30, raised to 60; lifetime 7200 gives 3600, capped at
            // 1800; zero or negative lifetime gives 60.
            long halfLifetime = (expiresAt - createdAt) / 2;
            long floor = halfLifetime < 60 ? 60 : halfLifetime;
            return floor < 1800L ? floor : 1800L;
        }

        /// <summary>
        /// Opens the <c>idp-login</c> dialog and awaits the SSO callback.
        /// Registers a new <see cref="PendingCallback"/>; if a previous one is still
        /// in flight it is cancelled so the latest user intent always wins.
        /// </summary>
        private async Task<bool> LaunchSsoAndAwaitCallback(string siteId, string domain, OriginatingDecision decision, string sessionIdForRenew, CancellationToken ct)
        {
            // The linked source is cancelled by the caller's token, by a newer round-trip, by
            // timeout or by CancelPendingCallback, and it is handed to the launcher so an open
            // launch can be aborted.
            var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            var pending = new PendingCallback(siteId, decision, sessionIdForRenew, domain, cts);

            PendingCallback prior;
            lock (_stateLock)
            {
                // The swap happens under the lock, while completing the prior entry happens
                // outside it so its continuations never run with the lock held.
                prior = _pending;
                _pending = pending;
            }
            if (prior != null)
            {
                Logger.Info($"LaunchSsoAndAwaitCallback prior={prior.SiteId.GetDesenValue()} new={siteId.GetDesenValue()} sso-callback-superseded-by-newer-site", "[VPN]");
                prior.Cts.Cancel();
                prior.Tcs.TrySetResult(false);
            }

            try
            {
                // The timeout is armed before launching, so a launch that hangs is still ended
                // after 15 minutes by OnPendingTimeout.
                pending.TimeoutTimer = _context.StartOneShot(TimeSpan.FromMinutes(15), () => OnPendingTimeout(pending));

                bool launched;
                try
                {
                    launched = await _launcher.JumpVpnSessionUrl(domain, cts);
                }
                catch (Exception ex)
                {
                    Logger.Error($"LaunchSsoAndAwaitCallback site={siteId.GetDesenValue()} launcher threw: {ex.Message}", "[VPN]");
                    launched = false;
                }

                // A failed launch removes the entry only if it is still current, so it cannot
                // clear a newer round-trip, and completes false; the await below then returns at
                // once.
                if (!launched)
                {
                    lock (_stateLock)
                    {
                        if (ReferenceEquals(_pending, pending))
                        {
                            _pending = null;
                        }
                    }
                    pending.Tcs.TrySetResult(false);
                }

                // If the caller's token is already cancelled, Register runs the callback at once,
                // so cancellation before this point still completes the task false.
                using (ct.Register(() =>
                {
                    lock (_stateLock)
                    {
                        if (ReferenceEquals(_pending, pending))
                        {
                            _pending = null;
                        }
                    }
                    pending.Tcs.TrySetResult(false);
                }))
                {
                    // The using block removes the registration once the task completes, so a later
                    // cancellation of the caller's token does nothing.
                    return await pending.Tcs.Task;
                }
            }
            finally
            {
                // Disposing the entry releases its timeout timer and linked source on every exit,
                // including exceptions from StartOneShot.
                pending.Dispose();
            }
        }

        private void OnPendingTimeout(PendingCallback pending)
        {
            // Acts only if this entry is still current; otherwise a callback, cancellation or
            // newer round-trip has already handled it.
            PendingCallback expired = null;
            lock (_stateLock)
            {
                if (ReferenceEquals(_pending, pending))
                {
                    _pending = null;
                    expired = pending;
                }
            }
            if (expired == null)
            {
                return;
            }
            Logger.Info($"OnPendingTimeout site={expired.SiteId.GetDesenValue()} sso-callback-timeout", "[VPN]");
            // Cancelling the linked source aborts a launcher call that may still be running before
            // the waiter is released with false.
            expired.Cts.Cancel();
            expired.Tcs.TrySetResult(false);
        }

        /// <summary>
        /// Abort the in-flight SSO round-trip initiated by
        /// <see cref="LaunchSsoAndAwaitCallback"/> with caller's CancellationToken.
        /// No-op when there is no pending callback. Idempotent.
        /// </summary>
        public void CancelPendingCallback()
        {
            PendingCallback pending;
            lock (_stateLock)
            {
                // Takes whatever entry is current, whichever site it belongs to.
                pending = _pending;
                _pending = null;
            }
            if (pending == null)
            {
                return;
            }
            // A second call finds nothing pending and returns, which makes repeated calls
            // harmless.
            Logger.Info($"CancelPendingCallback site={pending.SiteId.GetDesenValue()} sso-callback-cancelled", "[VPN]");
            pending.Cts.Cancel();
            pending.Tcs.TrySetResult(false);
        }

        private static bool IsConflict(MELRAVAN.Common.Http.JsonResult<MELRAVAN.Common.Json.Credential.VpnSessionInfo> result)
        {
            // Accept the conflict code in either codeStr or codeS so any server
            // response variant matches.
            if (string.Equals(result.codeStr, "CODE_VPN_SESSION_CONFLICT", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            if (string.Equals(result.codeS, "CODE_VPN_SESSION_CONFLICT", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Resolves a 409 from Create. Re-reads status: if the probe says the
        /// single tolerated session still exists, sign the user out of it
        /// server-side and create the new one. If the probe says nothing is
        /// active, the original 409 was a race — retry create once.
        /// </summary>
        private async Task<MELRAVAN.Common.Http.JsonResult<MELRAVAN.Common.Json.Credential.VpnSessionInfo>> ResolveCreateConflict(PendingCallback p, VpnSessionAuthParam auth, VpnSessionCreateBody body)
        {
            // No try here; exceptions propagate to HandleSsoCallback, which treats them as
            // transient failures.
            var statusResult = await _api.GetVpnSessionStatus(auth);

            MELRAVAN.Common.Http.JsonResult<MELRAVAN.Common.Json.Credential.VpnSessionInfo> retryResult;
            if (statusResult.IsSuccess && statusResult.data != null && statusResult.data.Active && !string.IsNullOrEmpty(statusResult.data.SessionId))
            {
                // The end call's result is not checked; create is retried whether or not the old
                // session was ended.
                await _api.EndVpnSession(auth, statusResult.data.SessionId);
                retryResult = await _api.CreateVpnSession(auth, body);
                Logger.Info($"ResolveCreateConflict site={p.SiteId.GetDesenValue()} create-409-resolved retryCode={retryResult.code} retryCodeStr={retryResult.codeStr}", "[VPN]");
            }
            else
            {
                retryResult = await _api.CreateVpnSession(auth, body);
                Logger.Info($"ResolveCreateConflict site={p.SiteId.GetDesenValue()} create-409-race-resolved retryCode={retryResult.code} retryCodeStr={retryResult.codeStr}", "[VPN]");
            }
            // A failed retry is only logged; HandleSsoCallback decides from the returned reply
            // whether the round-trip failed.
            if (!retryResult.IsSuccess)
            {
                Logger.Info($"ResolveCreateConflict site={p.SiteId.GetDesenValue()} create-409-retry-failed", "[VPN]");
            }
            return retryResult;
        }

        /// <summary>
        /// Computes the threshold and the two wall-clock-offset delays, then arms
        /// a per-site expiring-soon and expiry timer. Cancels any timers for the
        /// site first. Fires immediately when the wall-clock offset has already
        /// passed (suspend / slow machine), preserving fire-once.
        /// </summary>
        private void ScheduleTimersForSite(string siteId, long createdAt, long expiresAt)
        {
            // Created 0, expires 7200, now 1000: threshold 1800, expiring-soon fires after 4400
            // seconds and expiry after 6200. With now 6000 the first offset is negative and is
            // clamped to 0, so the banner check runs at once.
            long threshold = ComputeThreshold(createdAt, expiresAt);
            long now = _context.NowUnixSec();
            long expiringSoonOffset = expiresAt - threshold - now;
            long expiryOffset = expiresAt - now;
            if (expiringSoonOffset < 0)
            {
                expiringSoonOffset = 0;
            }
            if (expiryOffset < 0)
            {
                expiryOffset = 0;
            }

            // Cancelling first means a reschedule never leaves the old pair running next to the
            // new one.
            CancelTimers(siteId);

            // Both timer callbacks capture this local.
            string siteCopy = siteId;
            IDisposable expiringSoonTimer = _context.StartOneShot(
                TimeSpan.FromSeconds(expiringSoonOffset),
                () => { _ = OnExpiringSoonFiredAsync(siteCopy); });

            IDisposable expiryTimer = _context.StartOneShot(
                TimeSpan.FromSeconds(expiryOffset),
                () => OnExpiryFired(siteCopy));

            // Timers are created outside the lock and only recorded under it, keeping the locked
            // section short.
            lock (_stateLock)
            {
                _expiringSoonTimers[siteId] = expiringSoonTimer;
                _expiryTimers[siteId] = expiryTimer;
            }
        }

        private void CancelTimers(string siteId)
        {
            IDisposable es = null;
            IDisposable ex = null;
            lock (_stateLock)
            {
                // Entries are removed under the lock and disposed after it, so dispose callbacks
                // never run while the lock is held; a site without timers is a no-op.
                if (_expiringSoonTimers.TryGetValue(siteId, out es))
                {
                    _expiringSoonTimers.Remove(siteId);
                }
                if (_expiryTimers.TryGetValue(siteId, out ex))
                {
                    _expiryTimers.Remove(siteId);
                }
            }
            es?.Dispose();
            ex?.Dispose();
        }

        /// <summary>
        /// Handler the expiring-soon timer invokes after its offset elapses. Probes
        /// the server; reschedules on extended server expiry so the banner
        /// stays suppressed; otherwise raises the public event. Falls back to the
        /// cached <c>expiresAt</c> on transport failure so the renew banner is
        /// more useful than no banner.
        /// </summary>
        internal async Task OnExpiringSoonFiredAsync(string siteId)
        {
            try
            {
                // A missing entry means the session was ended or cleared after the timer was
                // armed, so no banner is raised.
                var cached = _context.GetCached(siteId);
                if (cached == null)
                {
                    return;
                }

                // A build exception here is caught by the outer handler: it is logged and no event
                // is raised.
                var auth = _context.BuildAuth(siteId);

                System.Exception statusEx = null;
                MELRAVAN.Common.Http.JsonResult<MELRAVAN.Common.Json.Credential.VpnSessionInfo> statusResult = null;
                try
                {
                    statusResult = await _api.GetVpnSessionStatus(auth);
                }
                catch (System.Exception ex)
                {
                    statusEx = ex;
                }

                // The cache is read again after the await because it may have been replaced or
                // removed while the status call ran.
                var current = _context.GetCached(siteId);
                if (IsCacheSuperseded(siteId, cached, current))
                {
                    return;
                }

                if (current == null)
                {
                    return;
                }

                // When the server cannot be reached, the banner is raised with the cached expiry
                // instead of being skipped.
                if (statusEx != null)
                {
                    Logger.Info($"OnExpiringSoonFired site={siteId.GetDesenValue()} status-unreachable-cached-fallback: {statusEx.Message}", "[VPN]");
                    RaiseExpiring(siteId, current.ExpiresAt);
                    return;
                }

                if (!statusResult.IsSuccess || statusResult.data == null)
                {
                    Logger.Info($"OnExpiringSoonFired site={siteId.GetDesenValue()} status-unreachable-cached-fallback code={statusResult.code} codeStr={statusResult.codeStr}", "[VPN]");
                    RaiseExpiring(siteId, current.ExpiresAt);
                    return;
                }

                // The server's expiry wins when present; otherwise the cached one is used.
                long effectiveExpiresAt = statusResult.data.ExpiresAt ?? current.ExpiresAt;
                long threshold = ComputeThreshold(current.CreatedAt, effectiveExpiresAt);
                long now = _context.NowUnixSec();
                // Threshold 1800 and server expiry moved to now plus 5000: 5000 exceeds 1800, so
                // the cache is refreshed, timers are rearmed for the new expiry and no banner is
                // raised.
                if (effectiveExpiresAt - now > threshold)
                {
                    var refreshed = new VpnSessionPersisted { SessionId = current.SessionId, CreatedAt = current.CreatedAt, ExpiresAt = effectiveExpiresAt, PresharedKey = current.PresharedKey };
                    _context.SetCached(siteId, refreshed);
                    _context.SaveNormalData();
                    ScheduleTimersForSite(siteId, refreshed.CreatedAt, refreshed.ExpiresAt);
                    Logger.Info($"OnExpiringSoonFired site={siteId.GetDesenValue()} server-extended-skip-banner expiresAt={effectiveExpiresAt}", "[VPN]");
                    return;
                }

                Logger.Info($"OnExpiringSoonFired site={siteId.GetDesenValue()} banner-raised expiresAt={effectiveExpiresAt}", "[VPN]");
                // Within the threshold the banner is raised with the server's expiry, and the
                // expiry timer stays armed.
                RaiseExpiring(siteId, effectiveExpiresAt);
            }
            catch (System.Exception ex)
            {
                Logger.Error($"OnExpiringSoonFired site={siteId.GetDesenValue()} threw: {ex.Message}", "[VPN]");
            }
        }

        /// <summary>True when the cache has changed since the timer fired; defers to the newer schedule.</summary>
        private bool IsCacheSuperseded(string siteId, VpnSessionPersisted snapshot, VpnSessionPersisted fresh)
        {
            // A removed entry or a different session id counts as superseded; the same id with a
            // changed expiry does not.
            if (fresh == null || !string.Equals(fresh.SessionId, snapshot.SessionId, System.StringComparison.OrdinalIgnoreCase))
            {
                Logger.Info($"OnExpiringSoonFired site={siteId.GetDesenValue()} expiry-superseded-skip-banner", "[VPN]");
                return true;
            }
            return false;
        }

        /// <summary>
        /// Handler the expiry timer invokes after its offset elapses. Clears the
        /// cached session and the site's timers, then raises the expired event.
        /// </summary>
        internal void OnExpiryFired(string siteId)
        {
            try
            {
                Logger.Info($"OnExpiryFired site={siteId.GetDesenValue()} expiry-fired", "[VPN]");
                // Clears the session locally without asking the server whether it is still valid.
                _context.RemoveCached(siteId);
                _context.SaveNormalData();
                IDisposable ringTimer;
                lock (_stateLock)
                {
                    // Only the expiring-soon timer is disposed; the expiry entry is just dropped,
                    // since that timer is the one currently firing.
                    if (_expiringSoonTimers.TryGetValue(siteId, out ringTimer))
                    {
                        _expiringSoonTimers.Remove(siteId);
                    }
                    _expiryTimers.Remove(siteId);
                }
                ringTimer?.Dispose();

                // Raised after cache and timer state are cleared, so listeners see the site
                // without a session.
                RaiseExpired(siteId);
            }
            catch (Exception ex)
            {
                Logger.Error($"OnExpiryFired site={siteId.GetDesenValue()} threw: {ex.Message}", "[VPN]");
            }
        }

        // Private enums and nested types live at the bottom so the class header
        // remains the first thing a reader sees.

        /// <summary>The user's intent for the SSO callback round-trip.</summary>
        private enum OriginatingDecision
        {
            /// <summary>
            /// Create calls the create API and resolves conflicts; Renew calls the renew API with
            /// SessionIdForRenew and falls back to create.
            /// </summary>
            Create,
            Renew,
        }

        /// <summary>
        /// Context for an in-flight SSO round-trip. Held while the idp-login dialog
        /// is open and the SDK is awaiting a deep-link back. <see cref="Dispose"/>
        /// releases the timeout timer and the linked CancellationTokenSource.
        /// </summary>
        private sealed class PendingCallback : System.IDisposable
        {
            public string SiteId { get; }
            public OriginatingDecision Decision { get; }
            public string SessionIdForRenew { get; }
            public string Domain { get; }
            /// <summary>
            /// Linked to the caller's token; cancelled on supersession, timeout or
            /// CancelPendingCallback, and disposed by Dispose.
            /// </summary>
            public CancellationTokenSource Cts { get; }
            /// <summary>
            /// RunContinuationsAsynchronously keeps the awaiting code from running inline on the
            /// thread that completes the task, such as a timer callback or the SSO handler.
            /// </summary>
            public TaskCompletionSource<bool> Tcs { get; }
            /// <summary>
            /// Settable because LaunchSsoAndAwaitCallback arms the timer after the entry is built
            /// and published.
            /// </summary>
            public IDisposable TimeoutTimer { get; set; }

            /// <summary>
            /// Set to 1 by the first Dispose; later calls see it and return.
            /// </summary>
            private int _disposed;

            public PendingCallback(string siteId, OriginatingDecision decision, string sessionIdForRenew, string domain, CancellationTokenSource cts)
            {
                SiteId = siteId;
                Decision = decision;
                SessionIdForRenew = sessionIdForRenew;
                Domain = domain;
                Cts = cts;
                Tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            }

            public void Dispose()
            {
                // The atomic exchange lets only the first of several concurrent Dispose calls
                // release the timer and the source.
                if (System.Threading.Interlocked.Exchange(ref _disposed, 1) != 0)
                {
                    return;
                }
                TimeoutTimer?.Dispose();
                Cts.Dispose();
            }
        }
    }
}
