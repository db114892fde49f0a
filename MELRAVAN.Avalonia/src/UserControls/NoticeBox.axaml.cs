/*
 * Shows a notice made of a title, a detail text, an action label and an icon, each held as a
 * styled property that markup can bind or style. The constructor loads the control's markup. A
 * left-button pointer release on the action runs the OnActionClicked callback.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Platform;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using System;

namespace MELRAVAN.Avalonia.View.UserControls;

public partial class NoticeBox : UserControl
{
    public string TitleText
    {
        get => GetValue(TitleTextProperty);
        set => SetValue(TitleTextProperty, value);
    }

    public string DetailText
    {
        get => GetValue(DetailTextProperty);
        set => SetValue(DetailTextProperty, value);
    }

    public string ActionText
    {
        get => GetValue(ActionTextProperty);
        set => SetValue(ActionTextProperty, value);
    }

    public NoticeIconType Icon
    {
        get => GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }

    /// <summary>
    /// A plain property, not a styled one, so markup cannot bind it. When it is null, releasing the
    /// pointer does nothing.
    /// </summary>
    public Action? OnActionClicked { get; set; }

    public static readonly StyledProperty<string> TitleTextProperty =
        AvaloniaProperty.Register<NoticeBox, string>(
            nameof(TitleText),
            defaultValue: string.Empty);

    public static readonly StyledProperty<string> DetailTextProperty =
        AvaloniaProperty.Register<NoticeBox, string>(
            nameof(DetailText),
            defaultValue: string.Empty);

    public static readonly StyledProperty<string> ActionTextProperty =
        AvaloniaProperty.Register<NoticeBox, string>(
            nameof(ActionText),
            defaultValue: string.Empty);

    /// <summary>
    /// Defaults to Notice when no icon is set.
    /// </summary>
    public static readonly StyledProperty<NoticeIconType> IconProperty =
         AvaloniaProperty.Register<NoticeBox, NoticeIconType>(
            nameof(Icon),
             NoticeIconType.Notice);

    public NoticeBox()
    {
        // Builds the visual content from the paired markup. Without this call, the control renders
        // empty.
        AvaloniaXamlLoader.Load(this);
    }

    private void OnActionPointerReleased(object sender, PointerReleasedEventArgs e)
    {
        // Checks the button that began the press, so a right or middle click that ends here does
        // not fire the action.
        if (e.InitialPressMouseButton == MouseButton.Left)
        {
            OnActionClicked?.Invoke();
        }
    }

    /// <summary>
    /// Nested in the control, so outside code refers to it as NoticeBox.NoticeIconType.
    /// </summary>
    public enum NoticeIconType
    {
        Alert,
        Checked,
        Checked_Green,
        Notice
    }
}
