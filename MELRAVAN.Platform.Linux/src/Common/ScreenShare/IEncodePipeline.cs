using System;
using MELRAVAN.Common.ScreenShare;

namespace MELRAVAN.Platform.Linux.Common.ScreenShare;

/// <summary>
/// A capture-encode pipeline: the thing that turns a captured display into a stream of
/// encoded access units at a runtime-adjustable bitrate.
/// </summary>
internal interface IEncodePipeline : IDisposable
{
    /// <summary>Raised once per encoded access unit, on a streaming thread.</summary>
    event Action<byte[]>? FrameEncoded;

    /// <summary>
    /// Raised once if the pipeline shuts down on its own, with the cause of the stop.
    /// </summary>
    event EventHandler<ScreenCaptureStopCause>? Stopped;

    /// <param name="sourceDescription">
    /// Capture source. For the portal backend this is a PipeWire node; for X11 it is the
    /// display name to grab.
    /// </param>
    /// <param name="initialTier">Encoder settings to start with; see
    /// <see cref="SetTier"/> for applying a different tier afterwards.</param>
    /// <param name="isWindowSource">
    /// Whether <paramref name="sourceDescription"/> is a single window's own portal stream
    /// rather than a whole display, so the pipeline crops to the window's content.
    /// </param>
    /// <param name="reopenSource">
    /// Called when the current source has to be replaced by a fresh one. Returns a new portal
    /// node id, or <see langword="null"/> to keep the current source.
    /// </param>
    /// <param name="compositeCursor">
    /// Whether the pipeline renders the pointer into the frame itself.
    /// </param>
    bool Start(
        string sourceDescription,
        QualityTierConfig initialTier,
        bool isWindowSource = false,
        Func<string?>? reopenSource = null,
        bool compositeCursor = false);

    /// <summary>
    /// Applies a new quality tier to the running pipeline.
    /// </summary>
    void SetTier(QualityTierConfig tier);

    /// <summary>Encoder's negotiated source size, or <see langword="null"/> if not yet known.</summary>
    (int Width, int Height)? NegotiatedSourceSize { get; }

    /// <summary>
    /// Count of source frames handed to the pipeline since source start, or
    /// <see langword="null"/> on a backend that cannot observe it.
    /// </summary>
    ulong? SourceBufferCount { get; }

    /// <summary>
    /// The bounding box of the window's own composited content inside a window source's
    /// frame, or <see langword="null"/>.
    /// </summary>
    WindowContentBounds? DetectedContentBounds { get; }

    /// <summary>
    /// Raised when <see cref="DetectedContentBounds"/> changes. The new value may be
    /// <see langword="null"/>.
    /// </summary>
    event Action<WindowContentBounds?>? ContentBoundsChanged;

    /// <summary>
    /// The part of the stream the viewer is shown, top-left origin in the stream's own pixels.
    /// </summary>
    WindowContentBounds ViewerFrame { get; }

    /// <summary>
    /// Raised when <see cref="ViewerFrame"/> changes.
    /// </summary>
    event Action<WindowContentBounds>? ViewerFrameChanged;

    /// <summary>
    /// Gives the pipeline the cursor sprite to draw and where to draw it.
    /// <paramref name="rect"/> of <see langword="null"/> removes the sprite.
    /// </summary>
    void SetCursor(
        CursorSpriteRect? rect,
        byte[] spriteRgba,
        int spriteWidth,
        int spriteHeight,
        int spriteVersion);

    /// <summary>
    /// Forces the next encoded frame to be a keyframe.
    /// </summary>
    void ForceKeyframe();
}
