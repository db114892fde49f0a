using System;
using System.Threading;

namespace MELRAVAN.Common.ScreenShare
{
    /// <summary>
    /// Session-scoped single-shot terminal-event latch + grace-timer orchestrator.
    ///
    /// Owns the per-session invariants the screen-share pipelines need to enforce:
    ///   - exactly one SessionEnded (or Revoked) per session,
    ///   - carrying the session's id, of the session's own type,
    ///   - armed on transport disconnect, cancelled on reconnect,
    ///   - suppressed after a terminal has already been raised.
    /// The per-session data each consumer keeps next to the latch is the
    /// active session id (stamped here), so ownership is compare-and-clear:
    /// a straggler handler for a NON-active session can't tear the next
    /// session down. Everything else — which events fire, who stops media —
    /// stays at the call site, because the terminal events' types and
    /// payloads legitimately differ per platform and per scenario.
    /// </summary>
    internal sealed class SessionEndLatch
    {
        /// <summary>
        /// Shared logger name, so latch lines go to the same screen-share log as the peer
        /// connection.
        /// </summary>
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger("screen-share", "screen-share");

        private readonly object _lock = new object();
        private readonly string _logPrefix;
        private readonly Func<int> _getGraceSeconds;
        private readonly Action _clearExtraStateUnderLock;

        /// <summary>
        /// Non-null exactly while a grace wait is pending; each clear path disposes the timer and
        /// nulls it together.
        /// </summary>
        private Timer _disconnectGraceTimer;
        /// <summary>
        /// Reset only by SetActiveSession, so after a terminal no grace can be armed until a new
        /// session is stamped.
        /// </summary>
        private bool _sessionEndRaised;
        private string _activeSessionId;

        /// <param name="logPrefix">Platform log tag used by the latch's debug logs.</param>
        /// <param name="getGraceSeconds">Grace window in seconds, read when the
        /// timer is armed.</param>
        /// <param name="clearExtraStateUnderLock">Optional per-platform per-session
        /// state to null out while the lock is held.</param>
        public SessionEndLatch(
            string logPrefix,
            Func<int> getGraceSeconds,
            Action clearExtraStateUnderLock = null)
        {
            _logPrefix = logPrefix;
            _getGraceSeconds = getGraceSeconds;
            _clearExtraStateUnderLock = clearExtraStateUnderLock ?? (() => { });
        }

        /// <summary>True while a grace timer is pending for the active session.</summary>
        public bool IsGraceArmed
        {
            get { lock (_lock) return _disconnectGraceTimer != null; }
        }

        /// <summary>Current active session id, or null.</summary>
        public string ActiveSessionId
        {
            get { lock (_lock) return _activeSessionId; }
        }

        /// <summary>
        /// Start-of-session stamp. Resets the latch AND stamps the new id.
        /// Call right after the consumer's own per-session init (inside the
        /// consumer's lock), under the same lock so the state changes can't
        /// interleave.
        /// </summary>
        public void SetActiveSession(string sessionId)
        {
            lock (_lock)
            {
                // Re-arms the latch for a new session. Any old grace timer is disposed here; a
                // callback already queued still carries the old id and fails TryRaiseSessionEnd's
                // id check.
                _disconnectGraceTimer?.Dispose();
                _disconnectGraceTimer = null;
                _sessionEndRaised = false;
                _activeSessionId = sessionId;
            }
        }

        /// <summary>
        /// Explicit end of the CURRENTLY ACTIVE session (operator stop,
        /// duration expiry): only acts when sessionId matches the active id,
        /// in which case the consumer's session state is cleared too. A
        /// straggler carrying a stale id asking for a NON-active session to
        /// end must not tear down whatever session is running now.
        /// </summary>
        public bool TryClearActiveSession(string sessionId)
        {
            lock (_lock)
            {
                if (!string.Equals(_activeSessionId, sessionId, StringComparison.Ordinal))
                    return false;

                // Unlike TryRaiseSessionEnd, the latch is not set, so a later TryRaiseSessionEnd
                // for this id fails only through the id mismatch.
                _activeSessionId = null;
                _clearExtraStateUnderLock();

                // Disposing stops future firings, but a callback already queued can still run; it
                // carries the old id and is rejected later.
                _disconnectGraceTimer?.Dispose();
                _disconnectGraceTimer = null;
                return true;
            }
        }

        /// <summary>
        /// Apply mutations to consumer state that is protected by the
        /// latch's per-session lock together with the latch-owned fields
        /// (e.g. SessionEnd's extra-state clear under the same lock).
        /// </summary>
        public void MutateUnderLock(Action mutator)
        {
            lock (_lock)
            {
                // The mutator runs while the latch lock is held. It must not call back into the
                // latch from another thread, and should stay short, since every latch query waits
                // on it.
                mutator();
            }
        }

        /// <summary>
        /// Transport just lost the session: arm a one-shot grace timer that
        /// invokes <paramref name="onExpired"/> with the session id it was
        /// armed for. No-op once the session has terminated, has no active id,
        /// or a grace timer is already armed.
        /// </summary>
        public bool ArmGrace(Action<string> onExpired)
        {
            string sessionId;
            lock (_lock)
            {
                if (_sessionEndRaised)
                {
                    Log.Debug("[SCREENSHARE] " + _logPrefix + ": skip arming disconnect grace - session already raised terminal");
                    return false;
                }
                if (string.IsNullOrEmpty(_activeSessionId))
                {
                    Log.Debug("[SCREENSHARE] " + _logPrefix + ": skip arming disconnect grace - no active session");
                    return false;
                }
                if (_disconnectGraceTimer != null)
                {
                    Log.Debug($"[SCREENSHARE] {_logPrefix}: disconnect grace already armed for session {_activeSessionId} - skipping rearm");
                    return false;
                }
                // Captured inside the lock so the callback reports the id it was armed for, even
                // if a new session has started by then.
                sessionId = _activeSessionId;

                // The provider is called inside the lock and must not take the latch lock from
                // another thread. Zero fires at once; a negative value makes the Timer constructor
                // throw.
                int graceSeconds = _getGraceSeconds();
                Log.Info($"[SCREENSHARE] {_logPrefix}: arming {graceSeconds}s disconnect grace for session {sessionId}");
                // The callback runs on a thread-pool thread with no lock held; onExpired should
                // pass the id to TryRaiseSessionEnd, not end the session unconditionally.
                _disconnectGraceTimer = new Timer(_ => onExpired(sessionId), null, graceSeconds * 1000, Timeout.Infinite);
                return true;
            }
        }

        /// <summary>Transport recovered: disarm the grace timer if armed.</summary>
        public void CancelGrace()
        {
            lock (_lock)
            {
                _disconnectGraceTimer?.Dispose();
                _disconnectGraceTimer = null;
            }
        }

        /// <summary>
        /// Latch a session-end intent. Returns true only if <paramref name="sessionId"/>
        /// is non-empty, has not raised a terminal yet, AND still matches the
        /// active session id. On success the latch is set and the active id
        /// cleared atomically; the consumer fires its terminal event and stops
        /// media only when this returns true.
        ///
        /// The id-match guard closes the cross-session race where a straggler
        /// trigger (in-flight revoke ack, offered-timeout, grace expiry) lands
        /// after the operator's old session is already gone AND a new session
        /// is active, so the straggler can't end the new session.
        /// </summary>
        public bool TryRaiseSessionEnd(string sessionId)
        {
            lock (_lock)
            {
                // Null and "" both count as empty, so an id-less trigger never matches when no
                // session is active (_activeSessionId null).
                if (string.IsNullOrEmpty(sessionId))
                {
                    Log.Debug("[SCREENSHARE] " + _logPrefix + ": RaiseSessionEndOnce no-op - empty sessionId");
                    return false;
                }
                if (_sessionEndRaised)
                {
                    Log.Debug("[SCREENSHARE] " + _logPrefix + ": RaiseSessionEndOnce no-op - latch already set for session " + sessionId);
                    return false;
                }
                if (!string.Equals(sessionId, _activeSessionId, StringComparison.Ordinal))
                {
                    Log.Debug($"[SCREENSHARE] {_logPrefix}: RaiseSessionEndOnce no-op - stale sessionId {sessionId} does not match active {_activeSessionId ?? "<none>"}");
                    return false;
                }

                // Set before the clear callback runs, so a re-entrant call on this thread from
                // _clearExtraStateUnderLock sees the latch already set.
                _sessionEndRaised = true;
                _activeSessionId = null;
                _clearExtraStateUnderLock();

                _disconnectGraceTimer?.Dispose();
                _disconnectGraceTimer = null;
                return true;
            }
        }
    }
}
