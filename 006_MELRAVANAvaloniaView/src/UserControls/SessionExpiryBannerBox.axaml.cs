using System.Diagnostics.CodeAnalysis;
using System.CodeDom.Compiler;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using MELRAVAN.ViewModel;

namespace MELRAVAN.Avalonia.View.UserControls;

public class SessionExpiryBannerBox : UserControl
{
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.14.0")]
    internal global::Avalonia.Controls.TextBlock tbReauthenticate;

    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.14.0")]
    internal global::Avalonia.Controls.Border bdClose;

    public SessionExpiryBannerBox()
    {
        AvaloniaXamlLoader.Load(this);
    }

    private void OnReauthenticateClicked(object sender, PointerReleasedEventArgs e)
    {
        if (e.InitialPressMouseButton != MouseButton.Left) return;
        if (DataContext is StdModel stdmodel)
            stdmodel.CmdReauthenticate.Execute(null);
    }

    private void OnCloseClicked(object sender, PointerReleasedEventArgs e)
    {
        if (e.InitialPressMouseButton != MouseButton.Left) return;
        if (DataContext is StdModel stdmodel)
            stdmodel.CmdDismissExpiryWarning.Execute(null);
    }

    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.14.0")]
    [ExcludeFromCodeCoverage]
    public void InitializeComponent(bool loadXaml=true)
    {
        if (loadXaml)
        {
            AvaloniaXamlLoader.Load(this);
        }
        var nameScope = global::Avalonia.Controls.NameScopeExtensions.FindNameScope(this);
        tbReauthenticate = nameScope != null ? global::Avalonia.Controls.NameScopeExtensions.Find<global::Avalonia.Controls.TextBlock>(nameScope, "tbReauthenticate") : null;
        bdClose = nameScope != null ? global::Avalonia.Controls.NameScopeExtensions.Find<global::Avalonia.Controls.Border>(nameScope, "bdClose") : null;
    }
}
