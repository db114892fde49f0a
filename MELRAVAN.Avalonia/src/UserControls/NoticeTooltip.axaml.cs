/*
 * Tooltip control whose title and content text come from localized resources; both setters go
 * through one helper that finds the named TextBlock and looks up the key.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Identity.Net;

namespace MELRAVAN.Avalonia.View.UserControls;

public partial class NoticeTooltip : UserControl
{
    public NoticeTooltip()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public void SetTitle(string key)
    {
        SetLocalized("tbTitle", key);
    }

    public void SetContent(string key)
    {
        SetLocalized("tbContent", key);
    }

    private void SetLocalized(string controlName, string key)
    {
        if (this.FindControl<TextBlock>(controlName) is not { } label)
            return;

        // A null or empty key clears the text rather than looking it up.
        label.Text = string.IsNullOrEmpty(key) ? string.Empty : Resource.GetString(key);
    }
}
