/*
 * Wraps an inner TextBox found by the name "tbPlainText" and exposes hint text, two-way Text and
 * AcceptsReturn as styled properties. The inner box's text changes go to the optional
 * OnTextChanged callback, and Enter presses in single-line mode go to OnKeyEnterDown.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using System;

namespace MELRAVAN.Avalonia.View.UserControls.Common;

public partial class UTextBox : UserControl
{
    public static readonly StyledProperty<string> HintTextProperty =
        AvaloniaProperty.Register<UTextBox, string>(nameof(HintText), string.Empty);

    public string HintText
    {
        get => GetValue(HintTextProperty);
        set => SetValue(HintTextProperty, value);
    }

    /// <summary>
    /// Text binds two-way by default, so a plain binding also writes changes back to its source.
    /// </summary>
    public static readonly StyledProperty<string> TextProperty =
        AvaloniaProperty.Register<UTextBox, string>(nameof(Text), string.Empty,
            defaultBindingMode: BindingMode.TwoWay);

    public string Text
    {
        get => GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public static readonly StyledProperty<bool> AcceptsReturnProperty =
        AvaloniaProperty.Register<UTextBox, bool>(nameof(AcceptsReturn), defaultValue: false);

    public bool AcceptsReturn
    {
        get => GetValue(AcceptsReturnProperty);
        set => SetValue(AcceptsReturnProperty, value);
    }

    public Action<string> OnTextChanged { get; set; }
    public Action<string> OnHiddenTextChanged { get; set; }
    public Action OnKeyEnterDown { get; set; }

    private TextBox _innerTextBox;

    public UTextBox()
    {
        InitializeComponent();

        // The lookup must follow InitializeComponent, which builds the XAML children. If it fails,
        // _innerTextBox stays null, and Clear, FocusInner and text forwarding then do nothing.
        _innerTextBox = this.FindControl<TextBox>("tbPlainText");
        if (_innerTextBox is not null)
        {
            // A null inner text reaches the callback as an empty string, so handlers never see
            // null.
            _innerTextBox.TextChanged += (_, _) => OnTextChanged?.Invoke(_innerTextBox.Text ?? string.Empty);
        }
    }

    public void Clear()
    {
        _innerTextBox?.Clear();
    }

    /// <summary>
    /// Attempts to give keyboard focus to the inner TextBox. Returns true if the focus
    /// request was accepted.
    /// </summary>
    public bool FocusInner() => _innerTextBox?.Focus() == true;

    private void OnTextBoxKeyDown(object? sender, KeyEventArgs e)
    {
        // Keys other than Enter are ignored here.
        if (e.Key == Key.Enter)
        {
            // fire the Enter-pressed callback only when AcceptsReturn is off — multi-line
            // (AcceptsReturn == true) boxes treat Enter as a newline, single-line boxes submit.
            if (!AcceptsReturn)
            {
                OnKeyEnterDown?.Invoke();
            }
        }
    }
}
