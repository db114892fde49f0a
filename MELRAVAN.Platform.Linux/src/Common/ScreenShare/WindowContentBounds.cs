using System;
using System.Collections.Generic;

namespace MELRAVAN.Platform.Linux.Common.ScreenShare;

/// <summary>
/// The part of a window capture that holds the window itself.
///
/// A portal capture of a window can carry a drop shadow around the window's toplevel, and the
/// shadow is in the frame too. This rectangle marks the window's visual inside it.
///
/// <see cref="X"/> and <see cref="Y"/> are in stream pixels, from the top-left of the capture.
/// </summary>
internal readonly record struct WindowContentBounds(int X, int Y, int Width, int Height)
{
    /// <summary>
    /// No window is composited in the frame at all.
    /// </summary>
    public bool IsEmpty => Width <= 0 || Height <= 0;
}

/// <summary>
/// Reading the bounding box of a window's content out of a captured frame and comparing it
/// with a crop.
/// </summary>
internal static class WindowContentBoundsScanner
{
    /// <summary>
    /// A pixel counts as content when any colour channel is above this, so rounding noise in
    /// the black background still reads back as black. The fourth byte may be padding or
    /// anything at all, so it is left out of the test.
    /// </summary>
    internal const int BlackThreshold = 8;

    /// <summary>
    /// Whether the content box reaches past the crop by more than <paramref name="margin"/>
    /// on any side.
    /// </summary>
    internal static bool HasEscapedCrop(WindowContentBounds content, WindowContentBounds crop, int margin)
    {
        // A negative margin or an empty box never counts as escaped.
        if (content.IsEmpty || crop.IsEmpty || margin < 0)
        {
            return false;
        }

        // Right and bottom edges are exclusive here, X + Width, unlike the inclusive edges in
        // Intersect.
        return content.X < crop.X - margin
            || content.Y < crop.Y - margin
            || content.X + content.Width > crop.X + crop.Width + margin
            || content.Y + content.Height > crop.Y + crop.Height + margin;
    }

    /// <summary>
    /// Whether <paramref name="rectangle"/> reaches outside <paramref name="crop"/> on any side.
    /// </summary>
    internal static bool HasGrownOutside(WindowContentBounds rectangle, WindowContentBounds crop)
    {
        if (rectangle.IsEmpty || crop.IsEmpty)
        {
            return false;
        }

        return rectangle.X < crop.X
            || rectangle.Y < crop.Y
            || rectangle.X + rectangle.Width > crop.X + crop.Width
            || rectangle.Y + rectangle.Height > crop.Y + crop.Height;
    }

    /// <summary>
    /// Bounding box of the non-black pixels of a BGRX frame, or <see langword="null"/> when
    /// every pixel is black or the dimensions do not fit the buffer.
    /// </summary>
    internal static WindowContentBounds? ScanBgrx(byte[] pixels, int width, int height, int stride)
    {
        // The long cast keeps stride times height from overflowing int on large frames.
        if (width <= 0 || height <= 0 || stride < width * 4 || pixels.Length < (long)stride * height)
        {
            return null;
        }

        // Start inverted so the first content pixel sets all four edges; if right stays -1 there
        // was none.
        var left = width;
        var top = height;
        var right = -1;
        var bottom = -1;
        for (var y = 0; y < height; y++)
        {
            var row = y * stride;
            for (var x = 0; x < width; x++)
            {
                // Only the first three bytes of each pixel are read, as B, G and R.
                var offset = row + (x * 4);
                var b = pixels[offset];
                var g = pixels[offset + 1];
                var r = pixels[offset + 2];
                if (b <= BlackThreshold && g <= BlackThreshold && r <= BlackThreshold)
                {
                    continue;
                }

                if (x < left)
                {
                    left = x;
                }
                if (x > right)
                {
                    right = x;
                }
                if (y < top)
                {
                    top = y;
                }
                if (y > bottom)
                {
                    bottom = y;
                }
            }
        }

        return right < 0
            ? null
            : new WindowContentBounds(left, top, right - left + 1, bottom - top + 1);
    }

    /// <summary>
    /// The rectangle every non-empty box covers, or <see langword="null"/> when there is no
    /// non-empty box or they do not overlap.
    /// </summary>
    internal static WindowContentBounds? Intersect(IReadOnlyList<WindowContentBounds> boxes)
    {
        if (boxes.Count == 0)
        {
            return null;
        }

        // Start unbounded so the first non-empty box sets the result by itself.
        var left = int.MinValue;
        var top = int.MinValue;
        var right = int.MaxValue;
        var bottom = int.MaxValue;
        var any = false;
        foreach (var box in boxes)
        {
            if (box.IsEmpty)
            {
                continue;
            }

            any = true;
            left = Math.Max(left, box.X);
            top = Math.Max(top, box.Y);
            // Edges are inclusive, so width 100 at X 10 gives right 109 and the result adds the 1
            // back.
            right = Math.Min(right, box.X + box.Width - 1);
            bottom = Math.Min(bottom, box.Y + box.Height - 1);
        }

        return !any || right < left || bottom < top
            ? null
            : new WindowContentBounds(left, top, right - left + 1, bottom - top + 1);
    }
}

/// <summary>
/// The most recent content boxes, narrowed to what they have in common.
/// </summary>
internal sealed class ContentBoundsWindow
{
    private readonly int _capacity;
    private readonly Queue<WindowContentBounds> _samples = new();

    public ContentBoundsWindow(int capacity)
    {
        // A capacity below one is raised to one, so the latest sample is always kept.
        _capacity = Math.Max(1, capacity);
    }

    /// <summary>
    /// Records a sample and returns the intersection of everything still in the window, or
    /// <see langword="null"/> when nothing recorded has content.
    /// </summary>
    /// <remarks>
    /// An empty sample is not recorded and leaves the answer as it was.
    ///
    /// When the new sample no longer overlaps what is recorded, the window forgets the older
    /// samples and starts over from the new one.
    /// </remarks>
    public WindowContentBounds? Add(WindowContentBounds sample)
    {
        if (sample.IsEmpty)
        {
            // Recomputed from the stored samples, so an empty sample changes nothing.
            return WindowContentBoundsScanner.Intersect(_samples.ToArray());
        }

        _samples.Enqueue(sample);
        // Only the newest samples are kept; the oldest drop off first.
        while (_samples.Count > _capacity)
        {
            _samples.Dequeue();
        }

        var common = WindowContentBoundsScanner.Intersect(_samples.ToArray());
        if (common is { IsEmpty: false })
        {
            return common;
        }

        // Keeping disjoint samples would make every answer null, so the window starts over from
        // the new one.
        _samples.Clear();
        _samples.Enqueue(sample);
        return sample;
    }
}
