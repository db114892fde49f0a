/*
 * Fills a TextBlock with Run children built from a localized resource template. Marked parts
 * become bold or link-coloured, and in one variant markers become line breaks. Every public method
 * resolves the template through ResolveFormat and splits it on its marker pair. It then alternates
 * the styling from one segment to the next, starting from the caller's first-segment flag. A flag
 * attached at the end of each method makes later calls on the same TextBlock return at once,
 * whichever method set it.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Media;
using Identity.Net;

namespace MELRAVAN.Avalonia.Resources.Strings
{
    /// <summary>
    /// Resource strings carry tag markers that the helper splits itself:
    ///   <code>&lt;b&gt;important part&lt;/b&gt;rest</code>
    ///   <code>...&lt;l&gt;link text&lt;/l&gt;...</code>
    ///   <code>...&lt;n&gt;...</code>  → newline
    ///
    /// Output is a chain of <see cref="Run"/> children added to the target <see cref="TextBlock"/>.
    /// </summary>
    internal static class TextBlockPortionBold
    {
        // Attached flag so each TextBlock is filled only once.
        private static readonly AttachedProperty<bool> AppliedProperty =
            AvaloniaProperty.RegisterAttached<TextBlock, bool>(
                "Applied", typeof(TextBlockPortionBold), false);

        private static bool IsApplied(TextBlock tb)
        {
            return tb.GetValue(AppliedProperty);
        }

        private static void MarkApplied(TextBlock tb)
        {
            tb.SetValue(AppliedProperty, true);
        }

        public delegate void TextLinkCallback();

        public static void Bold(TextBlock tb, string strKey, bool boldFirst, object[]? args = null)
        {
            if (IsApplied(tb))
                return;

            var format = ResolveFormat(strKey, args);
            // Opening and closing tags are not told apart; each split point just flips the style.
            // For "Click <b>Save</b> now" with boldFirst false, the segments "Click ", "Save" and
            // " now" come out normal, bold and normal. A leading <b> yields an empty first Run.
            var segments = format.Split(new[] { "<b>", "</b>" }, StringSplitOptions.None);
            bool bold = boldFirst;

            foreach (var seg in segments)
            {
                // With no Inlines collection nothing is added, but the style still alternates and
                // the block is still marked as applied.
                if (tb.Inlines is { } inlines)
                {
                    var run = bold
                        ? new Run(seg) { FontWeight = FontWeight.Bold }
                        : new Run(seg);
                    inlines.Add(run);
                }
                bold = !bold;
            }

            MarkApplied(tb);
        }

        /// <summary>Like <see cref="Bold"/>, but each &lt;n&gt; marker becomes a newline.</summary>
        public static void BoldWithNewLine(TextBlock tb, string strKey, bool boldFirst, object[]? args = null)
        {
            if (IsApplied(tb))
                return;

            var format = ResolveFormat(strKey, args);
            // Replace <n> markers with newlines first, then split by <b>/</b>.
            var normalized = string.Join(
                Environment.NewLine,
                format.Split(new[] { "<n>" }, StringSplitOptions.None));

            var segments = normalized.Split(new[] { "<b>", "</b>" }, StringSplitOptions.None);
            bool bold = boldFirst;

            foreach (var seg in segments)
            {
                if (tb.Inlines is { } inlines)
                {
                    var run = bold
                        ? new Run(seg) { FontWeight = FontWeight.Bold }
                        : new Run(seg);
                    inlines.Add(run);
                }
                bold = !bold;
            }

            MarkApplied(tb);
        }

        public static void Link(
            TextBlock tb,
            string strKey,
            TextLinkCallback? callback,
            bool linkFirst = false,
            object[]? args = null)
        {
            if (IsApplied(tb))
                return;

            var format = ResolveFormat(strKey, args);
            var segments = format.Split(new[] { "<l>", "</l>" }, StringSplitOptions.None);
            bool link = linkFirst;

            foreach (var seg in segments)
            {
                if (link)
                {
                    if (tb.Inlines is { } inlines)
                    {
                        // Only link text is trimmed, so whitespace inside the link markers is
                        // dropped while spaces outside them stay in the neighbouring plain runs.
                        var run = new Run(seg.Trim())
                        {
                            Foreground = new SolidColorBrush(Color.FromRgb(0x2F, 0x89, 0xFE))
                        };
                        inlines.Add(run);
                    }
                }
                else
                {
                    tb.Inlines?.Add(new Run(seg));
                }
                link = !link;
            }

            if (callback != null)
            {
                // The cursor and the handler cover the whole TextBlock, so a press anywhere on it,
                // not only on the coloured text, calls the callback. Without a callback the text
                // is only coloured.
                tb.Cursor = new Cursor(StandardCursorType.Hand);
                // PointerPressed rather than DoubleTapped: a single click opens the link.
                tb.PointerPressed += (_, _) => callback();
            }

            MarkApplied(tb);
        }

        // Formats the resource template — falls back to the raw template on mismatched args.
        private static string ResolveFormat(string strKey, object[]? args)
        {
            // A missing resource becomes an empty template, which still produces one empty Run.
            var template = Identity.Net.Resource.GetString(strKey) ?? string.Empty;
            // Without arguments string.Format is skipped, so literal braces in the template reach
            // the text unchanged.
            if (args == null || args.Length == 0)
                return template;

            try
            {
                return string.Format(template, args);
            }
            catch (FormatException)
            {
                // For example, the template "{0} of {1}" with a single argument throws
                // FormatException, and the unformatted template is shown instead.
                return template;
            }
        }
    }
}
