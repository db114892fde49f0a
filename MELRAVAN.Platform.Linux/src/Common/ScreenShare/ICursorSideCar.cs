using System;

namespace MELRAVAN.Platform.Linux.Common.ScreenShare;

/// <summary>
/// A separate portal stream that carries only cursor metadata: position and sprite.
/// </summary>
internal interface ICursorSideCar : IDisposable
{
    /// <summary>
    /// Connects to the cursor stream over the given PipeWire file descriptor.
    /// </summary>
    bool Start(int fd);

    /// <summary>
    /// The latest position report, or <see langword="false"/> with nothing new to say.
    /// </summary>
    bool TryGetReport(out CursorMetaReport report);

    /// <summary>
    /// The current sprite, its dimensions and version, or <see langword="null"/> with nothing
    /// to attach.
    /// </summary>
    byte[]? TryGetSprite(out int width, out int height, out int version);
}
