/*
 * Builds the URL strings used for cloud APIs, console endpoints and local services; no request is
 * made here. Many getters pick a staging, development or production host from FileHelper flags,
 * and check the staging flag before the development flag. Others pick their host from the global
 * context's channel environment or from EnvHelper's service environment. Host arguments are often
 * normalized first by UriHelper.FetchUriHost, which reduces a full http or https URL to its
 * authority. Query values are inserted as given; only the VPN session ids are escaped.
 */
using Flurl.Http;
using Identity.Net.Utils;
using System;
using MELRAVAN.Common.Http;
using MELRAVAN.Common.Platform;
using MELRAVAN.Common.Switch;

namespace MELRAVAN.Common.Http
{
    internal class UriHelper
    {
        // trim and replace http(s):// to get host for multi use
        public static string FetchUriHost(string host)
        {
            Uri.TryCreate(host, UriKind.Absolute, out Uri uri);
            if (uri?.Scheme == "https" || uri?.Scheme == "http")
            {
                host = uri.Authority;
            }
            return host;
        }
    }

    internal class UrlController
    {
        /// <summary>
        /// Host comes from the current invite, so it is empty until an invite has been loaded; an
        /// import passes its own invite's host.
        /// </summary>
        public static string GetApiHost(string host = null)
        {
            host ??= PlatformServices.GlobalContext?.InviteData?.Host;
            if (string.IsNullOrWhiteSpace(host))
            {
                return "";
            }

            return "https://" + UriHelper.FetchUriHost(host);
        }
        public static string GetUidCoreHost()
        {
            var prefix = "https://";
            // Without a global context, the switch runs on the enum's default value. Any value not
            // listed gets the same host as Release and Alpha.
            switch (PlatformServices.GlobalContext?.GetChannelEnv() ?? default(Context.ChannelEnv))
            {
                case Context.ChannelEnv.Release:
                case Context.ChannelEnv.Alpha:
                    return prefix +  "core-api-gw.uid.alpha.vendor.example";
                case Context.ChannelEnv.DF:
                    return prefix + "core-api-gw.uid.df.vendor.example";
                case Context.ChannelEnv.DEV:
                    return prefix + "core-api-gw.uid.dev.preview.example";
                default:
                    return prefix + "core-api-gw.uid.alpha.vendor.example";
            }
        }

        public static string GetPrivateKeyUrl(string credentialId, string code, string schema_version, string host = null)
        {
            // When GetApiHost returns "", the result is a relative "/api/..." path. The id, code
            // and version are inserted unescaped.
            return $"{GetApiHost(host)}/api/v1/credential/private-key?id={credentialId}&code={code}&schema_version={schema_version}";
        }

        public static string GetCredentialsUrlV1(string credentialId, string code, string ts, string sig, string device_id, string schema_version, long? console_config_version = null, long? version = null, string host = null)
        {
            // The optional values are appended only when non-null. For example,
            // console_config_version 3 with a null version adds just "&console_config_version=3".
            string url = $"{GetApiHost(host)}/api/v1/credential/download?id={credentialId}&code={code}&ts={ts}&sig={sig}&device_id={device_id}&schema_version={schema_version}";
            if (console_config_version != null)
            {
                url += $"&console_config_version={console_config_version}";
            }
            if (version != null)
            {
                url += $"&version={version}";
            }
            return url;
        }
        public static string GetCredentialUrlV2()
        {
            // There is no host parameter, so this always uses the current invite's host. It has no
            // query string.
            return $"{GetApiHost()}/api/v2/credential/download";
        }

        public static string GetFeedbackApiUrl()
        {
            // The host comes from the channel environment rather than from the FileHelper staging
            // and development flags.
            return GetUidCoreHost() + "/feedback/api/v1/collect";
        }
        public static string GetFeedbackSvcUrl()
        {
            // The staging flag is checked first, so if both flags are set the staging host wins.
            // The same order holds in the getters below.
            if (FileHelper.IsUnasStgEnable())
            {
                return "https://feedback.stg.svc.vendor.example/v1/brariria-endpoint";
            }
            if (FileHelper.IsUnasDevEnable())
            {
                return "https://feedback.dev.svc.vendor.example/v1/brariria-endpoint";
            }
            return "https://feedback.svc.vendor.example/v1/brariria-endpoint";
        }
        public static string GetSsoHost()
        {
            if (FileHelper.IsUnasStgEnable())
            {
                return "https://sso.stg.vendor.example";
            }
            if (FileHelper.IsUnasDevEnable())
            {
                return "https://sso.dev.vendor.example";
            }
            return "https://sso.vendor.example";
        }
        public static string GetSiteManagerHost()
        {
            if (FileHelper.IsUnasStgEnable())
            {
                return "https://develop.brariria.stg.vendor.example";
            }
            if (FileHelper.IsUnasDevEnable())
            {
                return "https://develop.brariria.dev.vendor.example";
            }
            return "https://brariria.vendor.example";
        }
        public static string GetSubscriptionTermsUrl()
        {
            return "https://www.vendor.example/legal/services-terms/";
        }
        public static string GetPrivacyUrl()
        {
            return "https://www.vendor.example/legal/privacypolicy/";
        }
        
        public static string GetTermsOfServiceUrl()
        {
            return "https://www.vendor.example/legal/termsofservice/";
        }
        
        public static string GetAlphaTermsUrl()
        {
            return "https://core-web-login.uid.alpha.vendor.example/static/alpha_program_privacy_policy.pdf";
        }

        public static string GetConsoleInfoUrl(string gatewayIp, bool publicProxy)
        {
            // With the public proxy, the request goes to the default HTTPS port under a proxy
            // path. Otherwise it goes directly to port 9443. gatewayIp is used verbatim, without
            // normalization.
            if (publicProxy)
            {
                return "https://" + gatewayIp + "/proxy/users/public/api/v2/identity/info";
            }
            return "https://" + gatewayIp + ":9443/api/v2/identity/info";
        }

        public static string GetConsolePublickeyUrl(string gatewayIp, bool publicProxy)
        {
            if (publicProxy)
            {
                return "https://" + gatewayIp + "/proxy/users/public/api/v2/identity/public_key";
            }
            return "https://" + gatewayIp + ":9443/api/v2/identity/public_key";
        }

        public static string GetIdpPublickeyUrl(string domain, string token)
        {
            return $"https://{domain}/user/api/v1/public_key?token={token}";
        }

        public static string GetConsolePubKeyProxyUrl(string token)
        {
            // Returns only a path, so the caller must supply the scheme and host.
            return $"/proxy/users/api/v2/identity/public_key?token={token}";
        }

        public static string GetUploadPublickKeyToCloudUrl(string host)
        {
            return "https://" + UriHelper.FetchUriHost(host) + "/standard/api/v2/public/credential/import";
        }

        public static string GetMdmEnrollUrl(string domain)
        {
            // The domain is used verbatim with the fixed port 15443.
            return $"https://{domain}:15443/mdm/api/v1/user/desktop/enroll/profile";
        }

        public static string GetCredentialConfirmUrl(string domain)
        {
            return $"https://{UriHelper.FetchUriHost(domain)}/api/v2/credential/confirm";
        }

        public static string GetUserTokenIdUrl(string deviceId)
        {
            if (FileHelper.IsUnasStgEnable())
            {
                return $"https://cloudaccess.stg.svc.vendor.example/user-token/{deviceId}?withSessionToken=true";
            }
            if (FileHelper.IsUnasDevEnable())
            {
                return $"https://cloudaccess.dev.svc.vendor.example/user-token/{deviceId}?withSessionToken=true";
            }
            return $"https://cloudaccess.svc.vendor.example/user-token/{deviceId}?withSessionToken=true";
        }

        public static string GetVpnGatewayInfoUrl(string gatewayIp)
        {
            return "https://" + gatewayIp + "/api/system";
        }
        public static string GetGuestCredentialUrl()
        {
            if (FileHelper.IsUnasStgEnable())
            {
                return $"https://cloudaccess.stg.svc.vendor.example/sharelink/guest-credentials";
            }
            if (FileHelper.IsUnasDevEnable())
            {
                return $"https://cloudaccess.dev.svc.vendor.example/sharelink/guest-credentials";
            }
            return $"https://cloudaccess.svc.vendor.example/sharelink/guest-credentials";
        }

        public static string GetCloudAccessConfigUrl()
        {
            if (FileHelper.IsUnasStgEnable())
            {
                return $"https://stg-config.vendor.example/cloudAccessConfig.json";
            }
            if (FileHelper.IsUnasDevEnable())
            {
                return $"https://dev-config.vendor.example/cloudAccessConfig.json";
            }
            return $"https://config.vendor.example/cloudAccessConfig.json";
        }

        public static string GetFirmwareLatestUrl()
        {
            // Only staging has a separate host here. The development flag is not consulted, so
            // development falls through to the production host.
            if (FileHelper.IsUnasStgEnable())
            {
                return $"https://stg-fw-update.vendor.example/api/v2/firmware-latest";
            }
            return $"https://fw-update.vendor.example/api/v2/firmware-latest";
        }

        public static string GetRemoteCredentialUrl()
        {
            if (FileHelper.IsUnasStgEnable())
            {
                return $"https://cloudaccess.stg.svc.vendor.example/ids/remote-credentials";
            }
            if (FileHelper.IsUnasDevEnable())
            {
                return $"https://cloudaccess.dev.svc.vendor.example/ids/remote-credentials";
            }
            return $"https://cloudaccess.svc.vendor.example/ids/remote-credentials";
        }

        public static string GetCertInstalledLocalUrl(string ip)
        {
            // Shares the path with GetCertInstalledProxyUrl, so the local and proxied forms always
            // stay in step.
            return $"https://{ip}{GetCertInstalledProxyUrl()}";
        }

        public static string GetCertInstalledProxyUrl()
        {
            return "/proxy/users/api/v2/identity/network/ssl_inspection/installed_certificates";
        }

        public static string GetWSNoticeUrl(string ip)
        {
            // Uses the secure WebSocket scheme, with the client name in the query.
            return $"wss://{ip}/proxy/users/api/v2/ws/notification?client=identity-desktop";
        }

        public static string GetGlobalCredentialUrl(string ip)
        {
            return $"https://{ip}/proxy/users/api/v2/identity/credential";
        }

        public static string GetUserCredentialUrl(string ip)
        {
            return $"https://{ip}/proxy/users/api/v2/identity/user/self/credential";
        }

        public static string GetIdpInfoUrl(string host, string orgDomain)
        {
            // A non-empty host after normalization wins. Otherwise the enterprise host for the
            // current service environment is used. orgDomain is appended unescaped.
            host = UriHelper.FetchUriHost(host);
            string path = "/api/v2/organizations/domains/idps?domain=" + orgDomain;
            if (host.IsEmpty() == false)
            {
                return "https://" + host + path;
            }

            switch (EnvHelper.GetSvcEnv())
            {
                case SvcEnv.STG:
                    return "https://enterprise.stg.svc.vendor.example" + path;
                case SvcEnv.DEV:
                    return "https://enterprise.dev.svc.vendor.example" + path;
                default:
                    return "https://enterprise.svc.vendor.example" + path;
            }
        }

        public static string GetEnterpriseUserTokenUrl(string orgId, string hostId)
        {
            // orgId and hostId are concatenated into the path unescaped. The host comes only from
            // the service environment.
            string path = "/api/v1/organizations/" + orgId + "/user-token/hosts/" + hostId;
            switch (EnvHelper.GetSvcEnv())
            {
                case SvcEnv.STG:
                    return "https://enterprise.stg.svc.vendor.example" + path;
                case SvcEnv.DEV:
                    return "https://enterprise.dev.svc.vendor.example" + path;
                default:
                    return  "https://enterprise.svc.vendor.example" + path;
            }
        }

        /// <summary>
        /// This overload has no organization-domain fallback: the identity-provider host is always
        /// required and is normalized first.
        /// </summary>
        public static string GetIdpInfoUrl(string idpHost)
        {
            idpHost = UriHelper.FetchUriHost(idpHost);
            return "https://" + idpHost + "/api/idp/sso/identity_providers";
        }

        public static string GetIdpUrl(string domain)
        {
            domain = UriHelper.FetchUriHost(domain);
            return "https://" + domain + "/api/idp/sso/identity_provider/url";
        }

        public static string UcsPublickeyUrl(string domain)
        {
            domain = UriHelper.FetchUriHost(domain);
            return "https://" + domain + "/proxy/ucs/public/user/api/v1/auth/login";
        }

        public static string UcsCredentialUrl(string domain, string credentialId)
        {
            domain = UriHelper.FetchUriHost(domain);
            return "https://" + domain + "/proxy/ucs/public/user/api/v1/credential/" + credentialId;
        }

        public static string UcsDeviceCapabilitiesUrl(string domain, string credentialId)
        {
            // Built on UcsCredentialUrl, so the device path always sits under the same credential
            // path.
            return UcsCredentialUrl(domain, credentialId) + "/device/capabilities";
        }

        public static string GetVpnSessionSsoUrl(string domain)
        {
            domain = UriHelper.FetchUriHost(domain);
            return "https://" + domain + "/api/idp/sso/identity_provider/url?purpose=vpn_session";
        }

        public static string CreateVpnSessionUrl(string domain)
        {
            domain = UriHelper.FetchUriHost(domain);
            return "https://" + domain + "/proxy/ucs/public/user/api/v1/vpn/session";
        }

        public static string VpnSessionStatusUrl(string domain)
        {
            domain = UriHelper.FetchUriHost(domain);
            return "https://" + domain + "/proxy/ucs/public/user/api/v1/vpn/session/status";
        }

        public static string VpnSessionByIdUrl(string domain, string sessionId)
        {
            domain = UriHelper.FetchUriHost(domain);
            // Escaping keeps characters such as "/" inside one path segment; for example, "a/b"
            // becomes "a%2Fb". A null id becomes empty, so the URL ends in "/session/".
            var safeSession = Uri.EscapeDataString(sessionId ?? string.Empty);
            return "https://" + domain + "/proxy/ucs/public/user/api/v1/vpn/session/" + safeSession;
        }

        public static string RenewVpnSessionUrl(string domain, string sessionId)
        {
            domain = UriHelper.FetchUriHost(domain);
            // Uses the same escaping and null handling as VpnSessionByIdUrl, with "/renew"
            // appended.
            var safeSession = Uri.EscapeDataString(sessionId ?? string.Empty);
            return $"https://{domain}/proxy/ucs/public/user/api/v1/vpn/session/{safeSession}/renew";
        }
        public static string GetReloadSplitVpnUrl(int port)
        {
            // Plain HTTP to the loopback address at the port the caller gives.
            return $"http://127.0.0.1:{port}/reload";
        }
        public static string GetWgMtuHelpDocUrl()
        {
            return $"https://help.vendor.example/hc/en-us/articles/33757605652759";
        }

        public static string GetReportIssueUrl()
        {
            // Returns only a path. GetReportIssueLocalUrl adds the scheme and a local IP to it.
            return "/proxy/users/network/v2/api/site/default/identity-connectivity/report-issue";
        }

        public static string GetReportIssueLocalUrl(string ip)
        {
            return $"https://{ip}{GetReportIssueUrl()}";
        }

    }

}
