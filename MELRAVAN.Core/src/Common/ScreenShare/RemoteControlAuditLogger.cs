using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Identity.Net.Mvvm;
using Identity.Net.Security;
using log4net;
using Newtonsoft.Json.Linq;

namespace MELRAVAN.Common.ScreenShare
{
    /// <summary>
    /// Per-grant audit logger for an operator's remote-control authority.
    /// Lifetime matches one control grant: OpenGrant ... CloseGrant(endReason).
    ///
    /// Composes an IRemoteControlAuditTransport - a long-lived host is injected once at session setup and
    /// outlives this per-grant instance. Every audit event is also written to log4net; a failed drop-summary
    /// flush is caught and logged as a warning, never propagated to the grant.
    ///
    /// Hot-path detail: the filename is precomputed at construction; per-input work is only a bounded
    /// dictionary tick when the attached injector drops an event. A 1s timer flushes the window into one
    /// drop_summary line. No per-event logging.
    /// </summary>
    internal class RemoteControlAuditLogger : IDisposable
    {
        /// <summary>
        /// This is both the timer period and the windowMs field of every drop_summary line, so
        /// readers can turn counts into rates.
        /// </summary>
        private const int DropSummaryWindowMs = 1000;

        // Bounded per-reason tally for the active 1s drop_summary window. Reset on each flush.
        private readonly object _bucketLock = new object();
        /// <summary>
        /// Keys are ordinal, so reasons that differ only by case are tallied separately.
        /// </summary>
        private readonly Dictionary<string, int> _dropBucket = new Dictionary<string, int>(StringComparer.Ordinal);

        // Running totals for the lifetime of this grant; included on the grant_close summary so a per-grant log is
        // self-describing (independent of the 1s drop_summary emission cadence).
        private readonly Dictionary<string, int> _dropTotals = new Dictionary<string, int>(StringComparer.Ordinal);

        // Records (from, to, reason) tuples for every RecordStateChange call so tests can assert the full
        // controller state-change lifecycle without re-driving the controller. Cheap (one tuple per state
        // transition).
        internal readonly List<(string from, string to, string reason)> StateChangeCallsForTesting =
            new List<(string from, string to, string reason)>();

        private readonly IRemoteControlAuditTransport _transport;
        private readonly Func<DateTime> _clock;
        private readonly DateTime _startUtc;
        private readonly string _filename;
        private readonly string _adminName;
        private readonly string _adminRole;
        private readonly string _requestId;
        private readonly string _sourceKind;
        private readonly string _sourceTitle;
        private readonly string _sessionId;
        private readonly string _peerId;
        private readonly string _siteId;
        private readonly string _endpointUser;
        private readonly string _endpointHost;
        private readonly string _clientVersion;
        private readonly string _userAgent;

        // Accessed via Interlocked.
        private int _stateChangeCount;
        private Timer? _dropSummaryTimer;
        // Currently-attached injector (null when no injector is wired). The per-event drop handler is registered
        // here on AttachInjector and unregistered in Dispose, so a disposed logger stops counting.
        private IRemoteInputDropSource? _attachedInjector;
        private bool _disposed;

        // True once OpenGrant() ran (tests).
        internal bool IsGrantOpenedForTesting { get; private set; }

        // The endReason passed to CloseGrant() - exposes the audited "why" for test readability.
        internal string? LastCloseReasonForTesting { get; private set; }

        /// <summary>
        /// True once Dispose() ran - lets a test assert the audited logger stopped listening.
        /// </summary>
        internal bool IsDisposedForTesting { get; private set; }

        /// <summary>
        /// Creates the audit logger for one grant.
        /// </summary>
        /// <param name="transport">required: emits every audit event upstream</param>
        /// <param name="adminName">submitting admin, for the filename + open record</param>
        /// <param name="adminRole">submitting admin's role</param>
        /// <param name="requestId">request id, for the filename + every audit line (first 8 chars in the filename)</param>
        /// <param name="sourceKind">kind of the shared source</param>
        /// <param name="sourceTitle">operator-readable source label</param>
        /// <param name="sessionId">terminal session id, empty by default</param>
        /// <param name="peerId">requesting browser PeerId</param>
        /// <param name="siteId">requesting browser SiteId</param>
        /// <param name="endpointUser">target user's username</param>
        /// <param name="endpointHost">target machine name</param>
        /// <param name="clientVersion">client version</param>
        /// <param name="userAgent">best-effort user agent</param>
        /// <param name="clock">injectable UTC clock for tests</param>
        public RemoteControlAuditLogger(
            IRemoteControlAuditTransport transport,
            string adminName,
            string adminRole,
            string requestId,
            string sourceKind,
            string sourceTitle,
            string sessionId = "",
            string? peerId = null,
            string? siteId = null,
            string endpointUser = "",
            string endpointHost = "",
            string? clientVersion = null,
            string? userAgent = null,
            Func<DateTime>? clock = null)
        {
            // Only the transport is required; every other argument may be null.
            _transport = transport ?? throw new ArgumentNullException(nameof(transport));
            _clock = clock ?? (() => DateTime.UtcNow);
            _startUtc = _clock();
            _adminName = adminName ?? "";
            // adminRole, peerId, siteId, clientVersion and userAgent keep a null, which appears as
            // JSON null in grant_open. The other strings become empty.
            _adminRole = adminRole;
            _requestId = requestId ?? "";
            _sourceKind = sourceKind ?? "";
            _sourceTitle = sourceTitle ?? "";
            _sessionId = sessionId ?? "";
            _peerId = peerId;
            _siteId = siteId;
            _endpointUser = endpointUser ?? "";
            _endpointHost = endpointHost ?? "";
            _clientVersion = clientVersion;
            _userAgent = userAgent;
            // Computed once from the construction time, so every line of this grant goes to the
            // same file.
            _filename = BuildFilename(_startUtc, _adminName, _requestId);
        }

        /// <summary>
        /// Filename used by this grant's audit file at the gateway. Stable across OpenGrant/StateChange/Close
        /// calls; callers can resolve a frame back to the on-disk audit log via this value alone.
        /// </summary>
        public string Filename => _filename;

        /// <summary>UTC time this grant's audit logger was constructed — the moment the lifetime window opened.</summary>
        public DateTime StartUtc => _startUtc;

        /// <summary>
        /// internal so tests can drive the filename shape (timestamp format, sanitization,
        /// fixed-length requestId fragment) without standing up a logger.
        /// </summary>
        internal static string BuildFilename(DateTime startUtc, string? adminName, string? requestId)
        {
            var ts = startUtc.ToString("yyyyMMddTHHmmssZ", CultureInfo.InvariantCulture);
            // Characters other than letters, digits, underscore and hyphen are removed; for
            // example, "a.b c" becomes "abc".
            var sanitizedAdmin = Regex.Replace(adminName ?? "", "[^A-Za-z0-9_-]", "");
            if (string.IsNullOrEmpty(sanitizedAdmin)) sanitizedAdmin = "unknown";
            var sanitizedReqId = Regex.Replace(requestId ?? "", "[^A-Za-z0-9_-]", "");
            // Sanitizing happens before truncation, so the fragment is the first 8 surviving
            // characters. A shorter id is kept whole and may be empty.
            var reqFragment = sanitizedReqId.Length >= 8 ? sanitizedReqId.Substring(0, 8) : sanitizedReqId;
            return $"control-{ts}-{sanitizedAdmin}-{reqFragment}.log";
        }

        #region grant lifecycle

        /// <summary>
        /// First line of the grant audit. Captures the operator's identity + requested source + machine
        /// identity.
        /// </summary>
        public Task OpenGrant()
        {
            // Set before anything is sent, so it records that OpenGrant was called, not that the
            // send succeeded.
            IsGrantOpenedForTesting = true;
            var line = new JObject
            {
                ["t"] = FormatTimestamp(_startUtc),
                ["evt"] = "grant_open",
                ["admin"] = _adminName,
                ["adminRole"] = _adminRole,
                ["requestId"] = _requestId,
                ["sessionId"] = _sessionId,
                ["peerId"] = _peerId,
                ["siteId"] = _siteId,
                ["endpointUser"] = _endpointUser,
                ["endpointHost"] = _endpointHost,
                ["sourceKind"] = _sourceKind,
                ["sourceTitle"] = _sourceTitle,
                ["clientVersion"] = _clientVersion,
                ["userAgent"] = _userAgent
            };
            // The log4net line masks identity fields through Desensitizer, while the JSON line
            // sent to the transport carries them as given.
            Log.Info($"[SCREENSHARE] audit grant_open requestId={_requestId} sessionId={_sessionId} " +
                     $"admin={Desensitizer.GetDesenValue(_adminName, false)} adminRole={_adminRole} " +
                     $"siteId={_siteId} peerId={Desensitizer.GetDesenValue(_peerId ?? "", false)} " +
                     $"endpointUser={Desensitizer.GetDesenValue(_endpointUser, false)} " +
                     $"endpointHost={Desensitizer.GetDesenValue(_endpointHost, false)} " +
                     $"sourceKind={_sourceKind} sourceTitle={Desensitizer.GetDesenValue(_sourceTitle, false)} " +
                     $"clientVersion={_clientVersion} userAgent={Desensitizer.GetDesenValue(_userAgent ?? "", false)}");
            // The send task is returned to the caller, which owns awaiting it and handling any
            // failure.
            return _transport.SendOpen(new RemoteControlAuditOpenData
            {
                Filename = _filename,
                RequestId = _requestId,
                JsonLine = line.ToString(Newtonsoft.Json.Formatting.None)
            });
        }

        /// <summary>
        /// Records a controller-driven state change. (from, to, reason) is the audit core spec - keep these
        /// values un-renamed across this logger and the gateway appender so the round-trip is grep-verifiable.
        /// </summary>
        public Task RecordStateChange(string fromState, string toState, string reason)
        {
            StateChangeCallsForTesting.Add((fromState, toState, reason));
            Interlocked.Increment(ref _stateChangeCount);
            var line = new JObject
            {
                ["t"] = FormatTimestamp(_clock()),
                ["evt"] = "state_change",
                ["requestId"] = _requestId,
                ["sessionId"] = _sessionId,
                // Core audit state triple.
                ["from"] = fromState,
                ["to"] = toState,
                ["reason"] = reason
            };
            Log.Info($"[SCREENSHARE] audit state_change requestId={_requestId} sessionId={_sessionId} " +
                     $"from={fromState} to={toState} reason={reason}");
            // State transitions are rare operator events - force a flush so a host crash right after a transition
            // cannot lose the lifecycle anchor line.
            return _transport.SendLine(new RemoteControlAuditLineData
            {
                Filename = _filename,
                RequestId = _requestId,
                JsonLine = line.ToString(Newtonsoft.Json.Formatting.None),
                ForceFlush = true
            });
        }

        /// <summary>
        /// Records one drop_summary line. Counts is a bounded map of reason -> count for one window.
        /// A null map, or one without positive counts, is a no-op so callers can pass an empty tick
        /// without a write.
        /// </summary>
        public Task RecordDropSummary(IReadOnlyDictionary<string, int>? counts)
        {
            // Zero and negative counts are dropped; if nothing positive remains, no log line is
            // written and no transport call is made.
            if (counts == null) return Task.CompletedTask;
            var countsObj = new JObject();
            foreach (var kvp in counts)
                if (kvp.Value > 0) countsObj[kvp.Key] = kvp.Value;
            if (countsObj.Count == 0) return Task.CompletedTask;
            var line = new JObject
            {
                ["t"] = FormatTimestamp(_clock()),
                ["evt"] = "drop_summary",
                ["requestId"] = _requestId,
                ["sessionId"] = _sessionId,
                ["windowMs"] = DropSummaryWindowMs,
                ["counts"] = countsObj
            };
            Log.Info($"[SCREENSHARE] audit drop_summary requestId={_requestId} sessionId={_sessionId} " +
                     $"counts={countsObj.ToString(Newtonsoft.Json.Formatting.None)}");
            // ForceFlush stays false here, unlike for state changes, because these lines can
            // arrive once a second.
            return _transport.SendLine(new RemoteControlAuditLineData
            {
                Filename = _filename,
                RequestId = _requestId,
                JsonLine = line.ToString(Newtonsoft.Json.Formatting.None),
                ForceFlush = false
            });
        }

        /// <summary>
        /// Closes this grant's audit record. The endReason captures why the grant ended. duration_ms is the
        /// grant lifetime. Also writes the per-grant drop tally and state-change count so the grant_close line
        /// summarizes the whole grant.
        /// </summary>
        public Task CloseGrant(string endReason)
        {
            LastCloseReasonForTesting = endReason;
            var now = _clock();
            // Clamped so a clock that moved backwards gives 0 rather than a negative duration.
            var durationMs = (long)Math.Max(0, (now - _startUtc).TotalMilliseconds);
            // Snapshot the per-grant drop tally + state-change count under the same lock that the hot path
            // mutates the tally under, so the grant_close payload is internally consistent.
            var totalsObj = new JObject();
            int stateChangeSnapshot;
            lock (_bucketLock)
            {
                foreach (var kvp in _dropTotals)
                    totalsObj[kvp.Key] = kvp.Value;
                stateChangeSnapshot = _stateChangeCount;
            }
            var line = new JObject
            {
                ["t"] = FormatTimestamp(now),
                ["evt"] = "grant_close",
                ["requestId"] = _requestId,
                ["sessionId"] = _sessionId,
                ["duration_ms"] = durationMs,
                ["endReason"] = endReason ?? "",
                ["stateChanges"] = stateChangeSnapshot,
                ["dropTotals"] = totalsObj
            };
            Log.Info($"[SCREENSHARE] audit grant_close requestId={_requestId} sessionId={_sessionId} " +
                     $"duration_ms={durationMs} endReason={endReason} stateChanges={stateChangeSnapshot} " +
                     $"dropTotals={totalsObj.ToString(Newtonsoft.Json.Formatting.None)}");
            return _transport.SendClose(new RemoteControlAuditCloseData
            {
                Filename = _filename,
                RequestId = _requestId,
                JsonLine = line.ToString(Newtonsoft.Json.Formatting.None)
            });
        }

        // Hot path: the per-event drop handler never touches the transport; drop_summary writes happen on the
        // 1s timer tick.

        /// <summary>
        /// Attaches an injector's per-event drop signal (called once during grant setup). The hot path
        /// (OnInjectorPerEventDrop) is a single lock-protected dictionary tick per drop event. The 1s
        /// drop-summary timer copies and clears the bucket, and emits one summary line through the transport.</summary>
        public void AttachInjector(IRemoteInputDropSource injector)
        {
            // Ignored for a null injector or after Dispose, so a disposed logger never starts
            // counting or starts a timer.
            if (injector == null || _disposed) return;
            _attachedInjector = injector;
            _attachedInjector.PerEventDrop += OnInjectorPerEventDrop;
            // Only start the drop-summary timer when a UI Dispatcher is available. Headless / test contexts
            // leave it null and the per-event tick still happens through OnInjectorPerEventDrop, so unit
            // tests observe the per-grant drop counter via dropTotals on grant_close without standing up
            // the timer.
            if (BaseCommand.Dispatcher != null)
                _dropSummaryTimer = new Timer(_ => FlushDropBucket(), null, DropSummaryWindowMs, DropSummaryWindowMs);
        }

        private void OnInjectorPerEventDrop(object? sender, PerEventDropEventArgs? e)
        {
            // A null argument or an empty reason is not counted.
            if (_disposed || string.IsNullOrEmpty(e?.Reason)) return;
            lock (_bucketLock)
            {
                // TryGetValue leaves cur at 0 for a new reason, so the first drop stores 1.
                _dropBucket.TryGetValue(e.Reason, out var cur);
                _dropBucket[e.Reason] = cur + 1;
                _dropTotals.TryGetValue(e.Reason, out var total);

                // Running per-grant total - independent of window flushes so grant_close can summarize the
                // entire grant lifetime even when a tiny grant ends before the first 1s tick fires.
                _dropTotals[e.Reason] = total + 1;
            }
        }

        private void FlushDropBucket()
        {
            Dictionary<string, int>? snapshot;
            lock (_bucketLock)
            {
                // An empty window emits nothing, so idle grants write no drop_summary lines.
                if (_dropBucket.Count == 0) return;
                // Copy and clear happen under one lock, so each drop lands in exactly one window
                // and is neither lost between copy and clear nor counted twice.
                snapshot = new Dictionary<string, int>(_dropBucket, StringComparer.Ordinal);
                _dropBucket.Clear();
            }
            // The returned task is discarded, so this catch sees only exceptions raised before
            // RecordDropSummary returns. Counts taken from the bucket are not restored on failure
            // but still appear in dropTotals on grant_close.
            try
            {
                // Invoking RecordDropSummary with the already-detached snapshot lets it do its JSON-encoding
                // without holding the lock the hot-path handler also takes.
                _ = RecordDropSummary(snapshot);
            }
            catch (Exception ex)
            {
                // Audit log loss must never poison the grant lifetime - log only.
                Log.Warn($"[SCREENSHARE] Audit drop_summary flush failed: {ex.Message}");
            }
        }

        // Directly invoke the timer callback's body for tests without needing to wait 1s of wall-clock. Allows
        // the audit tests to confirm the flush path drains the bucket into the recorder.
        internal void FireDropSummaryTickForTesting() => FlushDropBucket();

        // Adds a drop to the window bucket and the per-grant running tally so a test can verify the
        // grant_close payload reflects every drop that occurred.
        internal void AddDropForTesting(string reason)
        {
            if (string.IsNullOrEmpty(reason)) return;
            lock (_bucketLock)
            {
                _dropBucket.TryGetValue(reason, out var cur);
                _dropBucket[reason] = cur + 1;
                _dropTotals.TryGetValue(reason, out var total);
                _dropTotals[reason] = total + 1;
            }
        }

        #endregion grant lifetime

        #region hot-path audit

        public void Dispose()
        {
            // Dispose is idempotent. It does not call CloseGrant, and drops in the current window
            // are not flushed, though they remain in the totals.
            if (_disposed) return;
            _disposed = true;
            IsDisposedForTesting = true;
            // A timer callback already running may still complete after this.
            _dropSummaryTimer?.Dispose();
            _dropSummaryTimer = null;
            if (_attachedInjector != null)
            {
                // Unsubscribing stops counting; the handler also checks _disposed for drops raised
                // concurrently.
                _attachedInjector.PerEventDrop -= OnInjectorPerEventDrop;
                _attachedInjector = null;
            }
        }

        #endregion hot-path audit

        #region helpers

        /// <summary>
        /// Millisecond precision with a literal Z. The value is not converted, so callers pass UTC,
        /// which the default clock provides.
        /// </summary>
        private static string FormatTimestamp(DateTime utc) =>
            utc.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);

        private static readonly ILog Log = LogManager.GetLogger("screen-share", "screen-share");
        #endregion helpers
    }
}
