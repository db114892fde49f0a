/*
 * Starts the desktop app as a single running instance. Logging is set up first, then a guard is
 * taken on a fixed name; if another process already holds it, Main exits without building any UI.
 * In the running instance, later launches raise SecondInstanceArgs, which passes any deep link to
 * the app model on the UI thread and brings the main window forward. SIGTERM and SIGINT are turned
 * into the app's own quit path, and the guard is released once the desktop lifetime returns.
 */
using System;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using Identity.Net.Log;
using System.Runtime.InteropServices;
using MELRAVAN.Common;
using MELRAVAN.Common.Http;
using MELRAVAN.Common.Platform;
using MELRAVAN.Platform.Linux;
using MELRAVAN.ViewModel;

namespace MELRAVAN.Avalonia;

internal static class Program
{
    private const string SingleInstanceName = "BrariRia-Endpoint";

    private static ISingleInstanceGuard _guard;
    [STAThread]
    public static void Main(string[] args)
    {
        // A logging setup failure is not fatal: it is reported to stderr and startup continues.
        try
        {
            ConfigureLog4Net();
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"log4net init failed: {ex.Message}");
        }

        UIDHttp.Enable();

        try
        {
            _guard = new LinuxSingleInstanceGuard();
            // The handler is attached before TryAcquire, so it is already in place as soon as the
            // guard is held.
            _guard.SecondInstanceArgs += OnSecondInstanceArgs;

            if (!_guard.TryAcquire(SingleInstanceName, System.Environment.GetCommandLineArgs()))
            {
                return;
            }

            Logger.Info($"----- Start BrariRia Endpoint v1.1.7.28 -----");

            LinuxCursorEnv.EnsureCursorSize();

            try
            {
                // These using declarations keep both signal registrations alive for the whole run
                // of the lifetime, and dispose them when it returns.
                using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, OnTerminationSignal);
                using var sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, OnTerminationSignal);
                BuildAvaloniaApp().StartWithClassicDesktopLifetime(args, KeepHiddenMainWindowHidden);
            }
            finally
            {
                // Runs even if the lifetime throws, so the name is freed for the next launch.
                _guard.Dispose();
                _guard = null;
            }
        }
        catch (Exception e)
        {
            Logger.Error($"Program.Main fatal", e);
            Console.Error.WriteLine($"Program.Main fatal: {e}");
            // Rethrown after logging so the process still ends with the failure.
            throw;
        }
    }

    private static void ConfigureLog4Net()
    {
        var logPath = FileHelper.GetAppDataLogPath();
        var settingsRepo = Logger.RepositoryForTag("[SETTINGS]");
        foreach (var repo in Logger.Repositories)
        {
            // The last argument is true only for the repository tagged "[SETTINGS]", compared
            // ordinally.
            LogConfigurator.Configure(repo, logPath, string.Equals(repo, settingsRepo, StringComparison.Ordinal));
        }
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();

    /// <summary>
    /// The lifetime's Start shows whatever MainWindow holds once Startup has run, which would undo
    /// --autorun's notShow. A main window created hidden is kept out of that call and handed back
    /// before any posted work runs, still hidden, so a later ShowMainWindow finds it.
    /// </summary>
    internal static void KeepHiddenMainWindowHidden(IClassicDesktopStyleApplicationLifetime lifetime)
    {
        lifetime.Startup += (_, _) =>
        {
            if (lifetime.MainWindow is { IsVisible: false } hidden)
            {
                lifetime.MainWindow = null;
                // Send priority runs this ahead of other posted work, and ??= leaves alone any
                // window assigned in the meantime.
                Dispatcher.UIThread.Post(() => lifetime.MainWindow ??= hidden, DispatcherPriority.Send);
            }
        };
    }

    private static void OnTerminationSignal(PosixSignalContext context)
    {
        Logger.Info($"Program: {context.Signal} received - routing to graceful quit so VPN + WiFi tear down before exit");
        // Cancelling stops the default termination, so App.RequestQuit performs the shutdown
        // instead.
        context.Cancel = true;
        App.RequestQuit();
    }

    private static void OnSecondInstanceArgs(string[] args)
    {
        var hasDeepLink = AvaloniaArgvUri.TryExtractDeepLinkUri(args, out var deepLink);
        Logger.Info(
            $"second-instance hand-off: {args?.Length ?? 0} arg(s), deep-link={AvaloniaArgvUri.DescribeForLog(hasDeepLink ? deepLink : null)}",
            Logger.Tag.CRED);
        // The app model and main window are used on the UI thread, so the work is posted there.
        Dispatcher.UIThread.Post(() =>
        {
            if (hasDeepLink)
            {
                AppModel.GetInstance().HandleCommandLine(deepLink);
            }
            ShowMainWindow();
        });
    }

    private static void ShowMainWindow()
    {
        AppModel.GetInstance().FocusMainWindow();
    }
}
