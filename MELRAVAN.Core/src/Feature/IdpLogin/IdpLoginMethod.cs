/*
 * Login methods with lowercase names; the default value is saml, because none is 2.
 */
namespace MELRAVAN.Feature.IdpLogin;

public enum IdpLoginMethod
{
    saml = 0,
    delegated = 1,
    none = 2,
}
