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
