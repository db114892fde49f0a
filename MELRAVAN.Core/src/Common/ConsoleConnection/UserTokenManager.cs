/*
 * Keeps the user token in the platform global context and tracks whether remote access is enabled.
 * UpdateUserTokenId runs one at a time behind a semaphore: it fetches through UserTokenHttpClient,
 * stores the response in GlobalContext.NcaUserToken, sets the remote-access flag from the outcome
 * and records the attempt time. GetUserTokenId serves the cached id while it hasn't expired,
 * otherwise it refreshes, and it schedules a background refresh after any non-null id.
 * GetUnasTokenId fetches a token for one UnasSite and writes that site's RemoteAccessEnabled,
 * without touching the cache or the global flag.
 */
using Identity.Net.Time;
using Identity.Net.Utils;
using System.Text;
using MELRAVAN.Common.Json.HttpData;
using MELRAVAN.Common.Platform;
using MELRAVAN.Feature.Unas;

namespace MELRAVAN.Common.ConsoleConnection
{
    internal class UserTokenManager : IUserTokenManager
    {
        private static UserTokenManager _defaultInstance;
        private static IUserTokenManager _testOverride;
        /// <summary>
        /// A count of one lets only one UpdateUserTokenId run at a time. WaitOne blocks the calling
        /// thread rather than awaiting.
        /// </summary>
        private readonly Semaphore _sem = new Semaphore(1, 1);
        private static readonly object _lock = new object();

        /// <summary>
        /// Seconds timestamp of the last finished update attempt, whether it succeeded or failed.
        /// It stays 0 until the first attempt.
        /// </summary>
        private long _lastUpdateTime;

        /// <summary>
        /// Written from background update tasks and read through RemoteAccessEnable, which is why
        /// it is volatile.
        /// </summary>
        private volatile bool _remoteAccessEnable = true;

        /// <summary>
        /// Whether remote access (relay) is enabled. The global credential's remote access
        /// setting disables the capability even if the last token response allowed it.
        /// </summary>
        public bool RemoteAccessEnable
        {
            get
            {
                if (_remoteAccessEnable)
                {
                    // The "!= false" test treats a missing context, a missing credential or a null
                    // setting as enabled, so only an explicit false turns access off.
                    return PlatformServices.GlobalContext?.GlobalCred?.RemoteAccessEnabled != false;
                }
                return false;
            }
        }

        /// <summary>
        /// The flag from the last token response alone, ignoring the global credential setting.
        /// </summary>
        internal bool WorkspaceRemoteAccessEnabledRaw => _remoteAccessEnable;

        public static IUserTokenManager Instance
        {
            get
            {
                if (_testOverride != null)
                {
                    return _testOverride;
                }
                // Locking ensures that only one default instance is created when several threads
                // race on first access.
                lock (_lock)
                {
                    _defaultInstance ??= new UserTokenManager();
                }

                return _defaultInstance;
            }
        }

        internal UserTokenManager()
        {
        }

        internal static void SetInstanceForTesting(IUserTokenManager instance) => _testOverride = instance;
        internal static void ResetInstanceForTesting() => _testOverride = null;

        public async System.Threading.Tasks.Task<string> UpdateUserTokenId()
        {
            try
            {
                // Concurrent callers wait their turn, and each one performs its own fetch rather
                // than sharing the previous caller's result.
                _sem.WaitOne();
                Logger.Info("updating user token id", "[UNAS]");
                IGlobalContext ctx = PlatformServices.GlobalContext;
                string consoleId = ctx?.GlobalCred?.ConsoleId;
                string userId = ctx?.UserCred?.UserId;
                string userExchangeKey = ctx?.UserCred?.UserTokenExchangeKey;

                if ((new[] { consoleId, userId, userExchangeKey }).IsInvalid())
                {
                    Logger.Warn("update user token failed, param invalid", "[UNAS]");
                    // Returning here skips clearing the cached token, but the finally block still
                    // updates _lastUpdateTime.
                    return null;
                }

                // Clearing the cached token before the request makes IsCachedTokenUsable false
                // while the fetch is pending. It also leaves no token if the fetch throws.
                if (ctx != null) ctx.NcaUserToken = null;
                UserTokenFetchResult result = await UserTokenHttpClient.Instance.GetUserToken(consoleId, userId, userExchangeKey);

                PrintNcaResult(result.Response);

                // A 403 leaves the token cleared and turns remote access off. The null return also
                // stops GetUserTokenId from scheduling another refresh.
                if (result.IsForbidden)
                {
                    _remoteAccessEnable = false;
                    return null;
                }

                if (IsDeviceNotFound(result.Response))
                {
                    if (ctx != null) ctx.NcaUserToken = null;
                    _remoteAccessEnable = false;
                    return null;
                }

                // Every other outcome sets the flag true, including a null response (no UID API)
                // or a response with no UserTokenId. In those cases the returned id is null.
                if (ctx != null) ctx.NcaUserToken = result.Response;
                _remoteAccessEnable = true;
                return result.Response?.UserTokenId;
            }
            catch (Exception ex)
            {
                Logger.Error("update user token id error ", ex, "[UNAS]");
                return null;
            }
            finally
            {
                // Done in finally so that every attempt counts, including invalid parameters and
                // thrown errors.
                _lastUpdateTime = TimeHelper.GetTimestampSec();
                _sem.Release();
            }
        }

        public async System.Threading.Tasks.Task<string> GetUserTokenId()
        {
            string id;
            if (IsCachedTokenUsable())
            {
                id = PlatformServices.GlobalContext?.NcaUserToken?.UserTokenId;
            }
            else
            {
                id = await UpdateUserTokenId();
            }

            // Runs after every non-null id, whether cached or just fetched. A call that has just
            // refreshed therefore queues another UpdateUserTokenId, which waits on the semaphore.
            if (id != null)
            {
                _ = System.Threading.Tasks.Task.Run(() => UpdateUserTokenId());
            }
            return id;
        }

        /// <summary>
        /// Uses the site's ConsoleId and exchange key with the global user id. It takes no
        /// semaphore and stores neither a token nor a timestamp.
        /// </summary>
        public async System.Threading.Tasks.Task<string> GetUnasTokenId(UnasSite site)
        {
            if (site == null) return null;
            string deviceId = site.ConsoleId;
            string userId = PlatformServices.GlobalContext?.UserCred?.UserId;
            string exchangeKey = site.UserExchangeKey;

            if ((new[] { deviceId, userId, exchangeKey }).IsInvalid())
            {
                Logger.Warn(Logger.UnasLogger, $"skipping per-site token fetch site={site.SiteId} - params invalid: " +
                    $"deviceId={(string.IsNullOrEmpty(deviceId) ? "<null>" : "ok")} " +
                    $"userId={(string.IsNullOrEmpty(userId) ? "<null>" : "ok")} " +
                    $"userExchangeKey={(string.IsNullOrEmpty(exchangeKey) ? "<null>" : "ok")}", "[UNAS]");
                return null;
            }

            try
            {
                UserTokenFetchResult result = await UserTokenHttpClient.Instance
                    .GetUserToken(deviceId, userId, exchangeKey);

                if (result.IsForbidden)
                {
                    site.RemoteAccessEnabled = false;
                    Logger.Warn(Logger.UnasLogger, $"per-site token 403 site={site.SiteId} - disabled for this UNAS only", "[UNAS]");
                    return null;
                }

                if (IsDeviceNotFound(result.Response))
                {
                    site.RemoteAccessEnabled = false;
                    return null;
                }

                // A missing token leaves site.RemoteAccessEnabled unchanged, whereas
                // UpdateUserTokenId sets its flag true in the same case.
                if (result.Response == null || string.IsNullOrEmpty(result.Response.UserTokenId))
                {
                    return null;
                }

                site.RemoteAccessEnabled = true;
                return result.Response.UserTokenId;
            }
            catch (Exception ex)
            {
                // The site's remote access flag is left unchanged on failure.
                Logger.Error(Logger.UnasLogger, $"per-site token fetch site={site.SiteId} error: ", ex, "[UNAS]");
                return null;
            }
        }

        /// <summary>
        /// Starts a background update only when the last attempt was under 600 seconds ago. For
        /// example, with the last attempt at 1000, a call at 1300 refreshes but a call at 1700 does
        /// not. While _lastUpdateTime is still 0, the difference is large and no refresh starts.
        /// </summary>
        public void CheckIfUpdateToken()
        {
            if (TimeHelper.GetTimestampSec() - _lastUpdateTime < 600)
            {
                _ = System.Threading.Tasks.Task.Run(() => UpdateUserTokenId());
            }
        }

        private void PrintNcaResult(UserTokenResponse json)
        {
            StringBuilder sb = new StringBuilder("request user token id result: ");
            // Logs only whether a token id is present, never the id itself. AppendLine puts a line
            // break into the log entry after that flag.
            sb.AppendLine($"{!string.IsNullOrEmpty(json?.UserTokenId)}, ");
            sb.Append($"status: {json?.Status}, ");
            sb.Append($"reason: {json?.Reason}, ");
            sb.Append($"exception: {json?.Exception}");
            Logger.Info(sb.ToString(), "[WEBRTC]");
        }

        public bool IsCachedTokenUsable()
        {
            UserTokenResponse tokenResults = PlatformServices.GlobalContext?.NcaUserToken;
            // Compares ExpiresTimeStamp directly with TimeHelper.GetTimestampSec(), so the token
            // counts as usable only while the current seconds value is strictly below it.
            return !string.IsNullOrEmpty(tokenResults?.UserTokenId) && TimeHelper.GetTimestampSec() < tokenResults.ExpiresTimeStamp;
        }

        /// <summary>
        /// True when the response body carries
        /// {"status":"error", "errors":[{... "code":"NOT_FOUND" ...}]}.
        /// </summary>
        private static bool IsDeviceNotFound(UserTokenResponse response)
        {
            // Status is matched case-sensitively, and only the first error's code is checked. For
            // example, errors [{code:"OTHER"},{code:"NOT_FOUND"}] give false.
            if (string.IsNullOrEmpty(response?.Status)) return false;
            if (!response.Status.Equals("error", StringComparison.Ordinal)) return false;
            if (response.Errors == null || response.Errors.Count < 1) return false;
            return string.Equals(response.Errors[0].Code, "NOT_FOUND", StringComparison.Ordinal);
        }
    }
}
