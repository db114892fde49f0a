/*
 * Boots the Avalonia desktop app. It registers platform services in a DI container, loads language
 * resources and hooks credential and context callbacks. It then restores saved state and starts
 * background work: a service presence message, an update check and deep-link handling. Observers
 * mirror AppModel and ScreenShareManager state onto the tray service. On Linux the tray icon is
 * created only after a StatusNotifierWatcher answers on the session bus, and busctl is then used
 * to look for a duplicate tray row. Quitting is explicit: RequestQuit starts teardown once, waits
 * at most eight seconds, saves the main window position and exits the process.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using Identity.Net;
using Identity.Net.Mvvm;
using MELRAVAN.Avalonia.View;
using MELRAVAN.Avalonia.Platform;
using MELRAVAN.Common;
using MELRAVAN.Common.Http;
using MELRAVAN.Common.Context;
using MELRAVAN.Common.Credential;
using MELRAVAN.Common.Pipes;
using MELRAVAN.Common.ScreenShare;
using MELRAVAN.Common.Error;
using MELRAVAN.Common.ConsoleConnection;
using MELRAVAN.Common.Platform;
using MELRAVAN.Common.Setting;
using MELRAVAN.Feature.IdpLogin;
using MELRAVAN.Feature.Unas;
using MELRAVAN.Platform.Linux;
using MELRAVAN.ViewModel;
using System.Reflection;
using LanguageHelper = MELRAVAN.Avalonia.Resources.Strings.LanguageHelper;

namespace MELRAVAN.Avalonia;

/// <summary>
/// All helpers are static; they share state only through s_quitRequested and TrayAvailable.
/// </summary>
public class App : Application
{
    /// <summary>
    /// Quit latch: 0 until the first RequestQuit swaps it to 1 with Interlocked.Exchange, so
    /// repeated or concurrent quit clicks start teardown once.
    /// </summary>
    static int s_quitRequested;

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Installed before any other startup step, so exceptions from later steps and background
        // tasks already reach these handlers.
        SuppressShutdownTaskNoise();
        LogTmdsDBusVersion();

        // quit is driven from the tray menu, not from "last window closed".
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime cd)
        {
            // With explicit shutdown, closing windows does not end the process; only
            // ShutdownWithNetworkTeardownAsync does, after network teardown.
            cd.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        }

        BaseCommand.Dispatcher = new AvaloniaDispatcher();

        // Lookups go through the application's resource dictionaries and yield null for a missing
        // key, which BuildTrayMenu covers with literal fallback labels.
        Resource.Initialize(
            key => TryGetAppResource(key)?.ToString(),
            TryGetAppResource);

        // The provider is built once from this collection, so every registration must come before
        // ServiceLocator.Initialize.
        var services = new ServiceCollection();
        LinuxPlatform.Register(services);
        services.AddSingleton<ITrayService>(_ => new AvaloniaTrayService(this));
        services.AddSingleton<IWindowService>(_ => new AvaloniaWindowService(this));
        services.AddSingleton<IScreenSharePeerConnectionFactory, SipSorceryScreenSharePeerConnectionFactory>();
        // Registered only on Windows; on other systems the container holds no IScreenSourcePicker.
        if (OperatingSystem.IsWindows())
        {
            services.AddSingleton<IScreenSourcePicker>(_ => new AvaloniaScreenSourcePicker(this));
        }
        // Transient: each resolution builds a new view model over the UnasManager instance
        // returned by GetInstance.
        services.AddTransient<ITrayFileAccessVm>(_ => new TrayFileAccessVm(UnasManager.GetInstance()));
        ServiceLocator.Initialize(services.BuildServiceProvider());

        // Bring the ScreenShareIndicator overlay up before MainWindow opens.
        ScreenShareIndicatorHost.Start();

        HttpConfigure.Setup();
        RemoteConnector.Init();

        Logger.Info($"os: {RuntimeInformation.OSDescription} ({RuntimeInformation.OSArchitecture})", "[SYSTEM]");
        Logger.Info($"ua: {UIDHttp.GetUserAgent()}", "[SYSTEM]");
        // A saved language from app config wins; a null, empty or whitespace value falls back to
        // the default loader.
        string bootLang = PlatformServices.AppConfig?.Language;
        if (!string.IsNullOrWhiteSpace(bootLang))
        {
            LanguageHelper.LoadLanguageResourceByStem(bootLang);
        }
        else
        {
            LanguageHelper.LoadLanguageResource();
        }
        // These callbacks are assigned before RestoreData runs, so they are already in place
        // during restore.
        CredentialManager.OnImportSuccess = () =>
        {
            AppModel.GetInstance().OnImportSuccess();
        };
        IdpLoginManager.OnShowCredentialWindow = () =>
        {
            AppModel.GetInstance().ShowCredentialWindow(needCode: true);
        };
        // On credential removal, Wi-Fi, VPN and any screen share for that site id are stopped;
        // null-conditional calls skip platform services that are absent.
        GlobalContext.Instance.OnDisconnectForRemovedCred = (siteId) =>
        {
            PlatformServices.Wifi?.DisconnectOnRemoveCred(siteId);
            PlatformServices.Vpn?.DisconnectOnRemoveCred(siteId);
            MELRAVAN.Common.ScreenShare.ScreenShareManager.GetInstance().StopIfForSite(siteId);
        };
        GlobalContext.Instance.RestoreData();

        // Its return value is not used here; the removed names are read through
        // ConsumePendingRemovedNames below.
        StartupEnforcementFilter.ApplyAndReturnRemovedNames();
        ScreenShareManager.GetInstance().InitTransportAsync();
        AppModel appModel = AppModel.GetInstance();

        var removedWorkspaceNames = StartupEnforcementFilter.ConsumePendingRemovedNames();
        if (removedWorkspaceNames.Count > 0)
        {
            // Posted to the UI thread, so the window is created after this method returns rather
            // than during startup.
            Dispatcher.UIThread.Post(() =>
            {
                var win = new CredentialWindow(CredentialErrorType.EnforcementRemoval, removedWorkspaceNames);
                win.Show();
                win.Activate();
            });
        }

        if (OperatingSystem.IsLinux())
        {
            // Run off the UI thread so the IPC send cannot stall startup; failures are only
            // logged. ShutdownWithNetworkTeardownAsync sends the matching Goodbye message.
            _ = Task.Run(() =>
            {
                try
                {
                    PlatformServices.ServiceIpc?.Send(STDMessageType.AppPresence, new AppPresenceData
                    {
                        Pid = Environment.ProcessId,
                    });
                }
                catch (Exception ex)
                {
                    Logger.Warn("App: app-presence register failed", ex, "[SYSTEM]");
                }
            });
        }
        WireTrayObserver(appModel);
        WireScreenShareTrayObserver();
        // The --autorun match is exact and case-sensitive; when present, icon creation waits
        // TraySweepClearanceDelay after the watcher appears.
        _ = ActivateLinuxTrayIconDeferredAsync(
            launchedAtLogin: Environment.GetCommandLineArgs().Any(a => string.Equals(a, "--autorun", StringComparison.Ordinal)));
        // Independent of icon activation: this does one probe and only sets TrayAvailable.
        _ = ProbeTrayAvailabilityAsync();
        // 自動アップデートに関わるバックグラウンドチェック開始
        if (PlatformServices.AppConfig?.AutoCheckUpdate ?? false)
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    var updateService = PlatformServices.Update;
                    if (updateService != null)
                        await updateService.CheckAsync(isAuto: true);
                }
                catch (Exception ex) { Logger.Error("Startup auto update-check failed", ex, "[UPDATE]"); }
            });
        }

        if (AvaloniaArgvUri.TryExtractDeepLinkUri(Environment.GetCommandLineArgs(), out var deepLink))
        {
            // Handled on the UI thread after startup completes.
            Dispatcher.UIThread.Post(
                () => appModel.HandleCommandLine(deepLink));
        }

        base.OnFrameworkInitializationCompleted();
    }

    static void WireTrayObserver(AppModel appModel)
    {
        // Pushes current values once, then keeps the tray in step on later changes.
        PushToTray(appModel);
        appModel.PropertyChanged += OnAppModelPropertyChanged;
    }

    static void OnAppModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is not AppModel appModel) return;
        // Only tooltip and VPN-state changes reach the tray; other AppModel notifications are
        // ignored.
        if (e.PropertyName != nameof(AppModel.PropTrayTooltip)
            && e.PropertyName != nameof(AppModel.PropIsVpnActive))
            return;
        PushToTray(appModel);
    }

    static void PushToTray(AppModel model)
    {
        var tray = PlatformServices.Tray;
        // With no tray service the update is dropped, not queued.
        if (tray == null) return;
        tray.Tooltip = model.PropTrayTooltip;
        tray.IsVpnActive = model.PropIsVpnActive;
    }

    static void WireScreenShareTrayObserver()
    {
        // With the feature off, no handlers are attached and the tray's share flags are never set
        // here.
        if (!Product.FeatureControl.EnableScreenShare)
            return;
        var manager = ScreenShareManager.GetInstance();
        PushScreenShareToTray(manager);
        manager.SharingStateChanged += (_, _) => PushScreenShareToTray(manager);
        manager.ControlStateChanged += (_, _) => PushScreenShareToTray(manager);
    }

    static void PushScreenShareToTray(ScreenShareManager manager)
    {
        var tray = PlatformServices.Tray;
        if (tray == null) return;
        // The sharing flag comes from IsVideoFlowing.
        tray.IsScreenShareActive = manager.IsVideoFlowing;
        tray.IsRemoteControlActive = manager.IsRemoteControlActive;
    }

    static void SuppressShutdownTaskNoise()
    {
        // Server-side teardown can abort an inflight Tmds.DBus observer read,
        // which surfaces as an unobserved TaskCanceledException. By the time
        // it fires the process is already shutting down, so swallow and log.
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            // Marked observed first, so the runtime treats every such exception as handled,
            // whether it is logged or not.
            e.SetObserved();
            var inner = e.Exception?.GetBaseException();
            // The known DBus race is dropped without logging; anything else is logged with the
            // full exception.
            if (inner is not null && IsTmdsDBusShutdownRace(inner))
            {
                return;
            }
            if (e.Exception is not null)
            {
                Logger.Error("unobserved task exception", e.Exception, "[SYSTEM]");
            }
        };

        // A DBus teardown race can escape as an unhandled exception during
        // app exit. Treat the same race as benign shutdown noise; log all
        // other unhandled exceptions.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            // Payloads that are not Exception objects are ignored.
            if (e.ExceptionObject is not Exception ex) return;
            if (IsTmdsDBusShutdownRace(ex))
            {
                Logger.Info($"Tmds.DBus shutdown race during app exit (benign, runtime will abort): {ex.GetType().Name}", "[SYSTEM]");
                return;
            }
            Logger.Error("unhandled exception", ex, "[SYSTEM]");
        };
    }

    static bool IsTmdsDBusShutdownRace(Exception ex)
    {
        // Both the exception type and a stack frame inside the DBus connection observer must
        // match; a TaskCanceledException from other code, or one with no stack trace, counts as a
        // real error.
        if (ex is not System.Threading.Tasks.TaskCanceledException) return false;
        var stack = ex.StackTrace;
        return stack is not null
            && stack.Contains("Tmds.DBus.Protocol.DBusConnection.Observer", StringComparison.Ordinal);
    }

    static void LogTmdsDBusVersion()
    {
        try
        {
            // If some other component already loaded it, report that exact binary.
            // Only load Tmds.DBus.Protocol when nobody has.
            var loaded = AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(a => string.Equals(a.GetName().Name, "Tmds.DBus.Protocol", StringComparison.Ordinal));
            // Assembly.Load can throw when the assembly is not found; the catch reduces that to a
            // warning with the exception type name.
            string? version = loaded is not null
                ? loaded.GetName().Version?.ToString()
                : Assembly.Load(new AssemblyName("Tmds.DBus.Protocol")).GetName().Version?.ToString();
            Logger.Info($"Tmds.DBus.Protocol resolved version: {version ?? "unknown"}", "[SYSTEM]");
        }
        catch (Exception ex)
        {
            Logger.Warn($"could not resolve Tmds.DBus.Protocol version: {ex.GetType().Name}", "[SYSTEM]");
        }
    }

    /// <summary>
    /// Returns null when there is no current application or the key is absent; the lookup passes a
    /// null theme variant.
    /// </summary>
    static object? TryGetAppResource(string key)
        => Current?.Resources.TryGetResource(key, null, out var v) == true ? v : null;

    static async Task ProbeTrayAvailabilityAsync()
    {
        // One probe at startup, unlike WaitForTrayWatcherAsync, which polls.
        var available = await LinuxSystemTrayProbe.IsTrayAvailableAsync();
        Logger.Info(available
            ? "System tray present - using tray-anchored hide/show"
            : "System tray absent - auto-hide-on-deactivate disabled", "[WINDOW]");
        // Set on the UI thread; until then TrayAvailable keeps its initial true.
        Dispatcher.UIThread.Post(() => TrayAvailable = available);
    }

    static TrayIcon? CreateAndRegisterTrayIcon()
    {
        try
        {
            var app = Current;
            if (app is null)
            {
                Logger.Warn("CreateAndRegisterTrayIcon: Application.Current is null, tray icon skipped", "[COMMON]");
                return null;
            }
            var trayService = PlatformServices.Tray;
            // Image and tooltip are taken from the tray service's current flags, so state pushed
            // before the icon existed still shows; the icon starts hidden until its menu is
            // attached.
            var icon = new TrayIcon
            {
                Icon = AvaloniaTrayService.LoadIcon(
                    AvaloniaTrayService.IconUriForState(
                        trayService?.IsRemoteControlActive ?? false,
                        trayService?.IsScreenShareActive ?? false,
                        trayService?.IsVpnActive ?? false)),
                ToolTipText = trayService?.Tooltip,
                IsVisible = false
            };
            icon.Clicked += (_, _) => ShowMainWindow();
            // Replaces the application's tray icon collection with this single icon.
            TrayIcon.SetIcons(app, new TrayIcons { icon });
            return icon;
        }
        catch (Exception ex)
        {
            Logger.Warn($"CreateAndRegisterTrayIcon: create failed, no tray icon: {ex.Message}", "[COMMON]");
            return null;
        }
    }

    static async Task ActivateLinuxTrayIconDeferredAsync(bool launchedAtLogin)
    {
        try
        {
            // Polls for up to 30 seconds; without a watcher no icon is created at all.
            var owner = await WaitForTrayWatcherAsync(TimeSpan.FromSeconds(30));
            if (!owner)
            {
                Logger.Info("Tray watcher not present; skipping tray icon creation", "[WINDOW]");
                return;
            }
            if (launchedAtLogin)
                await Task.Delay(TraySweepClearanceDelay);
            // Creation, menu and visibility happen on the UI thread; a menu failure still leaves
            // the icon shown without a context menu.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                var icon = CreateAndRegisterTrayIcon();
                if (icon is null)
                    return;
                try
                {
                    icon.Menu = BuildTrayMenu();
                }
                catch (Exception ex)
                {
                    Logger.Warn($"ActivateLinuxTrayIconDeferredAsync: BuildTrayMenu failed, tray shows without context menu: {ex.Message}", "[COMMON]");
                }
                icon.IsVisible = true;
                // Runs off the UI thread because it waits on external busctl processes.
                _ = Task.Run(VerifyNoPhantomTrayEntryAsync);
            });
        }
        catch (Exception ex)
        {
            Logger.Warn($"ActivateLinuxTrayIconDeferredAsync failed, no tray icon: {ex.Message}", "[COMMON]");
        }
    }

    static async Task<bool> WaitForTrayWatcherAsync(TimeSpan timeout)
    {
        // Example: with a 30 second timeout and a probe that keeps failing, about thirty
        // probe-and-sleep rounds pass before false is returned.
        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            if (await LinuxSystemTrayProbe.IsTrayAvailableAsync())
                return true;
            await Task.Delay(TimeSpan.FromSeconds(1));
        }
        return false;
    }

    static async Task VerifyNoPhantomTrayEntryAsync()
    {
        // Gives the new registration time to appear on the bus before the watcher is queried.
        await Task.Delay(1500);

        string output;
        try
        {
            // A null process, a launch exception or a nonzero exit ends the check quietly, with at
            // most a debug line.
            using var proc = Process.Start(new ProcessStartInfo
            {
                FileName = "busctl",
                Arguments = "--user --no-pager call " +
                            "org.kde.StatusNotifierWatcher " +
                            "/StatusNotifierWatcher " +
                            "org.freedesktop.DBus.Properties Get ss " +
                            "org.kde.StatusNotifierWatcher RegisteredStatusNotifierItems",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            });
            if (proc is null) return;
            output = await proc.StandardOutput.ReadToEndAsync();
            await proc.WaitForExitAsync();
            if (proc.ExitCode != 0) return;
        }
        catch (Exception ex)
        {
            Logger.Debug($"VerifyNoPhantomTrayEntryAsync: watcher query failed: {ex.Message}", "[COMMON]");
            return;
        }

        // Our register in this process is the first
        // "org.kde.StatusNotifierItem-<pid>-<n>" occurrence with our pid.
        // Any other pid prefix belongs to another process.
        var ourPrefix = $"org.kde.StatusNotifierItem-{Environment.ProcessId}-";
        // Example: for pid 4242, output holding org.kde.StatusNotifierItem-999-1 and
        // org.kde.StatusNotifierItem-4242-1 yields the second; with no entry for our pid the check
        // stops.
        var ourRegister = s_ourRegisterPattern.Matches(output)
            .Select(m => m.Value)
            .FirstOrDefault(v => v.StartsWith(ourPrefix, StringComparison.Ordinal));
        if (ourRegister is null)
            return;

        // Resolve who currently owns our well-known name right now.
        var ourOwner = await ResolveNameOwnerAsync(ourRegister);
        if (string.IsNullOrEmpty(ourOwner))
            return;

        // We are the active icon by name; check for a path-style row whose
        // owner matches our owner.
        var phantomRow = $"\"{ourOwner}@/StatusNotifierItem\"";
        if (output.Contains(phantomRow, StringComparison.Ordinal))
        {
            // Only logged; no registration is removed.
            Logger.Warn(
                $"Tray: phantom path-style SNI entry {phantomRow} observed alongside our " +
                $"well-known registration {ourRegister} (ubuntu-appindicators " +
                $"brute-force sweep won the race). " +
                $"Two tray icons will be visible until next process restart.", "[COMMON]");
        }
    }

    static async Task<string?> ResolveNameOwnerAsync(string wellKnownName)
    {
        try
        {
            using var proc = Process.Start(new ProcessStartInfo
            {
                FileName = "busctl",
                Arguments = "--user --no-pager call " +
                            "org.freedesktop.DBus " +
                            "/org/freedesktop/DBus " +
                            "org.freedesktop.DBus GetNameOwner s " + wellKnownName,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            });
            if (proc is null) return null;
            var output = await proc.StandardOutput.ReadToEndAsync();
            await proc.WaitForExitAsync();
            if (proc.ExitCode != 0) return null;
            // Output looks like:  `s ":1.2098"`.
            var m = System.Text.RegularExpressions.Regex.Match(output, @":\d+\.\d+");
            return m.Success ? m.Value : null;
        }
        catch (Exception ex)
        {
            Logger.Debug($"ResolveNameOwnerAsync: GetNameOwner failed: {ex.Message}", "[COMMON]");
            return null;
        }
    }

    static void ShowMainWindow() => AppModel.GetInstance().FocusMainWindow();

    /// <summary>
    /// Two items around a separator; each label falls back to literal text when its resource key
    /// yields null.
    /// </summary>
    static NativeMenu BuildTrayMenu()
    {
        var menu = new NativeMenu();

        var openItem = new NativeMenuItem(Resource.GetString("tray.open") ?? "Open BrariRia Endpoint");
        openItem.Click += (_, _) => ShowMainWindow();
        menu.Add(openItem);

        menu.Add(new NativeMenuItemSeparator());

        var quitItem = new NativeMenuItem(Resource.GetString("setting.quit") ?? "Quit BrariRia Endpoint");
        quitItem.Click += (_, _) => RequestQuit();
        menu.Add(quitItem);

        return menu;
    }

    /// <summary>
    /// Compiled once and shared; matches the full item name with its pid and counter.
    /// </summary>
    static readonly Regex s_ourRegisterPattern = new(
        @"(org\.kde\.StatusNotifierItem-\d+-\d+)",
        RegexOptions.Compiled);

    // False once the probe proves there is no tray host.
    internal static bool TrayAvailable { get; private set; } = true;

    static readonly TimeSpan TraySweepClearanceDelay = TimeSpan.FromSeconds(4);

    internal static void RequestQuit()
    {
        // Only the first caller gets 0 back and continues; every later call returns at once.
        if (Interlocked.Exchange(ref s_quitRequested, 1) != 0)
        {
            return;
        }
        _ = ShutdownWithNetworkTeardownAsync();
    }

    static async Task ShutdownWithNetworkTeardownAsync()
    {
        try
        {
            // Teardown races an eight second timer; whichever finishes first lets shutdown go on,
            // and work still running is cut off when the process exits.
            await Task.WhenAny(
                Task.Run(async () =>
                {
                    if (OperatingSystem.IsLinux())
                    {
                        try
                        {
                            // The Goodbye flag pairs with the presence message sent at startup.
                            PlatformServices.ServiceIpc?.Send(
                                STDMessageType.AppPresence,
                                new AppPresenceData
                                {
                                    Pid = Environment.ProcessId,
                                    Goodbye = true,
                                });
                        }
                        catch (Exception ex)
                        {
                            Logger.Warn("App: app-presence deregister failed", ex, "[SYSTEM]");
                        }
                    }

                    // App-exit hooks.
                    try { GlobalContext.Instance.OnExiting?.Invoke(); }
                    catch (Exception ex)
                    {
                        Logger.Warn("App: exit hooks on quit failed", ex, "[VPN]");
                    }

                    // Disconnect WiFi and VPN in parallel.
                    try
                    {
                        await Task.WhenAll(
                            PlatformServices.Vpn?.Disconnect() ?? Task.CompletedTask,
                            PlatformServices.Wifi?.Disconnect() ?? Task.CompletedTask)
                            .ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn("App: network disconnect on quit failed", ex, "[VPN]");
                    }
                }),
                Task.Delay(TimeSpan.FromSeconds(8)))
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Logger.Warn("App: teardown on quit failed", ex, "[VPN]");
        }
        finally
        {
            // The finally block runs after success, timeout or failure; on the UI thread it saves
            // the window position and then Environment.Exit(0) ends the process.
            Dispatcher.UIThread.Post(() =>
            {
                if (Application.Current?.ApplicationLifetime
                    is IClassicDesktopStyleApplicationLifetime appLifetime)
                {
                    (appLifetime.MainWindow as StdWindow)?.SaveWindowPosition();
                    Environment.Exit(0);
                }
            });
        }
    }
}
