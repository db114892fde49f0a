/*
 * Drives identity-provider logins and re-authentication through a single shared instance. AD and
 * code logins load their data into the platform import context, then pass through LoginCore, which
 * imports credentials through CredentialManager and registers a new credential on success.
 * Organisation lookups fetch provider info by UCS host or by enterprise-cloud host and domain,
 * sort it, store it in the import context and then inspect the first provider. The SAML path
 * fetches a login URL and opens it in the browser. IdpError is shared state written by the flows
 * and by the GetErrorMsg callback, and callers read it after a false result.
 */
using System;
using System.Linq;
using System.Security.Authentication;
using System.Threading;
using System.Threading.Tasks;
using Flurl.Http;
using Identity.Net.Mvvm;
using Identity.Net.Security;
using Identity.Net.Utils;
using Newtonsoft.Json;
using MELRAVAN.Common.Credential;
using MELRAVAN.Common.Error;
using MELRAVAN.Common.Http;
using MELRAVAN.Common.Json;
using MELRAVAN.Common.Network;
using MELRAVAN.Common.Utils;
using MELRAVAN.Common;
using MELRAVAN.Common.Platform;

namespace MELRAVAN.Feature.IdpLogin
{
    /// <summary>
    /// The private constructor and the eagerly created static field mean Instance is the only
    /// object of this class.
    /// </summary>
    internal class IdpLoginManager
    {
        private static readonly IdpLoginManager _instance = new IdpLoginManager();
        /// <summary>
        /// Static callback, invoked by CodeLogin when no verification code is available.
        /// </summary>
        public static Action OnShowCredentialWindow { get; set; }

        /// <summary>
        /// Last failure reason. GetErrorMsg, LoginCore, DownloadOrgIcon and the re-auth methods
        /// write it. Only ReauthenticateViaIdp resets it, so other flows can leave an earlier value
        /// in place.
        /// </summary>
        public MELRAVAN.Common.Error.CredentialErrorType IdpError;

        public Action OnAdLoginSuccess;
        private CredentialManager _credMgr = CredentialManager.GetInstance();

        private IdpLoginManager()
        {
        }

        public static IdpLoginManager Instance => _instance;

        /// <summary>
        /// Brackets the credential import with start and end stats calls on the import context. A
        /// false result or a thrown exception both come back as false.
        /// </summary>
        private async Task<bool> LoginCore()
        {
            IImportContext ictx = PlatformServices.ImportContext;
            try
            {
                ictx?.StartImportCredStats();
                ictx?.DataContext?.ResetErrorType();

                // Both callers load their login info into the import context before reaching this
                // point.
                bool success = await _credMgr.ImportCredV2();
                // With a null context, IdpError keeps whatever value it already had.
                if (!success && ictx != null)
                {
                    IdpError = ictx.CredErrorType;
                }

                return success;
            }
            catch (Exception e)
            {
                Logger.Error("ucs login error: ", e, "[IDP]");
                return false;
            }
            finally
            {
                // Runs on success, failure and exception alike, so every started stats run is
                // ended.
                ictx?.EndImportCredStats();
            }
        }

        public async Task<bool> AdLogin(string username, string password)
        {
            Logger.Info("start ad login...", "[IDP]");

            IImportContext ictx = PlatformServices.ImportContext;
            ictx?.LoadAdLoginInfo(username, password);

            var ret = await LoginCore();

            // Runs whatever the login result, because LoginCore catches its own exceptions. The
            // username and password therefore do not stay in the invite data after the attempt.
            IdpLoginManager.ClearAdLoginSecrets(ictx);

            if (ret)
            {
                // A credential is added only after a successful import.
                _credMgr.AddNewCredential();
            }

            return ret;
        }

        /// <summary>
        /// Clears the AD login username and password held by the invitation data of the given import context.
        /// </summary>
        internal static void ClearAdLoginSecrets(IImportContext ictx)
        {
            // A null context or null invite data leaves nothing to clear.
            if (ictx?.InviteData == null)
            {
                return;
            }
            ictx.InviteData.Password = null;
            ictx.InviteData.Username = null;
        }

        public async Task<bool> CodeLogin()
        {
            Logger.Info("start code login...", "[IDP]");

            IImportContext ictx = PlatformServices.ImportContext;
            ictx?.LoadCodeLoginInfo();

            // If the context or invite data is null, the chain yields null and "?? true" treats
            // that as having no code.
            if (ictx?.InviteData?.VerifyCode.IsEmpty() ?? true)
            {
                OnShowCredentialWindow?.Invoke();
                // Returns true even though no login took place here; the caller then gets the
                // credential window instead.
                return true;
            }

            bool success = await LoginCore();
            if (success)
            {
                _credMgr.AddNewCredential();
            }

            return success;
        }

        /// <summary>
        /// Error callback passed to the UidApi calls, which classifies a failed request into
        /// IdpError. It starts from the unknown error and checks in this order: local network, then
        /// a call that never completed, then the response body. When the call did not complete, an
        /// AuthenticationException two inner levels down means SslCertInvalid, and anything else
        /// means NetworkError.
        /// </summary>
        private void GetErrorMsg(FlurlCall call)
        {
            IdpError = CredentialErrorType.IdpLoginUnknownError;
            if (!NetworkUtils.IsNetworkAvailable() || !NetworkUtils.IsNetworkAlive())
            {
                IdpError = CredentialErrorType.NetworkError;
                return;
            }

            if (!call.Completed)
            {
                if (call.Exception?.InnerException?.InnerException?.GetType() == typeof(AuthenticationException))
                {
                    IdpError = CredentialErrorType.SslCertInvalid;
                    return;
                }
                IdpError = CredentialErrorType.NetworkError;
                return;
            }

            // The body is read synchronously with .Result, which blocks until the string is
            // available.
            string str = call.Response.GetStringAsync().Result;
            try
            {
                // Only codeS, code and msg are inspected. A null result leaves the unknown error,
                // and codeS is tested before code.
                var jsonResult = JsonConvert.DeserializeObject<BaseJsonResult<Type>>(str);
                if (jsonResult == null)
                {
                    return;
                }

                if (string.Equals(jsonResult.codeS, "CODE_DIRECTORY_IDP_DISABLED"))
                {
                    IdpError = CredentialErrorType.CODE_DIRECTORY_IDP_DISABLED;
                    return;
                }

                if (string.Equals(jsonResult.codeS, "CODE_DIRECTORY_IDP_NOT_CONFIG"))
                {
                    IdpError = CredentialErrorType.CODE_DIRECTORY_IDP_NOT_CONFIG;
                    return;
                }

                // A code of CODE_UCS_ERROR maps to a specific error only when msg is
                // CODE_DIRECTORY_NOT_REGISTERED. With any other msg it falls through and stays
                // IdpLoginUnknownError.
                if (string.Equals(jsonResult.code?.ToString(), "CODE_UCS_ERROR"))
                {
                    if (string.Equals(jsonResult.msg?.ToString(), "CODE_DIRECTORY_NOT_REGISTERED"))
                    {
                        IdpError = CredentialErrorType.CODE_DIRECTORY_NOT_REGISTERED;
                        return;
                    }
                }

                if (string.Equals(jsonResult.code?.ToString(), "organization_not_found"))
                {
                    IdpError = CredentialErrorType.organization_not_found;
                    return;
                }
                if (string.Equals(jsonResult.code?.ToString(), "identity_hub_not_found"))
                {
                    IdpError = CredentialErrorType.identity_hub_not_found;
                    return;
                }
            }
            catch
            {
                IdpError = CredentialErrorType.IdpLoginUnknownError;
                return;
            }
        }

        /// <summary>
        /// Returns false when no API is available, the request fails, or the URL is empty.
        /// GetErrorMsg sets IdpError on a failed request.
        /// </summary>
        public async Task<bool> JumpIdpSamlUrl(string domain, CancellationTokenSource cts)
        {
            IUidApi uidApi = PlatformServices.UidApi;
            if (uidApi == null)
            {
                return false;
            }
            var res = await uidApi.GetIdpLoginUrl(domain, GetErrorMsg);
            if (!res.IsSuccess || string.IsNullOrEmpty(res?.data?.Url))
            {
                return false;
            }

            // Cancellation is checked only after the fetch and before the browser opens, so a
            // cancelled token throws OperationCanceledException instead of returning false.
            cts.Token.ThrowIfCancellationRequested();

            Logger.Info("jump to idp web", "[IDP]");
            Processor.StartWebUrl(res.data.Url);

            return true;
        }

        /// <summary>
        /// Fetches the VPN session SSO URL for the domain and opens it in the external browser.
        /// </summary>
        public async Task<bool> JumpVpnSessionUrl(string domain, CancellationTokenSource cts)
        {
            IUidApi uidApi = PlatformServices.UidApi;
            if (uidApi == null)
            {
                return false;
            }
            // A null error callback is passed, so a failure here does not update IdpError; only
            // the response code is logged.
            var res = await uidApi.GetVpnSessionSsoUrl(domain, null);
            if (res == null || !res.IsSuccess || string.IsNullOrEmpty(res.data?.Url))
            {
                Logger.Warn($"vpn session sso url fetch failed code={res?.code}", "[VPN]");
                return false;
            }

            cts.Token.ThrowIfCancellationRequested();

            // The URL is filtered before logging, while the unfiltered URL is opened.
            Logger.Info("jump to vpn session sso web " + Desensitizer.FilterUrl(res.data.Url), "[VPN]");
            Processor.StartWebUrl(res.data.Url);

            return true;
        }

        /// <summary>
        /// Runs after org info has been stored. SortIdpInfo puts "none" providers last, so the
        /// first protocol is none only when no other kind is listed.
        /// </summary>
        private void DownloadOrgIcon()
        {
            string method = PlatformServices.ImportContext?.IdpInfo?.Idps?.FirstOrDefault()?.Protocol;
            // A null or empty provider list gives a null method, which fails to parse and is only
            // logged.
            if (Enum.TryParse(method, out IdpLoginMethod method1))
            {
                if (method1 == IdpLoginMethod.saml)
                {
                    // Only saml triggers the icon download; protocols other than saml and none do
                    // nothing.
                    ImageDownloader.DownloadIcon(PlatformServices.ImportContext?.IdpInfo?.OrgIcon, 10);
                }
                else if (method1 == IdpLoginMethod.none)
                {
                    IdpError = CredentialErrorType.OnlyNoneIdp;
                    return;
                }
            }
            else
            {
                Logger.Warn("parse idp protocol failed", "[IDP]");
            }
        }

        /// <summary>
        /// Decides which re-auth path applies to the persisted invitation:
        ///   - a delegated provider with an org domain hands off to the welcome window;
        ///   - else request the org provider by OA; - else by Host. Precedence: oa > host.
        /// </summary>
        internal static ReauthDecision ResolveReauthRoute(InvitationData invite)
        {
            // Checks happen in a fixed order, and the first match wins.
            if (invite == null)
            {
                return ReauthDecision.MakeAbort();
            }

            string method = invite.IdpInfo?.Idps?.FirstOrDefault()?.Protocol;
            string orgDomain = invite.IdpInfo?.OrgDomain;
            // The delegated route needs the org domain from IdpInfo. Without it the decision falls
            // through to OA, which uses the invite's own OrgDomain. For example, a delegated
            // invite with an empty IdpInfo.OrgDomain and a set OA resolves to RequestByOa.
            if (Enum.TryParse(method, out IdpLoginMethod m)
                && m == IdpLoginMethod.delegated
                && !orgDomain.IsEmpty())
            {
                return ReauthDecision.MakeDelegatedToWelcomeWindow(orgDomain);
            }

            if (!invite.OA.IsEmpty())
            {
                return ReauthDecision.MakeRequestByOa(invite.OA, invite.OrgDomain);
            }

            if (!invite.Host.IsEmpty())
            {
                return ReauthDecision.MakeRequestByHost(invite.Host);
            }

            return ReauthDecision.MakeAbort();
        }

        /// <summary>
        /// Re-auth driver: re-requests the org provider from the invitation (OA -> else Host),
        /// resolves the IdP method and drives the <see cref="JumpIdpSamlUrl"/> SAML path.
        /// </summary>
        internal async Task<bool> ReauthenticateViaIdp()
        {
            string siteId = PlatformServices.GlobalContext?.CurSiteId ?? string.Empty;
            // Reset the error so a value left from a previous flow is not reported.
            IdpError = CredentialErrorType.Default;
            try
            {
                var ctx = PlatformServices.GlobalContext?.CurrentContext;
                var invite = ctx?.InviteData;

                var importCtx = PlatformServices.ImportContext;
                // Points the import context at the current data context when both exist; otherwise
                // the import context is left as it was.
                if (ctx != null && importCtx != null)
                {
                    importCtx.DataContext = ctx;
                }

                var decision = ResolveReauthRoute(invite);
                Logger.Info($"ReauthenticateViaIdp site={Desensitizer.GetDesenValue(siteId, false)} entry route={decision.Route}", "[IDP]");

                switch (decision.Route)
                {
                    case ReauthRoute.DelegatedToWelcomeWindow:
                        Logger.Info($"ReauthenticateViaIdp site={Desensitizer.GetDesenValue(siteId, false)} open-welcome-delegated orgDomain={Desensitizer.GetDesenValue(decision.OrgDomain, false)}", "[IDP]");
                        // Returns true once the welcome window is shown, not when the login has
                        // finished.
                        ServiceLocator.Resolve<IWindowService>().ShowWelcomeWindow(skipShow: false, requestOrgInfo: true, registryOrgDomain: decision.OrgDomain);
                        return true;
                    case ReauthRoute.RequestOrgIdpByOa:
                        // The host guard runs before any network request, and a rejection is
                        // reported as an unknown error.
                        if (HostGuard.ShouldReject(HostGateLog.Gate.Replay, "OA", decision.OA))
                        {
                            Logger.Warn($"ReauthenticateViaIdp site={Desensitizer.GetDesenValue(siteId, false)} host-guard-rejected param=oa", "[IDP]");
                            IdpError = CredentialErrorType.IdpLoginUnknownError;
                            return false;
                        }
                        var siteIdSnapshot = siteId;
                        // OA plus org domain selects the enterprise-cloud lookup overload, while
                        // the host route below uses the UCS overload.
                        var oaOk = await RequestOrgIdp(decision.OA, decision.OrgDomain);
                        return await CompleteOaOrHostRoute(siteIdSnapshot, oaOk);
                    case ReauthRoute.RequestOrgIdpByHost:
                        if (HostGuard.ShouldReject(HostGateLog.Gate.Replay, "Host", decision.Host))
                        {
                            Logger.Warn($"ReauthenticateViaIdp site={Desensitizer.GetDesenValue(siteId, false)} host-guard-rejected param=host", "[IDP]");
                            IdpError = CredentialErrorType.IdpLoginUnknownError;
                            return false;
                        }
                        var hostSiteIdSnapshot = siteId;
                        var hostOk = await RequestOrgIdp(decision.Host);
                        return await CompleteOaOrHostRoute(hostSiteIdSnapshot, hostOk);
                    case ReauthRoute.Abort:
                    default:
                        Logger.Warn($"ReauthenticateViaIdp site={Desensitizer.GetDesenValue(siteId, false)} no-recovery-data abort", "[IDP]");
                        IdpError = CredentialErrorType.IdpLoginUnknownError;
                        return false;
                }
            }
            catch (Exception e)
            {
                Logger.Error($"ReauthenticateViaIdp site={Desensitizer.GetDesenValue(siteId, false)} exception", e, "[IDP]");
                IdpError = CredentialErrorType.IdpLoginUnknownError;
                return false;
            }
        }

        /// <summary>
        /// Shared tail for the OA/Host re-request routes. On a successful provider request, `saml`
        /// drives the SAML jump; any other method returns false.
        /// </summary>
        private async Task<bool> CompleteOaOrHostRoute(string siteId, bool requestSucceeded)
        {
            // A failed request returns without touching IdpError, so the value set by GetErrorMsg
            // during the request is kept.
            if (!requestSucceeded)
            {
                Logger.Warn($"ReauthenticateViaIdp site={Desensitizer.GetDesenValue(siteId, false)} request-orginfo-failed", "[IDP]");
                return false;
            }
            // Reads the provider that RequestOrgIdp just stored in the import context.
            var newProvider = PlatformServices.ImportContext?.IdpInfo?.Idps?.FirstOrDefault()?.Protocol;
            if (!Enum.TryParse(newProvider, out IdpLoginMethod newMethod))
            {
                Logger.Warn($"ReauthenticateViaIdp site={Desensitizer.GetDesenValue(siteId, false)} unparsable-protocol value={(newProvider ?? "<null>")}", "[IDP]");
                return false;
            }
            Logger.Info($"ReauthenticateViaIdp site={Desensitizer.GetDesenValue(siteId, false)} resolved-method method={newMethod}", "[IDP]");

            if (newMethod == IdpLoginMethod.saml)
            {
                // This token source is never cancelled, so the cancellation check in
                // JumpIdpSamlUrl cannot fire from this path.
                using var cts = new CancellationTokenSource();
                // Because the protocol parsed, the context, IdpInfo and a non-empty Idps list are
                // all present, so First() and the direct access are reached with data. The first
                // provider's domain is passed.
                var jumped = await JumpIdpSamlUrl(PlatformServices.ImportContext.IdpInfo.Idps.First().Domain, cts);
                Logger.Info($"ReauthenticateViaIdp site={Desensitizer.GetDesenValue(siteId, false)} saml-jump completed={jumped}", "[IDP]");
                return jumped;
            }

            Logger.Warn($"ReauthenticateViaIdp site={Desensitizer.GetDesenValue(siteId, false)} unsupported-method-on-oa-path method={newMethod}", "[IDP]");
            return false;
        }

        /// <summary>
        /// Looks up the organisation by UCS host, sorts its providers, stores them in the import
        /// context and checks the first one through DownloadOrgIcon. Unlike the overload below,
        /// exceptions are not caught here.
        /// </summary>
        public async Task<bool> RequestOrgIdp(string idpHost)
        {
            IUidApi uidApi = PlatformServices.UidApi;
            if (uidApi == null)
            {
                return false;
            }
            var response = await uidApi.GetOrgInfoByUcs(idpHost, GetErrorMsg);
            if (!response.IsSuccess || response.data == null)
            {
                return false;
            }

            OrgInfoData orgInfo = response.data;
            SortIdpInfo(ref orgInfo);
            IImportContext ictx = PlatformServices.ImportContext;
            if (ictx != null)
            {
                ictx.IdpInfo = orgInfo;
            }

            DownloadOrgIcon();

            Logger.Info($"org idps count: {ictx?.IdpInfo?.Idps?.Count}", "[IDP]");
            // Succeeds only when at least one provider is stored; a null import context gives
            // false even when the response had providers.
            return (ictx?.IdpInfo?.Idps?.Count ?? 0) > 0;
        }

        /// <summary>
        /// Enterprise-cloud variant of the lookup. It stores and checks providers the same way, but
        /// catches every exception and returns false.
        /// </summary>
        public async Task<bool> RequestOrgIdp(string entCloudHost, string orgDomain)
        {
            try
            {
                // The org domain is desensitized before logging.
                Logger.Info($"org domain: {orgDomain.GetDesenValue(true)}", "[IDP]");
                IUidApi uidApi = PlatformServices.UidApi;
                if (uidApi == null)
                {
                    return false;
                }
                var response = await uidApi.GetOrgInfoByEntCloud(entCloudHost, orgDomain, GetErrorMsg);

                if (response == null || !response.IsSuccess || response.Data == null)
                {
                    return false;
                }

                var orgInfo = response.Data;
                SortIdpInfo(ref orgInfo);
                IImportContext ictx = PlatformServices.ImportContext;
                if (ictx != null)
                {
                    ictx.IdpInfo = orgInfo;
                }

                DownloadOrgIcon();

                return (ictx?.IdpInfo?.Idps?.Count ?? 0) > 0;
            }
            catch (Exception e)
            {
                Logger.Error("request org idp error: ", e, "[IDP]");
                return false;
            }
        }

        /// <summary>
        /// Fetches the organisation's <see cref="OrgInfoData.IdpProvider"/> by org domain without
        /// touching the import context. Any failure yields <see cref="DirectoryType.None"/>.
        /// </summary>
        public async Task<DirectoryType> FetchOrgProviderByEntCloud(string orgDomain)
        {
            // An empty domain returns None without making a request.
            if (orgDomain.IsEmpty())
            {
                return DirectoryType.None;
            }
            try
            {
                IUidApi uidApi = PlatformServices.UidApi;
                if (uidApi == null)
                {
                    return DirectoryType.None;
                }
                // A null host and a null error callback are passed, so this lookup changes neither
                // IdpError nor the import context.
                var response = await uidApi.GetOrgInfoByEntCloud(null, orgDomain, null);
                if (response == null || !response.IsSuccess || response.Data == null)
                {
                    return DirectoryType.None;
                }
                return response.Data?.IdpProvider ?? DirectoryType.None;
            }
            catch (Exception e)
            {
                // Only the exception type name is logged.
                Logger.Warn("idp provider heal fetch failed: " + e.GetType().Name, "[IDP]");
                return DirectoryType.None;
            }
        }

        private void SortIdpInfo(ref OrgInfoData orgInfo)
        {
            // OrderBy is stable, with key 1 for "none" and 0 for everything else, so "none"
            // providers move to the end and the others keep their order. For example, [none, saml,
            // delegated] becomes [saml, delegated, none]. A null Idps list stays null.
            orgInfo.Idps = orgInfo.Idps?.OrderBy(idp => idp.Protocol == IdpLoginMethod.none.ToString() ? 1 : 0).ToList();
        }
    }
}
