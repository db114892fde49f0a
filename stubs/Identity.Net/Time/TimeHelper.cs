// Stand-in for the maker's Identity.Net library (no registry serves it), written from its callers.
namespace Identity.Net.Time
{
    /// <summary>Unix-time clock helpers.</summary>
    public static class TimeHelper
    {
        /// <summary>Milliseconds since the Unix epoch.</summary>
        public static long GetTimestamp()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }

        /// <summary>Seconds since the Unix epoch.</summary>
        public static long GetTimestampSec()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }

        /// <summary>Local time of a Unix time in seconds.</summary>
        public static DateTime GetLocalDateTime(long timestampSec)
        {
            return DateTimeOffset.FromUnixTimeSeconds(timestampSec).LocalDateTime;
        }

        /// <summary>Seconds between two <see cref="GetTimestamp"/> values (ms); the end defaults to now.</summary>
        public static double GetDurationDouble(long startMs, long endMs = 0)
        {
            if (endMs == 0) endMs = GetTimestamp();
            return (endMs - startMs) / 1000.0;
        }
    }
}
