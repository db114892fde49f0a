/*
 * Implements IUidApi as an instance adapter, so callers reach the static UIDHttp calls through an
 * interface resolved by PlatformServices.UidApi. The class has no fields, and every member calls
 * the matching UIDHttp static with its arguments unchanged. Any state lives in UIDHttp and is
 * shared by every instance and every direct UIDHttp caller. This includes the user agent, the
 * session-timeout guard and the timeout event's subscribers. The adapter imposes no call order of
 * its own, and optional FlurlCall callbacks default to null and pass through as given.
 */
using Flurl.Http;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using MELRAVAN.Common.Http;
using MELRAVAN.Common.Json;
using MELRAVAN.Common.Json.Credential;
using MELRAVAN.Common.Json.HttpData;

namespace MELRAVAN.Common.Platform
{
    /* Seam over the UIDHttp statics (MELRAVAN.Common.Http). Every member below is a
     * one-line pass-through. */
    internal class UidApi : IUidApi
    {
        /// <summary>
        /// Each member forwards unchanged to the matching UIDHttp static, so behaviour and failures
        /// are those of UIDHttp.
        /// </summary>
        public string GetUserAgent()
            => UIDHttp.GetUserAgent();

        /// <summary>
        /// The value is stored by UIDHttp, so it changes the user agent for every caller, not just
        /// this instance.
        /// </summary>
        public void SetUserAgent(string debugUserAgent)
            => UIDHttp.SetUserAgent(debugUserAgent);

        /// <summary>
        /// Whatever this cancels is held in UIDHttp, so it is not limited to calls made through
        /// this adapter.
        /// </summary>
        public void CancelAll()
            => UIDHttp.CancelAll();

        public Task<JsonResult<object>> PostFeedback(string notes)
            => UIDHttp.PostFeedback(notes);

        public Task<JsonResult<object>> PostFeedbackSvc(string notes, string email)
            => UIDHttp.PostFeedbackSvc(notes, email);

        public Task<JsonResult<MdmEnrollResponse>> GetMdmEnrollEmail(string domain)
            => UIDHttp.GetMdmEnrollEmail(domain);

        /// <summary>
        /// Refresh and Import are separate UIDHttp calls that share the CredentialResponse result
        /// type.
        /// </summary>
        public Task<JsonResult<CredentialResponse>> GetCredentialV1_Refresh()
            => UIDHttp.GetCredentialV1_Refresh();

        public Task<JsonResult<CredentialResponse>> GetCredentialV1_Import()
            => UIDHttp.GetCredentialV1_Import();

        /// <summary>
        /// The isForce flag reaches UIDHttp unchanged, and this adapter attaches no meaning to it.
        /// </summary>
        public Task<JsonResult<CredentialResponse>> PostCredentialV2(bool isForce)
            => UIDHttp.PostCredentialV2(isForce);

        public Task<JsonResult<PrivateKeyResponse>> GetPrivateKey()
            => UIDHttp.GetPrivateKey();

        public Task<JsonResult<CredentialResponse>> RotateCredentials(bool isForce)
            => UIDHttp.RotateCredentials(isForce);

        public Task<JsonResult<string>> PostConfirmCredentialImported(string siteId)
            => UIDHttp.PostConfirmCredentialImported(siteId);

        /// <summary>
        /// The three-second default timeout is applied here when the caller omits it and then
        /// passed on explicitly.
        /// </summary>
        public Task<JsonResult<LocalConsoleInfo>> GetLocalConsoleInfo(string gatewayIp, bool publicProxy, CancellationToken token, int timeoutSeconds = 3)
            => UIDHttp.GetLocalConsoleInfo(gatewayIp, publicProxy, token, timeoutSeconds);

        /// <summary>
        /// Unlike most members, this one and the next two return the data object directly rather
        /// than a JsonResult, so failure reporting follows UIDHttp for that signature.
        /// </summary>
        public Task<Common.ConsoleConnection.Data.STSCredentialData> PostGuestCredentialData(string token, Action<FlurlCall> afterCall = null)
            => UIDHttp.PostGuestCredentialData(token, afterCall);

        public Task<Common.ConsoleConnection.Data.CloudAccessConfigData> GetCloudAccessConfigData()
            => UIDHttp.GetCloudAccessConfigData();

        public Task<Common.ConsoleConnection.Data.STSCredentialData> PostRemoteCredentialData(string userTokenId)
            => UIDHttp.PostRemoteCredentialData(userTokenId);

        public Task<JsonResult<OrgInfoData>> GetOrgInfoByUcs(string idpHost, Action<FlurlCall> afterCall = null)
            => UIDHttp.GetOrgInfoByUcs(idpHost, afterCall);

        public Task<JsonResult<string>> DeleteUcsCredential(Json.HttpData.UcsCredentialRotateParam data)
            => UIDHttp.DeleteUcsCredential(data);

        public Task<JsonResult<string>> PostReloadSplitVpn(int port, string token, object body)
            => UIDHttp.PostReloadSplitVpn(port, token, body);

        /// <summary>
        /// Returns a plain string instead of a wrapped result, so callers parse or check it
        /// themselves.
        /// </summary>
        public Task<string> GetVpnNetworkInfo(string gatewayIp)
            => UIDHttp.GetVpnNetworkInfo(gatewayIp);

        public Task<JsonResult<IdpUrlData>> GetIdpLoginUrl(string domain, Action<FlurlCall> afterCall = null)
            => UIDHttp.GetIdpLoginUrl(domain, afterCall);

        public Task<JsonResult<IdpUrlData>> GetVpnSessionSsoUrl(string domain, Action<FlurlCall> afterCall = null)
            => UIDHttp.GetVpnSessionSsoUrl(domain, afterCall);

        public Task<JsonResult<UcsCredentialResponse>> GetUcsCredential(Json.HttpData.UcsCredentialRotateParam data)
            => UIDHttp.GetUcsCredential(data);

        public Task<JsonResult<DeviceCapabilitiesResponse>> PutDeviceCapabilities(Json.HttpData.UcsCapabilityUpdateParam data)
            => UIDHttp.PutDeviceCapabilities(data);

        /// <summary>
        /// Wrapped in EnterpriseSvcResponse rather than JsonResult, so its success and error fields
        /// differ from the UCS variant GetOrgInfoByUcs.
        /// </summary>
        public Task<Json.HttpData.EnterpriseSvcResponse<OrgInfoData>> GetOrgInfoByEntCloud(string host, string orgDomain, Action<FlurlCall> afterCall = null)
            => UIDHttp.GetOrgInfoByEntCloud(host, orgDomain, afterCall);

        public Task<Json.HttpData.UserTokenResponse> GetUserTokenId(string consoleId, string userId, string userTokenExchangeKey)
            => UIDHttp.GetUserTokenId(consoleId, userId, userTokenExchangeKey);

        public Task<JsonResult<string>> GetUserCredential(LocalAccessData lda)
            => UIDHttp.GetUserCredential(lda);

        public Task<JsonResult<string>> GetGlobalCredential(LocalAccessData lda)
            => UIDHttp.GetGlobalCredential(lda);

        /// <summary>
        /// Returns only a bool, so the caller learns success or failure but no response body.
        /// </summary>
        public Task<bool> PostReportIssue(LocalAccessData lda, object data)
            => UIDHttp.PostReportIssue(lda, data);

        public Task<JsonResult<UcsPublikeyResponse>> PostSsoPublickey(string domain, UcsPostPublickeyData data, Action<FlurlCall> afterCall = null)
            => UIDHttp.PostSsoPublickey(domain, data, afterCall);

        public Task<JsonResult<string>> PostSslCertInstalled(string ip, string deviceId, UserTokenData userToken, List<string> fingerprints)
            => UIDHttp.PostSslCertInstalled(ip, deviceId, userToken, fingerprints);

        public Task<JsonResult<ImportedCredentialDataV2>> PostPublicKeyIdp(string domain, PostPublickeyData data, Action<FlurlCall> afterCall = null)
            => UIDHttp.PostPublicKeyIdp(domain, data, afterCall);

        /// <summary>
        /// The tuple carries the old and new public keys in that order.
        /// </summary>
        public Task<JsonResult<ImportedCredentialDataV2>> PostPublicKeyLocal(string gatewayIp, string code, (string, string) pubKeys)
            => UIDHttp.PostPublicKeyLocal(gatewayIp, code, pubKeys);

        public Task<JsonResult<ImportedCredentialDataV2>> PostPublicKeyCloud(string host, PostPublickeyData data, Action<FlurlCall> afterCall = null)
            => UIDHttp.PostPublicKeyCloud(host, data, afterCall);

        // The session-timeout members proxy to UIDHttp; the event is forwarded
        // add-for-add and remove-for-remove.
        public void ResetSessionTimeoutGuard()
            => UIDHttp.ResetSessionTimeoutGuard();

        /// <summary>
        /// Sets state inside UIDHttp, so ResetSessionTimeoutGuard must be called to clear it for
        /// all callers.
        /// </summary>
        public void SetSessionTimeoutFired()
            => UIDHttp.SetSessionTimeoutFired();

        /// <summary>
        /// Handlers attach to the static UIDHttp event, so they outlive this instance unless
        /// removed.
        /// </summary>
        public event Action OnAppSessionTimeout
        {
            add => UIDHttp.OnAppSessionTimeout += value;
            // Removal matches by delegate equality on the static event, so a handler must be
            // removed with the same delegate instance that was added.
            remove => UIDHttp.OnAppSessionTimeout -= value;
        }
    }
}
