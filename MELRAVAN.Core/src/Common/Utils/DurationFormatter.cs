using System;
using System.Globalization;
using Identity.Net;

namespace MELRAVAN.Common.Utils
{
    /// <summary>
    /// Renders a remaining-time <see cref="TimeSpan"/> as a human phrase
    /// (e.g. <c>"2 hours"</c>, <c>"30 seconds"</c>), so every caller picks the same wording.
    /// </summary>
    internal static class DurationFormatter
    {
        /// <summary>
        /// &lt; 1 min -> "N second(s)" (>=1, rounded down);
        /// &lt; 60 min -> "N minute(s)" (minutes rounded half away from zero);
        /// &lt; 24 h -> "N hour(s)"; otherwise "N day(s)".
        /// Singular / plural wording comes from the duration.* resource keys.
        /// </summary>
        public static string Format(TimeSpan remaining)
        {
            double totalSec = remaining.TotalSeconds;
            if (totalSec < 60d)
            {
                // Floors then clamps to at least 1, so zero or negative spans read as "1 second".
                long seconds = (long)Math.Floor(totalSec);
                if (seconds < 1) seconds = 1;
                if (seconds != 1)
                {
                    return string.Format(CultureInfo.CurrentCulture,
                        Resource.GetString("duration.seconds_plural"), seconds);
                }
                return Resource.GetString("duration.second_singular");
            }

            // Rounds, so 59.5 minutes or more becomes 60 and moves to hours; 89 min gives "1
            // hour", 90 min gives "2 hours".
            long minutes = (long)Math.Round(remaining.TotalMinutes, MidpointRounding.AwayFromZero);
            if (minutes < 60)
            {
                if (minutes != 1)
                {
                    return string.Format(CultureInfo.CurrentCulture,
                        Resource.GetString("duration.minutes_plural"), minutes);
                }
                return Resource.GetString("duration.minute_singular");
            }

            // 23.5 h or more rounds to 24 and is shown as 1 day.
            long hours = (long)Math.Round(remaining.TotalHours, MidpointRounding.AwayFromZero);
            if (hours < 24)
            {
                if (hours != 1)
                {
                    return string.Format(CultureInfo.CurrentCulture,
                        Resource.GetString("duration.hours_plural"), hours);
                }
                return Resource.GetString("duration.hour_singular");
            }

            long days = (long)Math.Round(remaining.TotalDays, MidpointRounding.AwayFromZero);
            if (days != 1)
            {
                return string.Format(CultureInfo.CurrentCulture,
                    Resource.GetString("duration.days_plural"), days);
            }
            return Resource.GetString("duration.day_singular");
        }

        /// <summary>
        /// Renders an exact minute count as a human phrase with no rounding:
        /// &lt; 60 min -> "N minute(s)", or "N hours M minutes" / "N hour(s)" when M == 0.
        /// Contrast with <see cref="Format(TimeSpan)"/>, which rounds up into days.
        /// </summary>
        public static string FormatExact(int totalMinutes)
        {
            // Negative input is treated as 0, giving "0 minutes".
            if (totalMinutes < 0) totalMinutes = 0;
            if (totalMinutes < 60)
            {
                return MinutesText(totalMinutes);
            }

            int h = totalMinutes / 60;
            // Example: 125 gives h 2, m 5, "2 hours 5 minutes"; 120 gives "2 hours".
            int m = totalMinutes % 60;
            string hoursPart = HoursText(h);
            if (m == 0)
            {
                return hoursPart;
            }
            return hoursPart + " " + MinutesText(m);
        }

        private static string MinutesText(int n)
        {
            if (n != 1)
            {
                return string.Format(CultureInfo.CurrentCulture,
                    Resource.GetString("duration.minutes_plural"), n);
            }
            return Resource.GetString("duration.minute_singular");
        }

        private static string HoursText(int n)
        {
            if (n != 1)
            {
                return string.Format(CultureInfo.CurrentCulture,
                    Resource.GetString("duration.hours_plural"), n);
            }
            return Resource.GetString("duration.hour_singular");
        }
    }
}
