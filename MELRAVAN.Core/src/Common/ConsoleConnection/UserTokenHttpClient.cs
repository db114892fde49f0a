/*
 * Requests a user token through the platform UID API and wraps the outcome in a
 * UserTokenFetchResult. An HTTP 403 becomes a Forbidden result, while any other failure propagates
 * as an exception to the caller, such as UserTokenManager. When no UID API is registered, the
 * fetch succeeds with a null response. Instance returns a test override when one is set, or else a
 * lazily created default.
 */
using Flurl.Http;
using Identity.Net.Time;
using MELRAVAN.Common.Json.HttpData;
using MELRAVAN.Common.Platform;

namespace MELRAVAN.Common.ConsoleConnection
{
    /// <summary>
    /// IsForbidden is the only way to tell a 403 apart from other outcomes, because Response is
    /// null both for Forbidden and for an Ok result with no API.
    /// </summary>
    internal sealed class UserTokenFetchResult
    {
        public UserTokenResponse Response { get; }
        public bool IsForbidden { get; }

        public UserTokenFetchResult(UserTokenResponse response, bool isForbidden = false)
        {
            Response = response;
            IsForbidden = isForbidden;
        }

        public static UserTokenFetchResult Ok(UserTokenResponse response) => new UserTokenFetchResult(response);
        public static UserTokenFetchResult Forbidden() => new UserTokenFetchResult(null, isForbidden: true);
    }

    /// <summary>
    /// Default <see cref="IUserTokenHttpClient"/> — requests the user token
    /// with the supplied (deviceId, userId), returning a <see cref="UserTokenFetchResult"/>
    /// that distinguishes a 403 disable signal from any other result. Other failures
    /// propagate as exceptions.
    /// </summary>
    internal class UserTokenHttpClient : IUserTokenHttpClient
    {
        private static IUserTokenHttpClient _testOverride;
        internal static void SetInstanceForTesting(IUserTokenHttpClient instance) => _testOverride = instance;
        internal static void ResetInstanceForTesting() => _testOverride = null;

        /// <summary>
        /// The override is checked on every access, so setting it takes effect even after the
        /// default has been created. Lazy&lt;T&gt; in its default mode builds the default only once
        /// across threads.
        /// </summary>
        public static IUserTokenHttpClient Instance => _testOverride ?? _default.Value;
        private static readonly Lazy<UserTokenHttpClient> _default =
            new Lazy<UserTokenHttpClient>(() => new UserTokenHttpClient());

        public async System.Threading.Tasks.Task<UserTokenFetchResult> GetUserToken(string deviceId, string userId, string exchangeKey)
        {
            IUidApi api = PlatformServices.UidApi;
            // A missing API yields Ok(null) rather than an error, so callers see a null response,
            // not a forbidden one.
            if (api == null)
            {
                return UserTokenFetchResult.Ok(null);
            }
            try
            {
                UserTokenResponse response = await api
                    .GetUserTokenId(deviceId, userId, exchangeKey)
                    .ConfigureAwait(false);
                return UserTokenFetchResult.Ok(response);
            }
            catch (FlurlHttpException ex) when (ex.StatusCode == 403)
            {
                return UserTokenFetchResult.Forbidden();
            }
        }
    }
}
