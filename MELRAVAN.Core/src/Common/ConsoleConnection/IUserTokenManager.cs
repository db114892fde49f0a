/*
 * Gets, checks, updates and caches user token ids, gets a token id for an UnasSite, and reports
 * whether remote access is enabled.
 */
using MELRAVAN.Feature.Unas;
using System.Threading.Tasks;

namespace MELRAVAN.Common.ConsoleConnection
{
    internal interface IUserTokenManager
    {
        bool RemoteAccessEnable { get; }
        Task<string> GetUserTokenId();
        Task<string> GetUnasTokenId(UnasSite site);
        Task<string> UpdateUserTokenId();
        bool IsCachedTokenUsable();
        void CheckIfUpdateToken();
    }
}
