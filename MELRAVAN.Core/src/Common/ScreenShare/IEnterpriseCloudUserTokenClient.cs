/*
 * Mints an enterprise cloud user token from an org id, host id and exchange key.
 */
using System.Threading.Tasks;

namespace MELRAVAN.Common.ScreenShare
{
    internal interface IEnterpriseCloudUserTokenClient
    {
        Task<EnterpriseCloudUserTokenResult> MintUserToken(string orgId, string hostId, string exchangeKey);
    }
}
