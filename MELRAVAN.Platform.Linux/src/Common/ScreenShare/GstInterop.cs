using System.Runtime.InteropServices;
using log4net;

namespace MELRAVAN.Platform.Linux.Common.ScreenShare;

/// <summary>
/// Minimal P/Invoke layer over the native GStreamer runtime, without managed binding packages. It covers what the
/// screen-share pipeline needs: building it from a <c>gst_parse_launch</c> description, state changes, bus
/// errors, caps inspection, app-sink sample access, forced keyframes and GObject properties.
/// </summary>
/// <remarks>
/// <para>
/// A forced keyframe is requested with <c>gst_video_event_new_upstream_force_key_unit</c>.
/// </para>
/// <para>
/// GStreamer memory is managed with its own refcount API and buffer memory is accessed with
/// <c>gst_buffer_map</c>/<c>gst_buffer_unmap</c>.
/// </para>
/// </remarks>
internal static class GstInterop
{
    private const string LibGst = "libgstreamer-1.0.so.0";
    private const string LibGstApp = "libgstapp-1.0.so.0";
    private const string LibGstVideo = "libgstvideo-1.0.so.0";
    private const string LibGObject = "libgobject-2.0.so.0";
    private const string LibGLib = "libglib-2.0.so.0";
    private const string LibGdkPixbuf = "libgdk_pixbuf-2.0.so.0";

    private static readonly ILog Log = LogManager.GetLogger("screen-share", "screen-share");
    private static readonly object InitGate = new();
    private static bool _initialized;
    private static bool _initFailed;

    // ---- gst_init / gst_element_* ---------------------------------------------------------------

    [DllImport(LibGst, CallingConvention = CallingConvention.Cdecl, EntryPoint = "gst_init")]
    private static extern void gst_init(nint argc, nint argv);

    /// <summary>GST_STATE_NULL.</summary>
    public const int StateNull = 1;

    /// <summary>GST_STATE_READY.</summary>
    public const int StateReady = 2;

    /// <summary>GST_STATE_PAUSED.</summary>
    public const int StatePaused = 3;

    /// <summary>GST_STATE_PLAYING.</summary>
    public const int StatePlaying = 4;

    /// <summary>GST_STATE_CHANGE_FAILURE - return value of <c>gst_element_set_state</c> on failure.</summary>
    public const int StateChangeFailure = 0; // GST_STATE_CHANGE_FAILURE (0) - gstreamer-1.0/gst/gsttypes.h

    /// <summary>
    /// Passed as the value of a pipewiresrc property that decides what happens on disconnect.
    /// </summary>
    public const int PipeWireSrcOnDisconnectError = 2;

    /// <summary>
    /// On failure the returned pointer can be zero and error is set; a non-null error must be freed
    /// with g_error_free.
    /// </summary>
    [DllImport(LibGst, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
    public static extern nint gst_parse_launch(string pipelineDescription, out nint error);

    [DllImport(LibGst, CallingConvention = CallingConvention.Cdecl)]
    public static extern int gst_element_set_state(nint element, int state);

    [DllImport(LibGst, CallingConvention = CallingConvention.Cdecl)]
    public static extern int gst_element_get_state(nint element, out int state, out int pending, ulong timeoutNanos);

    [DllImport(LibGst, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
    public static extern nint gst_bin_get_by_name(nint bin, string name);

    [DllImport(LibGst, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
    public static extern nint gst_element_get_static_pad(nint element, string padName);

    /// <summary>
    /// The call takes ownership of the event, so the caller does not unref it afterwards.
    /// </summary>
    [DllImport(LibGst, CallingConvention = CallingConvention.Cdecl)]
    public static extern bool gst_element_send_event(nint element, nint @event);

    [DllImport(LibGst, CallingConvention = CallingConvention.Cdecl)]
    public static extern void gst_object_unref(nint obj);

    [DllImport(LibGst, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "gst_element_factory_find")]
    private static extern nint gst_element_factory_find(string name);

    [DllImport(LibGst, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint gst_element_get_bus(nint element);

    [DllImport(LibGst, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint gst_bus_timed_pop_filtered(nint bus, ulong timeoutNanos, uint types);

    [DllImport(LibGst, CallingConvention = CallingConvention.Cdecl)]
    public static extern void gst_message_unref(nint message);

    [DllImport(LibGst, CallingConvention = CallingConvention.Cdecl)]
    public static extern void gst_bus_set_flushing(nint bus, bool flushing);

    [DllImport(LibGst, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "gst_message_parse_error")]
    private static extern void gst_message_parse_error(nint message, out nint gerror, out nint debug);

    [DllImport(LibGLib, CallingConvention = CallingConvention.Cdecl)]
    private static extern void g_free(nint mem);

    /// <summary>GST_CLOCK_TIME_NONE - undefined time; as a timeout it means waiting without limit.</summary>
    public const ulong ClockTimeNone = 0xFFFFFFFFFFFFFFFFUL;
    /// <summary>
    /// Used as the type mask for gst_bus_timed_pop_filtered so only error messages are popped.
    /// </summary>
    public const uint MessageTypeError = 2; // GST_MESSAGE_ERROR - gstreamer-1.0/gst/gstmessage.h

    // ---- caps ----------------------------------------------------------------------------------

    [DllImport(LibGst, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
    public static extern nint gst_caps_from_string(string caps);

    [DllImport(LibGst, CallingConvention = CallingConvention.Cdecl)]
    public static extern void gst_caps_unref(nint caps);

    [DllImport(LibGst, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint gst_pad_get_current_caps(nint pad);

    [DllImport(LibGst, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint gst_caps_get_size(nint caps);

    [DllImport(LibGst, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint gst_caps_get_structure(nint caps, uint index);

    [DllImport(LibGst, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
    public static extern bool gst_structure_get_int(nint structure, string fieldName, out int value);

    [DllImport(LibGst, CallingConvention = CallingConvention.Cdecl, EntryPoint = "gst_caps_to_string")]
    private static extern nint gst_caps_to_string(nint caps);

    /// <summary>
    /// Serializes caps to text for diagnostics of the negotiated formats. Returns an empty string when the caps
    /// are null or serialization fails.
    /// </summary>
    public static string DescribeCaps(nint caps)
    {
        if (caps == nint.Zero)
        {
            return string.Empty;
        }

        // The returned string is owned by the caller and must go back through g_free, which the
        // finally block does.
        var text = gst_caps_to_string(caps);
        if (text == nint.Zero)
        {
            return string.Empty;
        }

        try
        {
            return Marshal.PtrToStringAnsi(text) ?? string.Empty;
        }
        finally
        {
            g_free(text);
        }
    }

    // ---- GstAppSink --------------------------------------------------------------------------

    [DllImport(LibGstApp, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint gst_app_sink_pull_sample(nint appsink);

    [DllImport(LibGstApp, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint gst_app_sink_try_pull_sample(nint appsink, ulong timeoutNanos);

    [DllImport(LibGstApp, CallingConvention = CallingConvention.Cdecl)]
    public static extern bool gst_app_sink_is_eos(nint appsink);

    [DllImport(LibGst, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint gst_sample_get_buffer(nint sample);

    [DllImport(LibGst, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint gst_sample_get_caps(nint sample);

    [DllImport(LibGst, CallingConvention = CallingConvention.Cdecl)]
    public static extern void gst_sample_unref(nint sample);

    [DllImport(LibGst, CallingConvention = CallingConvention.Cdecl)]
    public static extern bool gst_buffer_map(nint buffer, out GstMapInfo info, int flags);

    [DllImport(LibGst, CallingConvention = CallingConvention.Cdecl)]
    private static extern nint gst_buffer_get_meta(nint buffer, nuint apiType);

    [DllImport(LibGstVideo, CallingConvention = CallingConvention.Cdecl)]
    private static extern nuint gst_video_crop_meta_api_get_type();

    public const int MapRead = 1; // GST_MAP_READ (gstreamer-1.0/gst/gstmemory.h)

    /// <summary>
    /// Reads the <c>GstVideoCropMeta</c> of <paramref name="buffer"/> when there is one. The native struct is
    /// <c>GstMeta{flags, info*}</c> (16 bytes on 64-bit) followed by <c>x/y/width/height</c> (u32) at offsets
    /// 16/20/24/28. Returns <c>false</c> when there is no usable crop, in which case the frame is used as is.
    /// </summary>
    public static bool TryReadVideoCropMeta(nint buffer, out int x, out int y, out int width, out int height)
    {
        x = 0;
        y = 0;
        width = 0;
        height = 0;

        if (buffer == nint.Zero)
        {
            return false;
        }

        // A buffer without crop meta yields zero here, so the frame is used uncropped.
        var meta = gst_buffer_get_meta(buffer, gst_video_crop_meta_api_get_type());
        if (meta == nint.Zero)
        {
            return false;
        }

        // The offsets assume a 64-bit layout where GstMeta takes 16 bytes; on a 32-bit process
        // they would read the wrong fields.
        x = Marshal.ReadInt32(meta, 16);
        y = Marshal.ReadInt32(meta, 20);
        width = Marshal.ReadInt32(meta, 24);
        height = Marshal.ReadInt32(meta, 28);
        // Outputs may hold nonzero x/y even when this returns false; callers should go by the
        // return value.
        return width > 0 && height > 0;
    }

    [DllImport(LibGst, CallingConvention = CallingConvention.Cdecl)]
    public static extern void gst_buffer_unmap(nint buffer, ref GstMapInfo info);

    // ---- upstream force keyframe -------------------------------------------------------------

    [DllImport(LibGstVideo, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint gst_video_event_new_upstream_force_key_unit(ulong runningTime, bool allHeaders, uint count);

    // ---- GObject -----------------------------------------------------------------------------

    [DllImport(LibGObject, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "g_object_set")]
    public static extern void g_object_set_uint(nint obj, string property, uint value, nint terminator);

    [DllImport(LibGObject, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "g_object_set")]
    public static extern void g_object_set_int(nint obj, string property, int value, nint terminator);

    [DllImport(LibGObject, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "g_object_set")]
    public static extern void g_object_set_pointer(nint obj, string property, nint value, nint terminator);

    [DllImport(LibGObject, CallingConvention = CallingConvention.Cdecl)]
    public static extern void g_object_unref(nint obj);

    // ---- GdkPixbuf ---------------------------------------------------------------------------

    [DllImport(LibGdkPixbuf, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint gdk_pixbuf_new_from_data(
        nint data,
        int colorspace,
        bool hasAlpha,
        int bitsPerSample,
        int width,
        int height,
        int rowstride,
        nint destroyFn,
        nint destroyFnData);

    public const int GdkColorspaceRgb = 0; // GDK_COLORSPACE_RGB - gdk-pixbuf/gdk-pixbuf.h

    /// <summary>
    /// Same variadic pattern: the property must be a 64-bit unsigned type, and the list ends with a
    /// zero terminator.
    /// </summary>
    [DllImport(LibGObject, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "g_object_get")]
    public static extern void g_object_get_uint64(nint obj, string property, out ulong value, nint terminator);

    [DllImport(LibGObject, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
    public static extern nint g_object_class_find_property(nint objectClass, string propertyName);

    /// <summary>
    /// Indicates whether the object's class has the property <paramref name="propertyName"/> (including the ones
    /// inherited from base classes). Returns <c>false</c> for a null object, an empty name or on any failure.
    /// </summary>
    public static bool HasProperty(nint obj, string propertyName)
    {
        if (obj == nint.Zero || string.IsNullOrEmpty(propertyName))
        {
            return false;
        }

        try
        {
            // The first word of a GObject is its class pointer (GTypeInstance{GTypeClass* g_class}).
            var objectClass = Marshal.ReadIntPtr(obj);
            if (objectClass == nint.Zero)
            {
                return false;
            }

            return g_object_class_find_property(objectClass, propertyName) != nint.Zero;
        }
        catch (Exception)
        {
            return false;
        }
    }

    [DllImport(LibGObject, CallingConvention = CallingConvention.Cdecl)]
    public static extern void g_error_free(nint error);

    /// <summary>
    /// Text of <c>GError.message</c>, without reference handling - used for the bus's error messages;
    /// <c>"unknown error"</c> if <paramref name="error"/> is null.
    /// </summary>
    public static string ReadGErrorMessage(nint error)
    {
        if (error == nint.Zero)
        {
            return "unknown error";
        }

        try
        {
            // GError{GQuark domain(4), gint code(4), gchar* message} - message at offset 8
            var messagePointer = Marshal.ReadIntPtr(error, 8);
            return Marshal.PtrToStringAnsi(messagePointer) ?? "unknown error";
        }
        catch (Exception ex)
        {
            return $"unreadable GError ({ex.GetType().Name})";
        }
    }

    /// <summary>
    /// Text and debug detail of a <c>GST_MESSAGE_ERROR</c> via <c>gst_message_parse_error</c>: this is how the
    /// pipeline reports a failure in the middle of the transmission. The debug string is optional;
    /// returns <c>false</c> if no error could be read.
    /// </summary>
    public static bool TryParseError(nint message, out string errorMessage, out string debugInfo)
    {
        errorMessage = "unknown error";
        debugInfo = string.Empty;
        if (message == nint.Zero)
        {
            return false;
        }

        var error = nint.Zero;
        var debug = nint.Zero;
        try
        {
            // Both out pointers become owned by the caller; the finally block frees them even if
            // reading the text throws.
            gst_message_parse_error(message, out error, out debug);
            errorMessage = ReadGErrorMessage(error);
            debugInfo = debug != nint.Zero
                ? (Marshal.PtrToStringAnsi(debug) ?? string.Empty)
                : string.Empty;
            // A missing GError counts as failure even if debug text was read.
            return error != nint.Zero;
        }
        catch (Exception ex)
        {
            errorMessage = $"unparseable error ({ex.GetType().Name})";
            return false;
        }
        finally
        {
            if (error != nint.Zero)
            {
                g_error_free(error);
            }

            if (debug != nint.Zero)
            {
                g_free(debug);
            }
        }
    }

    /// <summary>
    /// <b>Idempotent</b>, thread-safe initialization: the first call runs <c>gst_init</c> and stores the result;
    /// later calls only read it. A failed initialization is not retried. Returns <c>false</c> if the native
    /// library is unavailable or initialization failed.
    /// </summary>
    public static bool EnsureInitialized()
    {
        // The lock makes concurrent first calls run gst_init once and see the same outcome.
        lock (InitGate)
        {
            if (_initialized)
            {
                return true;
            }

            if (_initFailed)
            {
                // Once a failure is recorded, every later call returns false for the life of the
                // process.
                return false; // Initialization already failed - do not retry
            }

            try
            {
                // Null argc/argv mean no command-line options are passed to GStreamer.
                gst_init(nint.Zero, nint.Zero);
                _initialized = true;
                return true;
            }
            catch (DllNotFoundException ex)
            {
                // The native GStreamer library could not be loaded (package not installed / not on the library path).
                _initFailed = true;
                Log.Error($"[SCREENSHARE] GStreamer core library not loadable: {ex.Message}");
                return false;
            }
            catch (Exception ex)
            {
                _initFailed = true;
                Log.Error($"[SCREENSHARE] gst_init failed: {ex.Message}", ex);
                return false;
            }
        }
    }

    /// <summary>
    /// Indicates whether the factory of an element is in the GStreamer registry. Pure lookup: creates
    /// no instance, so it is the filter used when enumerating installed encoders.
    /// </summary>
    public static bool HasElementFactory(string factoryName)
    {
        if (!EnsureInitialized())
        {
            return false;
        }

        var factory = gst_element_factory_find(factoryName);
        if (factory == nint.Zero)
        {
            return false;
        }

        // The factory lookup returns a reference, so it is dropped at once; only presence matters.
        gst_object_unref(factory);
        return true;
    }

    /// <summary>True if <see cref="EnsureInitialized"/> has already run (diagnostic/test).</summary>
    internal static bool InitAttemptedForTesting
    {
        get { lock (InitGate) { return _initialized || _initFailed; } }
    }
}
