using System;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

// Per-session audit logger for a screen-share session.
//
// The entire session lifecycle is bracketed by a session_open / session_close
// pair, each sent through the audit transport together with the log filename.
//
// session_open carries the operator + endpoint identity plus the per-session
// client version / user agent. session_close carries elapsed duration_ms plus
// the endReason so a log reader can distinguish a deliberate stop from an
// abnormal end.
//
// Filename rules:
//   - Basename: "screenshare-" + UTC timestamp (yyyyMMddTHHmmssZ) + "-"
//               + sanitized admin + "-" + first 8 chars of sanitized requestId + ".log".
//   - Admin name and requestId strip any non-[A-Za-z0-9_-] so a malformed
//     string can't traverse out of dir.

namespace MELRAVAN.Common.ScreenShare
{
    /// <summary>
    /// Not thread-safe across calls. Call OpenSession once before CloseSession; CloseSession waits
    /// for the open send so the close never goes out ahead of it.
    /// </summary>
    internal class ScreenShareSessionAuditLogger
    {
        private readonly IRemoteControlAuditTransport _transport;
        /// <summary>
        /// Injectable so tests can fix both the start stamp and duration_ms. The clock must return
        /// UTC, because timestamps are formatted with a literal Z.
        /// </summary>
        private readonly System.Func<DateTime> _clock;

        private readonly DateTime _startUtc;
        private readonly string _filename;

        private readonly string _adminName;
        private readonly string _adminRole;
        private readonly string _requestId;
        private readonly string _sessionId;
        private readonly string _peerId;
        private readonly string _siteId;
        private readonly string _endpointUser;
        private readonly string _endpointHost;
        private readonly string _sourceKind;
        private readonly string _sourceTitle;
        private readonly string _clientVersion;
        private readonly string _userAgent;

        /// <summary>
        /// Starts completed so CloseSession without a prior OpenSession does not block on a
        /// never-created task.
        /// </summary>
        private Task _openSendTask = Task.CompletedTask;

        public ScreenShareSessionAuditLogger(
            IRemoteControlAuditTransport transport,
            string adminName,
            string adminRole,
            string requestId,
            string sourceKind,
            string sourceTitle,
            string sessionId = "",
            string peerId = null,
            string siteId = null,
            string endpointUser = "",
            string endpointHost = "",
            string clientVersion = null,
            string userAgent = null,
            System.Func<DateTime> clock = null)
        {
            _transport  = transport ?? throw new System.ArgumentNullException(nameof(transport));
            _clock      = clock ?? (() => DateTime.UtcNow);
            // Read once, so the filename, startedAt and duration_ms all share one start instant.
            _startUtc   = _clock();

            _adminName     = adminName ?? "";
            // adminRole, peerId, siteId, clientVersion and userAgent keep null and serialize as
            // JSON null; the other text fields become "".
            _adminRole     = adminRole;
            _requestId     = requestId ?? "";
            _sourceKind    = sourceKind ?? "";
            _sourceTitle   = sourceTitle ?? "";
            _sessionId     = sessionId ?? "";
            _peerId        = peerId;
            _siteId        = siteId;
            _endpointUser  = endpointUser ?? "";
            _endpointHost  = endpointHost ?? "";
            _clientVersion = clientVersion;
            _userAgent     = userAgent;

            // Built once, so the open and close records name the same file.
            _filename = BuildFilename(_startUtc, _adminName, _requestId);
        }

        public string Filename => _filename;

        public DateTime StartUtc => _startUtc;

        // Sanitizes admin and requestId down to [A-Za-z0-9_-] and caps the
        // requestId prefix at 8 chars.
        internal static string BuildFilename(DateTime startUtc, string adminName, string requestId)
        {
            // Compact UTC timestamp, seconds, Z.
            var stamp = startUtc.ToString("yyyyMMddTHHmmssZ", CultureInfo.InvariantCulture);

            // Falls back to "unknown" so the name never has an empty admin segment, e.g.
            // "..Z--abcd1234.log".
            var sanitizedAdmin = Regex.Replace(adminName ?? "", @"[^A-Za-z0-9_-]", "");
            if (string.IsNullOrEmpty(sanitizedAdmin)) sanitizedAdmin = "unknown";

            // Unlike admin, requestId has no fallback; an empty id yields
            // "screenshare-20250101T000000Z-alice-.log".
            var sanitizedReq = Regex.Replace(requestId ?? "", @"[^A-Za-z0-9_-]", "");
            // Ids shorter than 8 characters are kept whole, e.g. "ab-1" stays "ab-1".
            var shortId = sanitizedReq.Length >= 8 ? sanitizedReq.Substring(0, 8) : sanitizedReq;

            return $"screenshare-{stamp}-{sanitizedAdmin}-{shortId}.log";
        }

        public Task OpenSession()
        {
            var line = new JObject
            {
                ["t"]           = FormatTimestamp(_startUtc),
                ["evt"]         = "session_open",
                ["admin"]       = _adminName,
                ["adminRole"]   = _adminRole,
                ["requestId"]   = _requestId,
                ["sessionId"]   = _sessionId,
                ["peerId"]      = _peerId,
                ["siteId"]      = _siteId,
                ["endpointUser"] = _endpointUser,
                ["endpointHost"] = _endpointHost,
                ["sourceKind"]  = _sourceKind,
                ["sourceTitle"] = _sourceTitle,
                ["startedAt"]   = FormatTimestamp(_startUtc),
                ["clientVersion"] = _clientVersion,
                ["userAgent"]   = _userAgent,
            };

            // The task is kept so CloseSession can wait on it. A failed open send is seen by this
            // method's caller, and is ignored by CloseSession.
            _openSendTask = _transport.SendOpen(new RemoteControlAuditOpenData
            {
                Filename  = _filename,
                RequestId = _requestId,
                JsonLine  = line.ToString(Newtonsoft.Json.Formatting.None),
            });
            return _openSendTask;
        }

        // endReason is one of: "stopped", "disconnected", "failed",
        // "timed_out", "ended".
        public async Task CloseSession(string endReason)
        {
            // Drain the in-flight open so transport frame order is deterministic.
            try { await _openSendTask.ConfigureAwait(false); } catch { }

            // Read after the open has drained, so duration_ms includes any time the open send was
            // in flight.
            var endUtc = _clock();
            // Clamped at 0 so a clock stepping backwards cannot log a negative duration; e.g.
            // start 10:00:00.000 and end 10:00:02.500 give 2500.
            var elapsedMs = (long)System.Math.Max(0.0, (endUtc - _startUtc).TotalMilliseconds);

            var line = new JObject
            {
                ["t"]        = FormatTimestamp(endUtc),
                ["evt"]      = "session_close",
                ["requestId"] = _requestId,
                ["sessionId"] = _sessionId,
                ["duration_ms"] = elapsedMs,
                ["endReason"] = endReason ?? "",
            };

            // A failure here is not caught and reaches the caller of CloseSession.
            await _transport.SendClose(new RemoteControlAuditCloseData
            {
                Filename  = _filename,
                RequestId = _requestId,
                JsonLine  = line.ToString(Newtonsoft.Json.Formatting.None),
            }).ConfigureAwait(false);
        }

        // Format an instant as yyyy-MM-ddTHH:mm:ss.fffZ with invariant culture.
        // "o" alone is locale-stable but emits a 7-digit fractional precision
        // we'd rather trim to match the other operator-facing timestamps.
        private static string FormatTimestamp(DateTime utc)
        {
            // e.g. 2025-03-04T05:06:07.089Z; DateTime.Kind is not checked, so the caller must pass
            // a UTC value.
            return utc.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
        }
    }
}
