using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading;
using log4net;
using MELRAVAN.Common.ScreenShare;

namespace MELRAVAN.Platform.Linux.Common.ScreenShare
{
    //============================================================================================================
    // GST ENCODE PIPELINE - LinuxScreenCaptureService's encode side, plumbed with libgstreamer1.0-0 directly
    //============================================================================================================
    // Why direct libgstreamer P/Invoke rather than spawning gst-launch-1.0:
    //   * SetTier moves the rate-control dial MID-session on every viewer-tier change; with a spawned
    //     process the only handle on that dial is a pid, so the session would end at every tier boundary.
    //   * Frame delivery runs through an appsink pull loop on its own thread, in-process.
    //
    // Pipeline description: source->[crop]->convert->[overlay cursor]->scale->encoder->access-unit, or, on the
    // GPU path, source->GPU post-proc (upload, scale and convert in one step)->encoder. The factory and
    // bitrate-unit name are parameterized off the resolved encoder.
    //
    // Lifetime/threading:
    //   * A single pull thread (PullLoop) blocks on gst_app_sink_pull_sample and hands each buffer to
    //     FrameEncoded. Start() builds the pipeline and takes it through PAUSED on the caller's thread first,
    //     so a failed pipeline build is reported synchronously rather than racing the pull thread.
    //   * A bus-watch thread (BusWatchLoop) runs for the life of the session, started once the pipeline has
    //     reached PLAYING. It watches ERROR messages only; an error posted by the capture source element is how
    //     a closed captured window/display is surfaced (pipewiresrc on-disconnect is armed to "error" once
    //     the encode pipeline delivers its first final-size frame). Exactly one Stopped event fires per
    //     session (Interlocked guard).
    //   * Out-of-band controls (SetTier, ForceKeyframe, SetCursor) run on whatever thread the service calls
    //     them from, under the same lock used around every native mutation here.
    //   * Stop() joins every thread with a native loop inside it before unreffing anything. Joins time out
    //     rather than blocking teardown indefinitely; on timeout the native handles are abandoned instead of
    //     released, so a thread that never unblocks cannot turn a hung join into a use-after-free.
    internal sealed class GstEncodePipeline : IDisposable
    {
        private static readonly ILog Log = LogManager.GetLogger("screen-share", "screen-share");

        private static readonly TimeSpan StateChangeTimeout = TimeSpan.FromSeconds(10);

        // How long the negotiated source size is polled for on the source's src pad after PAUSED.
        private static readonly TimeSpan CapsDiscoveryTimeout = TimeSpan.FromSeconds(5);

        // How long a final Stop() will wait for the pipeline to actually reach NULL state before it gives up
        // and abandons the pipeline's native refs. A stuck hardware encoder can genuinely take a while to tear
        // down; this bounds the worst case rather than an ordinary clean stop.
        private static readonly TimeSpan StateNullTimeout = TimeSpan.FromSeconds(3);

        // Upper bound on how long any single gst_bus_timed_pop_filtered call blocks, so BusWatchLoop notices
        // _stopping within a quarter second.
        private static readonly TimeSpan BusPollInterval = TimeSpan.FromMilliseconds(250);

        private static readonly TimeSpan ContentBoundsSampleTimeout = TimeSpan.FromMilliseconds(600);
        private static readonly TimeSpan ContentBoundsOverallTimeout = TimeSpan.FromSeconds(3);
        private static readonly TimeSpan ContentBoundsRedetectInterval = TimeSpan.FromSeconds(2);

        // GStreamer / GLib values passed straight through the P/Invoke layer.
        private const int GstStateChangeFailure = 0;
        private const int GstStateNull = 1;
        private const int GstStatePaused = 3;
        private const int GstStatePlaying = 4;
        private const uint GstMessageError = 2;
        private const int GstMapRead = 1;
        private const ulong GstClockTimeNone = ulong.MaxValue;
        private const int PipeWireSrcOnDisconnectError = 2;
        private const int GdkColorspaceRgb = 0;

        internal const int MaxEncodeWidth = 1920;
        internal const int MaxEncodeHeight = 1080;

        // A source too small to carry an encoded stream (a 0x0 mapping, a minimised off-screen surface)
        // would turn the range cap into a degenerate caps filter; the floor keeps the caps satisfiable.
        internal const int MinEncodeWidth = 16;
        internal const int MinEncodeHeight = 16;

        // A crop must shrink the source's 2D area by at least this much to be applied at all. Below that the
        // padding is a thin border and cropping would churn the whole pipeline for a trivial gain.
        internal const int MinCropAreaReductionPercent = 5;

        // How far scanned content may reach past the applied crop before the crop is considered wrong.
        internal const int ContentEscapeMarginPx = 64;

        // How far the crop rectangle is widened past the scanned content box before being pinned into the
        // pipeline. Once the encoder is built with a crop nothing outside it reaches the stream, so a
        // slightly-too-small box would silently amputate surrounding chrome.
        internal const int CropSafetyMarginPx = 64;

        internal const string SourceName = "uidsrc";
        private const string RateName = "uidrate";
        private const string CropName = "uidcrop";
        private const string GpuScaleName = "uidvpp";
        private const string ScaleCapsName = "uidscale";
        private const string EncoderName = "uidenc";
        private const string CursorOverlayName = "uidcursor";
        private const string SinkName = "uidsink";
        // Content-boundary detection branch.
        private const string BoundaryTeeName = "uidtee";
        private const string BoundarySinkName = "uidboundarysink";

        // How many non-black-content-bounds samples DetectInitialContentBounds waits for, each on its own
        // short pull attempt, before giving up and leaving DetectedContentBounds null.
        internal const int ContentBoundsSampleCount = 5;

        // The window of recent samples merged before publishing, so per-sample detection noise does not make
        // the published rectangle oscillate.
        internal const int ContentBoundsRollingSampleCount = 3;

        private readonly GstH264Encoder _encoder;
        private readonly object _nativeLock = new object();
        private readonly object _boundsLock = new object();
        private readonly ContentBoundsWindow _boundsWindow = new ContentBoundsWindow(ContentBoundsRollingSampleCount);

        private IntPtr _pipeline;
        private IntPtr _source;
        private IntPtr _rate;
        private IntPtr _crop;
        private IntPtr _scaleCaps;
        private IntPtr _encoderElement;
        private IntPtr _appsink;
        private IntPtr _boundarySink;
        private IntPtr _bus;
        private Thread _pullThread;
        private Thread _boundsThread;
        private Thread _busThread;
        private volatile bool _stopping;
        private volatile bool _disposed;
        private int _stoppedRaised;
        private WindowContentBounds? _detectedContentBounds;
        // The crop applied at the last pipeline build, retained so later re-detection can tell whether a
        // newly seen content box still fits inside it or has outgrown it.
        private WindowContentBounds? _appliedCrop;
        // The compositor rectangle (GstVideoCropMeta) read off the most recent detection sample.
        private WindowContentBounds? _lastCropMeta;

        // Set by the first crop relaxation. Never cleared - a session that has grown past its crop once will
        // grow past it again.
        private bool _cropRelaxed;
        private bool _preResizeFrameDropWarned;
        private bool _sourceDisconnectArmed;
        private bool _isWindowSource;
        private bool _compositeCursor;

        private IntPtr _cursorOverlay;
        private IntPtr _cursorPixbuf;
        private IntPtr _cursorPixbufData;
        private int _cursorPixbufVersion;
        private CursorSpriteRect? _lastCursorRect;
        private bool _cursorPixbufUnavailable;

        // Memory feature pinned into the exact encode caps while the GPU shape is built; null on the CPU shape.
        private string _gpuMemoryFeature;

        public GstEncodePipeline(GstH264Encoder encoder)
        {
            _encoder = encoder;
        }

        public event Action<byte[]> FrameEncoded;

        public event EventHandler<ScreenCaptureStopCause> Stopped;

        public int EncodeWidth { get; private set; }
        public int EncodeHeight { get; private set; }
        public int NegotiatedWidth { get; private set; }
        public int NegotiatedHeight { get; private set; }

        public WindowContentBounds? DetectedContentBounds
        {
            get { lock (_boundsLock) return _detectedContentBounds; }
        }

        // Raised each time the rolling window's merged value changes.
        public event Action<WindowContentBounds?> ContentBoundsChanged;

        // The rectangle of the source frame the encoded stream shows: the applied crop, or the whole
        // negotiated frame when no crop is in effect.
        public WindowContentBounds ViewerFrame
        {
            get
            {
                // A relaxed or never-applied crop reports the whole negotiated frame, which is
                // (0,0) 0x0 until the source size has been read.
                lock (_boundsLock)
                    return _appliedCrop is { IsEmpty: false } applied
                        ? applied
                        : new WindowContentBounds(0, 0, NegotiatedWidth, NegotiatedHeight);
            }
        }

        public event Action<WindowContentBounds> ViewerFrameChanged;

        // Total raw samples the source has emitted since the current pipeline started, read off the
        // videorate element's own "in" counter. null before the pipeline is built, after it has been torn
        // down, or if the property read fails.
        public ulong? SourceBufferCount
        {
            get
            {
                lock (_nativeLock)
                {
                    if (_rate == IntPtr.Zero)
                        return null;
                    try
                    {
                        GstInterop.g_object_get_uint64(_rate, "in", out ulong count, IntPtr.Zero);
                        return count;
                    }
                    catch (Exception ex)
                    {
                        Log.Warn($"[SCREENSHARE] Could not read the source buffer count: {ex.Message}", ex);
                        return null;
                    }
                }
            }
        }

        /// <summary>
        /// Half the cores, clamped between 1 and 4: 2 cores give 1 thread, 6 give 3, and 16 give 4.
        /// </summary>
        internal static int ConvertScaleThreads(int processorCount)
            => Math.Clamp(processorCount / 2, 1, 4);

        // One tier frame interval, in milliseconds.
        internal static int KeepaliveMsForTier(int tierFps)
            => Math.Max(1, (int)(1000d / Math.Max(1, tierFps)));

        // Returns false (with the reason already logged) if any element refused to build or reach PAUSED/PLAYING.
        // On success the pipeline is already PLAYING and background threads own the session's lifetime
        // until Stop/Dispose or the Stopped event fires.
        //   isWindowSource: a window source gets content-boundary detection and never the GPU scale.
        //   reopenSource: hands over a second source description for the same capture, used when the pipeline
        //   has to be rebuilt (crop, or leaving the GPU scale).
        public bool Start(string sourceDescription, QualityTierConfig initialTier, bool isWindowSource = false,
                          Func<string> reopenSource = null, bool compositeCursor = false)
        {
            _isWindowSource = isWindowSource;
            _compositeCursor = compositeCursor;
            // The GPU shape needs the reopen callback, because leaving it after a system-memory
            // negotiation needs a fresh source descriptor (see TryFallBackToSoftwareScale).
            bool gpuScale = !isWindowSource
                            && CanUseGpuScale(_encoder, GstInterop.HasElementFactory)
                            && reopenSource != null;
            return StartCore(sourceDescription, initialTier,
                             detectWindowContentBounds: isWindowSource,
                             reopenSource: reopenSource, gpuScale: gpuScale);
        }

        private bool StartCore(string sourceDescription, QualityTierConfig initialTier,
                               bool detectWindowContentBounds, Func<string> reopenSource = null,
                               WindowContentBounds? pinnedCrop = null, int pinnedCropFrameWidth = 0,
                               int pinnedCropFrameHeight = 0, bool gpuScale = false)
        {
            if (!GstInterop.EnsureInitialized())
                return false;

            _gpuMemoryFeature = gpuScale ? _encoder.GpuMemoryFeature : null;
            string launchDescription = BuildLaunchDescription(sourceDescription, initialTier, detectWindowContentBounds,
                                                               pinnedCrop, pinnedCropFrameWidth, pinnedCropFrameHeight,
                                                               gpuScale, _isWindowSource, _compositeCursor);
            Log.Info($"[SCREENSHARE] GStreamer pipeline: {launchDescription}");
            _pipeline = GstInterop.gst_parse_launch(launchDescription, out IntPtr parseError);
            if (_pipeline == IntPtr.Zero || parseError != IntPtr.Zero)
            {
                string parseMessage = GstInterop.ReadGErrorMessage(parseError);
                if (parseError != IntPtr.Zero)
                    GstInterop.g_error_free(parseError);
                if (gpuScale)
                {
                    Log.Warn($"[SCREENSHARE] Failed to build the pipeline with the GPU scale ({parseMessage}); retrying on the software convert+scale");
                    // Releases the half-built handles first; the retry rebuilds without the GPU
                    // scale and without a pinned crop, keeping detection and the reopen callback.
                    Cleanup();
                    return StartCore(sourceDescription, initialTier, detectWindowContentBounds, reopenSource, pinnedCrop: null);
                }
                if (pinnedCrop != null)
                {
                    // A stale crop must not cost the whole session its stream - drop the crop, keep the
                    // uncropped pipeline.
                    Log.Warn($"[SCREENSHARE] Failed to build the pipeline WITH the window crop ({parseMessage}); retrying without it - the window will be shared with its black padding");
                    Cleanup();
                    // Passes no reopen callback, so the uncropped retry cannot itself attempt
                    // another cropped rebuild and loop.
                    return StartCore(sourceDescription, initialTier, detectWindowContentBounds, reopenSource: null, pinnedCrop: null);
                }
                if (detectWindowContentBounds)
                {
                    Log.Warn($"[SCREENSHARE] Failed to build the pipeline WITH content-boundary detection ({parseMessage}); retrying without it");
                    Cleanup();
                    // The last fallback keeps no reopen callback and no crop, so it cannot recurse
                    // any further; if it also fails, the final branch below returns false.
                    return StartCore(sourceDescription, initialTier, detectWindowContentBounds: false);
                }
                Log.Error($"[SCREENSHARE] Failed to build the GStreamer pipeline: {parseMessage}");
                Cleanup();
                return false;
            }
            _source = GstInterop.gst_bin_get_by_name(_pipeline, SourceName);
            _rate = GstInterop.gst_bin_get_by_name(_pipeline, RateName);
            _crop = GstInterop.gst_bin_get_by_name(_pipeline, CropName);
            _scaleCaps = GstInterop.gst_bin_get_by_name(_pipeline, ScaleCapsName);
            _encoderElement = GstInterop.gst_bin_get_by_name(_pipeline, EncoderName);
            _appsink = GstInterop.gst_bin_get_by_name(_pipeline, SinkName);
            _cursorOverlay = _compositeCursor
                                 ? GstInterop.gst_bin_get_by_name(_pipeline, CursorOverlayName)
                                 : IntPtr.Zero;
            if (_appsink == IntPtr.Zero || _encoderElement == IntPtr.Zero)
            {
                Log.Error("[SCREENSHARE] Parsed pipeline is missing the encoder or the appsink");
                Cleanup();
                return false;
            }

            // Applied before PAUSED so the first idle period already has its keepalive; SetTier
            // re-applies it whenever the frame rate changes.
            ApplySourceKeepalive(initialTier.Fps);

            _bus = GstInterop.gst_element_get_bus(_pipeline);
            if (_bus == IntPtr.Zero)
                Log.Warn("[SCREENSHARE] Could not get the pipeline's bus - a closed shared window will not end this session");

            // PAUSED is enough to negotiate the source caps, which ApplyExactEncodeSize reads
            // below before any frame has to be encoded at a final size.
            if (GstInterop.gst_element_set_state(_pipeline, GstStatePaused) == GstStateChangeFailure)
            {
                Log.Error("[SCREENSHARE] Pipeline refused to enter PAUSED");
                Cleanup();
                return false;
            }
            // The timeout is given in nanoseconds: 10 s is 10,000 ms times 1,000,000, which is
            // 10,000,000,000 ns.
            if (GstInterop.gst_element_get_state(_pipeline, out int _, out int _,
                                                  (ulong)StateChangeTimeout.TotalMilliseconds * 1_000_000UL) == GstStateChangeFailure)
            {
                Log.Error("[SCREENSHARE] Pipeline failed while reaching PAUSED");
                Cleanup();
                return false;
            }

            // Recorded before ApplyExactEncodeSize, which sizes the encode output from the crop
            // rather than from the full negotiated frame.
            if (pinnedCrop is { IsEmpty: false } pre)
            {
                lock (_boundsLock)
                    _appliedCrop = pre;
            }

            ApplyExactEncodeSize();

            // What the source ACTUALLY negotiated, read now that it is settled at PAUSED.
            string captureCaps = ReadSourceCaps();
            LogCaptureMemory(captureCaps);

            // Checked only after PAUSED, since the caps that tell GPU from system memory exist
            // only once negotiation has settled.
            if (gpuScale && !IsGpuMemory(captureCaps)
                && TryFallBackToSoftwareScale(initialTier, detectWindowContentBounds, reopenSource, out bool fellBackBuilt))
            {
                // The GPU shape's point is shrinking on the GPU; system-memory buffers would have to be
                // uploaded first, which costs more than the software chain.
                return fellBackBuilt;
            }

            if (GstInterop.gst_element_set_state(_pipeline, GstStatePlaying) == GstStateChangeFailure)
            {
                Log.Error("[SCREENSHARE] Pipeline refused to enter PLAYING");
                Cleanup();
                return false;
            }
            if (GstInterop.gst_element_get_state(_pipeline, out int _, out int _,
                                                  (ulong)StateChangeTimeout.TotalMilliseconds * 1_000_000UL) == GstStateChangeFailure)
            {
                Log.Error("[SCREENSHARE] Pipeline failed while reaching PLAYING");
                Cleanup();
                return false;
            }

            if (detectWindowContentBounds)
            {
                ResolveBoundarySink();
                // A rebuilt session keeps the rolling-window result from its first pipeline, so it
                // only samples again when no non-empty box is known.
                if (DetectedContentBounds is not { IsEmpty: false })
                    DetectInitialContentBounds();
                // Only the first, uncropped build may crop; the cropped rebuild passes pinnedCrop
                // and no reopen callback, so it never rebuilds a second time.
                if (pinnedCrop == null && reopenSource != null && CanCrop()
                    && TryComputeCropRectangle() is { } crop && ShouldCrop(crop, NegotiatedWidth, NegotiatedHeight)
                    && TryRebuildWithCrop(crop, initialTier, reopenSource, out bool rebuilt))
                {
                    return rebuilt;
                }
                StartContentBoundsLoop();
            }

            if (_bus != IntPtr.Zero)
            {
                // Toggling flushing drops anything left on the bus before the watch starts.
                GstInterop.gst_bus_set_flushing(_bus, true);
                GstInterop.gst_bus_set_flushing(_bus, false);
                _busThread = new Thread(BusWatchLoop) { IsBackground = true, Name = "screenshare-encode-bus" };
                _busThread.Start();
            }

            // Started last, after any rebuild branch has returned, so only the pipeline that
            // survives ever gets a pull thread.
            _pullThread = new Thread(PullLoop) { IsBackground = true, Name = "screenshare-encode-pull" };
            _pullThread.Start();
            return true;
        }

        public void SetTier(QualityTierConfig tier)
        {
            try
            {
                lock (_nativeLock)
                {
                    if (_disposed)
                        return;
                    // Pushing the frame-rate limit, bitrate and GOP length in place on the live
                    // elements is what lets the tier change without a rebuild.
                    if (_rate != IntPtr.Zero)
                        GstInterop.g_object_set_uint(_rate, "max-rate", (uint)Math.Max(1, tier.Fps), IntPtr.Zero);
                    if (_encoderElement != IntPtr.Zero)
                    {
                        GstInterop.g_object_set_uint(_encoderElement, _encoder.BitrateProperty,
                                                     _encoder.ToBitrateValue(tier.Bps), IntPtr.Zero);
                        GstInterop.g_object_set_uint(_encoderElement, _encoder.KeyframeProperty,
                                                     (uint)Math.Max(1, tier.KeyframeInterval), IntPtr.Zero);
                    }
                    ApplySourceKeepalive(tier.Fps);
                }
            }
            catch (Exception e)
            {
                Log.Warn($"[SCREENSHARE] Applying quality tier failed: {e.Message}", e);
            }
        }

        public void ForceKeyframe()
        {
            try
            {
                lock (_nativeLock)
                {
                    // Returns quietly before Start or after teardown, when no sink exists to send
                    // the event from.
                    if (_disposed || _appsink == IntPtr.Zero)
                        return;
                    // An upstream event with running-time NONE asks for a key unit as soon as
                    // possible; sent at the appsink, it travels upstream through h264parse to the
                    // encoder.
                    IntPtr keyUnitEvent = GstInterop.gst_video_event_new_upstream_force_key_unit(GstClockTimeNone, true, 1u);
                    if (keyUnitEvent != IntPtr.Zero)
                        GstInterop.gst_element_send_event(_appsink, keyUnitEvent);
                }
            }
            catch (Exception e)
            {
                Log.Warn($"[SCREENSHARE] Forcing a keyframe failed: {e.Message}", e);
            }
        }

        public void Stop()
        {
            // A repeat Stop after a finished teardown (the pipeline cleared and the flag set)
            // returns at once, so Dispose after Stop, or Stop from several callers, is a no-op.
            if (_stopping && _pipeline == IntPtr.Zero)
                return;
            // Set before any join so every loop (pull, bus, bounds) sees it on its next check and
            // exits; the bus loop notices within one BusPollInterval, the bounds loop within 100
            // ms.
            _stopping = true;

            // The pipeline goes to NULL first, which unblocks gst_app_sink_pull_sample (it returns
            // null on flush), so the pull thread's join below can succeed; joining before this
            // would wait on a call that never returns.
            if (_pipeline != IntPtr.Zero && !TryReachNullState())
            {
                Log.Warn($"[SCREENSHARE] The pipeline did not reach NULL within {StateNullTimeout.TotalSeconds:F0}s; " +
                         "abandoning it and its native refs. The session ends normally; one pipeline is leaked for the life of the process");
                Abandon();
                return;
            }

            Thread boundsThread = _boundsThread;
            _boundsThread = null;
            // The current-thread check lets Stop be called from a Stopped handler running on one
            // of these threads without it joining itself and deadlocking.
            if (boundsThread != null && boundsThread != Thread.CurrentThread && !boundsThread.Join(TimeSpan.FromSeconds(2)))
            {
                Log.Warn("[SCREENSHARE] Content-bounds detection thread did not exit within 2s; abandoning it and its native refs (unreffing them under a live native call would crash the process)");
                Abandon();
                return;
            }

            Thread busThread = _busThread;
            _busThread = null;
            if (busThread != null && busThread != Thread.CurrentThread && !busThread.Join(TimeSpan.FromSeconds(2)))
            {
                Log.Warn("[SCREENSHARE] Bus-watch thread did not exit within 2s; abandoning it and its native refs (unreffing them under a live native call would crash the process)");
                Abandon();
                return;
            }

            Thread pullThread = _pullThread;
            _pullThread = null;
            if (pullThread != null && pullThread != Thread.CurrentThread && !pullThread.Join(TimeSpan.FromSeconds(2)))
            {
                Log.Warn("[SCREENSHARE] Encode pull thread did not exit within 2s; abandoning it and its native refs (unreffing them under a live native call would crash the process)");
                Abandon();
                return;
            }

            // Reached only when every thread has exited, so no native call can still be using the
            // handles being unreffed.
            Cleanup();
        }

        public void Dispose()
        {
            if (_disposed)
                return;
            Stop();
            _disposed = true;
            FrameEncoded = null;
            Stopped = null;
        }

        // Places (or clears, with a null rect or no sprite) the composited cursor sprite. The pixbuf is only
        // rebuilt when the sprite version changes; position/size are pushed only when the rectangle moves.
        internal void SetCursor(CursorSpriteRect? rect, byte[] spriteRgba, int spriteWidth, int spriteHeight, int spriteVersion)
        {
            lock (_nativeLock)
            {
                if (_cursorOverlay == IntPtr.Zero)
                    return;

                // Any missing piece (rectangle, bytes, or a positive size) clears the sprite
                // instead, and only if one is currently set.
                if (rect is not { } spriteRect || spriteRgba == null || spriteWidth <= 0 || spriteHeight <= 0)
                {
                    if (_cursorPixbuf != IntPtr.Zero)
                    {
                        // The overlay is detached from the pixbuf before the pixbuf and its
                        // backing memory are freed.
                        GstInterop.g_object_set_pointer(_cursorOverlay, "pixbuf", IntPtr.Zero, IntPtr.Zero);
                        ReleaseCursorPixbuf();
                        _lastCursorRect = null;
                    }
                    return;
                }

                // A failed rebuild returns with the old sprite and the old position left in place.
                if (spriteVersion != _cursorPixbufVersion && !BuildCursorPixbuf(spriteRgba, spriteWidth, spriteHeight, spriteVersion))
                    return;

                // Skips the four property sets when the sprite has not moved; BuildCursorPixbuf
                // clears _lastCursorRect, so a new sprite is always repositioned.
                if (_lastCursorRect == spriteRect)
                    return;
                _lastCursorRect = spriteRect;
                GstInterop.g_object_set_int(_cursorOverlay, "overlay-width", spriteRect.Width, IntPtr.Zero);
                GstInterop.g_object_set_int(_cursorOverlay, "overlay-height", spriteRect.Height, IntPtr.Zero);
                GstInterop.g_object_set_int(_cursorOverlay, "offset-x", spriteRect.X, IntPtr.Zero);
                GstInterop.g_object_set_int(_cursorOverlay, "offset-y", spriteRect.Y, IntPtr.Zero);
            }
        }

        // Called under _nativeLock. The pixbuf borrows unmanaged memory that lives until ReleaseCursorPixbuf.
        private bool BuildCursorPixbuf(byte[] spriteRgba, int width, int height, int version)
        {
            if (_cursorPixbufUnavailable)
                return false;

            // The stride is inferred from the buffer length, so padded rows are accepted: 32 rows
            // in 4,608 bytes gives a 144-byte stride, which is enough for a 32-pixel-wide RGBA row
            // of 128 bytes.
            int rowStride = spriteRgba.Length / height;
            if (rowStride < width * 4)
            {
                Log.Warn($"[SCREENSHARE] Ignoring a cursor sprite whose {spriteRgba.Length} bytes cannot " +
                         $"hold {width}x{height} RGBA");
                return false;
            }

            // The pixbuf is created with no destroy callback, so it never frees this memory; its
            // lifetime is tracked in _cursorPixbufData and ended in ReleaseCursorPixbuf.
            IntPtr data = Marshal.AllocHGlobal(spriteRgba.Length);
            IntPtr pixbuf;
            try
            {
                Marshal.Copy(spriteRgba, 0, data, spriteRgba.Length);
                pixbuf = GstInterop.gdk_pixbuf_new_from_data(data, GdkColorspaceRgb, true, 8, width, height, rowStride,
                                                             IntPtr.Zero, IntPtr.Zero);
            }
            catch (DllNotFoundException e)
            {
                // Latched for the session, so later sprite updates skip the native call instead of
                // throwing on every cursor change.
                _cursorPixbufUnavailable = true;
                Marshal.FreeHGlobal(data);
                Log.Warn($"[SCREENSHARE] gdk-pixbuf is not loadable ({e.Message}) - this session will show no endpoint cursor");
                return false;
            }

            if (pixbuf == IntPtr.Zero)
            {
                Marshal.FreeHGlobal(data);
                Log.Warn("[SCREENSHARE] gdk_pixbuf_new_from_data returned null for the cursor sprite");
                return false;
            }

            // The new pixbuf is fully built before the old one is released, so a failed build
            // keeps the previous sprite on screen.
            ReleaseCursorPixbuf();
            _lastCursorRect = null;
            _cursorPixbuf = pixbuf;
            _cursorPixbufData = data;
            _cursorPixbufVersion = version;
            GstInterop.g_object_set_pointer(_cursorOverlay, "pixbuf", pixbuf, IntPtr.Zero);
            return true;
        }

        private void ReleaseCursorPixbuf()
        {
            if (_cursorPixbuf != IntPtr.Zero)
            {
                GstInterop.g_object_unref(_cursorPixbuf);
                _cursorPixbuf = IntPtr.Zero;
            }
            if (_cursorPixbufData != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(_cursorPixbufData);
                _cursorPixbufData = IntPtr.Zero;
            }
            // A version of 0 marks "no sprite", so the next non-zero sprite version is always
            // rebuilt after a release.
            _cursorPixbufVersion = 0;
            _lastCursorRect = null;
        }

        internal string BuildLaunchDescription(string sourceDescription, QualityTierConfig tier, bool detectContentBounds = false,
                                               WindowContentBounds? crop = null, int cropFrameWidth = 0, int cropFrameHeight = 0,
                                               bool gpuScale = false, bool isWindowSource = false, bool compositeCursor = false)
        {
            string encoderProperties = string.IsNullOrWhiteSpace(_encoder.ExtraLaunchProperties)
                                           ? string.Empty
                                           : " " + _encoder.ExtraLaunchProperties.Trim();
            string bitrate = _encoder.ToBitrateValue(tier.Bps).ToString(CultureInfo.InvariantCulture);
            string keyframeInterval = Math.Max(1, tier.KeyframeInterval).ToString(CultureInfo.InvariantCulture);
            string maxRate = Math.Max(1, tier.Fps).ToString(CultureInfo.InvariantCulture);

            string cropElement = string.Empty;
            // An out-of-frame rectangle, or one taken without a frame size, silently builds no
            // crop element rather than a wrong one.
            if (crop is { IsEmpty: false } active && ComputeCropInsets(active, cropFrameWidth, cropFrameHeight) is { } insets)
            {
                cropElement = $"videocrop name={CropName} left={insets.Item1.ToString(CultureInfo.InvariantCulture)} " +
                              $"top={insets.Item2.ToString(CultureInfo.InvariantCulture)} " +
                              $"right={insets.Item3.ToString(CultureInfo.InvariantCulture)} " +
                              $"bottom={insets.Item4.ToString(CultureInfo.InvariantCulture)} ! ";
            }

            string convertScaleThreads = ConvertScaleThreads(Environment.ProcessorCount).ToString(CultureInfo.InvariantCulture);

            // The check runs here as well as in Start, so every shape this method is asked to
            // build obeys it.
            if (gpuScale && detectContentBounds)
            {
                // The detection sink reads BGRx CPU pixels, so a detecting pipeline must not be GPU.
                Log.Warn("[SCREENSHARE] Refusing the GPU scale for a source that needs content-boundary detection - building the software convert+scale instead");
                gpuScale = false;
            }
            if (gpuScale)
            {
                return $"{sourceDescription} name={SourceName} ! " +
                       $"videorate name={RateName} drop-only=true max-rate={maxRate} ! " +
                       $"{_encoder.GpuPostProcFactory} name={GpuScaleName} add-borders=false ! " +
                       $"capsfilter name={ScaleCapsName} caps=\"{RangeCaps(_encoder.GpuMemoryFeature)}\" ! " +
                       $"{_encoder.FactoryName} name={EncoderName} {_encoder.BitrateProperty}={bitrate} {_encoder.KeyframeProperty}={keyframeInterval}{encoderProperties} ! " +
                       "video/x-h264,profile=constrained-baseline ! h264parse config-interval=-1 ! video/x-h264,stream-format=byte-stream,alignment=au ! " +
                       $"appsink name={SinkName} emit-signals=false sync=false max-buffers=3 drop=true";
            }

            string encodeBranch =
                $"videoconvert n-threads={convertScaleThreads} ! " + cropElement +
                (compositeCursor ? $"gdkpixbufoverlay name={CursorOverlayName} ! " : string.Empty) +
                $"videoscale add-borders=false n-threads={convertScaleThreads} ! " +
                $"capsfilter name={ScaleCapsName} caps=\"{RangeCaps()}\" ! " +
                $"{_encoder.FactoryName} name={EncoderName} " +
                $"{_encoder.BitrateProperty}={bitrate} {_encoder.KeyframeProperty}={keyframeInterval}{encoderProperties} ! " +
                "video/x-h264,profile=constrained-baseline ! h264parse config-interval=-1 ! video/x-h264,stream-format=byte-stream,alignment=au ! " +
                $"appsink name={SinkName} emit-signals=false sync=false max-buffers=3 drop=true";
            // The bare video/x-raw capsfilter after a window source is what keeps its caps in
            // system memory with no feature, which is what the log calls pinned.
            string format = isWindowSource ? "video/x-raw ! " : string.Empty;
            string captureFront =
                $"{sourceDescription} name={SourceName} ! " + format +
                $"videorate name={RateName} drop-only=true max-rate={maxRate} ! ";
            if (!detectContentBounds)
                return captureFront + encodeBranch;

            // Detection branch: a tee feeds both the encode branch and a BGRx appsink the content scanner reads.
            return captureFront +
                   $"tee name={BoundaryTeeName} ! queue ! " +
                   $"{encodeBranch} " +
                   $"{BoundaryTeeName}. ! queue leaky=downstream max-size-buffers=1 ! " +
                   "videoconvert ! video/x-raw,format=BGRx ! " +
                   $"appsink name={BoundarySinkName} emit-signals=false sync=false max-buffers=1 drop=true";
        }

        internal static string RangeCaps(string memoryFeature = null)
            => $"video/x-raw{CapsFeature(memoryFeature)},width=(int)[{MinEncodeWidth},{MaxEncodeWidth}],height=(int)[{MinEncodeHeight},{MaxEncodeHeight}],pixel-aspect-ratio=(fraction)1/1";

        // A caps filter that names a memory feature negotiates that memory at the link; no feature accepts
        // buffers as the upstream elements offer them.
        private static string CapsFeature(string memoryFeature)
            => string.IsNullOrEmpty(memoryFeature) ? string.Empty : "(" + memoryFeature + ")";

        // Left/top/right/bottom insets for videocrop, or null when the rectangle does not lie inside the frame.
        internal static (int, int, int, int)? ComputeCropInsets(WindowContentBounds rect, int frameWidth, int frameHeight)
        {
            if (frameWidth <= 0 || frameHeight <= 0 || rect.IsEmpty || rect.X < 0 || rect.Y < 0
                || rect.X + rect.Width > frameWidth || rect.Y + rect.Height > frameHeight)
                return null;
            // For example, a 1000x700 box at (100,50) in a 1280x800 frame gives insets left 100,
            // top 50, right 180, bottom 50.
            return (rect.X, rect.Y, frameWidth - (rect.X + rect.Width), frameHeight - (rect.Y + rect.Height));
        }

        // Whether cropping to the rectangle is worth it: the box lies inside the frame, clears the minimum
        // encode dimensions, and removes enough area to justify the one-time rebuild.
        internal static bool ShouldCrop(WindowContentBounds rect, int frameWidth, int frameHeight)
        {
            // Rejects boxes that reach outside the frame, which leaves only crops videocrop can
            // build.
            if (!ComputeCropInsets(rect, frameWidth, frameHeight).HasValue)
                return false;
            if (rect.Width < MinEncodeWidth || rect.Height < MinEncodeHeight)
                return false;
            long frameArea = (long)frameWidth * frameHeight;
            long cropArea = (long)rect.Width * rect.Height;
            // This is integer math, so there is no rounding: a 1280x800 frame is 1,024,000 px and
            // 5% of it is 51,200 px, so a 1240x800 crop (992,000 px, a drop of 32,000) is rejected
            // and a 1200x800 one (a drop of 64,000) is accepted.
            return (frameArea - cropArea) * 100L >= frameArea * MinCropAreaReductionPercent;
        }

        // A capsfilter pinned to exact dimensions, replacing the open range once the target size is known.
        internal static string ExactCaps(int width, int height, string memoryFeature = null)
            => $"video/x-raw{CapsFeature(memoryFeature)},width=(int){width},height=(int){height},pixel-aspect-ratio=(fraction)1/1";

        // pipewiresrc's keepalive-time: ms to keep resending the last frame downstream while the upstream
        // stream is idle. Set to one tier frame interval, so an idle source keeps the encoder fed at the
        // encoder's own pace.
        private void ApplySourceKeepalive(int tierFps)
        {
            if (_source == IntPtr.Zero)
            {
                Log.Warn("[SCREENSHARE] Parsed pipeline has no named source element - source keepalive not applied");
                return;
            }
            if (!GstInterop.HasProperty(_source, "keepalive-time"))
            {
                Log.Warn("[SCREENSHARE] This host's pipewiresrc has no keepalive-time property (gstreamer1.0-pipewire too old) - a shared window that stops updating will send nothing until it updates again, and the viewer may end the session");
                return;
            }
            int keepaliveMilliseconds = KeepaliveMsForTier(tierFps);
            GstInterop.g_object_set_int(_source, "keepalive-time", keepaliveMilliseconds, IntPtr.Zero);
            Log.Info($"[SCREENSHARE] Source keepalive enabled: pipewiresrc keepalive-time={keepaliveMilliseconds}ms " +
                     $"(an idle source re-sends its last frame at this cadence, one tier frame interval at {tierFps}fps)");
        }

        // pipewiresrc's on-disconnect property: what the element does itself when its PipeWire node is torn
        // down. Arming it to "error" makes a closed captured window a real bus ERROR, which the bus-watch path
        // turns into a source-caused session end. Hosts whose gstreamer build predates the property keep the
        // default behaviour.
        private void ApplySourceDisconnectAction()
        {
            bool armed;
            lock (_nativeLock)
            {
                if (_disposed || _source == IntPtr.Zero)
                    return;

                armed = GstInterop.HasProperty(_source, "on-disconnect");
                if (armed)
                    GstInterop.g_object_set_int(_source, "on-disconnect", PipeWireSrcOnDisconnectError, IntPtr.Zero);
            }

            if (!armed)
            {
                Log.Warn("[SCREENSHARE] This host's pipewiresrc has no on-disconnect property (gstreamer1.0-pipewire too old) - closing the shared window will not end the session, and it will keep streaming its last painted frame until stopped");
                return;
            }
            Log.Info("[SCREENSHARE] Source disconnect reporting armed: pipewiresrc on-disconnect=error (a torn-down PipeWire node - the shared window closing - now reports on the bus instead of being absorbed silently)");
        }

        // Settles the encoder's exact output dimensions and pins them with the scale caps filter.
        private void ApplyExactEncodeSize()
        {
            if (!TryDiscoverSourceSize(out int sourceWidth, out int sourceHeight))
            {
                Log.Warn($"[SCREENSHARE] Could not read the negotiated source size; pinning {MaxEncodeWidth}x{MaxEncodeHeight} " +
                         "rather than leaving an open range that videoscale would answer with its minimum");
                EncodeWidth = MaxEncodeWidth;
                EncodeHeight = MaxEncodeHeight;
                ApplyScaleCaps(MaxEncodeWidth, MaxEncodeHeight);
                return;
            }

            // The negotiated size is always the uncropped source frame; ViewerFrame and the crop
            // insets are measured against it.
            NegotiatedWidth = sourceWidth;
            NegotiatedHeight = sourceHeight;

            // A pinned crop is itself the new source geometry, so the target size is computed from it.
            WindowContentBounds? crop;
            lock (_boundsLock) crop = _appliedCrop;
            WindowContentBounds cropped = crop is { IsEmpty: false } ? crop.Value : default;
            int referentWidth = cropped.IsEmpty ? sourceWidth : cropped.Width;
            int referentHeight = cropped.IsEmpty ? sourceHeight : cropped.Height;
            (int targetWidth, int targetHeight) = ResolutionCap.ComputeTargetSize(referentWidth, referentHeight,
                                                                                  MaxEncodeWidth, MaxEncodeHeight);

            EncodeWidth = targetWidth;
            EncodeHeight = targetHeight;
            Log.Info($"[SCREENSHARE] Negotiated source {sourceWidth}x{sourceHeight} -> encode {targetWidth}x{targetHeight} " +
                     $"(encoder={_encoder.FactoryName})" +
                     (cropped.IsEmpty ? string.Empty : $"; window cropped to {cropped} first, so the padding is neither encoded nor sent"));
            ApplyScaleCaps(targetWidth, targetHeight);
        }

        private void ApplyScaleCaps(int width, int height)
        {
            IntPtr capsHandle = GstInterop.gst_caps_from_string(ExactCaps(width, height, _gpuMemoryFeature));
            if (capsHandle == IntPtr.Zero)
            {
                Log.Warn("[SCREENSHARE] Could not build the exact encode caps; leaving the range cap in place");
                return;
            }
            try
            {
                lock (_nativeLock)
                {
                    if (_scaleCaps == IntPtr.Zero)
                        return;
                    // Changing the capsfilter's caps on a PAUSED pipeline renegotiates downstream
                    // before PLAYING, so the encoder comes up at its final size.
                    GstInterop.g_object_set_pointer(_scaleCaps, "caps", capsHandle, IntPtr.Zero);
                }
            }
            finally
            {
                // The property set takes its own ref; this is this function's own creation ref.
                GstInterop.gst_caps_unref(capsHandle);
            }
        }

        // Reads the source element's negotiated output size off its own src pad rather than waiting for the
        // first encoded frame to travel through the whole pipeline.
        private bool TryDiscoverSourceSize(out int width, out int height)
        {
            width = 0;
            height = 0;

            IntPtr sourceElement = GstInterop.gst_bin_get_by_name(_pipeline, SourceName);
            if (sourceElement == IntPtr.Zero)
                return false;
            IntPtr sourcePad = IntPtr.Zero;
            try
            {
                sourcePad = GstInterop.gst_element_get_static_pad(sourceElement, "src");
                if (sourcePad == IntPtr.Zero)
                    return false;

                // Polls every 50 ms for up to 5 s; pipewiresrc may not have current caps yet just
                // after PAUSED returns.
                DateTime deadline = DateTime.UtcNow + CapsDiscoveryTimeout;
                while (DateTime.UtcNow < deadline)
                {
                    if (TryReadCapsSize(sourcePad, out width, out height))
                        return true;
                    Thread.Sleep(50);
                }
                return false;
            }
            finally
            {
                if (sourcePad != IntPtr.Zero)
                    GstInterop.gst_object_unref(sourcePad);
                // gst_bin_get_by_name returns a new ref, which is released here separately from
                // the _source field's own ref.
                GstInterop.gst_object_unref(sourceElement);
            }
        }

        private static bool TryReadCapsSize(IntPtr pad, out int width, out int height)
        {
            width = 0;
            height = 0;
            IntPtr caps = GstInterop.gst_pad_get_current_caps(pad);
            if (caps == IntPtr.Zero)
                return false;
            try
            {
                if (GstInterop.gst_caps_get_size(caps) == 0)
                    return false;
                IntPtr structure = GstInterop.gst_caps_get_structure(caps, 0);
                if (structure == IntPtr.Zero)
                    return false;
                return GstInterop.gst_structure_get_int(structure, "width", out width)
                       && GstInterop.gst_structure_get_int(structure, "height", out height)
                       && width > 0 && height > 0;
            }
            finally
            {
                GstInterop.gst_caps_unref(caps);
            }
        }

        // A missing sink means detection is simply off, never a pipeline failure.
        private void ResolveBoundarySink()
        {
            _boundarySink = GstInterop.gst_bin_get_by_name(_pipeline, BoundarySinkName);
            if (_boundarySink == IntPtr.Zero)
                Log.Warn("[SCREENSHARE] Content-boundary detection requested but the detection sink is missing from the parsed pipeline");
        }

        // The pipeline description names videocrop directly; without the plugin the crop cannot be built.
        private static bool CanCrop()
        {
            if (GstInterop.HasElementFactory("videocrop"))
                return true;
            Log.Warn("[SCREENSHARE] This host has no videocrop element (gstreamer1.0-plugins-good missing); the window will be shared with its black padding");
            return false;
        }

        // The scanned content box, grown by the safety margin and kept inside the negotiated frame.
        private WindowContentBounds? TryComputeCropRectangle()
        {
            if (DetectedContentBounds is not { IsEmpty: false } scanned)
            {
                Log.Info("[SCREENSHARE] No window content box scanned, so there is nothing to crop to; sharing the window with its padding");
                return null;
            }
            LogCropSpaceRatio(scanned);
            // For example, a 1000x700 box at (100,50), grown by 64 inside 1280x800, becomes (36,0)
            // 1128x814 clipped to the bottom edge, i.e. 1128x800.
            return GrowWithinFrame(scanned, CropSafetyMarginPx, NegotiatedWidth, NegotiatedHeight);
        }

        internal static WindowContentBounds GrowWithinFrame(WindowContentBounds rect, int margin, int frameWidth, int frameHeight)
        {
            int left = Math.Max(0, rect.X - margin);
            int top = Math.Max(0, rect.Y - margin);
            int right = Math.Min(frameWidth, rect.X + rect.Width + margin);
            int bottom = Math.Min(frameHeight, rect.Y + rect.Height + margin);
            // Clamped to zero in case the box lies entirely outside the frame; such a result is
            // empty and ShouldCrop rejects it.
            return new WindowContentBounds(left, top, Math.Max(0, right - left), Math.Max(0, bottom - top));
        }

        // Diagnostic: whether the scanned coordinates are in the same space as the compositor's own
        // rectangle. A ratio materially away from 1.0 means mutter draws this window's buffer at a different
        // scale from the one it reports in the GstVideoCropMeta.
        private void LogCropSpaceRatio(WindowContentBounds scanned)
        {
            WindowContentBounds? meta;
            lock (_boundsLock)
                meta = _lastCropMeta;
            if (meta is not { IsEmpty: false } frame || frame.Width <= 0 || frame.Height <= 0)
                return;
            double horizontal = (double)(scanned.X + scanned.Width) / frame.Width;
            double vertical = (double)(scanned.Y + scanned.Height) / frame.Height;
            Log.Info($"[SCREENSHARE] Window frame/buffer ratio {horizontal:0.###}x{vertical:0.###} " +
                     $"(scanned {scanned}, compositor rectangle {frame.Width}x{frame.Height}). " +
                     "Anything but ~1 means mutter draws this window at a different scale from the one it reports, so its GstVideoCropMeta is unusable as a crop and its embedded cursor is composited in the wrong place");
        }

        // Returns true when a software rebuild was attempted (its result in fellBack); false keeps the GPU shape.
        private bool TryFallBackToSoftwareScale(QualityTierConfig tier, bool detectWindowContentBounds,
                                                Func<string> reopenSource, out bool fellBack)
        {
            fellBack = false;
            string reopened = null;
            try
            {
                reopened = reopenSource?.Invoke();
            }
            catch (Exception e)
            {
                Log.Warn($"[SCREENSHARE] Could not reopen the capture source to leave the GPU scale: {e.Message}", e);
            }
            // A null or empty descriptor, or a reopen callback that throws, keeps the GPU pipeline
            // already at PAUSED, and Start carries on to PLAYING with it.
            if (string.IsNullOrEmpty(reopened))
            {
                Log.Warn("[SCREENSHARE] The source negotiated system memory and no second descriptor is available, so this session keeps the GPU shape - which costs MORE CPU than the software one on system-memory buffers, not less");
                return false;
            }
            Log.Info("[SCREENSHARE] The source negotiated system memory, so the GPU scale would have to upload every frame before shrinking it - rebuilding on the software convert+scale");
            TearDownForRebuild();
            // Rebuilt with no reopen callback, so the software build cannot fall back again or
            // attempt a crop.
            fellBack = StartCore(reopened, tier, detectWindowContentBounds);
            return true;
        }

        // Returns true when a cropped rebuild was attempted (its result in rebuilt); false keeps the current pipeline.
        private bool TryRebuildWithCrop(WindowContentBounds rectangle, QualityTierConfig tier, Func<string> reopenSource,
                                        out bool rebuilt)
        {
            rebuilt = false;
            string reopened;
            try
            {
                reopened = reopenSource();
            }
            catch (Exception e)
            {
                Log.Warn($"[SCREENSHARE] Could not reopen the capture source to crop the window padding away: {e.Message}", e);
                return false;
            }
            if (string.IsNullOrEmpty(reopened))
            {
                Log.Warn("[SCREENSHARE] No second PipeWire descriptor available; sharing the window with its padding");
                return false;
            }
            int frameWidth = NegotiatedWidth;
            int frameHeight = NegotiatedHeight;
            Log.Info($"[SCREENSHARE] Window crop {rectangle} of {frameWidth}x{frameHeight}, from the scanned content " +
                     $"box grown by {CropSafetyMarginPx}px - rebuilding the pipeline with it pinned before PAUSED, " +
                     "so the padding is never encoded and the caps are never swapped");
            TearDownForRebuild();
            // The crop is pinned against the frame size captured before teardown, because
            // TearDownForRebuild leaves NegotiatedWidth/Height for the new build to refresh.
            rebuilt = StartCore(reopened, tier, true, null, rectangle, frameWidth, frameHeight);
            return true;
        }

        private void TearDownForRebuild()
        {
            if (_pipeline != IntPtr.Zero && !TryReachNullState())
            {
                Log.Warn($"[SCREENSHARE] The pre-crop pipeline did not reach NULL within {StateNullTimeout.TotalSeconds:F0}s; abandoning it and its native refs so the " +
                         "cropped rebuild can still start. One pipeline is leaked for the life of the process");
                Abandon();
            }
            else
            {
                Cleanup();
            }
            lock (_boundsLock)
                _appliedCrop = null;
        }

        // Zeroes the crop insets so the whole frame is shared again, and announces the new viewer frame.
        private void RelaxCropAfterGrowth(WindowContentBounds grown)
        {
            lock (_nativeLock)
            {
                if (_disposed || _crop == IntPtr.Zero)
                    return;
                // Zeroing all four insets changes the output caps to the full frame; the exact
                // encode caps stay in place, so the scaler handles the larger input.
                GstInterop.g_object_set_int(_crop, "left", 0, IntPtr.Zero);
                GstInterop.g_object_set_int(_crop, "top", 0, IntPtr.Zero);
                GstInterop.g_object_set_int(_crop, "right", 0, IntPtr.Zero);
                GstInterop.g_object_set_int(_crop, "bottom", 0, IntPtr.Zero);
            }

            WindowContentBounds viewerFrame;
            lock (_boundsLock)
            {
                _appliedCrop = null;
                // Read under the same lock as the crop, so ViewerFrame never pairs a cleared crop
                // with a stale size.
                viewerFrame = new WindowContentBounds(0, 0, NegotiatedWidth, NegotiatedHeight);
            }

            Log.Info($"[SCREENSHARE] The shared window grew to {grown}, past the crop it was sharing - " +
                     "the crop is retreating to the whole frame so nothing is clipped. Its padding comes back with it, and it stays that way for the rest of this session");

            try { ViewerFrameChanged?.Invoke(viewerFrame); }
            catch (Exception e) { Log.Warn($"[SCREENSHARE] ViewerFrameChanged handler threw: {e.Message}", e); }
        }

        internal static string DescribeCaptureMemory(string negotiatedCaps)
        {
            if (string.IsNullOrWhiteSpace(negotiatedCaps)) return "unknown";
            return negotiatedCaps.Contains("memory:DMABuf", StringComparison.OrdinalIgnoreCase)
                ? "dma-buf"
                : "system memory";
        }

        /// <summary>
        /// DMABuf and VAMemory both count as GPU memory for the fallback check, although
        /// DescribeCaptureMemory names only dma-buf.
        /// </summary>
        internal static bool IsGpuMemory(string negotiatedCaps)
            => !string.IsNullOrWhiteSpace(negotiatedCaps)
               && (negotiatedCaps.Contains("memory:DMABuf", StringComparison.OrdinalIgnoreCase)
                   || negotiatedCaps.Contains("memory:VAMemory", StringComparison.OrdinalIgnoreCase));

        internal static bool CanUseGpuScale(GstH264Encoder encoder, Func<string, bool> isInstalled)
            => !string.IsNullOrEmpty(encoder.GpuPostProcFactory) && !string.IsNullOrEmpty(encoder.GpuMemoryFeature)
               && isInstalled(encoder.GpuPostProcFactory);

        private void LogCaptureMemory(string description)
            => Log.Info($"[SCREENSHARE] Capture buffers: {DescribeCaptureMemory(description)}{(_isWindowSource ? " (pinned to system memory for a window source)" : string.Empty)}" +
                        (description.Length == 0 ? " (no negotiated caps to read)" : $" (negotiated {description})"));

        // The negotiated caps of the source's src pad, described as text.
        private string ReadSourceCaps()
        {
            IntPtr caps = IntPtr.Zero;
            IntPtr pad = IntPtr.Zero;
            try
            {
                if (_source != IntPtr.Zero)
                    pad = GstInterop.gst_element_get_static_pad(_source, "src");
                if (pad != IntPtr.Zero)
                    caps = GstInterop.gst_pad_get_current_caps(pad);

                return GstInterop.DescribeCaps(caps);
            }
            finally
            {
                if (caps != IntPtr.Zero) GstInterop.gst_caps_unref(caps);
                if (pad != IntPtr.Zero) GstInterop.gst_object_unref(pad);
            }
        }

        private void DetectInitialContentBounds()
        {
            if (_boundarySink == IntPtr.Zero)
                return;

            int successes = 0;
            DateTime overallDeadline = DateTime.UtcNow + ContentBoundsOverallTimeout;
            while (successes < ContentBoundsSampleCount && DateTime.UtcNow < overallDeadline)
            {
                if (TrySampleContentBounds())
                    successes++;
            }

            if (successes == 0)
            {
                // A fresh window's first composited frames can legitimately be all black; the redetection
                // loop keeps retrying for the rest of the session.
                Log.Warn("[SCREENSHARE] Content-boundary detection found no non-black sample within " +
                         $"{ContentBoundsOverallTimeout.TotalSeconds:0}s; this window source stays view-only until one arrives");
                return;
            }
            Log.Info($"[SCREENSHARE] Detected window content bounds from {successes} sample(s): {DetectedContentBounds}");
        }

        private void StartContentBoundsLoop()
        {
            if (_boundarySink == IntPtr.Zero)
                return;
            _boundsThread = new Thread(ContentBoundsLoop) { IsBackground = true, Name = "screenshare-bounds-detect" };
            _boundsThread.Start();
        }

        // Runs for the life of the session, re-sampling the window's content box. Sleeps in short increments
        // so a final Stop() doesn't sit out the rest of the interval before being noticed.
        private void ContentBoundsLoop()
        {
            try
            {
                while (!_stopping)
                {
                    if (!SleepUnlessStopping(ContentBoundsRedetectInterval))
                        break;
                    TrySampleContentBounds();
                }
            }
            catch (Exception e)
            {
                Log.Error($"[SCREENSHARE] Content-bounds re-detection stopped after an unexpected failure: {e.Message}", e);
            }
        }

        // True if the full interval elapsed uninterrupted; false means Stop() was observed mid-wait.
        private bool SleepUnlessStopping(TimeSpan total)
        {
            TimeSpan increment = TimeSpan.FromMilliseconds(100);
            TimeSpan remainingTime = total;
            while (remainingTime > TimeSpan.Zero)
            {
                if (_stopping)
                    return false;
                TimeSpan slice = remainingTime < increment ? remainingTime : increment;
                Thread.Sleep(slice);
                remainingTime -= slice;
            }
            return !_stopping;
        }

        // One bounded pull-and-scan attempt against the detection sink. Returns true only if the sample
        // yielded a non-empty content box.
        private bool TrySampleContentBounds()
        {
            // Copied to a local once, so a concurrent Abandon cannot turn the pointer into zero
            // between the check and the pull.
            IntPtr sink = _boundarySink;
            if (sink == IntPtr.Zero)
                return false;

            ulong timeoutNanoseconds = (ulong)ContentBoundsSampleTimeout.TotalMilliseconds * 1_000_000UL;
            IntPtr sample = GstInterop.gst_app_sink_try_pull_sample(sink, timeoutNanoseconds);
            if (sample == IntPtr.Zero)
                return false;
            try
            {
                WindowContentBounds? cropMeta = GstInterop.TryReadVideoCropMeta(GstInterop.gst_sample_get_buffer(sample), out int cmx, out int cmy, out int cmw, out int cmh)
                    ? new WindowContentBounds(cmx, cmy, cmw, cmh)
                    : (WindowContentBounds?)null;
                lock (_boundsLock)
                    _lastCropMeta = cropMeta;
                // Crop growth is checked on every sample, even all-black ones, because it reads
                // the compositor metadata rather than the pixels.
                WatchForCropGrowth(cropMeta);
                WindowContentBounds? scanned = ScanSample(sample);
                if (scanned is not { IsEmpty: false } sampleBounds)
                    return false;

                WatchForContentEscapingCrop(sampleBounds);
                PublishContentBounds(sampleBounds);
                return true;
            }
            finally
            {
                GstInterop.gst_sample_unref(sample);
            }
        }

        // The destructive crop assumes the compositor's rectangle still bounds the window. When that
        // rectangle grows outside the applied crop, the crop relaxes to the whole frame - once per session.
        private void WatchForCropGrowth(WindowContentBounds? meta)
        {
            WindowContentBounds applied;
            lock (_boundsLock)
            {
                if (_cropRelaxed || _appliedCrop is not { IsEmpty: false } pinned)
                    return;
                applied = pinned;
            }
            if (meta is not { IsEmpty: false } cropped)
                return;
            if (!WindowContentBoundsScanner.HasGrownOutside(cropped, applied))
                return;

            lock (_boundsLock)
            {
                // Checked again under the lock so that of two concurrent detections only one
                // relaxes the crop and raises ViewerFrameChanged.
                if (_cropRelaxed) return;
                _cropRelaxed = true;
            }
            RelaxCropAfterGrowth(cropped);
        }

        // The scanned pixels reaching past the applied crop mean the rectangle was wrong when it was pinned;
        // the crop relaxes to the whole frame.
        private void WatchForContentEscapingCrop(WindowContentBounds scanned)
        {
            WindowContentBounds applied;
            lock (_boundsLock)
            {
                if (_cropRelaxed || _appliedCrop is not { IsEmpty: false } pinned)
                    return;
                applied = pinned;
            }
            if (!WindowContentBoundsScanner.HasEscapedCrop(scanned, applied, ContentEscapeMarginPx))
                return;
            lock (_boundsLock)
            {
                if (_cropRelaxed) return;
                _cropRelaxed = true;
            }
            Log.Warn($"[SCREENSHARE] The window's pixels reach {scanned}, outside the crop {applied} the " +
                     "compositor's own rectangle asked for - so that rectangle was wrong when it was pinned, " +
                     "and the admin has been seeing a clipped window. Retreating to the whole frame");
            RelaxCropAfterGrowth(scanned);
        }

        private void PublishContentBounds(WindowContentBounds sample)
        {
            WindowContentBounds? merged;
            lock (_boundsLock)
            {
                merged = _boundsWindow.Add(sample);
                // Compares the merged window value to the last published one, so the event fires
                // only when the merged result actually changes.
                if (merged == _detectedContentBounds)
                    return;
                _detectedContentBounds = merged;
            }
            try { ContentBoundsChanged?.Invoke(merged); }
            catch (Exception e) { Log.Warn($"[SCREENSHARE] ContentBoundsChanged handler threw: {e.Message}", e); }
        }

        private static WindowContentBounds? ScanSample(IntPtr sample)
        {
            IntPtr buffer = GstInterop.gst_sample_get_buffer(sample);
            if (buffer == IntPtr.Zero)
                return null;
            IntPtr caps = GstInterop.gst_sample_get_caps(sample);
            if (caps == IntPtr.Zero || GstInterop.gst_caps_get_size(caps) == 0)
                return null;
            IntPtr structure = GstInterop.gst_caps_get_structure(caps, 0);
            if (structure == IntPtr.Zero
                || !GstInterop.gst_structure_get_int(structure, "width", out int width)
                || !GstInterop.gst_structure_get_int(structure, "height", out int height)
                || width <= 0 || height <= 0)
                return null;
            if (!GstInterop.gst_buffer_map(buffer, out GstMapInfo mapInfo, GstMapRead))
                return null;
            try
            {
                // BGRx: four bytes per pixel.
                int stride = width * 4;
                // A buffer shorter than tightly packed BGRx rows is skipped rather than scanned
                // out of bounds; rows are assumed to carry no padding.
                if ((nint)mapInfo.Size < (nint)stride * (nint)height)
                    return null;
                byte[] pixels = new byte[mapInfo.Size];
                Marshal.Copy(mapInfo.Data, pixels, 0, (int)mapInfo.Size);
                return WindowContentBoundsScanner.ScanBgrx(pixels, width, height, stride);
            }
            finally
            {
                GstInterop.gst_buffer_unmap(buffer, ref mapInfo);
            }
        }

        // Frames encoded before the exact encode caps took effect carry an intermediate size; they are
        // dropped so the viewer's first keyframe is the final size. A metadata gap never drops a frame.
        private bool IsAtEncodeSize(IntPtr sample)
        {
            // Before any target size is known every frame passes, so a failed size read cannot
            // starve the viewer.
            if (EncodeWidth <= 0 || EncodeHeight <= 0)
                return true;
            IntPtr sampleCaps = GstInterop.gst_sample_get_caps(sample);
            if (sampleCaps == IntPtr.Zero)
                return true;
            if (GstInterop.gst_caps_get_size(sampleCaps) == 0)
                return true;
            IntPtr structure = GstInterop.gst_caps_get_structure(sampleCaps, 0);
            if (structure == IntPtr.Zero
                || !GstInterop.gst_structure_get_int(structure, "width", out int width)
                || !GstInterop.gst_structure_get_int(structure, "height", out int height))
                return true;

            if (MatchesEncodeSize(width, height, EncodeWidth, EncodeHeight))
                return true;
            if (!_preResizeFrameDropWarned)
            {
                _preResizeFrameDropWarned = true;
                Log.Info($"[SCREENSHARE] Dropping frames encoded at {width}x{height} before the pipeline settled at {EncodeWidth}x{EncodeHeight} - the viewer's first keyframe must be the final size");
            }
            return false;
        }

        /// <summary>
        /// An unknown encode size (zero or below) matches everything, just as IsAtEncodeSize passes
        /// frames while no size is known.
        /// </summary>
        internal static bool MatchesEncodeSize(int sampleWidth, int sampleHeight, int encodeWidth, int encodeHeight)
            => encodeWidth <= 0 || encodeHeight <= 0
               || (sampleWidth == encodeWidth && sampleHeight == encodeHeight);

        private void PullLoop()
        {
            try
            {
                while (!_stopping)
                {
                    IntPtr sample = GstInterop.gst_app_sink_pull_sample(_appsink);
                    // A null sample means EOS or flushing, which includes the NULL state
                    // transition that Stop triggers.
                    if (sample == IntPtr.Zero)
                        break; // EOS or flush - the encode pipeline is ending either way
                    try
                    {
                        DeliverSample(sample);
                    }
                    finally
                    {
                        GstInterop.gst_sample_unref(sample);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error($"[SCREENSHARE] Encode pull loop failed: {e.Message}", e);
            }
            // A stop the caller asked for raises nothing; only an end the loop did not expect
            // reports Failure.
            if (!_stopping)
            {
                Log.Warn("[SCREENSHARE] Encoded stream ended unexpectedly (source closed or pipeline error)");
                RaiseStoppedOnce(ScreenCaptureStopCause.Failure);
            }
        }

        private void BusWatchLoop()
        {
            try
            {
                while (!_stopping)
                {
                    // ERROR only.
                    IntPtr message = GstInterop.gst_bus_timed_pop_filtered(_bus, (ulong)BusPollInterval.TotalMilliseconds * 1_000_000UL, GstMessageError);
                    if (message == IntPtr.Zero)
                        continue;
                    try
                    {
                        // Checked again after a pop that may have waited up to 250 ms, so an ERROR
                        // raised by the teardown itself is not reported as a source close.
                        if (_stopping)
                            break;
                        HandleBusError(message);
                    }
                    finally
                    {
                        GstInterop.gst_message_unref(message);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Warn($"[SCREENSHARE] Bus watch loop failed: {e.Message}", e);
            }
        }

        private void HandleBusError(IntPtr message)
        {
            if (!GstInterop.TryParseError(message, out string errorMessage, out string debugInfo))
            {
                Log.Warn("[SCREENSHARE] Bus ERROR message could not be parsed");
                return;
            }

            if (!IsFromSourceElement(debugInfo))
            {
                Log.Warn($"[SCREENSHARE] GStreamer bus ERROR (not the capture source, session continues): {errorMessage} ({debugInfo})");
                return;
            }

            Log.Warn($"[SCREENSHARE] The capture source reported it is gone - the shared window or display was closed: {errorMessage} ({debugInfo})");
            RaiseStoppedOnce(ScreenCaptureStopCause.SourceGone);
        }

        // The bus message's debug string names the element that posted it; the capture source is SourceName.
        internal static bool IsFromSourceElement(string debugInfo)
            => !string.IsNullOrEmpty(debugInfo)
               && debugInfo.Contains(SourceName, StringComparison.Ordinal);

        private void RaiseStoppedOnce(ScreenCaptureStopCause cause)
        {
            // Only the first caller of pull-loop EOS or a source ERROR raises the event; the
            // other, which usually follows at once, is swallowed.
            if (Interlocked.CompareExchange(ref _stoppedRaised, 1, 0) != 0)
                return;
            try
            {
                Stopped?.Invoke(this, cause);
            }
            catch (Exception e)
            {
                Log.Warn($"[SCREENSHARE] Stopped handler threw: {e.Message}", e);
            }
        }

        // The disconnect action is armed once, on a window source's first final-size frame.
        internal bool TryLatchSourceDisconnectArm(bool frameIsAtEncodeSize, bool isWindowSource)
        {
            // Arming is deferred until a final-size frame exists, so a disconnect during setup or
            // a crop rebuild surfaces as ordinary EOS rather than a source close.
            if (!isWindowSource || !frameIsAtEncodeSize || _sourceDisconnectArmed)
                return false;
            _sourceDisconnectArmed = true;
            return true;
        }

        /// <summary>
        /// Called only from the pull thread, so _sourceDisconnectArmed and
        /// _preResizeFrameDropWarned are never written concurrently.
        /// </summary>
        private void DeliverSample(IntPtr sample)
        {
            bool isAtEncodeSize = IsAtEncodeSize(sample);
            if (TryLatchSourceDisconnectArm(isAtEncodeSize, _isWindowSource))
                ApplySourceDisconnectAction();
            if (!isAtEncodeSize)
                return;

            IntPtr buffer = GstInterop.gst_sample_get_buffer(sample);
            if (buffer == IntPtr.Zero)
                return;

            if (!GstInterop.gst_buffer_map(buffer, out GstMapInfo mapInfo, GstMapRead))
            {
                Log.Warn("[SCREENSHARE] Could not map an encoded buffer; dropping the frame");
                return;
            }
            try
            {
                int length = (int)mapInfo.Size;
                if (length <= 0 || mapInfo.Data == IntPtr.Zero)
                    return;
                // The mapped bytes are copied because the buffer is unmapped and unreffed once
                // this returns, while the handler may keep the array.
                byte[] payload = new byte[length];
                Marshal.Copy(mapInfo.Data, payload, 0, length);
                try
                {
                    FrameEncoded?.Invoke(payload);
                }
                catch (Exception e)
                {
                    Log.Warn($"[SCREENSHARE] FrameEncoded handler threw: {e.Message}", e);
                }
            }
            finally
            {
                GstInterop.gst_buffer_unmap(buffer, ref mapInfo);
            }
        }

        // Sets the pipeline to NULL on a helper thread so a stuck element cannot block the caller forever.
        private bool TryReachNullState()
        {
            IntPtr pipeline = _pipeline;
            Thread stopThread = new Thread(() =>
            {
                try
                {
                    GstInterop.gst_element_set_state(pipeline, GstStateNull);
                }
                catch (Exception e)
                {
                    Log.Warn($"[SCREENSHARE] Setting the pipeline to NULL threw: {e.Message}");
                }
            }) { IsBackground = true, Name = "screenshare-encode-stop" };
            stopThread.Start();
            // A false return leaves the helper thread blocked inside native code on the pipeline;
            // callers must then abandon the handles rather than unref them, or the unref would
            // free an element under a live call.
            return stopThread.Join(StateNullTimeout);
        }

        private void Cleanup()
        {
            lock (_nativeLock)
            {
                UnrefAndClear(ref _source);
                UnrefAndClear(ref _rate);
                UnrefAndClear(ref _crop);
                UnrefAndClear(ref _scaleCaps);
                UnrefAndClear(ref _encoderElement);
                // Freed before the overlay element's ref is dropped, and under the native lock, so
                // SetCursor cannot reattach a freed pixbuf.
                ReleaseCursorPixbuf();
                UnrefAndClear(ref _cursorOverlay);
                UnrefAndClear(ref _appsink);
                UnrefAndClear(ref _boundarySink);
                UnrefAndClear(ref _bus);
                // The pipeline goes last, so each element ref dropped above still has a parent bin
                // keeping its object alive until this point.
                UnrefAndClear(ref _pipeline);
            }
        }

        // Drops every native handle without releasing it - used when a thread may still be inside a native call.
        private void Abandon()
        {
            lock (_nativeLock)
            {
                _source = IntPtr.Zero;
                _rate = IntPtr.Zero;
                _crop = IntPtr.Zero;
                _scaleCaps = IntPtr.Zero;
                _encoderElement = IntPtr.Zero;
                _cursorPixbuf = IntPtr.Zero;
                _cursorPixbufData = IntPtr.Zero;
                _cursorOverlay = IntPtr.Zero;
                _appsink = IntPtr.Zero;
                _boundarySink = IntPtr.Zero;
                _bus = IntPtr.Zero;
                _pipeline = IntPtr.Zero;
            }
        }

        private static void UnrefAndClear(ref IntPtr handle)
        {
            if (handle == IntPtr.Zero)
                return;
            try
            {
                GstInterop.gst_object_unref(handle);
            }
            catch (Exception e)
            {
                Log.Warn($"[SCREENSHARE] Unreffing a GStreamer object threw: {e.Message}");
            }
            // Cleared even when unref throws, so no code can ever unref the same handle twice.
            handle = IntPtr.Zero;
        }
    }
}
