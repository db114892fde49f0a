using log4net;

namespace MELRAVAN.Platform.Linux.Common.ScreenShare
{
    /// <summary>
    /// The portal capture producer's live session for this process - at most ONE. A new
    /// session replaces the previous one, and a capture can only clear its own session.
    /// </summary>
    internal static class PortalActiveSession
    {
        private static readonly ILog Log = LogManager.GetLogger("screen-share", "screen-share");

        private static readonly object Gate = new object();
        /// <summary>
        /// All five fields are read and written only under Gate, so a reader never sees a session
        /// paired with another session's geometry.
        /// </summary>
        private static IPortalCaptureSession _current;
        // The current session's capture size, set together with the session and cleared with it.
        private static (int Width, int Height)? _currentInputSize;
        private static WindowContentBounds? _currentContentBounds;
        private static WindowContentBounds? _currentViewerFrame;

        /// <summary>The live session, or null while there is none.</summary>
        public static IPortalCaptureSession Current
        {
            get
            {
                lock (Gate)
                {
                    return _current;
                }
            }
        }

        public static (int Width, int Height)? CurrentInputSize
        {
            get
            {
                lock (Gate)
                {
                    return _currentInputSize;
                }
            }
        }

        /// <summary>The live viewer window's content rectangle on the captured desktop,
        /// when one is known; else null.</summary>
        public static WindowContentBounds? CurrentContentBounds
        {
            get
            {
                lock (Gate)
                {
                    return _currentContentBounds;
                }
            }
        }

        /// <summary>The viewer's frame (titlebar-inclusive outer extent), when known;
        /// else null.</summary>
        public static WindowContentBounds? CurrentViewerFrame
        {
            get
            {
                lock (Gate)
                {
                    return _currentViewerFrame;
                }
            }
        }

        /// <summary>
        /// The current session adopts a viewer frame resolved after Set; no-op while there
        /// is no session.
        /// </summary>
        public static void UpdateViewerFrame(WindowContentBounds viewerFrame)
        {
            lock (Gate)
            {
                // Without this guard, a late update after Clear would leave geometry behind with
                // no session to go with it.
                if (_current == null)
                    return;
                _currentViewerFrame = viewerFrame;
            }
        }

        /// <summary>
        /// The current session adopts content bounds resolved (or lost) after Set; null goes
        /// back to "unknown". No-op while there is no session.
        /// </summary>
        public static void UpdateContentBounds(WindowContentBounds? contentBounds)
        {
            lock (Gate)
            {
                if (_current == null)
                    return;
                _currentContentBounds = contentBounds;
            }
        }

        /// <summary>
        /// Publishes the new current session. A previous one - only possible when a stale
        /// capture ended without clearing itself - is replaced with a warning.
        /// </summary>
        public static void Set(
            IPortalCaptureSession session,
            (int Width, int Height)? inputSize = null,
            WindowContentBounds? contentBounds = null,
            WindowContentBounds? viewerFrame = null)
        {
            lock (Gate)
            {
                // The geometry is replaced even when the same session is set again. Arguments that
                // are left out reset it to null.
                _currentInputSize = inputSize;
                _currentContentBounds = contentBounds;
                _currentViewerFrame = viewerFrame;
                // Setting the same session again is silent; only a different, uncleared session
                // triggers the warning.
                if (_current != null && !ReferenceEquals(_current, session))
                    Log.Warn("[SCREENSHARE] Replacing an active portal session that was never cleared");
                _current = session;
            }
        }

        /// <summary>Clears the session iff it is still this capture's own session - a stale capture
        ///  must not clear its successor's session or its geometry.</summary>
        public static void Clear(IPortalCaptureSession session)
        {
            lock (Gate)
            {
                // Reference equality ties the clear to the exact session object, so a capture that
                // holds an older session clears nothing.
                if (ReferenceEquals(_current, session))
                {
                    _current = null;
                    _currentInputSize = null;
                    _currentContentBounds = null;
                    _currentViewerFrame = null;
                }
            }
        }

        /// <summary>Test hook - never called in the product path.</summary>
        internal static void ResetForTesting()
        {
            lock (Gate)
            {
                _current = null;
                _currentInputSize = null;
                _currentContentBounds = null;
                _currentViewerFrame = null;
            }
        }
    }
}
