/*
 * One update check, flagged as automatic or not, and its three possible statuses.
 */
using System.Threading.Tasks;

namespace MELRAVAN.Common.Update;

public interface IUpdateService
{
    Task<UpdateCheckResult> CheckAsync(bool isAuto);
}

public enum UpdateStatus
{
    UpToDate = 0,
    UpdateAvailable = 1,
    Failed = 2,
}
