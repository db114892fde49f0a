/*
 * Fetches a user token from a device id, user id and exchange key, returning a
 * UserTokenFetchResult.
 */
using System.Threading.Tasks;
using MELRAVAN.Common.Http;
using MELRAVAN.Common.Json;

namespace MELRAVAN.Common.ConsoleConnection
{
    internal interface IUserTokenHttpClient
    {
        Task<UserTokenFetchResult> GetUserToken(string deviceId, string userId, string exchangeKey);
    }
}
