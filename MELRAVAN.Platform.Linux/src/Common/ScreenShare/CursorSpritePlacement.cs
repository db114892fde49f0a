using System;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace MELRAVAN.Platform.Linux.Common.ScreenShare;

/// <summary>
/// Maps injected cursor geometry into the encoded capture frame so compositions whose buffer is offset from display
/// logical space still align to the cursor marker.
/// </summary>
internal static class CursorSpritePlacement
{
    // A sprite is never wider than 64 logical pixels capped by the themed cursor size and even a 4x device
    // ratio stays far under this; anything larger is a corrupt update and blitting it would touch
    // out-of-buffer pixels on the host.
    private const int MaxSpriteSide = 384;

    /// <summary>
    /// Ratio of the drawn width to the produced buffer width. The content lies inside the drawn area at its
    /// offset, so the drawn width is recovered as `content.Width + 2 * content.X`. Returns
    /// null when the produced frame does not match the logical display at all (no ratio to hold cursor and
    /// frame in common); the caller then falls back to the direct display mapping.
    /// </summary>
    internal static double? FrameScaleFromCrop(WindowContentBounds content, int cropWidth)
    {
        if (content.IsEmpty || cropWidth <= 0 || content.X < 0) {
            return null;
        }
        // Content 1600 at X 160 in a 1920 buffer gives (1600 + 320) / 1920 = 1.0.
        var scale = (double)(content.Width + (2 * content.X)) / cropWidth;
        // X == 0 with exact tiling means no scaling at all. A sub-unit ratio or an implausibly large one means
        // the frame was not produced under this logical display geometry (a stale ScreenInfo captured before
        // the compositor applied its configuration), where a tiny ratio would squash the sprite away and a
        // huge one would send it off-frame.
        if (scale < 0.99 || scale > 4.0) {
            return null;
        }
        return scale;
    }

    /// <summary>Cursor origin through the same frame-space chain the display mapping uses, minus the hotspot.</summary>
    internal static CursorSpriteRect? Place(
        int reportX,
        int reportY,
        int hotspotX,
        int hotspotY,
        int spriteWidth,
        int spriteHeight,
        double frameScale,
        WindowContentBounds cropInFrame,
        int encodeWidth,
        int encodeHeight)
    {
        if (spriteWidth <= 0 || spriteHeight <= 0 || spriteWidth > MaxSpriteSide || spriteHeight > MaxSpriteSide || encodeWidth <= 0 || encodeHeight <= 0
            || cropInFrame.IsEmpty || frameScale <= 0 || double.IsNaN(frameScale)) {
            return null;
        }
        // Factor from crop-space pixels to encoded pixels; a 1920-wide crop encoded at 1280 gives
        // 1280/1920 ≈ 0.667.
        var toEncode = (double)encodeWidth / cropInFrame.Width;
        var frameX = reportX * frameScale - cropInFrame.X;
        var frameY = reportY * frameScale - cropInFrame.Y;
        var scaledWidth = (int)Math.Round(spriteWidth * frameScale * toEncode);
        var scaledHeight = (int)Math.Round(spriteHeight * frameScale * toEncode);
        // A very small scale can round a valid sprite down to zero pixels, and there is nothing to
        // draw then.
        if (scaledWidth <= 0 || scaledHeight <= 0) {
            return null;
        }
        // The hotspot is in sprite pixels, so it is scaled like the sprite before being
        // subtracted. With report 100, hotspot 4, scale 2 and toEncode 0.5 (crop X 0), x = 100 - 4
        // = 96.
        var x = (int)Math.Round((frameX * toEncode) - (hotspotX * frameScale * toEncode));
        var y = (int)Math.Round((frameY * toEncode) - (hotspotY * frameScale * toEncode));
        // A sprite is dropped only when no pixel of it overlaps the encoded frame. Partly visible
        // sprites keep their off-frame origin, so callers must clip when blitting.
        if (x + scaledWidth <= 0 || y + scaledHeight <= 0 || x >= encodeWidth || y >= encodeHeight) {
            return null;
        }
        return new CursorSpriteRect(x, y, scaledWidth, scaledHeight);
    }

    /// <summary>
    /// Log text only. The drawn width is derived the same way as in FrameScaleFromCrop, so the two
    /// stay comparable.
    /// </summary>
    internal static string Describe(double frameScale, WindowContentBounds content, int cropWidth)
    {
        return string.Format(
            CultureInfo.InvariantCulture,
            "frame-per-report scale {0:F4} (drawn {1} = content {2} + 2x origin {3}, buffer {4})",
            frameScale,
            content.Width + (2 * content.X),
            content.Width,
            content.X,
            cropWidth);
    }
}
