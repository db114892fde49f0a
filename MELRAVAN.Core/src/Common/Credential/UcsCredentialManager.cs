/*
 * Manages each site's UCS credential: it rotates it, deletes it, raises session-expiry events and
 * backfills device capabilities. Each operation reads the site's DataContext from the global
 * context and signs its request with that site's "console" private key before calling the UID API.
 * A rotate reply passes its expiry to ScheduleExpiryWarning. That method stores the expiry on the
 * context and replaces the site's one-shot timers, which raise the static events, mostly only for
 * the current site. The timer dictionaries are shared by all sites under _timerLock, and
 * capability attempt times are shared under their own lock.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Identity.Net.Utils;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Flurl.Http;
using MELRAVAN.Common;
using MELRAVAN.Common.Context;
using MELRAVAN.Common.Http;
using MELRAVAN.Common.Json;
using MELRAVAN.Common.Json.HttpData;
using MELRAVAN.Common.Platform;
using MELRAVAN.Common.Utils;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.X509;
using Identity.Net.Security;

namespace MELRAVAN.Common.Credential
{
    class UcsCredentialManager
    {
        /// <summary>
        /// Shared by all sites; OnRemoveCredential hands delete calls to it instead of awaiting
        /// them.
        /// </summary>
        private static TaskRetryBot _deleteCredBot = new TaskRetryBot();

        // Session-expiry surfacing state. Timers are keyed by siteId.
        private static readonly object _timerLock = new object();
        /// <summary>
        /// Each of the three timer dictionaries holds at most one timer per siteId and is touched
        /// only under _timerLock; an old entry is disposed and removed before a new one is stored.
        /// </summary>
        private static readonly Dictionary<string, System.Threading.Timer> _expiryWarningTimers = new Dictionary<string, System.Threading.Timer>();
        private static readonly Dictionary<string, System.Threading.Timer> _expiryUrgentTimers = new Dictionary<string, System.Threading.Timer>();
        private static readonly Dictionary<string, System.Threading.Timer> _expiryTimers = new Dictionary<string, System.Threading.Timer>();

        private static readonly object _capabilityAttemptLock = new object();
        /// <summary>
        /// Last capability send time per site, guarded by _capabilityAttemptLock; it is written
        /// before the request goes out, so failed sends are throttled too.
        /// </summary>
        private static readonly Dictionary<string, DateTimeOffset> _lastCapabilityAttempt = new Dictionary<string, DateTimeOffset>();

        // Tray UI subscribes to refresh banner when state crosses a boundary
        internal static event Action<DateTimeOffset> OnSessionExpiring;      // 1h window entered for current site
        internal static event Action<DateTimeOffset> OnSessionExpiryUrgent;  // 20min window entered for current site
        internal static event Action OnSessionExpiryReset;          // refresh pushed expiry back above 1h threshold
        internal static event Action OnSessionExpired;              // current site cred expired -> banner switch to red reauth
        internal static event Action<string> OnSessionExpiredAny;   // any site cred expired -> main window check site sessionexp status

        /// <summary>
        /// Builds the signed rotate request, credential versions included, from the site's own
        /// context. Any reply with data reschedules the expiry timers, even when the expiry field
        /// is absent.
        /// </summary>
        public static async Task<JsonResult<CredentialResponse>> GetRotateResponse(string siteId)
        {
            IGlobalContext globalCtx = PlatformServices.GlobalContext;
            // For an unknown site the context is null and every field below becomes null, but the
            // request is still built and sent.
            DataContext context = globalCtx?.GetContext(siteId);

            UcsCredentialRotateParam data = new UcsCredentialRotateParam()
            {
                Domain = context?.InviteData?.Domain,
                CredentialId = context?.ImportCredDataV2?.Id,
                DeviceId = context?.ImportCredDataV2?.DeviceId,
                UserCredVersion = context?.CredResponse?.Version ?? context?.ImportCredDataV2?.Version,
                GlobalCredVersion = context?.CredResponse?.ConsoleConfigVersion ?? context?.ImportCredDataV2?.ConsoleConfigVersion
            };
            data.GenerateSig(context?.CryptoPrivateKeys?["console"]);

            // Without a UID API an empty result goes through the same conversion and logging
            // below.
            JsonResult<UcsCredentialResponse> res = PlatformServices.UidApi == null
                ? new JsonResult<UcsCredentialResponse>()
                : await PlatformServices.UidApi.GetUcsCredential(data);

            JsonResult<CredentialResponse> newRes = res.Convert<CredentialResponse>();
            newRes.data = res.data?.ConvertToCredResponse();

            // [SessionExpiry] diagnostic — capture whether /ucs/credentials carried the expiry field.
            bool hasData = res.data != null;
            // 0 stands for a missing expiry; ScheduleExpiryWarning then stores 0 and leaves the
            // site with no timers.
            long dbgExpireAt = res.data?.UserCredsExpireAt ?? 0L;
            Logger.Debug($"[SessionExpiry] data_received={hasData} user_creds_expire_at={dbgExpireAt}",
                "[CREDENTIAL]");

            // Only replies carrying data touch the timers, so a rotate that returns no data leaves
            // the previous schedule running.
            if (hasData)
            {
                ScheduleExpiryWarning(siteId, dbgExpireAt);
            }

            return newRes;
        }

        public static async Task<bool> DeleteCredential(UcsCredentialRotateParam data)
        {
            if (PlatformServices.UidApi == null)
                return false;

            JsonResult<string> myRes = await PlatformServices.UidApi.DeleteUcsCredential(data);
            // CODE_NOT_EXISTS, as the code or anywhere in the body, counts as success because the
            // credential is already gone on the server.
            return myRes.IsSuccess ||
                   string.Equals(myRes.codeStr, "CODE_NOT_EXISTS") ||
                   (myRes.bodyStr != null && myRes.bodyStr.Contains("CODE_NOT_EXISTS"));
        }

        /// <summary>
        /// Callers must hold _timerLock. Disposing a timer stops a pending callback from firing,
        /// though a callback already running may still finish.
        /// </summary>
        private static void DisposeAndRemoveSiteTimers(string siteId)
        {
            if (_expiryWarningTimers.TryGetValue(siteId, out var warningTimer))
            {
                warningTimer?.Dispose();
                _expiryWarningTimers.Remove(siteId);
            }
            if (_expiryUrgentTimers.TryGetValue(siteId, out var urgentTimer))
            {
                urgentTimer?.Dispose();
                _expiryUrgentTimers.Remove(siteId);
            }
            if (_expiryTimers.TryGetValue(siteId, out var expiryTimer))
            {
                expiryTimer?.Dispose();
                _expiryTimers.Remove(siteId);
            }
        }

        internal static void ScheduleExpiryWarning(string siteId, long expireAtMs)
        {
            DataContext context = PlatformServices.GlobalContext?.GetContext(siteId);
            if (context != null)
            {
                // A zero or negative expiry is stored as well, and GetSiteExpiryStatus reads it as
                // no state; a positive expiry also clears IsSessionTimedOut, so the site leaves
                // Expired status.
                context.UserCredsExpireAt = expireAtMs;
                if (expireAtMs > 0)
                {
                    context.IsSessionTimedOut = false;
                }
            }

            // Cancel previous timers under lock.
            lock (_timerLock)
            {
                // Old timers are dropped before the early return below, so a reply without an
                // expiry leaves the site with no timers at all.
                DisposeAndRemoveSiteTimers(siteId);
            }

            if (expireAtMs <= 0)
            {
                Logger.Debug($"[SessionExpiry] [{siteId}] no expiry field in response - banner timer not scheduled",
                    "[CREDENTIAL]");
                return;
            }

            var expireAt = DateTimeOffset.FromUnixTimeMilliseconds(expireAtMs);
            var now = DateTimeOffset.UtcNow;
            var remaining = expireAt - now;
            // Timer math stays in UTC so TimeSpan.Zero clamp is timezone-invariant.
            var warningOffset = remaining - TimeSpan.FromHours(1);
            var urgentOffset = remaining - TimeSpan.FromMinutes(20);
            // Each delay clamps at 0. With 90 minutes left, warning fires in 30 min, urgent in 70
            // and expiry in 90; with 40 minutes left, warning is 0 (immediate) and urgent is 20
            // min.
            var warningDelayMs = (long)Math.Max(0, warningOffset.TotalMilliseconds);
            var urgentDelayMs = (long)Math.Max(0, urgentOffset.TotalMilliseconds);
            var expiryDelayMs = (long)Math.Max(0, remaining.TotalMilliseconds);

            // Reset is raised only for the current site and only when more than an hour remains,
            // so the new expiry lies outside both banner windows.
            if (siteId == PlatformServices.GlobalContext?.CurSiteId && warningDelayMs > 0)
            {
                // Resetting into the normal window — clear any stale banner state from
                // a previous warning crossing in the same session.
                OnSessionExpiryReset?.Invoke();
            }

            // [SessionExpiry] diagnostic — schedule result.
            Logger.Debug($"[SessionExpiry] [{siteId}] expire_at={expireAt:O} local_now={now:O} warning_in={warningDelayMs}ms urgent_in={urgentDelayMs}ms expiry_in={expiryDelayMs}ms",
                "[CREDENTIAL]");

            lock (_timerLock)
            {
                // The warning timer is created only while more than 20 minutes remain; with 10
                // minutes left only the urgent and expiry timers exist, and the urgent one fires
                // at once.
                if (urgentDelayMs > 0)
                {
                    var urgentBoundExpireAt = expireAt;
                    // Callbacks read CurSiteId when they fire, not when they are scheduled, so if
                    // the user has switched sites by then the event is suppressed.
                    _expiryWarningTimers[siteId] = new System.Threading.Timer(_ =>
                    {
                        var curSiteId = PlatformServices.GlobalContext?.CurSiteId;
                        if (siteId == curSiteId) OnSessionExpiring?.Invoke(urgentBoundExpireAt);
                    }, null, warningDelayMs, Timeout.Infinite);
                }

                var expiryBoundExpireAt = expireAt;
                // This timer is always created; with zero delay it fires immediately, so a reply
                // that is already past raises urgent and expired together.
                _expiryUrgentTimers[siteId] = new System.Threading.Timer(_ =>
                {
                    var curSiteId = PlatformServices.GlobalContext?.CurSiteId;
                    if (siteId == curSiteId) OnSessionExpiryUrgent?.Invoke(expiryBoundExpireAt);
                }, null, urgentDelayMs, Timeout.Infinite);

                // All timers are one-shot (Timeout.Infinite period) and stay in the dictionary
                // after firing until the next schedule or ClearExpiryTimers disposes them.
                _expiryTimers[siteId] = new System.Threading.Timer(_ =>
                {
                    // Any site expiry matters for the main tray's full state machine.
                    OnSessionExpiredAny?.Invoke(siteId);

                    // Only current site triggers the red Unauthorized takeover.
                    var curSiteId = PlatformServices.GlobalContext?.CurSiteId;
                    if (siteId == curSiteId) OnSessionExpired?.Invoke();
                }, null, expiryDelayMs, Timeout.Infinite);
            }
        }

        internal static void ClearExpiryTimers(string siteId)
        {
            lock (_timerLock)
            {
                DisposeAndRemoveSiteTimers(siteId);
            }
        }

        /// <summary>
        /// Derives the banner from the stored expiry, not from the timers, and ignores
        /// IsSessionTimedOut: 15 minutes left gives (false, true), 45 minutes gives (true, false),
        /// and 2 hours or already past gives (false, false).
        /// </summary>
        internal static (bool warning, bool urgent) GetCurrentBannerState(string siteId)
        {
            var expireAtMs = PlatformServices.GlobalContext?.GetContext(siteId)?.UserCredsExpireAt ?? 0L;
            if (expireAtMs <= 0) return (false, false);
            var remaining = DateTimeOffset.FromUnixTimeMilliseconds(expireAtMs) - DateTimeOffset.UtcNow;
            if (remaining.TotalMilliseconds <= 0) return (false, false);
            if (remaining.TotalMinutes <= 20) return (false, true);
            if (remaining.TotalHours <= 1) return (true, false);
            return (false, false);
        }

        /// <summary>
        /// True only for an expiry in the future that is at most an hour away, so the 20-minute
        /// urgent window is included.
        /// </summary>
        internal static bool IsExpiringSoon(long expireAtMs)
        {
            if (expireAtMs <= 0) return false;
            var remaining = DateTimeOffset.FromUnixTimeMilliseconds(expireAtMs) - DateTimeOffset.UtcNow;
            return remaining.TotalMilliseconds > 0 && remaining.TotalHours <= 1;
        }

        // Classifies the session state for any site. UserCredsExpireAt == 0
        // means the server provided no expiry field — treated as
        // absence of state rather than an immediate expiry.
        internal static SiteExpiryStatus GetSiteExpiryStatus(string siteId)
        {
            var context = PlatformServices.GlobalContext?.GetContext(siteId);
            // The timed-out flag wins over the timestamp, so a site marked timed out reads Expired
            // even with a future expiry.
            if (context?.IsSessionTimedOut == true) return SiteExpiryStatus.Expired;
            var expireAtMs = context?.UserCredsExpireAt ?? 0L;
            if (expireAtMs <= 0) return SiteExpiryStatus.None;
            var remaining = DateTimeOffset.FromUnixTimeMilliseconds(expireAtMs) - DateTimeOffset.UtcNow;
            if (remaining.TotalMilliseconds <= 0) return SiteExpiryStatus.Expired;
            // Uses the same boundaries as GetCurrentBannerState: exactly 20 minutes left is
            // Urgent, exactly 60 minutes is Warning.
            if (remaining.TotalMinutes <= 20) return SiteExpiryStatus.Urgent;
            if (remaining.TotalHours <= 1) return SiteExpiryStatus.Warning;
            return SiteExpiryStatus.None;
        }

        public static void OnRemoveCredential(string siteId)
        {
            DataContext context = PlatformServices.GlobalContext?.GetContext(siteId);
            // Only org sites whose import is not pending get a server-side delete; for other sites
            // this does nothing.
            if (context != null && context.IsOrg && !context.IsImportPending)
            {
                // Unlike the rotate request, this param carries no credential versions.
                var data = new UcsCredentialRotateParam()
                {
                    Domain = context.InviteData?.Domain,
                    DeviceId = context.ImportCredDataV2?.DeviceId,
                    CredentialId = context.ImportCredDataV2?.Id
                };
                data.GenerateSig(context.CryptoPrivateKeys?["console"]);

                // The param is captured by the lambda, and the delete is handed to the shared bot
                // instead of being awaited here.
                _deleteCredBot.AddTask(() => DeleteCredential(data));
            }
        }

        // --- Device capability reconciliation ---

        // Eligibility: an enrolled console with credentials; never a pending console without credentials.
        internal static bool IsCapabilityReconcileEligible(bool isOrg, bool isImportPending, string credentialId, string consolePrivateKey)
        {
            // Both the credential id and the console key must be non-empty, since the update names
            // that credential and is signed with that key.
            return isOrg && !isImportPending && !string.IsNullOrEmpty(credentialId) && !string.IsNullOrEmpty(consolePrivateKey);
        }

        internal enum CapabilitySyncAction { SkipMatched, SkipThrottled, Send }

        // Steady state: recorded set already equal to supported - zero traffic. Backfill: anything
        // else (never recorded, or a superseded prefix/subset) triggers a single wholesale send.
        // Throttled by the retry interval so a failed update is retried later.
        internal static CapabilitySyncAction DecideCapabilitySync(IEnumerable<string> persisted, DateTimeOffset? lastAttempt, DateTimeOffset now, TimeSpan retryInterval)
        {
            // A match is checked first, so a matching set returns SkipMatched whatever the last
            // attempt time.
            if (DeviceCapabilities.Matches(persisted))
            {
                return CapabilitySyncAction.SkipMatched;
            }

            // With a four-hour interval, an attempt one hour ago gives SkipThrottled, while one
            // five hours ago, or none at all, gives Send.
            if (lastAttempt.HasValue && now - lastAttempt.Value < retryInterval)
            {
                return CapabilitySyncAction.SkipThrottled;
            }

            return CapabilitySyncAction.Send;
        }

        // Confirmation is the recognized subset of the capabilities echoed on success.
        // Null = unconfirmed (transport/backend failure) -> retry later.
        internal static List<string> ResolveConfirmedSet(JsonResult<DeviceCapabilitiesResponse> result)
        {
            if (result == null || !result.IsSuccess || result.data?.Capabilities == null)
            {
                return null;
            }

            // Only recognized names from the server's echo are kept, so unknown entries never
            // become the recorded baseline.
            return DeviceCapabilities.Recognized(result.data.Capabilities);
        }

        private static string FormatCapabilities(IEnumerable<string> capabilities)
        {
            // A null set prints as [] instead of failing in string.Join.
            return "[" + string.Join(", ", capabilities ?? System.Linq.Enumerable.Empty<string>()) + "]";
        }

        private static DateTimeOffset? GetLastCapabilityAttempt(string siteId)
        {
            lock (_capabilityAttemptLock)
            {
                return _lastCapabilityAttempt.TryGetValue(siteId, out var last) ? last : (DateTimeOffset?)null;
            }
        }

        private static void SetLastCapabilityAttempt(string siteId, DateTimeOffset now)
        {
            lock (_capabilityAttemptLock)
            {
                _lastCapabilityAttempt[siteId] = now;
            }
        }

        // Reconciles the device-capability backfill for one site: sends only when the
        // recorded set diverges from the supported set, throttled at the 4h cadence, and persists
        // the server-confirmed set as the new baseline on success.
        public static async Task SyncDeviceCapabilities(string siteId)
        {
            try
            {
                var globalCtx = PlatformServices.GlobalContext;
                var context = globalCtx?.GetContext(siteId);
                if (context == null)
                {
                    return;
                }

                var credentialId = context.ImportCredDataV2?.Id;
                string consolePrivateKey = null;
                // When the key is absent, consolePrivateKey stays null and the eligibility check
                // below rejects the site.
                context.CryptoPrivateKeys?.TryGetValue("console", out consolePrivateKey);
                if (!IsCapabilityReconcileEligible(context.IsOrg, context.IsImportPending, credentialId, consolePrivateKey))
                {
                    return;
                }

                var persisted = context.ImportCredDataV2?.SyncedCapabilities;
                var action = DecideCapabilitySync(
                    persisted,
                    GetLastCapabilityAttempt(siteId),
                    DateTimeOffset.UtcNow,
                    TimeSpan.FromSeconds(Constants.CAPABILITY_BACKFILL_RETRY_INTERVAL));

                if (action == CapabilitySyncAction.SkipMatched)
                {
                    Logger.Debug($"[{siteId.GetDesenValue()}] capability set already matches supported {FormatCapabilities(persisted)} - no update",
                        "[CREDENTIAL]");
                    return;
                }

                if (action == CapabilitySyncAction.SkipThrottled)
                {
                    Logger.Debug($"[{siteId.GetDesenValue()}] capability set diverges but within retry window - deferring backfill",
                        "[CREDENTIAL]");
                    return;
                }

                // Recorded before the call, so a failed or throwing request still starts the retry
                // window.
                SetLastCapabilityAttempt(siteId, DateTimeOffset.UtcNow);

                var data = new UcsCapabilityUpdateParam()
                {
                    Domain = context.InviteData?.Domain,
                    CredentialId = credentialId,
                    DeviceId = context.ImportCredDataV2.DeviceId,
                    Capabilities = DeviceCapabilities.Supported.ToList()
                };
                data.GenerateSig(consolePrivateKey);

                Logger.Info($"[{siteId.GetDesenValue()}] capability set diverges from supported - sending backfill update",
                    "[CREDENTIAL]");

                // With no API the result is null, which ResolveConfirmedSet treats as unconfirmed.
                var res = PlatformServices.UidApi == null
                    ? null
                    : await PlatformServices.UidApi.PutDeviceCapabilities(data);

                var confirmed = ResolveConfirmedSet(res);
                if (confirmed == null)
                {
                    Logger.Warn($"[{siteId.GetDesenValue()}] capability backfill unconfirmed - recorded set unchanged, will retry later",
                        "[CREDENTIAL]");
                    return;
                }

                // Success: the confirmed set becomes the recorded baseline; it is saved only for the active site.
                context.ImportCredDataV2.SyncedCapabilities = confirmed;

                // Another site may have become active during the await; the result is then kept in
                // memory only and SaveImportData is skipped.
                if (!siteId.Equals(globalCtx.CurSiteId, StringComparison.Ordinal))
                {
                    Logger.Info($"[{siteId.GetDesenValue()}] capability backfill confirmed but site no longer active - recorded in memory only {FormatCapabilities(confirmed)}",
                        "[CREDENTIAL]");
                    return;
                }

                globalCtx.SaveImportData(siteId, context, false);
                Logger.Info($"[{siteId.GetDesenValue()}] capability backfill confirmed - recorded capabilities {FormatCapabilities(confirmed)}",
                    "[CREDENTIAL]");
            }
            catch (Exception e)
            {
                // Errors are logged and swallowed; if the attempt time was already set, the next
                // try still waits out the retry interval.
                Logger.Error($"[{siteId.GetDesenValue()}] capability backfill error", e, "[CREDENTIAL]");
            }
        }
    }
}
