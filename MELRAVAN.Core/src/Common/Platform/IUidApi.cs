/*
 * HTTP API for the app. It covers user agent and cancel-all control, feedback and MDM enroll, and
 * credential import, refresh, rotation and confirmation. It also covers local console info, STS
 * credentials, cloud access config, UCS, IdP and enterprise org lookups, public key exchange and
 * session timeout signals. Most calls return a Task of JsonResult, and several take an optional
 * Flurl afterCall callback.
 */
using Flurl.Http;
using System;
using System.Net.Http;
using System.Threading.Tasks;
using MELRAVAN.Common.Json;
using MELRAVAN.Common.Json.Credential;
using MELRAVAN.Common.Http;
using MELRAVAN.Common.ConsoleConnection.Data;
using MELRAVAN.Common.Json.HttpData;

namespace MELRAVAN.Common.Platform
{
    public interface IUidApi
    {
        string GetUserAgent();
        void   SetUserAgent(string debugUserAgent);
        void   CancelAll();

        /* ------------------------------------ */
        /*             UIC Cloud points         */
        /* ------------------------------------ */
        Task<JsonResult<object>> PostFeedback(string notes);
        Task<JsonResult<object>> PostFeedbackSvc(string notes, string email);
        Task<JsonResult<MdmEnrollResponse>> GetMdmEnrollEmail(string domain);


        /* --------------------------- */
        /*      Import Credential      */
        /* --------------------------- */
 
        Task<JsonResult<CredentialResponse>> GetCredentialV1_Refresh();

        /// <summary>
        /// Returns the same CredentialResponse type as the refresh call above.
        /// </summary>
        Task<JsonResult<CredentialResponse>> GetCredentialV1_Import();

        Task<JsonResult<CredentialResponse>> PostCredentialV2(bool isForce);

        Task<JsonResult<PrivateKeyResponse>> GetPrivateKey();

        Task<JsonResult<CredentialResponse>> RotateCredentials(bool isForce);

        Task<JsonResult<string>> PostConfirmCredentialImported(string siteId);

        /// <summary>
        /// timeoutSeconds defaults to 3, and this is the only method here that takes a
        /// CancellationToken.
        /// </summary>
        Task<JsonResult<LocalConsoleInfo>> GetLocalConsoleInfo(string gatewayIp, bool publicProxy, System.Threading.CancellationToken token, int timeoutSeconds = 3);

        /// <summary>
        /// Returns STSCredentialData directly without a JsonResult wrapper, as do
        /// GetCloudAccessConfigData and PostRemoteCredentialData.
        /// </summary>
        Task<STSCredentialData> PostGuestCredentialData(string token, Action<FlurlCall> afterCall = null);
        
        Task<CloudAccessConfigData> GetCloudAccessConfigData();

        Task<STSCredentialData> PostRemoteCredentialData(string userTokenId);

        Task<JsonResult<OrgInfoData>> GetOrgInfoByUcs(string idpHost, Action<FlurlCall> afterCall = null);
        Task<JsonResult<string>> DeleteUcsCredential(UcsCredentialRotateParam data);
        Task<JsonResult<string>> PostReloadSplitVpn(int port, string token, object body);
        Task<string> GetVpnNetworkInfo(string gatewayIp);
        Task<JsonResult<IdpUrlData>> GetIdpLoginUrl(string domain, Action<FlurlCall> afterCall = null);
        Task<JsonResult<IdpUrlData>> GetVpnSessionSsoUrl(string domain, Action<FlurlCall> afterCall = null);
        Task<JsonResult<UcsCredentialResponse>> GetUcsCredential(UcsCredentialRotateParam data);
        Task<JsonResult<DeviceCapabilitiesResponse>> PutDeviceCapabilities(UcsCapabilityUpdateParam data);
        /// <summary>
        /// Wraps its result in EnterpriseSvcResponse rather than JsonResult.
        /// </summary>
        Task<EnterpriseSvcResponse<OrgInfoData>> GetOrgInfoByEntCloud(string host, string orgDomain, Action<FlurlCall> afterCall = null);

        /// <summary>
        /// Returns UserTokenResponse without a wrapper.
        /// </summary>
        Task<UserTokenResponse> GetUserTokenId(string consoleId, string userId, string userTokenExchangeKey);

        Task<JsonResult<string>> GetUserCredential(LocalAccessData lda);
        Task<JsonResult<string>> GetGlobalCredential(LocalAccessData lda);

        Task<bool> PostReportIssue(LocalAccessData lda, object data);

        /* ------------------------ */
        /*        Ucs points        */
        /* ------------------------ */
        Task<JsonResult<UcsPublikeyResponse>> PostSsoPublickey(string domain, UcsPostPublickeyData data, Action<FlurlCall> afterCall = null);

        Task<JsonResult<string>> PostSslCertInstalled(string ip, string deviceId, MELRAVAN.Common.Json.Credential.UserTokenData userToken, System.Collections.Generic.List<string> fingerprints);

        Task<JsonResult<ImportedCredentialDataV2>> PostPublicKeyIdp(string domain, PostPublickeyData data, Action<FlurlCall> afterCall = null);
        /// <summary>
        /// pubKeys is an unnamed pair, so its two strings must be passed in the order the
        /// implementation expects.
        /// </summary>
        Task<JsonResult<ImportedCredentialDataV2>> PostPublicKeyLocal(string gatewayIp, string code, (string, string) pubKeys);
        Task<JsonResult<ImportedCredentialDataV2>> PostPublicKeyCloud(string host, PostPublickeyData data, Action<FlurlCall> afterCall = null);

        /* -------------------- */
        /*  Session expiration  */
        /* -------------------- */
        void ResetSessionTimeoutGuard();
        /// <summary>
        /// This sets and ResetSessionTimeoutGuard resets the guard state; subscribers hear of an
        /// app session timeout through OnAppSessionTimeout.
        /// </summary>
        void SetSessionTimeoutFired();
        event Action OnAppSessionTimeout;
    }
}
