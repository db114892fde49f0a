namespace MELRAVAN.Platform.Linux.Common.ScreenShare;

/// <summary>
/// Names and constants for the xdg-desktop-portal D-Bus surface this host drives.
///
/// These are the published contract of <c>org.freedesktop.portal.ScreenCast</c> [.1][.2]:
/// a <c>CreateSession → SelectSources → Start</c> request sequence answered over
/// <c>org.freedesktop.portal.Request.Response</c> signals, with the resulting stream node ids
/// (one per capturable surface) read out of the <c>Response</c> results dictionary. Keeping
/// every literal here gives one place to check against the portal spec when behavior changes
/// across portal versions, rather than re-deriving names inline at each call site.
///
/// [.1] https://flatpak.github.io/xdg-desktop-portal/docs/doc-org.freedesktop.portal.ScreenCast.html
/// [.2] https://flatpak.github.io/xdg-desktop-portal/docs/doc-org.freedesktop.portal.Request.html
/// </summary>
internal static class PortalProtocol
{
    public const string Service = "org.freedesktop.portal.Desktop";
    public const string ObjectPath = "/org/freedesktop/portal/desktop";

    public const string ScreenCastInterface = "org.freedesktop.portal.ScreenCast";
    public const string RemoteDesktopInterface = "org.freedesktop.portal.RemoteDesktop";
    public const string RequestInterface = "org.freedesktop.portal.Request";
    public const string SessionInterface = "org.freedesktop.portal.Session";
    public const string PropertiesInterface = "org.freedesktop.DBus.Properties";

    public const string CreateSession = "CreateSession";
    public const string SelectSources = "SelectSources";
    public const string SelectDevices = "SelectDevices";
    public const string Start = "Start";
    public const string OpenPipeWireRemote = "OpenPipeWireRemote";
    public const string Close = "Close";

    public const string ResponseSignal = "Response";
    public const string ClosedSignal = "Closed";

    /// <summary>
    /// Anything other than success ends the request sequence; the results are read only on 0.
    /// </summary>
    public const uint ResponseSuccess = 0;
    public const uint ResponseCancelled = 1;
    public const uint ResponseEnded = 2;

    /// <summary>
    /// Source and device types are bit flags, so several can be ORed into one option value.
    /// </summary>
    public const uint SourceTypeMonitor = 1;
    public const uint SourceTypeWindow = 2;
    public const uint SourceTypeVirtual = 4;

    /// <summary>
    /// Cursor baked into the video.
    /// </summary>
    public const uint CursorModeEmbedded = 2;

    /// <summary>Cursor as its own picture/metadata stream alongside the video, not baked in.</summary>
    public const uint CursorModeMetadata = 4;

    /// <summary>
    /// Cursor not shown at all.
    /// </summary>
    public const uint CursorModeHidden = 1;

    public const uint DeviceTypeKeyboard = 1;
    public const uint DeviceTypePointer = 2;
    public const uint DeviceTypeTouchscreen = 4;

    /// <summary>
    /// Zero asks the portal not to keep permission beyond this session.
    /// </summary>
    public const uint PersistModeNone = 0;

    public const string StreamPropPosition = "position";
    public const string StreamPropSize = "size";
    public const string StreamPropSourceType = "source_type";

    public const string ResultSessionHandle = "session_handle";
    public const string ResultStreams = "streams";
    public const string ResultDevices = "devices";

    /// <summary>
    /// The handle token lets the caller predict the Request object path and subscribe to Response
    /// before the call returns.
    /// </summary>
    public const string OptionHandleToken = "handle_token";
    public const string OptionSessionHandleToken = "session_handle_token";
    public const string OptionTypes = "types";
    public const string OptionMultiple = "multiple";
    public const string OptionCursorMode = "cursor_mode";
    public const string OptionPersistMode = "persist_mode";
}
