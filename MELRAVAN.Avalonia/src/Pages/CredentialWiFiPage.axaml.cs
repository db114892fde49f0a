/*
 * Shows the Wi-Fi network name from the imported invite, lets the user open the system Wi-Fi
 * settings or cancel, and moves to the verification page once the platform reports a connection to
 * that exact network. The page subscribes to the platform Wi-Fi service when it is constructed. It
 * unsubscribes when it is detached from the visual tree or its host window closes, and either
 * event also stops a pending advance. The window reference is captured only on Loaded, so
 * advancing needs the page to have been loaded inside a CredentialWindow.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using System;
using MELRAVAN.Common;
using MELRAVAN.Common.Context;
using MELRAVAN.Common.Platform;
using MELRAVAN.ViewModel;

namespace MELRAVAN.Avalonia.View.Pages;

public partial class CredentialWiFiPage : UserControl
{
    /// <summary>
    /// Set once and never reset; together with _isDetached it blocks both new and delayed advances.
    /// </summary>
    private bool _isWindowClosed;
    private bool _isDetached;
    private Window? _window;

    public CredentialWiFiPage()
    {
        InitializeComponent();

        ImportContext inviteData = ImportContext.Instance;
        string? targetWifiSsid = inviteData.InviteData?.WifiSsid;
        TextBlock? tbWifiSsid = this.FindControl<TextBlock>("tbWifiSsid");
        if (tbWifiSsid is not null)
        {
            tbWifiSsid.Text = targetWifiSsid;
        }

        ListenWifiAutoLoad();

        Loaded += OnLoaded;
        DetachedFromVisualTree += OnDetached;
    }

    private void OnLoaded(object? sender, RoutedEventArgs e)
    {
        _window = TopLevel.GetTopLevel(this) as Window;
        if (_window is not null)
        {
            _window.Closed += OnWindowClosed;
        }
    }

    private void OnDetached(object? sender, EventArgs e)
    {
        _isDetached = true;
        Unsubscribe();

        if (_window is not null)
        {
            _window.Closed -= OnWindowClosed;
        }
    }

    private void OnWindowClosed(object? sender, EventArgs e)
    {
        _isWindowClosed = true;
        Unsubscribe();

        if (_window is not null)
        {
            _window.Closed -= OnWindowClosed;
        }
    }

    private void Unsubscribe()
    {
        IWifiService? wifi = PlatformServices.Wifi;
        if (wifi is not null)
        {
            wifi.OnWifiConnectionChanged -= OnWifiConnectionChanged;
        }
    }

    private void ListenWifiAutoLoad()
    {
        IWifiService? wifi = PlatformServices.Wifi;
        if (wifi is null)
        {
            return;
        }

        // Removing before adding keeps at most one subscription of this handler if this method
        // runs again.
        wifi.OnWifiConnectionChanged -= OnWifiConnectionChanged;
        wifi.OnWifiConnectionChanged += OnWifiConnectionChanged;
    }

    private void OnWifiConnectionChanged(bool connected, string? ssid)
    {
        if (_isWindowClosed || _isDetached)
        {
            return;
        }

        if (!connected)
        {
            return;
        }

        string? target = ImportContext.Instance.InviteData?.WifiSsid;
        // Ordinal, case-sensitive match, so "Office" does not match "office"; a null target
        // matches only a null ssid.
        if (!string.Equals(ssid, target, StringComparison.Ordinal))
        {
            return;
        }

        // The event may be raised off the UI thread, so the delay and the page switch are posted
        // onto it.
        Dispatcher.UIThread.Post(async () =>
        {
            try
            {
                await System.Threading.Tasks.Task.Delay(2500);

                // The flags are checked again because the page may have been detached or its
                // window closed during the 2.5-second wait.
                if (_isWindowClosed || _isDetached)
                {
                    return;
                }

                // Unsubscribing before turning the page stops a later connection event from
                // scheduling a second advance.
                Unsubscribe();
                if (_window is not CredentialWindow cw)
                {
                    return;
                }

                if (DataContext is not CredentialWindowModel vm)
                {
                    return;
                }

                cw.TurnPage(new CredentialVerifyPage(vm, needCode: true, autoLoadWhenNeedCode: true));
            }
            catch (Exception ex)
            {
                // Failures are only logged, and the page stays where it is.
                Logger.Warn($"CredentialWiFiPage auto-advance failed: {ex.Message}", "[CREDENTIAL]");
            }
        });
    }

    private void OnNegativeClick(object? sender, RoutedEventArgs e)
    {
        Logger.Info("cancel launch system wifi setting", "[CREDENTIAL]");
        if (TopLevel.GetTopLevel(this) is CredentialWindow cw)
        {
            cw.OnVerifyCancel?.Invoke();
        }
    }

    private void OnPositiveClick(object? sender, RoutedEventArgs e)
    {
        Logger.Info("launch system wifi setting", "[CREDENTIAL]");
        // Opens the Windows Wi-Fi settings URI; nothing happens if no launcher is registered.
        PlatformServices.UrlLauncher?.Open("ms-settings:network-wifi");
    }
}
