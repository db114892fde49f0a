/*
 * Keeps the tray icon's tooltip and image in step with three activity flags. Each setter ignores
 * an unchanged value, stores the new one and passes a change to ApplyOnUiThread. ApplyOnUiThread
 * runs that change inline on the UI thread, or posts it there. The change is applied to the first
 * TrayIcon registered for the application. For the flags, the change loads the image that
 * IconUriForState picks. Failures in the lookup or the load are logged and swallowed, so a setter
 * never throws because of tray work.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Platform;
using MELRAVAN.Common.Platform;

namespace MELRAVAN.Avalonia.Platform
{
    /// <summary>
    /// 跨平台系統托盤服務，直接使用 Avalonia 原生 TrayIcon API。
    ///
    /// 圖示狀態由 IsRemoteControlActive / IsScreenShareActive / IsVpnActive
    /// 三個 setter 觸發，setter 內部自動依優先級
    /// （remote control &gt; screen share &gt; VPN &gt; default）切換 asset。
    /// </summary>
    internal sealed class AvaloniaTrayService : ITrayService
    {
        /// <summary>
        /// These are the asset URIs for the four icon states; IconUriForState returns exactly one
        /// of them.
        /// </summary>
        private const string DefaultIconUri = "avares://MELRAVAN.Avalonia/Resources/imgs/tray-default.png";
        private const string VpnActiveIconUri = "avares://MELRAVAN.Avalonia/Resources/imgs/tray-vpn.png";
        private const string ScreenShareActiveIconUri = "avares://MELRAVAN.Avalonia/Resources/imgs/tray-remote-view-active.png";
        private const string RemoteControlActiveIconUri = "avares://MELRAVAN.Avalonia/Resources/imgs/tray-remote-control-active.png";

        private readonly global::Avalonia.Application _app;
        private bool _isVpnActive;
        private bool _isScreenShareActive;
        private bool _isRemoteControlActive;
        private string _tooltip = "BrariRia Endpoint";

        public AvaloniaTrayService(global::Avalonia.Application app)
        {
            _app = app ?? throw new ArgumentNullException(nameof(app));
        }

        public string Tooltip
        {
            get => _tooltip;
            set
            {
                if (string.Equals(_tooltip, value, StringComparison.Ordinal))
                {
                    return;
                }
                // Null is stored as an empty string. The lambda reads _tooltip when it runs, so a
                // posted update applies the latest text rather than the text at queue time.
                _tooltip = value ?? string.Empty;
                ApplyOnUiThread(icon => icon.ToolTipText = _tooltip);
            }
        }

        public bool IsVpnActive
        {
            get => _isVpnActive;
            set
            {
                // Only a real change triggers an icon reload, so setting the same value twice does
                // no tray work.
                if (_isVpnActive == value)
                {
                    return;
                }
                _isVpnActive = value;
                ApplyCurrentIcon();
            }
        }

        public bool IsScreenShareActive
        {
            get => _isScreenShareActive;
            set
            {
                if (_isScreenShareActive == value)
                {
                    return;
                }
                _isScreenShareActive = value;
                ApplyCurrentIcon();
            }
        }

        public bool IsRemoteControlActive
        {
            get => _isRemoteControlActive;
            set
            {
                if (_isRemoteControlActive == value)
                {
                    return;
                }
                _isRemoteControlActive = value;
                ApplyCurrentIcon();
            }
        }

        // Priority: remote control active, then screen share active,
        // then VPN active, else default.
        internal static string IconUriForState(bool isRemoteControlActive, bool isScreenShareActive, bool isVpnActive)
        {
            // Remote control outranks everything else. With remote control false, screen share
            // true and VPN true, the screen-share icon is returned; with all three false, the
            // default icon is returned.
            if (isRemoteControlActive)
            {
                return RemoteControlActiveIconUri;
            }
            if (isScreenShareActive)
            {
                return ScreenShareActiveIconUri;
            }
            return isVpnActive ? VpnActiveIconUri : DefaultIconUri;
        }

        private void ApplyCurrentIcon()
        {
            // The flags are read when the lambda runs, not when it is queued, so several quickly
            // posted updates each apply the newest combined state.
            ApplyOnUiThread(icon =>
                icon.Icon = LoadIcon(IconUriForState(_isRemoteControlActive, _isScreenShareActive, _isVpnActive)));
        }

        private void ApplyOnUiThread(Action<TrayIcon> mutate)
        {
            // Avalonia assets have to be opened from the UI thread. Setters may
            // fire from any thread, so marshal explicitly. Done HERE (not inside
            // ApplyToFirstIcon) so AssetLoader.Open hits the UI thread.
            if (global::Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
            {
                ApplyToFirstIcon(mutate);
            }
            else
            {
                // Off the UI thread the work is queued, and the setter returns before the icon
                // actually changes.
                global::Avalonia.Threading.Dispatcher.UIThread.Post(() => ApplyToFirstIcon(mutate));
            }
        }

        private void ApplyToFirstIcon(Action<TrayIcon> mutate)
        {
            try
            {
                // Only the first registered TrayIcon is touched. With none, the change is dropped,
                // but the stored flags still reach the icon on the next setter call.
                var icons = TrayIcon.GetIcons(_app);
                var icon = icons?.FirstOrDefault();
                if (icon == null)
                {
                    Common.Logger.Debug("AvaloniaTrayService: no TrayIcon registered, mutate skipped");
                    return;
                }
                mutate(icon);
            }
            catch (Exception ex)
            {
                // Exceptions from the lookup or the change end here as a warning instead of
                // reaching the dispatcher.
                Common.Logger.Warn($"AvaloniaTrayService: tray mutate failed: {ex.Message}");
            }
        }

        internal static WindowIcon? LoadIcon(string uri)
        {
            try
            {
                // The stream is disposed when the method returns, after the WindowIcon has been
                // built from it.
                using var stream = AssetLoader.Open(new Uri(uri));
                return new WindowIcon(stream);
            }
            catch (Exception ex)
            {
                Common.Logger.Warn($"AvaloniaTrayService: load icon '{uri}' failed: {ex.Message}");
                // A missing or unreadable asset yields null, and ApplyCurrentIcon assigns that
                // null to the tray icon as it is.
                return null;
            }
        }
    }
}
