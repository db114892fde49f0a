/*
 * Rebuilds the endpoint's pointer for the admin's picture from cursor metadata on a second
 * PipeWire stream. Start takes over the descriptor, initialises libpipewire once per process and
 * starts a background thread. On that thread Run builds the loop, context, core and stream, then
 * blocks in the main loop until Dispose quits it. The stream callbacks run on the same thread:
 * OnParamChanged asks for the metas, and OnProcess hands each buffer to ReadMetas and
 * TryReadBitmap, which publish position, crop size and sprite under _sync. Other threads read that
 * state through TryGetReport, TryGetSprite and HasCursor, and Teardown frees the native objects
 * once the loop stops.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using MELRAVAN.Common;
using log4net;

namespace MELRAVAN.Platform.Linux.Common.ScreenShare;

/// <summary>
/// The cursor in the picture the admin gets.
///
/// <para>mutter keeps the pointer out of a cast frame and reports it as
/// <c>SPA_META_Cursor</c> metadata holding the position and the sprite, so
/// the endpoint's pointer has to be rebuilt from that metadata.</para>
///
/// <para>It is a read-only peer of the picture stream: it connects its own
/// PipeWire stream to the capture node and only reads the buffer metadata.</para>
///
/// <para>The meta is advisory, so its failures are logged and the session
/// keeps its cursor-less picture rather than being refused.</para>
/// </summary>
internal sealed class CursorMetaSideCar : ICursorSideCar, IDisposable
{
    private static readonly ILog Log = LogManager.GetLogger("screen-share", "screen-share");

    /// <summary>
    /// Shared by every instance and guarded by InitLock, so pw_init runs at most once per process.
    /// </summary>
    private static bool _pwInitialised;
    private static readonly object InitLock = new();

    /// <summary>
    /// Bytes allocated and zeroed for the listener hook given to pw_stream_add_listener; the block
    /// stays allocated until Teardown, after the stream that uses it is destroyed.
    /// </summary>
    private const int HookSize = 64;

    private readonly uint _nodeId;
    private readonly bool _connectToSessionBus;
    /// <summary>
    /// Non-null once started, so Start refuses a second call; Dispose clears it.
    /// </summary>
    private Thread _thread;
    /// <summary>
    /// Dispose reads this from another thread to quit the loop, and Teardown destroys it under the
    /// same lock, so a quit never reaches a destroyed loop.
    /// </summary>
    private IntPtr _loop;
    private IntPtr _context;
    private IntPtr _core;
    private IntPtr _stream;
    private IntPtr _hook;
    private IntPtr _events;
    /// <summary>
    /// Every POD buffer from AllocPod, kept so the memory stays valid while libpipewire may read
    /// it; Teardown frees all of them at once.
    /// </summary>
    private IntPtr[] _paramStorage = [];
    /// <summary>
    /// The delegates are held in fields so the garbage collector cannot reclaim them while native
    /// code still calls the function pointers made from them.
    /// </summary>
    private PwStateChanged _onStateChanged;
    private PwParamChanged _onParamChanged;
    private PwProcess _onProcess;
    /// <summary>
    /// Set by Dispose; Run checks it after Build, because a Dispose that ran before _loop existed
    /// had no loop to quit.
    /// </summary>
    private volatile bool _stopping;
    /// <summary>
    /// -1 means no descriptor is owned; Start, Build and CloseFd keep this so the descriptor is
    /// closed at most once.
    /// </summary>
    private int _fd = -1;

    /// <summary>
    /// Guards the report, sprite, version, _hasReport, _loop and _paramStorage, which the loop
    /// thread writes and callers on other threads read.
    /// </summary>
    private readonly object _sync = new();
    private bool _hasReport;
    private CursorMetaReport _report;
    private byte[] _sprite;
    /// <summary>
    /// Rises once for each distinct sprite, so a reader can skip rebuilding a cursor whose version
    /// it already has.
    /// </summary>
    private int _spriteVersion;
    /// <summary>
    /// These counters are touched only on the loop thread and are logged when Run ends.
    /// </summary>
    private long _buffers;
    private long _validCursors;
    private long _absentCursors;
    private long _spriteRepeats;
    private bool _loggedFirstCursor;
    private bool _loggedAbsent;

    /// <summary>
    /// nodeId is both the node.target property and the connect target; with connectToSessionBus a
    /// default PipeWire connection is made, so Start also accepts a negative descriptor.
    /// </summary>
    internal CursorMetaSideCar(uint nodeId, bool connectToSessionBus = false)
    {
        _nodeId = nodeId;
        _connectToSessionBus = connectToSessionBus;
    }

    /// <summary>
    /// True only while the latest buffer carried a cursor meta with a non-zero id; any buffer
    /// without one makes it false again.
    /// </summary>
    internal bool HasCursor
    {
        get { lock (_sync) return _hasReport; }
    }

    /// <summary>
    /// The report is copied under the lock, so position and crop always come from the same update;
    /// on false it still holds the last position and possibly a newer crop size.
    /// </summary>
    public bool TryGetReport(out CursorMetaReport report)
    {
        lock (_sync)
        {
            report = _report;
            return _hasReport;
        }
    }

    /// <summary>
    /// Returns null until a sprite has been read; a new sprite replaces the array instead of
    /// changing it, so the array returned stays as it was, and width and height match it because
    /// they are set in the same locked step.
    /// </summary>
    public byte[] TryGetSprite(out int width, out int height, out int version)
    {
        lock (_sync)
        {
            width = _report.SpriteWidth;
            height = _report.SpriteHeight;
            version = _spriteVersion;
            return _sprite;
        }
    }

    /// <summary>Takes the portal's descriptor; <paramref name="fd"/> is not used once this returns false.</summary>
    public bool Start(int fd)
    {
        if (_thread != null)
        {
            Log.Warn("[SCREENSHARE] Cursor side-car already started");
            return false;
        }

        // A negative descriptor can only work when the side-car connects through the session bus.
        if (fd < 0 && !_connectToSessionBus)
        {
            Log.Warn(
                "[SCREENSHARE] Cursor side-car got no usable PipeWire descriptor - the session " +
                "will run without the endpoint's cursor");
            return false;
        }

        // From here the descriptor belongs to the side-car, and every failure path below closes
        // it.
        _fd = fd;

        try
        {
            // A DllNotFoundException means libpipewire could not be loaded at all, so the session
            // goes on without a cursor.
            EnsureInitialised();
        }
        catch (DllNotFoundException ex)
        {
            Log.Warn(
                $"[SCREENSHARE] libpipewire not available ({ex.Message}) - no endpoint cursor will be " +
                "shown for this session");
            CloseFd();
            return false;
        }

        // A background thread does not keep the process alive if Dispose is never called.
        _thread = new Thread(Run) { IsBackground = true, Name = "uid-cursor-meta" };
        _thread.Start();
        return true;
    }

    /// <summary>
    /// <c>pw_init</c> is process-wide and done once: every side-car shares it,
    /// so it is decided under a lock.
    /// </summary>
    private static void EnsureInitialised()
    {
        lock (InitLock)
        {
            if (_pwInitialised) return;
            PwInterop.pw_init(IntPtr.Zero, IntPtr.Zero);
            _pwInitialised = true;
        }
    }

    private void Run()
    {
        try
        {
            // A failed Build leaves some handles set; the finally block's Teardown frees whichever
            // ones exist.
            if (!Build()) return;
            lock (_sync)
            {
                if (_stopping) return;
            }
            // Blocks until pw_main_loop_quit is called; every stream callback runs on this thread
            // while it waits.
            PwInterop.pw_main_loop_run(_loop);
        }
        catch (Exception ex)
        {
            Log.Error($"[SCREENSHARE] Cursor side-car loop failed: {ex.Message}", ex);
        }
        finally
        {
            // Runs on the loop thread after the loop has returned, so no callback can fire while
            // the objects are being destroyed.
            Teardown();
            Log.Info(
                $"[SCREENSHARE] Cursor side-car ended: {_buffers} buffer(s), {_validCursors} cursor report(s), " +
                $"{_absentCursors} buffer(s) with no cursor meta, {_spriteVersion} sprite(s) " +
                $"({_spriteRepeats} repeat(s) skipped)");
        }
    }

    /// <summary>
    /// Creates loop, context, core, properties, stream and listener in that order and connects
    /// last, so no callback can fire before the listener is in place; it stops at the first
    /// failure.
    /// </summary>
    private bool Build()
    {
        _loop = PwInterop.pw_main_loop_new(IntPtr.Zero);
        if (_loop == IntPtr.Zero)
        {
            Log.Warn("[SCREENSHARE] Cursor side-car could not create a PipeWire loop");
            // The core was not connected yet, so the descriptor is still owned here and has to be
            // closed.
            CloseFd();
            return false;
        }

        _context = PwInterop.pw_context_new(PwInterop.pw_main_loop_get_loop(_loop), IntPtr.Zero, 0);
        if (_context == IntPtr.Zero)
        {
            Log.Warn("[SCREENSHARE] Cursor side-car could not create a PipeWire context");
            CloseFd();
            return false;
        }

        _core = _connectToSessionBus
            ? PwInterop.pw_context_connect(_context, IntPtr.Zero, 0)
            : PwInterop.pw_context_connect_fd(_context, _fd, IntPtr.Zero, 0);
        if (_core == IntPtr.Zero)
        {
            Log.Warn(
                "[SCREENSHARE] Cursor side-car could not connect to the portal's PipeWire descriptor - " +
                "no endpoint cursor for this session");
            CloseFd();
            return false;
        }

        // libpipewire takes the descriptor and owns it from here.
        _fd = -1;

        // Failures from here on do not close the descriptor, because _fd is already -1.
        var properties = PwInterop.pw_properties_new(IntPtr.Zero);
        if (properties == IntPtr.Zero)
        {
            Log.Warn("[SCREENSHARE] Cursor side-car could not allocate stream properties");
            return false;
        }

        PwInterop.pw_properties_set(properties, "media.type", "Video");
        PwInterop.pw_properties_set(properties, "media.category", "Capture");
        PwInterop.pw_properties_set(properties, "media.role", "Screen");
        // Invariant culture formats the node id as plain digits whatever the process locale is.
        PwInterop.pw_properties_set(properties, "node.target", _nodeId.ToString(CultureInfo.InvariantCulture));
        PwInterop.pw_properties_set(properties, "node.dont-reconnect", "true");

        // pw_stream_new takes over the properties object, so it is not freed here.
        _stream = PwInterop.pw_stream_new(_core, "uid-cursor-meta", properties);
        if (_stream == IntPtr.Zero)
        {
            Log.Warn("[SCREENSHARE] Cursor side-car could not create a PipeWire stream");
            return false;
        }

        _onStateChanged = OnStateChanged;
        _onParamChanged = OnParamChanged;
        _onProcess = OnProcess;

        var events = new PwInterop.PwStreamEvents
        {
            VersionField = 2u,
            StateChanged = Marshal.GetFunctionPointerForDelegate(_onStateChanged),
            ParamChanged = Marshal.GetFunctionPointerForDelegate(_onParamChanged),
            Process = Marshal.GetFunctionPointerForDelegate(_onProcess)
        };

        // libpipewire keeps the pointer to the events table, so it is copied to unmanaged memory,
        // which Teardown frees after the stream is destroyed.
        _events = Marshal.AllocHGlobal(Marshal.SizeOf<PwInterop.PwStreamEvents>());
        Marshal.StructureToPtr(events, _events, false);

        _hook = Marshal.AllocHGlobal(HookSize);
        for (var i = 0; i < HookSize; i++) Marshal.WriteByte(_hook, i, 0);

        PwInterop.pw_stream_add_listener(_stream, _hook, _events, IntPtr.Zero);

        // The format POD goes through AllocPod so it lives until Teardown rather than ending with
        // this method.
        IntPtr formatPtr = AllocPod(PwStreamParams.BuildEnumFormat());
        var format = new[] { formatPtr };
        // Direction 0 is input; flag 1 is autoconnect.
        var result = PwInterop.pw_stream_connect(_stream, 0, _nodeId, 1, format, 1);
        if (result < 0)
        {
            Log.Warn($"[SCREENSHARE] Cursor side-car could not connect to node {_nodeId}: {result}");
            return false;
        }

        Log.Info($"[SCREENSHARE] Cursor side-car reading node {_nodeId} for cursor metadata");
        return true;
    }

    /// <summary>
    /// Copies the POD to unmanaged memory and records the pointer by building a new array one
    /// element longer; after the format and the four parameters from one OnParamChanged, the
    /// storage holds five pointers.
    /// </summary>
    private IntPtr AllocPod(byte[] pod)
    {
        var ptr = Marshal.AllocHGlobal(pod.Length);
        Marshal.Copy(pod, 0, ptr, pod.Length);

        lock (_sync)
        {
            var grown = new IntPtr[_paramStorage.Length + 1];
            Array.Copy(_paramStorage, grown, _paramStorage.Length);
            grown[^1] = ptr;
            _paramStorage = grown;
        }

        return ptr;
    }

    private void OnStateChanged(IntPtr data, int oldState, int state, IntPtr error)
    {
        // The message is null when the stream reports no error string.
        var message = error == IntPtr.Zero ? null : Marshal.PtrToStringAnsi(error);

        // -1 is the error state.
        if (state == -1)
        {
            // An ordinal substring test on the error text, used only to add an explanation to the
            // log.
            var formatRejected = message != null &&
                message.Contains("no more input formats", StringComparison.Ordinal);
            Log.Warn(
                $"[SCREENSHARE] Cursor side-car stream error: {message}" +
                (formatRejected
                    ? " - the peer rejected every offered format, so nothing about the cursor was measured"
                    : string.Empty));
            // An error is only logged; the loop keeps running and the picture continues without a
            // cursor.
            return;
        }

        // 3 is the streaming state.
        if (state == 3)
            Log.Info("[SCREENSHARE] Cursor side-car is streaming");
    }

    /// <summary>
    /// Asks for buffers and the header, video crop and cursor metas once a
    /// format has been accepted.
    /// </summary>
    private void OnParamChanged(IntPtr data, uint id, IntPtr param)
    {
        // 4 is the format parameter.
        if (param == IntPtr.Zero || id != 4u) return;

        // Each call adds to _paramStorage, so every accepted format allocates four more buffers,
        // all of which are freed in Teardown.
        var buffers = AllocPod(PwStreamParams.BuildParamBuffers());
        var header = AllocPod(PwStreamParams.BuildParamMetaHeader());
        var crop = AllocPod(PwStreamParams.BuildParamMetaVideoCrop());
        var cursor = AllocPod(PwStreamParams.BuildParamMetaCursor());

        var updates = new[] { buffers, header, crop, cursor };
        var result = PwInterop.pw_stream_update_params(_stream, updates, (uint)updates.Length);
        if (result < 0)
            Log.Warn($"[SCREENSHARE] Cursor side-car could not request cursor metadata: {result}");
    }

    private void OnProcess(IntPtr data)
    {
        // A zero pointer means no buffer is ready, and the callback does nothing.
        var pwBuffer = PwInterop.pw_stream_dequeue_buffer(_stream);
        if (pwBuffer == IntPtr.Zero) return;

        try
        {
            // The Buffer field of the PipeWire buffer points to the spa_buffer whose metas are
            // searched.
            var buffer = Marshal.PtrToStructure<PwInterop.PwBuffer>(pwBuffer);
            ReadMetas(buffer.Buffer);
        }
        catch (Exception ex)
        {
            Log.Error($"[SCREENSHARE] Cursor side-car failed to read a buffer: {ex.Message}", ex);
        }
        finally
        {
            // Runs even when reading threw, so the buffer goes back to the stream and is not lost
            // from its pool.
            PwInterop.pw_stream_queue_buffer(_stream, pwBuffer);
        }
    }

    private void ReadMetas(IntPtr spaBuffer)
    {
        // Loop-thread only, so it is updated without the lock.
        _buffers++;

        // The window buffer size comes from the video crop meta (type 2).
        var cropWidth = 0;
        var cropHeight = 0;

        // Without a crop meta of at least 16 bytes, the crop size stays 0x0.
        var crop = PwInterop.FindMeta(spaBuffer, 2u, out var cropSize);
        if (crop != IntPtr.Zero && cropSize >= 16u)
        {
            var region = Marshal.PtrToStructure<PwInterop.SpaMetaRegion>(crop);
            cropWidth = (int)region.Width;
            cropHeight = (int)region.Height;
        }

        // Type 5 is the cursor meta.
        var cursorPtr = PwInterop.FindMeta(spaBuffer, 5u, out var cursorSize);
        if (cursorPtr == IntPtr.Zero)
        {
            _absentCursors++;
            if (!_loggedAbsent)
            {
                _loggedAbsent = true;
                Log.Warn(
                    "[SCREENSHARE] The capture carries no cursor metadata - the meta was never allocated " +
                    "for this stream, so the admin will see no endpoint cursor. The size offered must " +
                    "contain the compositor's own (mutter fixes it at 384x384)");
            }

            PublishNoCursor(cropWidth, cropHeight);
            return;
        }

        // A cursor meta too short to hold its header is not read.
        if (cursorSize < 28u)
        {
            PublishNoCursor(cropWidth, cropHeight);
            return;
        }

        // The position in this struct is published below, and the sprite is read separately by
        // TryReadBitmap.
        var meta = Marshal.PtrToStructure<PwInterop.SpaMetaCursor>(cursorPtr);
        if (meta.Id == 0)
        {
            // An id of 0 means no cursor is shown.
            PublishNoCursor(cropWidth, cropHeight);
            return;
        }

        _validCursors++;
        if (!_loggedFirstCursor)
        {
            _loggedFirstCursor = true;
            Log.Info(
                $"[SCREENSHARE] Cursor metadata is flowing: first report at " +
                $"({meta.PositionX},{meta.PositionY}), window buffer {cropWidth}x{cropHeight}");
        }

        // The sprite is published in its own locked step, so a reader may briefly see a new sprite
        // together with the previous position.
        TryReadBitmap(cursorPtr, cursorSize, meta);

        lock (_sync)
        {
            _hasReport = true;
            // Only position and crop change here, and the hotspot and sprite fields carry over;
            // unlike PublishNoCursor, a missing crop meta sets the crop to 0x0.
            _report = _report with
            {
                X = meta.PositionX,
                Y = meta.PositionY,
                CropWidth = cropWidth,
                CropHeight = cropHeight
            };
        }
    }

    /// <summary>
    /// Any check that fails returns without changes, so the last sprite that was accepted stays
    /// published.
    /// </summary>
    private void TryReadBitmap(IntPtr cursorPtr, uint cursorSize, PwInterop.SpaMetaCursor meta)
    {
        // The bitmap header must start after the 28-byte cursor header and fit its 20 bytes inside
        // the meta; with BitmapOffset 28 and cursorSize 40, 28 + 20 = 48 > 40, so the bitmap is
        // skipped.
        if (meta.BitmapOffset < 28u ||
            meta.BitmapOffset + 20u > cursorSize)
        {
            return;
        }

        var bitmapPtr = cursorPtr + (int)meta.BitmapOffset;
        var bitmap = Marshal.PtrToStructure<PwInterop.SpaMetaBitmap>(bitmapPtr);

        // A zero format, width or height, or a stride that is not positive, gives no sprite.
        if (bitmap.Format == 0 || bitmap.Width == 0 || bitmap.Height == 0 || bitmap.Stride <= 0)
            return;

        // The pixel data must not start inside the bitmap header.
        if (bitmap.Offset < 20u)
            return;

        // Computed in long so a large stride times height cannot wrap; offset 28, pixel offset 20,
        // stride 256 and height 64 give 28 + 20 + 16384 = 16432, which must not be more than
        // cursorSize.
        var spriteEnd = meta.BitmapOffset + (long)bitmap.Offset + bitmap.Stride * (long)bitmap.Height;
        if (spriteEnd > cursorSize)
        {
            Log.Warn(
                $"[SCREENSHARE] Ignoring a cursor sprite that does not fit its meta " +
                $"({bitmap.Width}x{bitmap.Height}, stride {bitmap.Stride}, need {spriteEnd} of {cursorSize})");
            return;
        }

        // The array holds whole rows of stride bytes, which may include padding beyond width times
        // pixel size.
        var sprite = new byte[bitmap.Stride * (long)bitmap.Height];
        Marshal.Copy(bitmapPtr + (int)bitmap.Offset, sprite, 0, sprite.Length);

        lock (_sync)
        {
            // A repeat only increments the counter, so the version does not change and readers do
            // not rebuild the cursor.
            if (IsSameSprite(_sprite, _report, sprite, (int)bitmap.Width, (int)bitmap.Height,
                meta.HotspotX, meta.HotspotY))
            {
                _spriteRepeats++;
                return;
            }

            _sprite = sprite;
            _spriteVersion++;
            _report = _report with
            {
                HotspotX = meta.HotspotX,
                HotspotY = meta.HotspotY,
                SpriteWidth = (int)bitmap.Width,
                SpriteHeight = (int)bitmap.Height,
                SpriteVersion = _spriteVersion
            };
        }

        // Read outside the lock; only this thread writes the version, so the value seen here is
        // current. The first sprite is logged at Info, later ones at Debug.
        if (_spriteVersion == 1)
        {
            Log.Info($"[SCREENSHARE] Cursor sprite: {bitmap.Width}x{bitmap.Height}, " +
                $"hotspot ({meta.HotspotX},{meta.HotspotY})");
        }
        else
        {
            Log.Debug($"[SCREENSHARE] Cursor sprite changed to {bitmap.Width}x{bitmap.Height}, " +
                $"hotspot ({meta.HotspotX},{meta.HotspotY})");
        }
    }

    /// <summary>
    /// Whether a sprite carries nothing new: only an identical sprite of the
    /// same size at an identical hotspot counts as a repeat.
    /// </summary>
    internal static bool IsSameSprite(byte[] current, CursorMetaReport published,
        byte[] candidate, int width, int height, int hotspotX, int hotspotY)
    {
        // With no sprite stored yet, any candidate counts as new.
        if (current == null) return false;
        if (published.SpriteWidth != width || published.SpriteHeight != height ||
            published.HotspotX != hotspotX || published.HotspotY != hotspotY) return false;
        // The same width and height with a different stride give different lengths and count as a
        // change.
        if (current.Length != candidate.Length) return false;
        return current.AsSpan().SequenceEqual(candidate);
    }

    /// <summary>
    /// Clears the flag but keeps the last position and sprite; the crop size is taken only when
    /// both sides are positive, so a buffer without a crop meta keeps the previous size.
    /// </summary>
    private void PublishNoCursor(int cropWidth, int cropHeight)
    {
        lock (_sync)
        {
            _hasReport = false;
            if (cropWidth > 0 && cropHeight > 0)
            {
                _report = _report with
                {
                    CropWidth = cropWidth,
                    CropHeight = cropHeight
                };
            }
        }
    }

    /// <summary>
    /// Safe to call again; once the descriptor is closed, _fd is -1 and later calls do nothing.
    /// </summary>
    private void CloseFd()
    {
        if (_fd >= 0)
        {
            PwInterop.close(_fd);
            _fd = -1;
        }
    }

    /// <summary>
    /// Destroys stream, core, context and loop in that order, then frees the hook and events table
    /// that the stream's listener referred to, and the PODs last; each handle is zeroed so a second
    /// pass skips it.
    /// </summary>
    private void Teardown()
    {
        if (_stream != IntPtr.Zero)
        {
            PwInterop.pw_stream_destroy(_stream);
            _stream = IntPtr.Zero;
        }

        if (_core != IntPtr.Zero)
        {
            PwInterop.pw_core_disconnect(_core);
            _core = IntPtr.Zero;
        }

        if (_context != IntPtr.Zero)
        {
            PwInterop.pw_context_destroy(_context);
            _context = IntPtr.Zero;
        }

        // Under the lock because Dispose reads _loop from another thread to quit it.
        lock (_sync)
        {
            if (_loop != IntPtr.Zero)
            {
                PwInterop.pw_main_loop_destroy(_loop);
                _loop = IntPtr.Zero;
            }
        }

        if (_hook != IntPtr.Zero)
        {
            Marshal.FreeHGlobal(_hook);
            _hook = IntPtr.Zero;
        }

        if (_events != IntPtr.Zero)
        {
            Marshal.FreeHGlobal(_events);
            _events = IntPtr.Zero;
        }

        // The storage is swapped out under the lock and freed outside it, so AllocPod never
        // appends to an array that is being freed.
        IntPtr[] storage;
        lock (_sync)
        {
            storage = _paramStorage;
            _paramStorage = [];
        }

        foreach (var ptr in storage)
            Marshal.FreeHGlobal(ptr);

        CloseFd();
    }

    public void Dispose()
    {
        // A second call returns at once because _stopping is already set.
        if (_stopping) return;
        lock (_sync)
        {
            _stopping = true;

            // Quitting under the lock means the loop handle cannot be destroyed by Teardown
            // between the read and the quit.
            var loop = _loop;
            if (loop != IntPtr.Zero)
                PwInterop.pw_main_loop_quit(loop);
        }

        var thread = _thread;
        _thread = null;
        // Waits up to three seconds; on a timeout it returns and leaves cleanup to the thread's
        // own finally block.
        if (thread != null && !thread.Join(TimeSpan.FromSeconds(3)))
        {
            Log.Warn("[SCREENSHARE] Cursor side-car did not stop within 3s");
            return;
        }

        // With no thread there is no finally block to run Teardown, so it runs here; handles that
        // were never created are skipped.
        if (thread == null) Teardown();
    }

    /// <summary>
    /// Cdecl matches the C callbacks in libpipewire's stream events table.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void PwStateChanged(IntPtr data, int oldState, int state, IntPtr error);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void PwParamChanged(IntPtr data, uint id, IntPtr param);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void PwProcess(IntPtr data);
}
