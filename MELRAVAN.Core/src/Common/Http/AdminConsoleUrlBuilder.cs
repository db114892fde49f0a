using System;

namespace MELRAVAN.Common.Http
{
    /// <summary>
    /// Builds the SSO admin-console URL.
    ///
    /// Output shape:
    ///
    /// <code>
    /// {SsoHost}/api/sso/v1/login/start?login_hint={userId}&amp;tenant_id={orgId}
    ///     &amp;return_to={SiteManagerHost}/?org-id={orgId}
    /// </code>
    ///
    /// Returns null when the login hint or the org id is missing. Host derivation goes through
    /// <see cref="UrlController.GetSsoHost"/> / <see cref="UrlController.GetSiteManagerHost"/>.
    /// </summary>
    internal static class AdminConsoleUrlBuilder
    {
        private const string LoginStartPath = "/api/sso/v1/login/start";

        public static string Build(
            string ssoHost,
            string siteManagerHost,
            string loginHint,
            string orgId)
        {
            // Whitespace-only values count as missing; the hosts themselves are not checked here.
            if (string.IsNullOrWhiteSpace(loginHint) || string.IsNullOrWhiteSpace(orgId))
            {
                return null;
            }
            // The org id is escaped once here and again below inside return_to, because return_to
            // is itself a query value. For example, "a b" becomes tenant_id=a%20b and, inside
            // return_to, org-id%3Da%2520b.
            var encOrg = Uri.EscapeDataString(orgId);
            var returnTo = $"{siteManagerHost}/?org-id={encOrg}";
            // ssoHost is concatenated as given, so it must not end with '/' or the path gets a
            // double slash.
            return $"{ssoHost}{LoginStartPath}" +
                $"?login_hint={Uri.EscapeDataString(loginHint)}" +
                $"&tenant_id={encOrg}" +
                $"&return_to={Uri.EscapeDataString(returnTo)}";
        }

        /// <summary>
        /// Convenience wrapper that reads current environment hosts from <see cref="UrlController"/>.
        /// </summary>
        public static string BuildForCurrentEnv(string loginHint, string orgId)
        {
            return Build(UrlController.GetSsoHost(), UrlController.GetSiteManagerHost(), loginHint, orgId);
        }
    }
}
