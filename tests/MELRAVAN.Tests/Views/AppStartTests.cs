using System.Reflection;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Identity.Net.Mvvm;
using MELRAVAN.Avalonia;
using MELRAVAN.Avalonia.View;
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

    [Fact]
    public void LaunchAtLogin_EntryStartsTheAppWithTheAutorunFlag()
    {
        var config = new LinuxAppConfig(new LinuxConfigStore()) { LaunchAtStartup = true };

        var entry = File.ReadAllLines(Path.Combine(fixture.Dir("XDG_CONFIG_HOME"), "autostart", "brariria-endpoint.desktop"));
        var exec = entry.Single(l => l.StartsWith("Exec="));
        // App (tray delay) and AppModel (window kept hidden) both look for this argument
        Assert.EndsWith(" --autorun", exec);
        Assert.True(config.LaunchAtStartup);

        config.LaunchAtStartup = false;
        Assert.False(config.LaunchAtStartup);
    }
}
