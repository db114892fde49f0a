using System;
using System.IO;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using MELRAVAN.Common.ScreenShare;

namespace MELRAVAN.Avalonia.View;

/// <summary>
/// Display wrapper around one <see cref="ScreenSourceCandidate"/> of the screen picker:
/// decodes the base64 PNG bytes of the capture backends into renderable Avalonia
/// <see cref="Bitmap"/>s exactly once (not per binding invocation — a list re-layout must
/// not re-decode every thumbnail).
///
/// Empty or undecodable byte strings decode to <c>null</c>, so a missing preview shows
/// as an empty placeholder rather than an exception.
///
/// <see cref="IDisposable"/>: owns the two native bitmaps.
/// </summary>
public sealed class ScreenSourceTile : IDisposable
{
    internal ScreenSourceTile(ScreenSourceCandidate candidate)
    {
        Source = candidate.Source;
        Title = candidate.Title;
        // Both images are decoded once at construction; bindings then read cached bitmaps.
        Thumbnail = Decode(candidate.ThumbnailBase64);
        Icon = Decode(candidate.IconBase64);
    }

    /// <summary>The platform-native source handle — never shown to the user.</summary>
    public ScreenShareSource Source { get; }

    public string Title { get; }

    /// <summary>The source preview; <c>null</c> when none could be decoded.</summary>
    public Bitmap? Thumbnail { get; }

    /// <summary>The window's own icon (<see cref="HasIcon"/> is false when absent).</summary>
    public Bitmap? Icon { get; }

    /// <summary>
    /// Lets bindings hide the icon slot without a null converter.
    /// </summary>
    public bool HasIcon => Icon != null;

    /// <summary>The native surface identifier of <see cref="Source"/>, surfaced read-only
    /// for matching a shared source back to its tile.</summary>
    public long Handle => Source.Handle;

    private static Bitmap? Decode(string? base64)
    {
        if (string.IsNullOrEmpty(base64))
        {
            return null;
        }
        try
        {
            // Base64 text becomes PNG bytes, which Bitmap decodes from the stream. Malformed
            // base64 or unreadable image data throws here instead of at render time.
            return new Bitmap(new MemoryStream(Convert.FromBase64String(base64!)));
        }
        catch (Exception)
        {
            // Any decode failure yields null, so one bad preview leaves its tile blank and the
            // picker keeps working.
            return null;
        }
    }

    public void Dispose()
    {
        // Either bitmap may be null after a failed decode, so each is disposed only when present.
        Thumbnail?.Dispose();
        Icon?.Dispose();
    }
}
