/*
 * Adapts the static OrgDomainEnforcement checks to the yes/no answers of IOrgEnforcement. Each
 * method runs one check and passes only on NotEnforced or Match, so every other result counts as a
 * failure.
 */
using MELRAVAN.Common.Setting;

namespace MELRAVAN.Common.Platform
{
    /// <summary>
    /// Default org enforcement: forward to the canonical CheckPreSaveOrgDomain /
    /// CheckResolvedOrgDomain helpers.
    /// </summary>
    public class DefaultOrgEnforcement : IOrgEnforcement
    {
        public bool PassesPreSaveCheck(string idpInfoOrgDomain, string inviteDataOrgDomain) {
            // The domain reported by the IdP and the domain from the invite data are checked
            // together in one call.
            var r = OrgDomainEnforcement.CheckPreSaveOrgDomain(idpInfoOrgDomain, inviteDataOrgDomain);
            return r == OrgDomainEnforcement.Result.NotEnforced || r == OrgDomainEnforcement.Result.Match;
        }

        public bool PassesResolvedCheck(string resolvedOrgDomain) {
            var r = OrgDomainEnforcement.CheckResolvedOrgDomain(resolvedOrgDomain);
            return r == OrgDomainEnforcement.Result.NotEnforced || r == OrgDomainEnforcement.Result.Match;
        }
    }
}
