/*
 * A popup control that fills its title, content and action text blocks from resource keys, and
 * runs an assignable callback when the action element is released after a left-button press.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;

namespace MELRAVAN.Avalonia.View.UserControls;

public partial class NoticePopup : UserControl
{
    public System.Action? OnBtnAction { get; set; }

    public NoticePopup()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public void SetTitle(string key) => SetLocalized("tbTitle", key);
    public void SetContent(string key) => SetLocalized("tbContent", key);
    public void SetActionText(string key) => SetLocalized("tbAction", key);
    
    /// <summary>
    /// A null or empty key clears the text instead of looking it up, and a missing named control is
    /// skipped.
    /// </summary>
    private void SetLocalized(string controlName, string key)
    {
        if (this.FindControl<TextBlock>(controlName) is { } tb)
            tb.Text = string.IsNullOrEmpty(key) ? string.Empty : global::Identity.Net.Resource.GetString(key);
    }

    private void OnActionPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        // Checks the button that began the press, so right or middle clicks never fire the
        // callback.
        if (e.InitialPressMouseButton == MouseButton.Left)
        {
            OnBtnAction?.Invoke();
        }
    }
}
