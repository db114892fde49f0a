/*
 * Carries one reauthentication route plus the values that route needs. The properties can be set
 * only inside this class, by its static factories, and any field a factory does not set stays
 * null.
 */
namespace MELRAVAN.Feature.IdpLogin
{
    sealed class ReauthDecision
    {
        public ReauthRoute Route { get; private set; }

        public string OrgDomain { get; private set; }

        public string OA { get; private set; }

        public string Host { get; private set; }

        public static ReauthDecision MakeAbort()
        {
            return new ReauthDecision { Route = ReauthRoute.Abort };
        }

        public static ReauthDecision MakeDelegatedToWelcomeWindow(string orgDomain)
        {
            return new ReauthDecision { Route = ReauthRoute.DelegatedToWelcomeWindow, OrgDomain = orgDomain };
        }

        /// <summary>
        /// The OA route also keeps the org domain, while the host route carries only Host.
        /// </summary>
        public static ReauthDecision MakeRequestByOa(string oa, string orgDomain)
        {
            return new ReauthDecision { Route = ReauthRoute.RequestOrgIdpByOa, OA = oa, OrgDomain = orgDomain };
        }

        public static ReauthDecision MakeRequestByHost(string host)
        {
            return new ReauthDecision { Route = ReauthRoute.RequestOrgIdpByHost, Host = host };
        }
    }
}
