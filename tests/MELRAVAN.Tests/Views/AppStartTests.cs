using System.Reflection;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Identity.Net.Mvvm;
using MELRAVAN.Avalonia;
using MELRAVAN.Avalonia.View;
using MELRAVAN.Avalonia.View.UserControls;
using MELRAVAN.Common.Platform;
using MELRAVAN.Platform.Linux;
using MELRAVAN.Tests.Daemon;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace MELRAVAN.Tests.Views;

// App start-up as the program runs it, in the daemon tests' collection: it runs alone with the
// runtime, config and data dirs pointed at temporary directories, so the start finds no stored
// credential and its service registrations are this class's own while it runs.
[Collection("Daemon socket")]
public class AppStartTests(DaemonSocketFixture fixture)
{
    [AvaloniaFact]
    public void StartUp_WithNoStoredCredential_OpensTheWelcomeWindow()
    {
        var saved = new Dictionary<string, string>();
        foreach (var name in new[] { "XDG_STATE_HOME", "DBUS_SESSION_BUS_ADDRESS", "DBUS_SYSTEM_BUS_ADDRESS" })
            saved[name] = Environment.GetEnvironmentVariable(name);
        Environment.SetEnvironmentVariable("XDG_STATE_HOME", Directory.CreateDirectory(Path.Combine(fixture.Root, "state")).FullName);
        // no D-Bus here: the watchers and the tray probe take their "unavailable" branches
        Environment.SetEnvironmentVariable("DBUS_SESSION_BUS_ADDRESS", "unix:path=" + Path.Combine(fixture.Root, "no-session-bus"));
        Environment.SetEnvironmentVariable("DBUS_SYSTEM_BUS_ADDRESS", "unix:path=" + Path.Combine(fixture.Root, "no-system-bus"));
        // the user's setting, so the start makes no update check against the update host
        new LinuxAppConfig(new LinuxConfigStore()).AutoCheckUpdate = false;
        try
        {
            var app = new App();
            app.Initialize();
            app.OnFrameworkInitializationCompleted();
            Dispatcher.UIThread.RunJobs();

            var windows = ServiceLocator.Resolve<IWindowService>();
            var welcome = windows.GetType().GetField("_welcomeWindow", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(windows) as WelcomeWindow;
            Assert.NotNull(welcome);
            Assert.True(welcome.IsVisible);
            welcome.Close();
        }
        finally
        {
            foreach (var (name, value) in saved) Environment.SetEnvironmentVariable(name, value);
            ServiceLocator.Initialize(new ServiceCollection().BuildServiceProvider());
        }
    }

    [AvaloniaFact]
    public void LifetimeStart_WithTheMainWindowLeftHiddenByAutorun_KeepsItHidden()
    {
        using var lifetime = new ClassicDesktopStyleApplicationLifetime { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        Program.KeepHiddenMainWindowHidden(lifetime);
        // as AppModel leaves it with --autorun: created and set, not shown
        var main = new Window();
        lifetime.MainWindow = main;
        var visible = true;
        Window mainAfterStart = null;
        Dispatcher.UIThread.Post(() =>
        {
            visible = main.IsVisible;
            mainAfterStart = lifetime.MainWindow;
            lifetime.Shutdown();
        });

        lifetime.Start([]);

        Assert.False(visible);
        Assert.Same(main, mainAfterStart);
    }

    [AvaloniaFact]
    public void LaunchAtLoginRow_WritesAndRemovesTheAutostartEntryWithTheAutorunFlag()
    {
        ServiceLocator.Initialize(new ServiceCollection()
            .AddSingleton<IAppConfig>(_ => new LinuxAppConfig(new LinuxConfigStore())).BuildServiceProvider());
        try
        {
            var window = new Window { Content = new SettingBox() };
            window.Show();
            Dispatcher.UIThread.RunJobs();
            var row = window.GetVisualDescendants().OfType<CheckBox>().Single(c => Equals(c.Content, "Launch at login"));
            var path = Path.Combine(fixture.Dir("XDG_CONFIG_HOME"), "autostart", "brariria-endpoint.desktop");

            row.IsChecked = true;
            // App (tray delay) and AppModel (window kept hidden) both look for this argument
            Assert.EndsWith(" --autorun", File.ReadAllLines(path).Single(l => l.StartsWith("Exec=")));

            row.IsChecked = false;
            Assert.False(File.Exists(path));
            window.Close();
        }
        finally
        {
            ServiceLocator.Initialize(new ServiceCollection().BuildServiceProvider());
        }
    }
}
