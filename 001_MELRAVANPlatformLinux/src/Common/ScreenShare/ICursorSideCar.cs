using MELRAVAN.Common;

namespace MELRAVAN.Platform.Linux.Common.ScreenShare;

/// <summary>
/// The most recent cursor information seen on a capture stream.
///
/// <para>Positions are in the coordinate space of the captured frames;
/// mapping them onto the admin's window is the caller's job.</para>
/// </summary>
internal readonly record struct CursorMetaReport(
    int X,
    int Y,
    int HotspotX,
    int HotspotY,
    int SpriteWidth,
    int SpriteHeight,
    int SpriteVersion,
    int CropWidth,
    int CropHeight);

/// <summary>
/// A rectangle where a cursor sprite is placed.
/// </summary>
internal readonly record struct CursorSpriteRect(
    int X,
    int Y,
    int Width,
    int Height);

/// <summary>
/// A source of cursor information for a capture stream.
/// </summary>
internal interface ICursorSideCar
{
    /// <summary>
    /// The latest cursor position. The sprite is read separately.
    /// </summary>
    /// <param name="report">The latest position and the window's own size.</param>
    /// <returns>
    /// <c>true</c> only when a cursor is currently reported; a hidden cursor
    /// and "no report yet" both answer <c>false</c>.
    /// </returns>
    bool TryGetReport(out CursorMetaReport report);

    /// <summary>The raw sprite and its version, or <c>null</c> before one has arrived.</summary>
    /// <param name="width">Sprite width in pixels, valid when a sprite is returned.</param>
    /// <param name="height">Sprite height in pixels, valid when a sprite is returned.</param>
    /// <param name="version">The sprite's version, for change detection.</param>
    /// <returns>
    /// The raw pixels, or <c>null</c> before a sprite has arrived.
    /// </returns>
    byte[] TryGetSprite(out int width, out int height, out int version);
}
