using System;
using System.Globalization;

namespace MELRAVAN.Common.ScreenShare
{
    /// <summary>
    /// Allow-button text of the approval cards: the plain label, or while a deadline runs, the
    /// countdown frame filled with the label ({0}) and the whole seconds left ({1}).
    /// </summary>
    internal static class ApprovalCountdownHelper
    {
        /// <param name="deadlineUtc">End of the approval window; null when no window runs.</param>
        /// <param name="sessionStartUtc">Start of the running session, if any; the window is
        /// counted from <paramref name="deadlineUtc"/> alone, so it does not change the text.</param>
        public static string FormatAllowButtonText(DateTime? deadlineUtc, string allowLabel, string countdownFormat, DateTime? sessionStartUtc = null)
        {
            if (deadlineUtc == null || string.IsNullOrEmpty(countdownFormat))
            {
                return allowLabel;
            }

            // Rounded up, so the button shows 1 until the last fraction of a second has passed,
            // and never a negative count.
            var seconds = (int)Math.Ceiling((deadlineUtc.Value - DateTime.UtcNow).TotalSeconds);
            if (seconds < 0)
            {
                seconds = 0;
            }

            return string.Format(CultureInfo.CurrentCulture, countdownFormat, allowLabel, seconds);
        }
    }
}
