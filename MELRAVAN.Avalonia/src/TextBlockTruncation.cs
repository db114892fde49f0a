/*
 * Gives a TextBlock an opt-in tooltip that shows its full text only while its text layout has
 * collapsed (trimmed) lines. Turning the attached flag on subscribes to the block's property
 * changes and checks at once. Turning it off unsubscribes and clears the tooltip.
 */
using Avalonia;
using Avalonia.Controls;
using System.Linq;

namespace MELRAVAN.Avalonia.View;

public static class TextBlockTruncation
{
    public static readonly AttachedProperty<bool> ShowFullTextWhenTrimmedProperty =
        AvaloniaProperty.RegisterAttached<TextBlock, bool>(
            "ShowFullTextWhenTrimmed",
            typeof(TextBlockTruncation));

    public static void SetShowFullTextWhenTrimmed(TextBlock element, bool value)
    {
        element.SetValue(ShowFullTextWhenTrimmedProperty, value);
    }

    public static bool GetShowFullTextWhenTrimmed(TextBlock element)
    {
        return element.GetValue(ShowFullTextWhenTrimmedProperty);
    }

    static TextBlockTruncation()
    {
        // Registered once, in the static constructor, so a change of the flag on any TextBlock is
        // routed to OnEnabledChanged.
        ShowFullTextWhenTrimmedProperty.Changed.AddClassHandler<TextBlock>(OnEnabledChanged);
    }

    private static void OnEnabledChanged(TextBlock textBlock, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.GetNewValue<bool>())
        {
            textBlock.PropertyChanged += OnTextBlockPropertyChanged;
            UpdateTooltip(textBlock);
        }
        else
        {
            textBlock.PropertyChanged -= OnTextBlockPropertyChanged;            
            ToolTip.SetTip(textBlock, null);
        }
    }

    private static void OnTextBlockPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        // Bounds changes cover resizes that can trim or restore the text; other property changes
        // are skipped.
        if (sender is TextBlock textBlock &&
            (e.Property == Visual.BoundsProperty || e.Property == TextBlock.TextProperty))
        {
            UpdateTooltip(textBlock);
        }
    }

    private static void UpdateTooltip(TextBlock textBlock)
    {
        // A missing layout or line list counts as not trimmed, so the tip is cleared.
        var hasCollapsedLines = textBlock.TextLayout?.TextLines?.Any(line => line.HasCollapsed) ?? false;
        ToolTip.SetTip(textBlock, hasCollapsedLines ? textBlock.Text : null);
    }
}
