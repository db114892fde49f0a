/*
 * Returns a Task a caller can await until an in-flight refresh has finished.
 */
using System.Threading.Tasks;

namespace MELRAVAN.Common.Platform
{
    public interface IRefreshCoordinator
    {
        Task WaitForInFlightRefreshAsync();
    }
}
