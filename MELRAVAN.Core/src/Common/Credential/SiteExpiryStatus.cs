/*
 * Expiry levels for a site, rising from None through Warning and Urgent to Expired; with no
 * modifier the enum is internal.
 */
namespace MELRAVAN.Common.Credential
{
    enum SiteExpiryStatus
    {
        None,
        Warning,
        Urgent,
        Expired
    }
}
