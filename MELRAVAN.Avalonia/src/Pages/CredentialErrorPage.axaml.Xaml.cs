/*
 * Partial class half that loads this page's XAML markup into the control.
 */
using Avalonia.Markup.Xaml;
using Avalonia.Controls;

namespace MELRAVAN.Avalonia.View.Pages;

public partial class CredentialErrorPage : UserControl
{
    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
