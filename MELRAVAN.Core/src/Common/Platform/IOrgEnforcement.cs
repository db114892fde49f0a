/*
 * Org domain checks: one before saving, given the IdP info and invite domains, and one on the
 * resolved domain.
 */
namespace MELRAVAN.Common.Platform
{
    public interface IOrgEnforcement
    {
        bool PassesPreSaveCheck(string idpInfoOrgDomain, string inviteDataOrgDomain);
        bool PassesResolvedCheck(string resolvedOrgDomain);
    }
}
