using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using Identity.Net.Mvvm;
using MELRAVAN.Avalonia.View;
using MELRAVAN.Common.Error;
using MELRAVAN.ViewModel;

namespace MELRAVAN.Avalonia.Platform
{
    /// <summary>
    /// Avalonia implementation of <see cref="IWindowService"/>. Lazily constructs each
    /// window only when asked and runs every mutation on the UI thread.
    /// </summary>
    internal sealed class AvaloniaWindowService : IWindowService
    {
        private readonly global::Avalonia.Application _app;
        private WelcomeWindow? _welcomeWindow;
        private CredentialWindow? _credentialWindow;

        // Companion windows that were hidden together with the main window.
        // ShowMainWindow re-shows exactly these. Kept as a list (not only one
        // slot) because several companions can be hidden at once.
        private readonly List<Window> _hiddenWithMain = new List<Window>();

        public AvaloniaWindowService(global::Avalonia.Application app)
        {
            _app = app ?? throw new ArgumentNullException(nameof(app));
        }

        // True when the desktop lifetime's main window exists and is visible.
        public bool IsMainWindowVisible =>
            GetMainWindow()?.IsVisible ?? false;

        public void ShowWelcomeWindow(
            bool skipShow = false,
            bool requestOrgInfo = false,
            string registryOrgDomain = null,
            bool isEnforced = false)
        {
            InvokeOnUi(() =>
            {
                // Any open credential window is closed first, so welcome and credential windows
                // are never shown together through this service.
                _credentialWindow?.Close();

                if (_welcomeWindow == null)
                {
                    // requestOrgInfo only affects construction; an existing welcome window is
                    // reused with its original setting.
                    _welcomeWindow = new WelcomeWindow(requestOrgInfo);
                    // Clearing the field on Closed makes the next call build a fresh window
                    // instead of reusing a closed one.
                    _welcomeWindow.Closed += (_, _) => _welcomeWindow = null;
                }

                // Per-call override of the welcome window's RegistryOrgDomain
                // before showing the org-loading page.
                if (registryOrgDomain != null
                    && _welcomeWindow.DataContext is WelcomeWindowModel welcomeModel)
                {
                    welcomeModel.RegistryOrgDomain = registryOrgDomain;
                    welcomeModel.IsRegistryOrgDomainEnforced = isEnforced;
                }

                // With skipShow the window is still created and the org domain still applied, only
                // showing is skipped.
                if (skipShow)
                {
                    return;
                }

                if (requestOrgInfo)
                {
                    _welcomeWindow.ShowOrgLoadingPage();
                }

                _welcomeWindow.Show();
                _welcomeWindow.Activate();
                LinuxWindowActivator.TryForceForeground(_welcomeWindow);
            });
        }

        public void ShowCredentialWindow(bool needCode, Action? onVerifyCancel = null)
        {
            InvokeOnUi(() =>
            {
                // Hide the welcome window while the credential window is open;
                // it is closed when the credential window closes.
                var restoreWelcome = HideWelcomeForDialog();
                _credentialWindow?.Close();
                _credentialWindow = new CredentialWindow(needCode);
                if (onVerifyCancel != null)
                {
                    // Wrapped in a lambda so the stored delegate stays bound to this call's
                    // callback.
                    _credentialWindow.OnVerifyCancel = () => onVerifyCancel();
                }
                // Both handlers are attached to the new window only; closing the previous one
                // above runs its own handlers, not these.
                _credentialWindow.Closed += (_, _) => _credentialWindow = null;
                _credentialWindow.Closed += restoreWelcome;
                _credentialWindow.Show();
                _credentialWindow.Activate();
            });
        }

        public void ShowCredentialErrorWindow(int errorTypeCode, Action? onVerifyCancel = null)
        {
            // The int is cast without a range check, so an undefined code reaches CredentialWindow
            // unchanged.
            var errorType = (CredentialErrorType)errorTypeCode;
            InvokeOnUi(() =>
            {
                // Hide the welcome window while the credential error window is
                // open; it is closed when the error window closes.
                var restoreWelcome = HideWelcomeForDialog();
                _credentialWindow?.Close();
                _credentialWindow = new CredentialWindow(errorType);
                if (onVerifyCancel != null)
                {
                    _credentialWindow.OnVerifyCancel = () => onVerifyCancel();
                }
                _credentialWindow.Closed += (_, _) => _credentialWindow = null;
                _credentialWindow.Closed += restoreWelcome;
                _credentialWindow.Show();
                _credentialWindow.Activate();
            });
        }

        /// <summary>
        /// Hides every open welcome window for the lifetime of a credential dialog.
        /// Returns a Closed handler that closes those welcome windows.
        /// </summary>
        private EventHandler HideWelcomeForDialog()
        {
            // Welcome windows are collected from the desktop lifetime as well as the field, since
            // the field is cleared on close and may not track every instance.
            var welcomes = new List<WelcomeWindow>();
            if (_app.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                welcomes.AddRange(desktop.Windows.OfType<WelcomeWindow>());
            }
            if (_welcomeWindow != null && !welcomes.Contains(_welcomeWindow))
            {
                welcomes.Add(_welcomeWindow);
            }

            foreach (var welcome in welcomes)
            {
                welcome.Hide();
            }

            // The captured list is closed, not re-shown, so after the dialog the user does not
            // return to the welcome window.
            return (_, _) =>
            {
                // Close the hidden welcome windows once the dialog closes.
                foreach (var welcome in welcomes)
                {
                    welcome.Close();
                }
            };
        }

        public void ShowMainWindow(bool autoLocation, bool notShow = false)
        {
            InvokeOnUi(() =>
            {
                // Created even when notShow is true, so later calls find an existing main window.
                var window = EnsureMainWindow();
                if (window == null)
                {
                    return;
                }

                // notShow=true materialises the main window but keeps it
                // hidden: don't steal focus or bring it to the front.
                if (notShow)
                {
                    return;
                }

                // Reveal the companions hidden with the main window before
                // raising it, then re-activate the visible companions on top.
                RevealCompanionWindows(window);

                // Show alone does not restore a minimised window, so the state is reset first.
                if (window.WindowState == WindowState.Minimized)
                {
                    window.WindowState = WindowState.Normal;
                }
                window.Show();
                window.Activate();
                LinuxWindowActivator.TryForceForeground(window);
            });
        }

        private void RevealCompanionWindows(Window main)
        {
            if (_app.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime desktop)
            {
                return;
            }

            // Iterates a copy because Show can change window collections; windows no longer in the
            // desktop list were closed and are skipped.
            foreach (var win in _hiddenWithMain.ToArray())
            {
                if (desktop.Windows.Contains(win))
                {
                    win.Show();
                }
            }
            _hiddenWithMain.Clear();

            // Activating the companions after revealing them keeps dialogs above the main window
            // once it is raised.
            foreach (var win in desktop.Windows.ToArray())
            {
                if (!ReferenceEquals(win, main) && win.IsVisible)
                {
                    if (win.WindowState == WindowState.Minimized)
                    {
                        win.WindowState = WindowState.Normal;
                    }
                    win.Activate();
                    LinuxWindowActivator.TryForceForeground(win);
                }
            }
        }

        private void HideCompanionWindows(Window main)
        {
            // Cleared before the lifetime check, so a failed hide never leaves an old list to be
            // re-shown later.
            _hiddenWithMain.Clear();

            if (_app.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime desktop)
            {
                return;
            }

            // Hide every OTHER visible app window, not just the main one, and
            // remember them. Snapshot the list first and skip windows already hidden.
            foreach (var win in desktop.Windows.ToArray())
            {
                // Windows already hidden are not recorded, so ShowMainWindow never reveals a
                // window the user had hidden separately.
                if (!ReferenceEquals(win, main) && win.IsVisible)
                {
                    win.Hide();
                    _hiddenWithMain.Add(win);
                }
            }
        }

        // Creates the main window with a fresh StdModel when none exists.
        // The window is not shown here; use ShowMainWindow() to flip it visible.
        private Window? EnsureMainWindow()
        {
            var lifetime = _app.ApplicationLifetime;
            if (lifetime is not IClassicDesktopStyleApplicationLifetime desktop)
            {
                Common.Logger.Warn("AvaloniaWindowService: no IClassicDesktopStyleApplicationLifetime; ShowMainWindow ignored", "[SETTINGS]");
                return null;
            }

            if (desktop.MainWindow == null)
            {
                var win = new StdWindow
                {
                    DataContext = new StdModel()
                };
                // Only clears MainWindow if it still points at this window, so a replacement
                // assigned later is not wiped.
                win.Closed += (_, _) =>
                {
                    if (ReferenceEquals(desktop.MainWindow, win))
                    {
                        desktop.MainWindow = null;
                    }
                };
                desktop.MainWindow = win;
            }

            return desktop.MainWindow;
        }

        /// <summary>
        /// Brings the open credential window back to the front.
        /// Returns false when the credential window isn't currently open.
        /// </summary>
        public bool TryReactivateCredentialWindow()
        {
            // Checked on the calling thread; the window can close before the posted action runs,
            // hence the null-conditional calls inside.
            if (_credentialWindow == null)
            {
                return false;
            }

            InvokeOnUi(() =>
            {
                if (_credentialWindow?.WindowState == WindowState.Minimized)
                {
                    _credentialWindow.WindowState = WindowState.Normal;
                }
                _credentialWindow?.Show();
                _credentialWindow?.Activate();
                LinuxWindowActivator.TryForceForeground(_credentialWindow);
            });
            return true;
        }

        public void HideMainWindow()
        {
            InvokeOnUi(() =>
            {
                var window = GetMainWindow();
                // Companions are hidden even when no main window exists, which also resets the
                // remembered list.
                HideCompanionWindows(window);
                window?.Hide();
            });
        }

        public void CloseWelcomeWindow()
        {
            InvokeOnUi(() => _welcomeWindow?.Close());
        }

        public void CloseCredentialWindow()
        {
            InvokeOnUi(() => _credentialWindow?.Close());
        }

        public void NavigateMainWindowToSite(string siteId)
        {
            InvokeOnUi(() =>
            {
                if (GetMainWindow()?.DataContext is StdModel std)
                {
                    std.NavigateToSite(siteId);
                }
            });
        }

        public bool TryAutoConnectVpnFromToast(string siteId)
        {
            // Runs on the calling thread without marshalling to the UI thread, unlike the other
            // members.
            var std = GetMainWindow()?.DataContext as StdModel;
            if (std == null || std.VpnModel == null)
            {
                return false;
            }
            std.VpnModel.TryAutoConnectFromToast(siteId);
            return true;
        }

        public void InitMessageListener()
        {
            // Nothing for the Avalonia window service to attach.
        }

        private Window? GetMainWindow()
        {
            return _app.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop
                ? desktop.MainWindow
                : null;
        }

        /// <summary>
        /// When posted, the action runs later and exceptions are only logged, so callers never see
        /// failures or completion.
        /// </summary>
        private static void InvokeOnUi(Action action)
        {
            // Run inline on the UI thread, otherwise post; failures are logged.
            if (Dispatcher.UIThread.CheckAccess())
            {
                SafeRun(action);
            }
            else
            {
                Dispatcher.UIThread.Post(() => SafeRun(action));
            }
        }

        private static void SafeRun(Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                Common.Logger.Warn($"AvaloniaWindowService: dispatch failed: {ex.Message}");
            }
        }
    }
}
