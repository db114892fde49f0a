using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;

namespace MELRAVAN.Platform.Linux.Common.ScreenShare;

/// <summary>
/// A live xdg-desktop-portal ScreenCast/RemoteDesktop session.
/// </summary>
internal interface IPortalCaptureSession : IDisposable
{
    /// <summary>
    /// The streams the portal reported.
    /// </summary>
    IReadOnlyList<PortalStreamInfo> Streams { get; }

    /// <summary>
    /// Whether the session was created with keyboard and pointer devices, and so whether the
    /// <c>NotifyPointer*</c> / <c>NotifyKeyboard*</c> members below reach a desktop at all.
    /// </summary>
    bool RemoteDesktopEnabled { get; }

    /// <summary>
    /// The <c>cursor_mode</c> the portal actually granted, one of the
    /// <see cref="PortalProtocol"/> <c>CursorMode*</c> constants.
    /// </summary>
    uint CursorMode { get; }

    /// <summary>
    /// Raised when the portal closes the session on its own, for example because the capture
    /// target closed or the user stopped sharing.
    /// </summary>
    event EventHandler? Closed;

    /// <summary>
    /// Returns the portal's PipeWire file descriptor for this session's streams.
    /// </summary>
    Task<SafeFileHandle> OpenPipeWireRemoteAsync();

    /// <summary>
    /// Tears down the portal session.
    /// </summary>
    Task CloseAsync();

    /// <summary>Injects an absolute pointer position in one stream's logical coordinates.</summary>
    void NotifyPointerMotionAbsolute(uint stream, double x, double y);

    /// <summary>
    /// Injects relative pointer motion, in the compositor's logical coordinates.
    /// </summary>
    void NotifyPointerMotion(double dx, double dy);

    /// <summary>
    /// Injects one pointer button press or release.
    /// </summary>
    void NotifyPointerButton(int button, bool pressed);

    /// <summary>Injects smooth scroll amounts.</summary>
    void NotifyPointerAxis(double dx, double dy);

    /// <summary>
    /// Injects discrete scroll steps on one axis.
    /// </summary>
    /// <param name="axis">0 = vertical, 1 = horizontal (<c>wl_pointer::axis</c> codes).</param>
    void NotifyPointerAxisDiscrete(uint axis, int steps);

    /// <summary>
    /// Injects a keyboard key by its evdev code.
    /// </summary>
    void NotifyKeyboardKeycode(int keycode, bool pressed);

    /// <summary>
    /// Injects a keyboard key by X keysym.
    /// </summary>
    void NotifyKeyboardKeysym(int keysym, bool pressed);
}
