/*
 * Provides a reusable approval card whose content and actions come entirely from styled
 * properties: a title, a sequence of fields, info text, two button captions and two commands. Each
 * CLR property only forwards to GetValue or SetValue, so values set in code, bindings or styles
 * share one store that the markup loaded in the constructor reads from.
 */
using System.Collections;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace MELRAVAN.Avalonia.View.UserControls;

public partial class ApprovalCard : UserControl
{
    /// <summary>
    /// Registration uses nameof of the wrapper so the registered name matches the name bindings
    /// refer to.
    /// </summary>
    public static readonly StyledProperty<string> TitleProperty =
        AvaloniaProperty.Register<ApprovalCard, string>(nameof(Title));

    public static readonly StyledProperty<IEnumerable> FieldsProperty =
        AvaloniaProperty.Register<ApprovalCard, IEnumerable>(nameof(Fields));

    public static readonly StyledProperty<string> InfoBoxTextProperty =
        AvaloniaProperty.Register<ApprovalCard, string>(nameof(InfoBoxText));

    /// <summary>
    /// Registered defaults apply whenever nothing sets a value, so the buttons read "Allow" and
    /// "Decline" without configuration.
    /// </summary>
    public static readonly StyledProperty<string> AllowButtonTextProperty =
        AvaloniaProperty.Register<ApprovalCard, string>(nameof(AllowButtonText), "Allow");

    public static readonly StyledProperty<string> DeclineTextProperty =
        AvaloniaProperty.Register<ApprovalCard, string>(nameof(DeclineText), "Decline");

    public static readonly StyledProperty<ICommand?> AllowCommandProperty =
        AvaloniaProperty.Register<ApprovalCard, ICommand?>(nameof(AllowCommand));

    public static readonly StyledProperty<ICommand?> DeclineCommandProperty =
        AvaloniaProperty.Register<ApprovalCard, ICommand?>(nameof(DeclineCommand));

    public string Title
    {
        get => GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    /// <summary>
    /// No default is registered, so this reads null until a collection is assigned.
    /// </summary>
    public IEnumerable? Fields
    {
        get => GetValue(FieldsProperty);
        set => SetValue(FieldsProperty, value);
    }

    public string? InfoBoxText
    {
        get => GetValue(InfoBoxTextProperty);
        set => SetValue(InfoBoxTextProperty, value);
    }

    public string AllowButtonText
    {
        get => GetValue(AllowButtonTextProperty);
        set => SetValue(AllowButtonTextProperty, value);
    }

    public string DeclineText
    {
        get => GetValue(DeclineTextProperty);
        set => SetValue(DeclineTextProperty, value);
    }

    public ICommand? AllowCommand
    {
        get => GetValue(AllowCommandProperty);
        set => SetValue(AllowCommandProperty, value);
    }

    public ICommand? DeclineCommand
    {
        get => GetValue(DeclineCommandProperty);
        set => SetValue(DeclineCommandProperty, value);
    }

    public ApprovalCard()
    {
        // Builds the visual tree from the paired markup, so it must run before any named child is
        // used.
        AvaloniaXamlLoader.Load(this);
    }
}
