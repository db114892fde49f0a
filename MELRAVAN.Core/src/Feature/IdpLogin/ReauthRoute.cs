/*
 * Four reauthentication routes; Abort is the zero default.
 */
namespace MELRAVAN.Feature.IdpLogin;

internal enum ReauthRoute
{
    Abort = 0,
    DelegatedToWelcomeWindow = 1,
    RequestOrgIdpByOa = 2,
    RequestOrgIdpByHost = 3,
}
