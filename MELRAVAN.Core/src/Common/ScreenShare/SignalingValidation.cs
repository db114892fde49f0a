using System;
using System.Globalization;

namespace MELRAVAN.Common.ScreenShare
{
    /// <summary>
    /// Pure, platform-neutral validation + clamping for the inbound
    /// screen-share MQTT request's peer-supplied display string fields
    /// (userName / userRole / reason). Extracted so the length-bounding
    /// logic is unit-testable and shared by the platform endpoints
    /// instead of divergent inline copies — a drift in any one
    /// of those would silently weaken the cap for that platform.
    /// </summary>
    internal static class SignalingValidation
    {
        // Audit-log / display fields are capped so a hostile or buggy
        // publisher can't bloat log lines or UI tooltips. Reason gets the
        // largest cap because operators legitimately write a sentence.
        internal const int MAX_USER_NAME = 128;
        /// <summary>
        /// Caps count UTF-16 code units, not glyphs; TruncateField may return one fewer to keep a
        /// surrogate pair whole.
        /// </summary>
        internal const int MAX_USER_ROLE = 64;
        internal const int MAX_REASON = 256;

        // Operator duration slider for screen share bounds [1min, 24h].
        // durationMinutes is already an Int32 at the JSON parse layer so
        // there's no overflow risk; clamping here just enforces the
        // documented UI range regardless of what the sender requested.
        internal const int MIN_DURATION = 1;
        /// <summary>
        /// 1440 minutes = 24 hours.
        /// </summary>
        internal const int MAX_DURATION = 1440;

        /// <summary>
        /// Truncate a peer-supplied display string to at most
        /// <paramref name="n"/> characters. Null/empty passes through
        /// unchanged so legacy senders that omit a field still deserialize.
        ///
        /// Surrogate-pair aware: if the cap would split a UTF-16 surrogate
        /// pair — i.e. the cut leaves a high surrogate (0xD800-0xDBFF) as the
        /// last character — that trailing high surrogate is dropped too, so
        /// glyphs outside the BMP (emoji, math-bold, CJK Extension-B) are
        /// never cut in half.
        /// </summary>
        internal static string TruncateField(string s, int n)
        {
            if (string.IsNullOrEmpty(s)) return s;
            // A zero or negative cap yields "" for non-empty input, while null and "" pass through
            // unchanged.
            if (n <= 0) return "";
            if (s.Length <= n) return s;
            var truncated = s.Substring(0, n);
            // e.g. a cap of 5 on "abcd😀" cuts after the high surrogate, and the result is "abcd"
            // (4 chars).
            if (char.IsHighSurrogate(truncated[truncated.Length - 1]))
                truncated = truncated.Substring(0, truncated.Length - 1);
            return truncated;
        }

        /// <summary>
        /// Clamp a peer-requested duration to the configured session cap
        /// range. Sub-minimum (including zero/negative) clamps up to
        /// <see cref="MIN_DURATION"/>; over-cap clamps down to
        /// <see cref="MAX_DURATION"/>.
        /// </summary>
        internal static int ClampDuration(int durationMinutes)
        {
            if (durationMinutes < MIN_DURATION) return MIN_DURATION;
            if (durationMinutes > MAX_DURATION) return MAX_DURATION;
            return durationMinutes;
        }

        /// <summary>
        /// Parse an ISO-8601 timestamp (RFC 3339) as UTC. Accepts both
        /// "Z" and explicit-offset spellings. Returns <c>null</c> for
        /// unparseable input — callers tolerate a missing absolute end
        /// time and fall back to the durationMinutes-derived window.
        /// </summary>
        internal static DateTime? ParseUtcTimestamp(string value)
        {
            // Empty input maps to null, the same as unparseable input.
            if (string.IsNullOrEmpty(value)) return null;
            // AssumeUniversal treats a string without offset info as UTC.
            // Without it a bare string would parse as Local time and
            // yield a wrong UTC instant.
            if (DateTimeOffset.TryParse(
                    value,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal,
                    out var dt))
            {
                // An offset form converts, e.g. "2025-01-01T02:00:00+02:00" gives 00:00:00 UTC,
                // with Kind Utc.
                return dt.UtcDateTime;
            }
            return null;
        }

        /// <summary>
        /// Format a UTC instant as ISO-8601 with 'Z' suffix and millisecond
        /// precision. Symmetric with <see cref="ParseUtcTimestamp"/>.
        /// </summary>
        internal static string FormatUtcTimestamp(DateTime utc)
        {
            // Normalize first — Local and Unspecified kinds are converted from
            // local time to UTC; a Utc kind passes through unchanged.
            return utc.ToUniversalTime().ToString(
                "yyyy-MM-ddTHH:mm:ss.fffZ",
                CultureInfo.InvariantCulture);
        }
    }
}
