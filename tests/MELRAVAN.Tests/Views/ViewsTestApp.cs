using System;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Themes.Fluent;
using Identity.Net;
using Identity.Net.Mvvm;
using MELRAVAN.Avalonia.Platform;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(MELRAVAN.Tests.Views.ViewsTestApp))]

namespace MELRAVAN.Tests.Views;

/// <summary>
/// Headless host for the screen tests: the theme, style and resource files App.axaml includes,
/// the app's dispatcher and string lookup, and none of App's start-up work (DBus, tray, IPC,
/// saved credentials).
/// </summary>
public class ViewsTestApp : Application
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<ViewsTestApp>()
            .UseSkia()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });

    public override void Initialize()
    {
        var baseUri = new Uri("avares://MELRAVAN.Avalonia/");
        Styles.Add(new FluentTheme());
        foreach (var name in new[] { "Controls", "Buttons", "TextStyles" })
            Styles.Add(new StyleInclude(baseUri) { Source = new Uri($"avares://MELRAVAN.Avalonia/Styles/{name}.axaml") });
        foreach (var name in new[] { "Colors", "Brushes", "Icons", "Dimensions", "Strings/en" })
            Resources.MergedDictionaries.Add(new ResourceInclude(baseUri) { Source = new Uri($"avares://MELRAVAN.Avalonia/Resources/{name}.axaml") });
    }

    public override void OnFrameworkInitializationCompleted()
    {
        BaseCommand.Dispatcher = new AvaloniaDispatcher();
        Resource.Initialize(key => Lookup(key)?.ToString(), Lookup);
        base.OnFrameworkInitializationCompleted();
    }

    private object Lookup(string key) => TryGetResource(key, null, out var value) ? value : null;
}
