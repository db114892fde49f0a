/*
 * TryForceForeground checks the platform and the handle, then SendActivate opens its own display
 * connection, interns the atom, sends the message to the root window, flushes, and closes the
 * connection on every path once it is open. Every failure returns false so the caller can fall
 * back. A missing libX11 is logged once per process through a static flag.
 */
using System;
using System.Runtime.InteropServices;
using Avalonia.Controls;
using Avalonia.Platform;
using MELRAVAN.Common;

namespace MELRAVAN.Avalonia.Platform;

// Raises a window on X11 by sending a _NET_ACTIVE_WINDOW ClientMessage to the root window
// through libX11. Only x64 Linux windows with an XID handle are handled; anything else is refused.
internal static class LinuxWindowActivator
{
    /// <summary>
    /// Compared ordinally with IPlatformHandle.HandleDescriptor; any other descriptor is refused.
    /// </summary>
    private const string XidDescriptor = "XID";

    // x64 XClientMessageEvent layout, padded to the 192-byte XEvent union: data.l[0] is the
    // source indication, data.l[1] the timestamp.
    [StructLayout(LayoutKind.Explicit, Size = 192)]
    private struct XClientMessageEvent
    {
        /// <summary>
        /// Offsets assume 8-byte longs and pointers: the serial at offset 8 is left zero, and this
        /// layout is why TryForceForeground requires IntPtr.Size 8.
        /// </summary>
        [FieldOffset(0)] public int Type;
        [FieldOffset(16)] public int SendEvent;
        [FieldOffset(24)] public IntPtr Display;
        [FieldOffset(32)] public nuint Window;
        [FieldOffset(40)] public nuint MessageType;
        [FieldOffset(48)] public int Format;
        /// <summary>
        /// Format 32 makes the data be read as longs, so each Data field is 8 bytes wide on x64.
        /// </summary>
        [FieldOffset(56)] public IntPtr Data0;
        [FieldOffset(64)] public IntPtr Data1;
        [FieldOffset(72)] public IntPtr Data2;
    }

    [DllImport("libX11.so.6", EntryPoint = "XOpenDisplay")]
    private static extern IntPtr XOpenDisplay(IntPtr display);

    [DllImport("libX11.so.6", EntryPoint = "XCloseDisplay")]
    private static extern int XCloseDisplay(IntPtr display);

    [DllImport("libX11.so.6", EntryPoint = "XInternAtom", CharSet = CharSet.Ansi)]
    private static extern nuint XInternAtom(IntPtr display, string atomName, [MarshalAs(UnmanagedType.Bool)] bool onlyIfExists);

    [DllImport("libX11.so.6", EntryPoint = "XDefaultRootWindow")]
    private static extern nuint XDefaultRootWindow(IntPtr display);

    [DllImport("libX11.so.6", EntryPoint = "XSendEvent")]
    private static extern int XSendEvent(IntPtr display, nuint window, [MarshalAs(UnmanagedType.Bool)] bool propagate, IntPtr eventMask, ref XClientMessageEvent send_event);

    [DllImport("libX11.so.6", EntryPoint = "XFlush")]
    private static extern int XFlush(IntPtr display);

    // X11 event type, event masks and the _NET_ACTIVE_WINDOW data values.
    private const int ClientMessage = 33;
    /// <summary>
    /// Together these masks let the window manager, which selects substructure redirect on the
    /// root, receive the message.
    /// </summary>
    private const IntPtr SubstructureNotifyMask = (IntPtr)0x80000;
    private const IntPtr SubstructureRedirectMask = (IntPtr)0x100000;
    private const IntPtr SourceApplication = (IntPtr)1;
    private const IntPtr NoTimestamp = (IntPtr)0;

    /// <summary>
    /// Static and unsynchronized; it only suppresses repeat log lines.
    /// </summary>
    private static bool _libraryMissingLogged;

    internal static bool IsXidHandle(IPlatformHandle? handle)
    {
        return handle is not null
            && string.Equals(handle.HandleDescriptor, XidDescriptor, StringComparison.Ordinal)
            && handle.Handle != IntPtr.Zero;
    }

    // Returns true iff the request was actually emitted; false leaves the raise to Avalonia.
    internal static bool TryForceForeground(Window window)
    {
        // Any non-Linux or 32-bit process is refused before libX11 is touched.
        if (!OperatingSystem.IsLinux() || IntPtr.Size != 8)
        {
            return false;
        }
        var handle = window?.TryGetPlatformHandle();
        if (!IsXidHandle(handle))
        {
            return false;
        }
        try
        {
            // The XID is passed on as the window id of the message.
            var xid = handle!.Handle;
            return SendActivate((nuint)xid.ToInt64());
        }
        catch (DllNotFoundException ex)
        {
            // Logged only the first time; later calls fail quietly.
            if (!_libraryMissingLogged)
            {
                _libraryMissingLogged = true;
                Logger.Info($"LinuxWindowActivator: libX11 unavailable, leaving the raise to Avalonia ({ex.Message})", "[SETTINGS]");
            }
            return false;
        }
        catch (EntryPointNotFoundException ex)
        {
            // Unlike the missing library, this is logged on every call.
            Logger.Warn($"LinuxWindowActivator: libX11 is missing an expected entry point: {ex.Message}", "[SETTINGS]");
            return false;
        }
    }

    private static bool SendActivate(nuint xid)
    {
        // A null display name makes Xlib use the DISPLAY environment variable.
        var display = XOpenDisplay(IntPtr.Zero);
        if (display == IntPtr.Zero)
        {
            Logger.Warn("LinuxWindowActivator: XOpenDisplay failed - cannot raise the window", "[SETTINGS]");
            return false;
        }
        try
        {
            // With onlyIfExists true the call returns 0 when the server has no such atom, and
            // nothing is sent.
            nuint activeWindowAtom = XInternAtom(display, "_NET_ACTIVE_WINDOW", true);
            if (activeWindowAtom == 0)
            {
                return false;
            }

            var clientMessage = new XClientMessageEvent
            {
                Type = ClientMessage,
                SendEvent = 1,
                Display = display,
                Window = xid,
                MessageType = activeWindowAtom,
                Format = 32,
                Data0 = SourceApplication,
                Data1 = NoTimestamp,
                Data2 = NoTimestamp,
            };
            // XSendEvent's status is ignored; true means the request was queued and flushed.
            XSendEvent(
                display,
                XDefaultRootWindow(display),
                propagate: false,
                SubstructureNotifyMask | SubstructureRedirectMask,
                ref clientMessage);
            // Flushing pushes the queued request out before XCloseDisplay runs in finally.
            XFlush(display);
            return true;
        }
        finally
        {
            XCloseDisplay(display);
        }
    }
}
