/*
 * Runs one Linux screen-share capture. StartAsync takes the portal session for the source's node,
 * resolves an H.264 encoder, opens PipeWire descriptors and starts the encode pipeline off the
 * caller's thread. Once the pipeline is running it arms a frame-flow watchdog and, when the cursor
 * side-car started, a cursor pump. Encoded frames arrive on the pipeline's streaming thread
 * through OnFrameEncoded, which stamps a count and a time that the watchdog timer reads to report
 * missing first frames, stalls and resumes. Stop latches _stopped, detaches handlers, moves native
 * resources out of the fields and hands them to a release action.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using Microsoft.Win32.SafeHandles;
using MELRAVAN.Common.ScreenShare;

namespace MELRAVAN.Platform.Linux.Common.ScreenShare;

// Screen capture on Linux: takes a portal capture session, opens its PipeWire remote and feeds it into a GStreamer H.264 encode pipeline, watching frame flow and optionally compositing the cursor.
internal sealed class LinuxScreenCapturePipeline : IScreenCapturePipeline
{
    private static readonly ILog Log = LogManager.GetLogger("screen-share", "screen-share");

    // A source that has produced no frame for this long is reported as stalled; the session continues.
    internal static readonly TimeSpan StallThreshold = TimeSpan.FromSeconds(15);

    // How long after start the first frame may take before the watchdog reports it missing.
    internal static readonly TimeSpan FirstFrameDeadline = TimeSpan.FromSeconds(8);

    /// <summary>
    /// Period and first delay of the default watchdog timer built in the constructor; each tick
    /// runs OnWatchdogTick.
    /// </summary>
    private static readonly TimeSpan WatchdogInterval = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Receives source.Handle; a null result makes StartAsync return false before any descriptor is
    /// opened.
    /// </summary>
    private readonly Func<long, IPortalCaptureSession?> _takeSession;
    private readonly Func<GstH264Encoder?> _resolveEncoder;
    private readonly Func<GstH264Encoder, IEncodePipeline> _createPipeline;
    /// <summary>
    /// One clock stamps frames and also evaluates the watchdog, so a test clock controls both sides
    /// of the stall arithmetic.
    /// </summary>
    private readonly Func<DateTime> _utcNow;
    /// <summary>
    /// Given the tick action, returns the handle that StopFrameFlowWatchdog disposes to end the
    /// ticks.
    /// </summary>
    private readonly Func<Action, IDisposable> _scheduleWatchdog;
    /// <summary>
    /// Set as soon as the session is taken, so any later failure's Stop can unhook Closed and close
    /// it.
    /// </summary>
    private IPortalCaptureSession? _session;
    /// <summary>
    /// The raw number of this descriptor goes into the pipewiresrc description; the handle stays
    /// open until the release action disposes it.
    /// </summary>
    private SafeFileHandle? _pipeWireFd;
    // A second PipeWire descriptor, used for restarting the source of a window or GPU-scaled session.
    private SafeFileHandle? _sparePipeWireFd;
    /// <summary>
    /// Receives the node id cast unchecked to uint.
    /// </summary>
    private readonly Func<uint, ICursorSideCar> _createCursorSideCar;
    private ICursorSideCar? _cursorSideCar;
    /// <summary>
    /// Created only after the encode pipeline started with compositing on; each tick runs
    /// PumpCursor.
    /// </summary>
    private Timer? _cursorPump;
    private bool _cursorSourceIsWindow;
    /// <summary>
    /// Latch so the cursor scale is logged once per instance.
    /// </summary>
    private bool _loggedCursorScale;
    /// <summary>
    /// Null before start and after Stop, which turns SetTier, ForceKeyframe, the cursor pump and
    /// the buffer-count read into no-ops.
    /// </summary>
    private IEncodePipeline? _encode;
    /// <summary>
    /// Set only by Stop and never reset, so afterwards the watchdog returns Healthy and stop
    /// reports are dropped.
    /// </summary>
    private bool _stopped;
    private readonly Action<Action> _runRelease;
    private bool _disposed;

    // Stamped by the encode pipeline's streaming thread; the watchdog timer only reads them.
    private long _frameCount;
    /// <summary>
    /// DateTime ticks of the last encoded frame; written with Interlocked.Exchange and read with
    /// Interlocked.Read because it is a 64-bit value shared across threads.
    /// </summary>
    private long _lastFrameTicksUtc;
    /// <summary>
    /// Set when the watchdog is armed, so the first-frame deadline runs from a successful Start and
    /// not from entry to StartAsync.
    /// </summary>
    private DateTime _startedUtc;
    private IDisposable? _watchdog;
    /// <summary>
    /// True while flow is reported as not flowing. The NoFirstFrame and FirstFrameNotDelivered
    /// paths also set it, so the first frame that follows yields Resumed.
    /// </summary>
    private bool _flowStalled;
    // Latched so the missing-first-frame verdict is reported once.
    private bool _noFirstFrameReported;
    // Latched like _noFirstFrameReported: the source delivered buffers, but no frame reached the encoder by the deadline.
    private bool _sourceComposedReported;

    /// <summary>
    /// Wires the portal broker, the encoder catalog and a GStreamer-backed adapter; the remaining
    /// seams take the constructor's defaults.
    /// </summary>
    public LinuxScreenCapturePipeline() : this(
        takeSession: PortalSessionBroker.Take,
        resolveEncoder: GstH264EncoderCatalog.Resolve,
        createPipeline: static encoder => new GstEncodePipelineAdapter(new GstEncodePipeline(encoder)))
    {
    }

    // Test seam - the portal session, encoder resolver, pipeline, clock, watchdog timer, release thread and cursor side-car are all injectable.
    internal LinuxScreenCapturePipeline(
        Func<long, IPortalCaptureSession?> takeSession,
        Func<GstH264Encoder?> resolveEncoder,
        Func<GstH264Encoder, IEncodePipeline> createPipeline,
        Func<DateTime>? utcNow = null,
        Func<Action, IDisposable>? scheduleWatchdog = null,
        Action<Action>? runRelease = null,
        Func<uint, ICursorSideCar>? createCursorSideCar = null)
    {
        _takeSession = takeSession;
        _resolveEncoder = resolveEncoder;
        _createPipeline = createPipeline;
        // Defaults: the system UTC clock, a System.Threading.Timer with WatchdogInterval as both
        // delay and period, the background release thread, and a CursorMetaSideCar built with
        // false.
        _utcNow = utcNow ?? (static () => DateTime.UtcNow);
        _scheduleWatchdog = scheduleWatchdog ?? (static tick => new Timer(_ => tick(), null, WatchdogInterval, WatchdogInterval));
        _runRelease = runRelease ?? StartReleaseThread;
        _createCursorSideCar = createCursorSideCar ?? (static nodeId => new CursorMetaSideCar(nodeId, false));
    }

    // Native teardown runs on its own background thread so the caller never waits on it.
    private static void StartReleaseThread(Action release)
    {
        // As a background thread it does not keep the process alive at exit.
        new Thread(() => release())
        {
            IsBackground = true,
            Name = "screenshare-capture-release",
        }.Start();
    }

    /// <summary>
    /// Raised synchronously on the encode pipeline's streaming thread, so subscribers run there
    /// too.
    /// </summary>
    public event Action<byte[]>? FrameEncoded;
    /// <summary>
    /// Raised for a portal close or a self-initiated encode stop, never after this instance's Stop.
    /// </summary>
    public event EventHandler<ScreenCaptureStopCause>? CaptureStopped;
    /// <summary>
    /// False after a stall or an undelivered first frame, true on the transition back to flowing.
    /// </summary>
    public event EventHandler<bool>? FrameFlowChanged;
    /// <summary>
    /// Raised when no frame and no source buffer arrived by FirstFrameDeadline; the latch limits it
    /// to once.
    /// </summary>
    public event EventHandler? NoContent;

    /// <summary>
    /// Returns true only when every step through encode.Start succeeds. Each failure path calls
    /// Stop, which releases whatever was already acquired, and returns false; exceptions are caught
    /// below and also become false.
    /// </summary>
    public async Task<bool> StartAsync(ScreenShareSource source, QualityTierConfig initialTier)
    {
        try
        {
            IPortalCaptureSession? session = _takeSession(source.Handle);
            if (session == null)
            {
                Log.Warn($"[SCREENSHARE] No live portal session for node {source.Handle} - aborting capture start");
                return false;
            }

            _session = session;
            // Hooked before any await, so a portal close during startup is reported; Stop unhooks
            // it.
            session.Closed += OnSessionClosed;

            GstH264Encoder? encoder = _resolveEncoder();
            if (encoder == null)
            {
                // A null encoder is not logged here; Stop still closes the already-taken session.
                Stop();
                return false;
            }

            try
            {
                _pipeWireFd = await session.OpenPipeWireRemoteAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log.Error($"[SCREENSHARE] OpenPipeWireRemote failed: {ex.Message}", ex);
                Stop();
                return false;
            }
            if (_pipeWireFd == null || _pipeWireFd.IsInvalid)
            {
                Log.Error("[SCREENSHARE] Portal returned no usable PipeWire descriptor");
                Stop();
                return false;
            }

            // Handlers are attached before Start, so frames produced during startup are already
            // counted and forwarded.
            IEncodePipeline encode = _createPipeline(encoder);
            encode.FrameEncoded += OnFrameEncoded;
            encode.Stopped += OnEncodeStopped;
            encode.ContentBoundsChanged += OnContentBoundsChanged;
            encode.ViewerFrameChanged += OnViewerFrameChanged;
            _encode = encode;

            // For example, descriptor 57 on node 42 gives "pipewiresrc fd=57 path=42
            // do-timestamp=true". DangerousGetHandle leaves ownership with _pipeWireFd.
            string sourceDescription = BuildSourceDescription(_pipeWireFd.DangerousGetHandle().ToInt64(), source.Handle);

            bool isWindowSource = source.Kind == ScreenShareSourceKind.Window;
            // GPU scaling is only considered for non-window sources, and a window source never
            // takes that path.
            bool useGpuScale = !isWindowSource && GstEncodePipeline.CanUseGpuScale(encoder, GstInterop.HasElementFactory);
            if (isWindowSource || useGpuScale)
            {
                // A failure here is not fatal: it is logged, and reopenSource stays null.
                try { _sparePipeWireFd = await session.OpenPipeWireRemoteAsync().ConfigureAwait(false); }
                catch (Exception ex)
                {
                    Log.Warn($"[SCREENSHARE] Could not open a second PipeWire descriptor, so {(isWindowSource ? "the window's black padding will be encoded and sent" : "this session keeps the software convert+scale")}: {ex.Message}", ex);
                }
            }
            // Null when no usable second descriptor came back.
            Func<string>? reopenSource = _sparePipeWireFd is { IsInvalid: false } spare
                ? () => BuildSourceDescription(spare.DangerousGetHandle().ToInt64(), source.Handle)
                : null;
            // The side-car opens its own descriptor. It must run before Start because its result
            // becomes the compositeCursor argument.
            bool compositeCursor = await StartCursorSideCarAsync(session, source, isWindowSource).ConfigureAwait(false);
            // Start blocks, so it runs off the caller's thread.
            bool started = await Task.Run(() => encode.Start(
                sourceDescription,
                initialTier,
                isWindowSource: isWindowSource,
                reopenSource: reopenSource,
                compositeCursor: compositeCursor)).ConfigureAwait(false);
            // A false start goes through Stop, which also disposes the side-car started above.
            if (!started)
            {
                Log.Error("[SCREENSHARE] Encode pipeline failed to start");
                Stop();
                return false;
            }

            // Armed only once Start has committed.
            StartFrameFlowWatchdog();
            if (compositeCursor)
            {
                StartCursorPump();
            }

            // Publishes the session and its negotiated geometry; Stop clears the entry, and the
            // two handlers below keep it current.
            PortalActiveSession.Set(session, encode.NegotiatedSourceSize, encode.DetectedContentBounds, encode.ViewerFrame);
            Log.Info($"[SCREENSHARE] Linux capture started: node={source.Handle}, kind={source.Kind}, " +
                     $"remoteDesktop={session.RemoteDesktopEnabled}, tier={initialTier.Fps}fps/{initialTier.Bps}bps");
            return true;
        }
        catch (Exception ex)
        {
            // Reached by an exception from any step, including _takeSession, the encoder resolver,
            // the pipeline factory or Start.
            Log.Error($"[SCREENSHARE] Linux capture start failed: {ex.Message}", ex);
            Stop();
            return false;
        }
    }

    // Returns whether the composite cursor side-car actually started.
    private async Task<bool> StartCursorSideCarAsync(IPortalCaptureSession session, ScreenShareSource source, bool isWindowSource)
    {
        // Only a session that negotiated the portal's metadata cursor mode (4) has a cursor to place.
        if (session.CursorMode != 4u) return false;

        SafeFileHandle? cursorFd = null;
        try
        {
            cursorFd = await session.OpenPipeWireRemoteAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Log.Warn($"[SCREENSHARE] Could not open a PipeWire descriptor for the cursor side-car, so this session will show no endpoint cursor: {ex.Message}", ex);
            return false;
        }
        if (cursorFd == null || cursorFd.IsInvalid)
        {
            Log.Warn("[SCREENSHARE] No usable descriptor for the cursor side-car - this session will show no endpoint cursor");
            cursorFd?.Dispose();
            return false;
        }

        // The descriptor number is read before the handle is invalidated.
        int fd = (int)cursorFd.DangerousGetHandle().ToInt64();
        // The raw descriptor is handed to the side-car; the SafeHandle no longer owns it.
        cursorFd.SetHandleAsInvalid();
        // After SetHandleAsInvalid, Dispose releases the SafeHandle without closing the
        // descriptor.
        cursorFd.Dispose();

        // The unchecked cast keeps the low 32 bits of the handle, so a node id of 42 stays 42.
        ICursorSideCar sideCar = _createCursorSideCar(unchecked((uint)source.Handle));
        if (!sideCar.Start(fd))
        {
            sideCar.Dispose();
            return false;
        }

        // These fields are set only on success, so the pump and the scale lookup never see a
        // side-car that failed to start.
        _cursorSideCar = sideCar;
        _cursorSourceIsWindow = isWindowSource;
        return true;
    }

    // Roughly 30 Hz.
    private void StartCursorPump()
    {
        // Zero due time gives an immediate first tick; a 33 ms period gives about 30 ticks per
        // second.
        _cursorPump = new Timer(_ => PumpCursor(), null, dueTime: TimeSpan.Zero, period: TimeSpan.FromMilliseconds(33));
    }

    /// <summary>
    /// Runs one pump tick synchronously, without the timer.
    /// </summary>
    internal void PumpCursorForTesting() => PumpCursor();

    /// <summary>
    /// Fields are cleared before disposal, so a tick that reads them afterwards returns at the null
    /// guard.
    /// </summary>
    private void StopCursorPump()
    {
        Timer? cursorPump = _cursorPump;
        _cursorPump = null;
        cursorPump?.Dispose();
        ICursorSideCar? sideCar = _cursorSideCar;
        _cursorSideCar = null;
        sideCar?.Dispose();
    }

    /// <summary>
    /// Reads both fields into locals once per tick. Every early exit after the guard sends a null
    /// rect and sprite rather than leaving the previous placement in the pipeline.
    /// </summary>
    private void PumpCursor()
    {
        try
        {
            ICursorSideCar? sideCar = _cursorSideCar;
            IEncodePipeline? encode = _encode;
            if (sideCar == null || encode == null)
            {
                return;
            }

            if (!sideCar.TryGetReport(out CursorMetaReport report))
            {
                encode.SetCursor(null, null, 0, 0, 0);
                return;
            }

            // The sprite version is passed through with the pixels.
            byte[]? sprite = sideCar.TryGetSprite(out int spriteWidth, out int spriteHeight, out int spriteVersion);
            if (sprite == null)
            {
                encode.SetCursor(null, null, 0, 0, 0);
                return;
            }

            double? frameScale = ResolveCursorFrameScale(encode, report);
            if (frameScale == null)
            {
                // The geometry needed to place the cursor is not known yet.
                encode.SetCursor(null, null, 0, 0, 0);
                return;
            }

            WindowContentBounds viewer = encode.ViewerFrame;
            // Combines the reported position, hotspot, sprite size and scale with the viewer
            // frame; the resulting rect, null or not, goes to the pipeline unchanged.
            CursorSpriteRect? rect = CursorSpritePlacement.Place(
                report.X, report.Y, report.HotspotX, report.HotspotY,
                spriteWidth, spriteHeight, frameScale.Value,
                viewer, viewer.Width, viewer.Height);
            encode.SetCursor(rect, sprite, spriteWidth, spriteHeight, spriteVersion);
        }
        catch (Exception ex)
        {
            // A tick that throws must not take the timer down - the next tick retries.
            Log.Error($"[SCREENSHARE] Cursor pump failed: {ex.Message}", ex);
        }
    }

    // A full-monitor source uses scale 1; a window source derives it from the detected content bounds and the report's crop width.
    private double? ResolveCursorFrameScale(IEncodePipeline encode, CursorMetaReport report)
    {
        // Null means unknown: the bounds are missing or empty, CropWidth is zero or negative, or
        // FrameScaleFromCrop gave no value.
        if (!_cursorSourceIsWindow)
        {
            return 1.0;
        }
        WindowContentBounds? bounds = encode.DetectedContentBounds;
        if (bounds is not { IsEmpty: false } || report.CropWidth <= 0)
        {
            return null;
        }
        double? scale = CursorSpritePlacement.FrameScaleFromCrop(bounds.Value, report.CropWidth);
        // Only a non-null scale is logged, and only the first time.
        if (scale.HasValue && !_loggedCursorScale)
        {
            _loggedCursorScale = true;
            Log.Info($"[SCREENSHARE] Cursor placement: {CursorSpritePlacement.Describe(scale.Value, bounds.Value, report.CropWidth)}");
        }
        return scale;
    }

    /// <summary>
    /// InvariantCulture keeps both numbers as plain digits whatever the thread culture is.
    /// </summary>
    internal static string BuildSourceDescription(long fd, long nodeId) =>
        $"pipewiresrc fd={fd.ToString(CultureInfo.InvariantCulture)} " +
        $"path={nodeId.ToString(CultureInfo.InvariantCulture)} do-timestamp=true";

    /// <summary>
    /// Both calls do nothing when no pipeline is running.
    /// </summary>
    public void SetTier(QualityTierConfig tier) => _encode?.SetTier(tier);
    public void ForceKeyframe() => _encode?.ForceKeyframe();

    /// <summary>
    /// A second call returns at once. Everything up to ReleaseNativeResources runs on the caller's
    /// thread; only disposal is deferred to _runRelease.
    /// </summary>
    public void Stop()
    {
        if (_stopped)
        {
            return;
        }
        _stopped = true;
        // Watchdog and cursor pump stop before _encode is cleared, so no further tick is scheduled
        // against a pipeline being torn down.
        StopFrameFlowWatchdog();
        StopCursorPump();

        IEncodePipeline? encode = _encode;
        _encode = null;
        if (encode != null)
        {
            // A late native thread must not resurrect delivery after the session stopped.
            encode.FrameEncoded -= OnFrameEncoded;
            encode.Stopped -= OnEncodeStopped;
            encode.ContentBoundsChanged -= OnContentBoundsChanged;
            encode.ViewerFrameChanged -= OnViewerFrameChanged;
        }

        // Ownership moves out of the fields here; the release then disposes, in order:
        // 1. the encode pipeline;
        // 2. the PipeWire descriptors;
        // 3. the portal session, whose `Closed` handler is unhooked first.
        SafeFileHandle? fd = _pipeWireFd;
        _pipeWireFd = null;
        SafeFileHandle? spareFd = _sparePipeWireFd;
        _sparePipeWireFd = null;
        IPortalCaptureSession? session = _session;
        _session = null;
        if (session != null)
        {
            session.Closed -= OnSessionClosed;
            // Withdraws the geometry published at the end of StartAsync.
            PortalActiveSession.Clear(session);
        }

        ReleaseNativeResources(encode, fd, spareFd, session);
    }

    private void ReleaseNativeResources(IEncodePipeline? encode, SafeFileHandle? fd, SafeFileHandle? spareFd, IPortalCaptureSession? session)
    {
        // When nothing was acquired, no release action runs, so no release thread is started.
        if (encode == null && fd == null && spareFd == null && session == null)
        {
            return;
        }
        // Each disposal has its own try, so a throw in one still lets the later steps run.
        _runRelease(() =>
        {
            if (encode != null)
            {
                try { encode.Dispose(); }
                catch (Exception ex) { Log.Warn($"[SCREENSHARE] Disposing the encode pipeline threw: {ex.Message}", ex); }
            }
            // The primary descriptor is disposed first, then the spare; null entries are skipped.
            foreach (SafeFileHandle? descriptor in new[] { fd, spareFd })
            {
                if (descriptor != null)
                {
                    try { descriptor.Dispose(); } catch (Exception ex) { Log.Warn($"[SCREENSHARE] Disposing the PipeWire descriptor threw: {ex.Message}"); }
                }
            }
            if (session != null)
            {
                // The task from CloseAsync is discarded, so the release does not wait for the
                // close to finish; only a synchronous throw is caught here.
                try { _ = session.CloseAsync(); }
                catch (Exception ex) { Log.Warn($"[SCREENSHARE] Closing the portal session threw: {ex.Message}", ex); }
            }
        });
    }

    /// <summary>
    /// Stops first, then drops every subscriber of the four events.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;

        Stop();
        _disposed = true;
        FrameEncoded = null;
        CaptureStopped = null;
        FrameFlowChanged = null;
        NoContent = null;
    }

    /// <summary>
    /// Keeps the viewer frame in PortalActiveSession in step with the pipeline.
    /// </summary>
    private void OnViewerFrameChanged(WindowContentBounds frame)
    {
        PortalActiveSession.UpdateViewerFrame(frame);
        Log.Info($"[SCREENSHARE] The admin's frame is now {frame}; remote input re-based on it");
    }

    /// <summary>
    /// A null bounds value is passed through as it is.
    /// </summary>
    private void OnContentBoundsChanged(WindowContentBounds? bounds)
    {
        PortalActiveSession.UpdateContentBounds(bounds);
        Log.Info($"[SCREENSHARE] Window content bounds updated mid-session: {bounds}");
    }

    // Runs on the encode pipeline's streaming thread and must stay cheap.
    private void OnFrameEncoded(byte[] frame)
    {
        // The count goes up before the timestamp is written; the watchdog reads the two with
        // separate Interlocked reads.
        Interlocked.Increment(ref _frameCount);
        Interlocked.Exchange(ref _lastFrameTicksUtc, _utcNow().Ticks);
        FrameEncoded?.Invoke(frame);
    }

    private void StartFrameFlowWatchdog()
    {
        // Captured before the timer is scheduled, so the first tick measures from this instant.
        _startedUtc = _utcNow();
        _watchdog = _scheduleWatchdog(OnWatchdogTick);
    }

    private void StopFrameFlowWatchdog()
    {
        IDisposable? watchdog = _watchdog;
        _watchdog = null;
        // Disposal is attempted once, and an ObjectDisposedException is ignored.
        if (watchdog == null) return;
        try
        {
            watchdog.Dispose();
        }
        catch (ObjectDisposedException)
        {
        }
    }

    // The watchdog's decision, separated from the timer and the clock so it can be tested directly. Verdicts other than Healthy are emitted only on a transition.
    internal FrameFlowVerdict EvaluateFrameFlow(DateTime nowUtc)
    {
        // After a stop, a quiet frame channel is the teardown, not a fault.
        if (_stopped)
        {
            return FrameFlowVerdict.Healthy;
        }

        // Example: start at T with FirstFrameDeadline 8s. A tick at T+5s is Healthy. At T+8s,
        // three source buffers give FirstFrameNotDelivered and zero or unreadable buffers give
        // NoFirstFrame; either latch keeps later zero-frame ticks Healthy.
        if (Interlocked.Read(ref _frameCount) == 0)
        {
            if (_noFirstFrameReported || _sourceComposedReported || nowUtc - _startedUtc < FirstFrameDeadline)
            {
                return FrameFlowVerdict.Healthy;
            }
            // Buffers arriving at the source without any encoded frame means the source is composing but its frames are lost before the encoder.
            if (ReadSourceBufferCount() is { } sourceBuffers && sourceBuffers > 0)
            {
                _sourceComposedReported = true;
                _flowStalled = true;
                return FrameFlowVerdict.FirstFrameNotDelivered;
            }
            // Reached when the source buffer count is zero or could not be read.
            _noFirstFrameReported = true;
            return FrameFlowVerdict.NoFirstFrame;
        }

        long lastTicks = Interlocked.Read(ref _lastFrameTicksUtc);
        // The threshold is inclusive. With the last frame at T+20s, a tick at T+35s is Stalled; a
        // frame at T+36s makes the tick at T+37s Resumed.
        bool stalled = nowUtc - new DateTime(lastTicks, DateTimeKind.Utc) >= StallThreshold;
        if (stalled && !_flowStalled)
        {
            _flowStalled = true;
            return FrameFlowVerdict.Stalled;
        }
        if (!stalled && _flowStalled)
        {
            _flowStalled = false;
            return FrameFlowVerdict.Resumed;
        }
        return FrameFlowVerdict.Healthy;
    }

    // Timer callback. Swallows its own exceptions so a throw cannot escape onto the thread pool.
    internal void OnWatchdogTick()
    {
        FrameFlowVerdict verdict;
        try
        {
            verdict = EvaluateFrameFlow(_utcNow());
        }
        catch (Exception ex)
        {
            Log.Warn($"[SCREENSHARE] Frame-flow watchdog evaluation threw: {ex.Message}", ex);
            return;
        }

        // Healthy matches no case and does nothing.
        switch (verdict)
        {
        case FrameFlowVerdict.NoFirstFrame:
            Log.Warn($"[SCREENSHARE] No buffer arrived from the compositor within {FirstFrameDeadline.TotalSeconds:0}s of capture start - nothing has been captured " +
                     $"at all, so there is nothing to send; holding the session while the orchestrator waits for the source to start composing");
            // NoFirstFrame raises NoContent, not FrameFlowChanged(false). Setting _flowStalled
            // here makes a later first frame produce Resumed and FrameFlowChanged(true).
            _flowStalled = true;
            RaiseNoContent();
            break;
        case FrameFlowVerdict.FirstFrameNotDelivered:
            Log.Warn($"[SCREENSHARE] No frame has reached the viewer within {FirstFrameDeadline.TotalSeconds:0}s of capture start, but the compositor HAS delivered " +
                     $"buffers - the source is composing and its first frames were dropped before the encode branch settled (an occluded, unfocused or idle window delivers one buffer and then no damage); the session continues and recovers when the source next updates");
            RaiseFrameFlowChanged(flowing: false);
            break;
        case FrameFlowVerdict.Stalled:
            Log.Warn($"[SCREENSHARE] No screen updates sent for {StallThreshold.TotalSeconds:0}s - the shared source stopped producing frames " +
                     $"(hidden window, or genuinely static content); the session continues");
            RaiseFrameFlowChanged(flowing: false);
            break;
        case FrameFlowVerdict.Resumed:
            Log.Info("[SCREENSHARE] Screen updates resumed");
            RaiseFrameFlowChanged(flowing: true);
            break;
        }
    }

    // Null ("unknown") rather than zero when the count cannot be read.
    private ulong? ReadSourceBufferCount()
    {
        // Also null when no pipeline is running.
        try { return _encode?.SourceBufferCount; }
        catch (Exception ex) { Log.Warn($"[SCREENSHARE] Reading the source buffer count threw: {ex.Message}", ex); return null; }
    }

    /// <summary>
    /// Handler exceptions are caught and logged, so they do not reach the watchdog timer thread.
    /// </summary>
    private void RaiseNoContent()
    {
        try { NoContent?.Invoke(this, EventArgs.Empty); }
        catch (Exception ex)
        {
            Log.Warn($"[SCREENSHARE] NoContent handler threw: {ex.Message}", ex);
        }
    }

    private void RaiseFrameFlowChanged(bool flowing)
    {
        try { FrameFlowChanged?.Invoke(this, flowing); }
        catch (Exception ex)
        {
            Log.Warn($"[SCREENSHARE] FrameFlowChanged handler threw: {ex.Message}", ex);
        }
    }

    // Observation only: the portal session is already closed. Not raised after this pipeline's own `Stop`.
    private void OnSessionClosed(object? sender, EventArgs e)
    {
        Log.Info("[SCREENSHARE] Portal session closed - reporting capture stopped");
        // Reported as SourceGone, whatever made the portal close.
        RaiseCaptureStopped(ScreenCaptureStopCause.SourceGone);
    }

    // The encode pipeline stopped on its own; its cause is forwarded.
    private void OnEncodeStopped(object? sender, ScreenCaptureStopCause cause)
    {
        // The cause reaches subscribers only while _stopped is false.
        Log.Warn($"[SCREENSHARE] Encode pipeline stopped on its own (cause={cause}) - reporting capture stopped");
        RaiseCaptureStopped(cause);
    }

    // The `_stopped` latch suppresses a stop report after an intentional teardown.
    private void RaiseCaptureStopped(ScreenCaptureStopCause cause)
    {
        if (_stopped)
        {
            return;
        }
        try { CaptureStopped?.Invoke(this, cause); }
        catch (Exception ex)
        {
            Log.Warn($"[SCREENSHARE] CaptureStopped handler threw: {ex.Message}", ex);
        }
    }
}

// Adapts GstEncodePipeline to IEncodePipeline.
internal sealed class GstEncodePipelineAdapter : IEncodePipeline
{
    /// <summary>
    /// Adapter over GstEncodePipeline: FrameEncoded and Stopped are re-raised through its own
    /// events, while the other two events pass subscriptions straight to the inner pipeline.
    /// </summary>
    private readonly GstEncodePipeline _inner;

    public GstEncodePipelineAdapter(GstEncodePipeline inner)
    {
        _inner = inner;
        // The lambdas subscribe once at construction, so adding or removing handlers on the
        // adapter never touches the inner pipeline's list.
        _inner.FrameEncoded += frame => FrameEncoded?.Invoke(frame);
        _inner.Stopped += (s, cause) => Stopped?.Invoke(s, cause);
    }

    public event Action<byte[]>? FrameEncoded;
    public event EventHandler<ScreenCaptureStopCause>? Stopped;

    public bool Start(string sourceDescription, QualityTierConfig initialTier, bool isWindowSource = false, Func<string>? reopenSource = null, bool compositeCursor = false) =>
        _inner.Start(sourceDescription, initialTier, isWindowSource: isWindowSource, reopenSource: reopenSource, compositeCursor: compositeCursor);
    public void SetTier(QualityTierConfig tier) => _inner.SetTier(tier);
    public void ForceKeyframe() => _inner.ForceKeyframe();
    /// <summary>
    /// A width or height of zero or less means not negotiated. For example, 0x1080 gives null and
    /// 1920x1080 gives the pair.
    /// </summary>
    public (int Width, int Height)? NegotiatedSourceSize =>
        _inner.NegotiatedWidth <= 0 || _inner.NegotiatedHeight <= 0 ? null : (_inner.NegotiatedWidth, _inner.NegotiatedHeight);
    public ulong? SourceBufferCount => _inner.SourceBufferCount;
    public WindowContentBounds? DetectedContentBounds => _inner.DetectedContentBounds;
    // Forwarded, not re-raised.
    public event Action<WindowContentBounds?>? ContentBoundsChanged
    {
        add => _inner.ContentBoundsChanged += value;
        remove => _inner.ContentBoundsChanged -= value;
    }
    public WindowContentBounds ViewerFrame => _inner.ViewerFrame;
    public event Action<WindowContentBounds>? ViewerFrameChanged
    {
        add => _inner.ViewerFrameChanged += value;
        remove => _inner.ViewerFrameChanged -= value;
    }
    public void SetCursor(CursorSpriteRect? rect, byte[]? spriteRgba, int spriteWidth, int spriteHeight, int spriteVersion) =>
        _inner.SetCursor(rect, spriteRgba, spriteWidth, spriteHeight, spriteVersion);
    /// <summary>
    /// Disposes the inner pipeline; the lambdas attached in the constructor are not removed.
    /// </summary>
    public void Dispose() => _inner.Dispose();
}

/// <summary>
/// Each Create returns a new pipeline built with the default dependencies.
/// </summary>
internal sealed class LinuxScreenCapturePipelineFactory : IScreenCapturePipelineFactory
{
    public IScreenCapturePipeline Create() => new LinuxScreenCapturePipeline();
}
