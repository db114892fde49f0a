using System;

namespace MELRAVAN.Common.ScreenShare
{
    /// <summary>
    /// Session UX utility: format an active-session duration as
    /// a human "m:ss" / "h:mm:ss" string for the session pill timer.
    /// </summary>
    internal static class ScreenShareTimeFormat
    {
        /// <summary>
        /// "0:42", "9:09", "1:05:30". Minutes are not zero-padded so the
        /// pill reads like a stopwatch; seconds and hours are 2-digit.
        /// </summary>
        public static string Format(TimeSpan t)
        {
            // Hours come from TotalHours, so spans over a day still show total hours, e.g.
            // 25:00:00 rather than wrapping.
            if (t.TotalHours >= 1)
            {
                // The cast truncates, so 1.99 hours shows as 1 and never rounds up.
                int hours = (int)t.TotalHours;
                return $"{hours}:{t.Minutes:D2}:{t.Seconds:D2}";
            }
            // Negative spans are not handled and would print signed components.
            return $"{t.Minutes}:{t.Seconds:D2}";
        }
    }
}
