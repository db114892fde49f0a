using System;

namespace MELRAVAN.Platform.Linux.Common.ScreenShare;

/// <summary>
/// Maps an absolute cursor position from the viewer's video frame to the logical desktop
/// coordinates the RemoteDesktop portal's absolute pointer interface expects.
/// </summary>
internal static class RemoteInputCoordinateMapper
{
    /// <param name="normalizedX">Cursor X within the decoded frame, relative to its width.</param>
    /// <param name="normalizedY">Cursor Y within the decoded frame, relative to its height.</param>
    /// <param name="streamWidth">Width of the portal stream in compositor pixels.</param>
    /// <param name="streamHeight">Height of the portal stream in compositor pixels.</param>
    /// <param name="frameToLogicalScaleX">
    /// Stream pixels per logical desktop pixel on the X axis, for example <c>1.0</c>,
    /// <c>1.25</c>, <c>1.5</c> or <c>2.0</c>.
    /// </param>
    /// <param name="frameToLogicalScaleY">As <paramref name="frameToLogicalScaleX"/>, for the Y axis.</param>
    /// <param name="contentBounds">
    /// For a window source, the window's composited visual inside the stream, in stream pixels,
    /// or <see langword="null"/> while it is unknown.
    /// </param>
    /// <param name="viewerFrame">
    /// The part of the stream the viewer's video element shows, or <see langword="null"/> while
    /// it is unknown, in which case the whole stream is used. The cursor gets denormalized onto
    /// it and then kept inside <paramref name="contentBounds"/>.
    /// </param>
    /// <returns>Absolute pointer position in logical desktop coordinates, or <see langword="null"/> if the content bounds are unknown or empty.</returns>
    internal static (double X, double Y)? MapWindowAbsolute(
        double normalizedX, double normalizedY,
        double streamWidth, double streamHeight,
        double frameToLogicalScaleX, double frameToLogicalScaleY,
        WindowContentBounds? contentBounds,
        WindowContentBounds? viewerFrame = null)
    {
        // An empty box is treated like an unknown one, since there is no window area to aim the
        // pointer at.
        if (contentBounds is not { IsEmpty: false } content)
        {
            return null;
        }

        // Without a viewer frame the whole stream is the frame, so a 1920x1080 stream maps
        // normalized 0.5 to stream pixel 960.
        var frame = viewerFrame is { IsEmpty: false } f
            ? f
            : new WindowContentBounds(0, 0, (int)streamWidth, (int)streamHeight);
        // Out-of-range input is pinned to the frame edge, so a cursor just outside the video still
        // yields a point.
        var frameX = frame.X + Math.Clamp(normalizedX, 0, 1) * frame.Width;
        var frameY = frame.Y + Math.Clamp(normalizedY, 0, 1) * frame.Height;

        // Keep the point inside the window's visual, so a cursor over the transparent shadow
        // margin lands on the window's edge instead.
        var frameYInContent = Math.Clamp(frameY, content.Y, content.Y + content.Height - 1);
        // The minus one keeps the point on the last content pixel; content at X 10 and width 100
        // allows X up to 109.
        var frameXInContent = Math.Clamp(frameX, content.X, content.X + content.Width - 1);

        // The frame is in stream pixels and the pointer lives in logical desktop coordinates.
        var xDesktop = frameXInContent / frameToLogicalScaleX;
        // Dividing by the scale turns stream pixels into logical ones: stream X 1500 at scale 1.5
        // gives desktop X 1000.
        var yDesktop = frameYInContent / frameToLogicalScaleY;
        return (xDesktop, yDesktop);
    }
}
