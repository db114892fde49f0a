using System;
using System.Threading.Tasks;
using Identity.Net.Time;
using log4net;
using MELRAVAN.Common.Json.HttpData;

namespace MELRAVAN.Common.ScreenShare
{
    /// <summary>
    /// Per-Site cache + exchange for the EC-mode user-token. Holds the latest minted token; refreshes
    /// only when within 60 seconds of expiry (or when no cached/usable token). Soft-fails: a failed
    /// mint does not update the cached token and returns null.
    /// Thread-safe: <see cref="GetUserTokenIdAsync"/> serialises mints behind a per-instance gate
    /// so concurrent callers share a single in-flight request.
    /// </summary>
    internal sealed class EnterpriseCloudUserTokenProvider
    {
        private static readonly ILog Log = LogManager.GetLogger("screen-share", "screen-share");

        /// <summary>
        /// Guards both the cached token and the in-flight task, so the freshness check, the
        /// in-flight handoff and the clear are each atomic.
        /// </summary>
        private readonly object _gate = new object();
        private readonly string _siteId;
        private readonly IEnterpriseCloudUserTokenClient _client;

        private EnterpriseCloudUserTokenData _cached;
        private Task<string> _inFlight;

        public EnterpriseCloudUserTokenProvider(string siteId, IEnterpriseCloudUserTokenClient client = null)
        {
            _siteId = siteId;
            _client = client ?? EnterpriseCloudUserTokenClient.Instance;
        }

        /// <summary>
        /// Returns a usable user-token (the EC mint's <c>uid</c>) for the given orgId/hostId, refreshing if stale within
        /// the lead window. Null when the portal rejects the request or returns an empty token.
        /// </summary>
        public async Task<string> GetUserTokenIdAsync(string orgId, string hostId, string exchangeKey)
        {
            Task<string> pending;
            lock (_gate)
            {
                // A token within 60 seconds of expiry counts as stale, so a caller never gets one
                // that lapses mid-use; it is re-minted instead.
                if (_cached != null && _cached.IsFresh(TimeHelper.GetTimestampSec(), 60L))
                    return _cached.UserTokenId;
                // A mint already running is shared, so concurrent callers cause one request. They
                // get its result even if they passed different ids or key.
                if (_inFlight != null)
                {
                    pending = _inFlight;
                }
                else
                {
                    // MintAsync runs synchronously up to its first await while the lock is held;
                    // its own lock after the await is taken on resumption, not re-entered here.
                    pending = MintAsync(orgId, hostId, exchangeKey);
                    _inFlight = pending;
                }
            }

            try { return await pending; }
            finally
            {
                // Every awaiter reaches this; the reference check keeps a late finisher from
                // clearing a newer mint that replaced this one.
                lock (_gate)
                {
                    if (ReferenceEquals(_inFlight, pending))
                        _inFlight = null;
                }
            }
        }

        /// <summary>Drop the cached token.</summary>
        public void Invalidate()
        {
            // Forces the next call to mint; a mint already in flight still stores its token
            // afterwards.
            lock (_gate) { _cached = null; }
        }

        private async Task<string> MintAsync(string orgId, string hostId, string exchangeKey)
        {
            // Missing inputs return null without touching the cache, so an earlier token stays
            // cached but is reused only while still fresh.
            if (string.IsNullOrEmpty(exchangeKey))
            {
                Log.Warn($"[SCREENSHARE] EC user-token ({SiteConnection.FormatLogId(_siteId)}): no exchange key");
                return null;
            }

            if (string.IsNullOrEmpty(orgId))
            {
                Log.Warn($"[SCREENSHARE] EC user-token ({SiteConnection.FormatLogId(_siteId)}): no organization id - cannot mint");
                return null;
            }

            if (string.IsNullOrEmpty(hostId))
            {
                Log.Warn($"[SCREENSHARE] EC user-token ({SiteConnection.FormatLogId(_siteId)}): no console id");
                return null;
            }

            EnterpriseCloudUserTokenResult result = await _client.MintUserToken(orgId, hostId, exchangeKey);
            // A failed or rejected mint leaves the previous cached token in place and returns
            // null.
            if (result.Token != null)
            {
                lock (_gate) { _cached = result.Token; }
                Log.Info($"[SCREENSHARE] EC user-token minted ({SiteConnection.FormatLogId(_siteId)}): expireAtSec={result.Token.ExpireAtSec}");
                return result.Token.UserTokenId;
            }

            // A status code means the portal answered; its absence means the request failed before
            // any HTTP response.
            if (result.HttpStatusCode.HasValue)
                Log.Warn($"[SCREENSHARE] EC user-token denied ({SiteConnection.FormatLogId(_siteId)}): HTTP {result.HttpStatusCode} (401/403 unauthorized, 404 host not in org, 400 bad org id, 500 downstream)");
            else
                Log.Warn($"[SCREENSHARE] EC user-token failed ({SiteConnection.FormatLogId(_siteId)}): non-HTTP (auth/schema/network)");
            return null;
        }
    }
}
