namespace MELRAVAN.Common.ScreenShare
{
    /// <summary>
    /// A capture source offered in the picker, together with its title and optional
    /// Base64-encoded thumbnail and icon images.
    /// </summary>
    internal sealed class ScreenSourceCandidate
    {
        public ScreenSourceCandidate(ScreenShareSource source, string title, string thumbnailBase64, string iconBase64)
        {
            Source = source;
            Title = title;
            ThumbnailBase64 = thumbnailBase64;
            IconBase64 = iconBase64;
        }

        public ScreenShareSource Source { get; }

        public string Title { get; }

        /// <summary>
        /// Both Base64 images may be null when the picker has no image for the source.
        /// </summary>
        public string ThumbnailBase64 { get; }

        public string IconBase64 { get; }
    }

    /// <summary>
    /// One selectable capture target: a full display or an individual application window.
    /// </summary>
    public sealed class ScreenShareSource
    {
        public ScreenShareSource(long handle, ScreenShareSourceKind kind, string title, ScreenShareSourceBounds bounds, bool isMinimized)
        {
            Handle = handle;
            Kind = kind;
            Title = title;
            Bounds = bounds;
            // A minimized window is still listed; this flag lets the picker tell it apart.
            IsMinimized = isMinimized;
        }

        /// <summary>
        /// Platform identifier of the capture target.
        /// </summary>
        public long Handle { get; }

        public ScreenShareSourceKind Kind { get; }

        public string Title { get; }

        /// <summary>
        /// Bounds of the display or window.
        /// </summary>
        public ScreenShareSourceBounds Bounds { get; }

        /// <summary>
        /// Whether the source window is minimized.
        /// </summary>
        public bool IsMinimized { get; }
    }

    /// <summary>
    /// Return type for the capture source picker. Distinguishes three outcomes:
    /// <list type="bullet">
    /// <item><see cref="ScreenSourcePickOutcome.Selected"/> — a usable source came back; <see cref="Source"/> is non-null.</item>
    /// <item><see cref="ScreenSourcePickOutcome.Declined"/> — the picker was actively closed/cancelled.</item>
    /// <item><see cref="ScreenSourcePickOutcome.Abandoned"/> — no selection was made for any other reason.</item>
    /// </list>
    /// </summary>
    internal readonly struct ScreenSourcePickResult
    {
        /// <summary>
        /// Private so only the factories build it; Source is non-null only for Selected.
        /// </summary>
        private ScreenSourcePickResult(ScreenShareSource source, ScreenSourcePickOutcome outcome)
        {
            Source = source;
            Outcome = outcome;
        }
        public ScreenShareSource Source { get; }
        public ScreenSourcePickOutcome Outcome { get; }
        /// <summary>
        /// The source is not null-checked here; callers pass a usable one.
        /// </summary>
        public static ScreenSourcePickResult Selected(ScreenShareSource source) =>
            new ScreenSourcePickResult(source, ScreenSourcePickOutcome.Selected);
        public static ScreenSourcePickResult Declined() =>
            new ScreenSourcePickResult(null, ScreenSourcePickOutcome.Declined);
        public static ScreenSourcePickResult Abandoned() =>
            new ScreenSourcePickResult(null, ScreenSourcePickOutcome.Abandoned);
    }
}
