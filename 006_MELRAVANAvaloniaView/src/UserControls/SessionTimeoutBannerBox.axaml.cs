using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using MELRAVAN.ViewModel;

namespace MELRAVAN.Avalonia.View.UserControls;

public class SessionTimeoutBannerBox : UserControl
{
    public SessionTimeoutBannerBox()
    {
        AvaloniaXamlLoader.Load(this);
    }

    private void OnSignInClicked(object? sender, PointerReleasedEventArgs e)
    {
        if (e.InitialPressMouseButton != MouseButton.Left)
        {
            return;
        }

        if (DataContext is StdModel model)
        {
            model.CmdSessionTimeoutSignIn.Execute(null);
        }
    }

    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.14.0")]
    [ExcludeFromCodeCoverage]
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            global::Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
        }

        var nameScope = this.FindNameScope();
        tbSignIn = nameScope?.Find<global::Avalonia.Controls.TextBlock>("tbSignIn");
    }
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.14.0")]
    internal global::Avalonia.Controls.TextBlock? tbSignIn;
}
