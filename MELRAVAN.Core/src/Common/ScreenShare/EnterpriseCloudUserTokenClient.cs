using System;
using System.Threading.Tasks;
using Flurl.Http;
using log4net;
using MELRAVAN.Common.Http;
using MELRAVAN.Common.Json.HttpData;

namespace MELRAVAN.Common.ScreenShare
{
    /// <summary>
    /// Outcome of one mint: the token, or null with the HTTP status when the portal answered with
    /// an error (null status when no HTTP answer came).
    /// </summary>
    internal sealed class EnterpriseCloudUserTokenResult
    {
        public EnterpriseCloudUserTokenResult(EnterpriseCloudUserTokenData token, int? httpStatusCode)
        {
            Token = token;
            HttpStatusCode = httpStatusCode;
        }

        public EnterpriseCloudUserTokenData Token { get; }
        public int? HttpStatusCode { get; }
    }

    /// <summary>
    /// Mints the user token through <see cref="UIDHttp.PostEnterpriseUserToken"/>.
    /// </summary>
    internal sealed class EnterpriseCloudUserTokenClient : IEnterpriseCloudUserTokenClient
    {
        private static readonly ILog Log = LogManager.GetLogger("screen-share", "screen-share");

        public static EnterpriseCloudUserTokenClient Instance { get; } = new EnterpriseCloudUserTokenClient();

        public async Task<EnterpriseCloudUserTokenResult> MintUserToken(string orgId, string hostId, string exchangeKey)
        {
            try
            {
                var data = await UIDHttp.PostEnterpriseUserToken(orgId, hostId, exchangeKey);
                // An answer without a token id carries no usable token.
                return new EnterpriseCloudUserTokenResult(string.IsNullOrEmpty(data?.UserTokenId) ? null : data, null);
            }
            catch (FlurlHttpException ex)
            {
                return new EnterpriseCloudUserTokenResult(null, ex.StatusCode);
            }
            catch (Exception ex)
            {
                Log.Warn($"[SCREENSHARE] EC user-token mint failed: {ex.Message}");
                return new EnterpriseCloudUserTokenResult(null, null);
            }
        }
    }
}
