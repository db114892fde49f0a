/*
 * Checks whether this machine is on a console's LAN from its LocalAccessData; one overload also
 * takes an expected sid.
 */
using System.Threading.Tasks;
using MELRAVAN.Common.Json;

namespace MELRAVAN.Common.ConsoleConnection
{
    internal interface ILocalConnectorService
    {
        Task<bool> CheckIfUnderConsoleLAN(LocalAccessData lda);
        Task<bool> CheckIfUnderConsoleLAN(LocalAccessData lda, string expectedSid);
    }
}
