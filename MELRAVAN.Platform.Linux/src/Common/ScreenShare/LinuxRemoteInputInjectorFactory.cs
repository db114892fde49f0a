using System;
using log4net;
using MELRAVAN.Common.ScreenShare;

namespace MELRAVAN.Platform.Linux.Common.ScreenShare;

/// <summary>
/// The Wayland portal path's remote input factory: builds the
/// injector for the active portal capture session instead of it being
/// constructed inline in the capture session.
/// </summary>
/// <remarks>
/// The negotiated size is read at injector creation - the portal session (and
/// its negotiated-size publication) exists by then - while
/// the capability check is re-evaluated each time it is asked, so a session
/// that is not remote-control reports unsupported without a factory rebuild.
/// </remarks>
internal sealed class LinuxRemoteInputInjectorFactory : IRemoteInputInjectorFactory
{
    private static readonly ILog Log = LogManager.GetLogger("screen-share", "screen-share");

    public bool IsRemoteControlSupported
    {
        get
        {
            // With no live portal session there is nothing to inject into, so support is reported
            // false.
            var session = PortalActiveSession.Current;
            if (session is null) return false;
            if (!session.RemoteDesktopEnabled) return false;

            // A window source with no detected content box cannot be contained,
            // so its pointer input fails closed at dispatch. Reporting it
            // unsupported too lets capture publish view-only at open rather than
            // accept input the injector then drops.
            if (IsWindowSource(session) && PortalActiveSession.CurrentContentBounds is null)
            {
                Log.Info("[SCREENSHARE] Window source has no detected content box - reporting view-only, since there is no bound to contain injected input to the shared window");
                return false;
            }
            return true;
        }
    }

    private static bool IsWindowSource(IPortalCaptureSession session) =>
        session.Streams.Count > 0
        && PortalSourceMapper.MapKind(session.Streams[0].SourceType) == ScreenShareSourceKind.Window;

    public IRemoteInputInjector Create(ScreenShareSource source)
    {
        // The session is checked before the source, so a missing session throws
        // InvalidOperationException even when the source is also null.
        var session = PortalActiveSession.Current
            ?? throw new InvalidOperationException("No active portal session - remote input cannot be created outside a live capture session");
        if (source is null) throw new ArgumentNullException(nameof(source), "A capture source is required to address remote input at the shared stream");

        // A view-only session still gets an injector, and only a warning is logged.
        if (!session.RemoteDesktopEnabled)
            Log.Warn("[SCREENSHARE] Creating a remote-input injector on a view-only portal session - input will not reach the desktop");

        // Read once. A negotiated size published after creation does not change this injector's
        // basis.
        var negotiatedSize = PortalActiveSession.CurrentInputSize;
        if (negotiatedSize is null)
            Log.Warn("[SCREENSHARE] No negotiated stream size published - "
                + "addressing remote input against the portal's logical bounds, "
                + "which is off by the display scale on a scaled monitor");

        return new LinuxRemoteInputInjector(
            session,
            source,
            negotiatedSize,
            contentBounds: () => PortalActiveSession.CurrentContentBounds,
            viewerFrame: () => PortalActiveSession.CurrentViewerFrame);
    }
}
