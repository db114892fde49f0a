/*
 * A single hook that gathers platform-specific logs for support.
 */
namespace MELRAVAN.Common.Platform
{
    public interface ISupportLogCollector
    {
        void CollectPlatformLogs();
    }
}
