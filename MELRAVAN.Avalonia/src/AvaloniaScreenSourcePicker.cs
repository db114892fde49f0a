/*
 * Lets the user pick a screen-share source through an Avalonia modal. PickAsync resolves an
 * IScreenSourceEnumerator from the service locator, moves onto the UI thread if needed, and shows
 * the picker owned by the desktop main window. A picked source becomes Selected, and a picker
 * closed without one becomes Declined. No enumerator, no main window, or a failure while showing
 * becomes Abandoned.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using Identity.Net.Mvvm;
using log4net;
using MELRAVAN.Common.ScreenShare;

namespace MELRAVAN.Avalonia.View
{
    internal sealed class AvaloniaScreenSourcePicker : IScreenSourcePicker
    {
        private static readonly ILog Log = LogManager.GetLogger("screen-share", "screen-share");
        private readonly global::Avalonia.Application _app;

        public AvaloniaScreenSourcePicker(global::Avalonia.Application app)
        {
            // Rejecting a null app here lets GetMainWindow read _app without a null check.
            _app = app ?? throw new ArgumentNullException(nameof(app));
        }

        public async Task<ScreenSourcePickResult> PickAsync()
        {
            var enumerator = ServiceLocator.TryResolve<IScreenSourceEnumerator>();
            // Without an enumerator no window is built, so the caller gets Abandoned rather than
            // Declined.
            if (enumerator == null)
            {
                Log.Info("[SCREENSHARE] Source picker unavailable - no IScreenSourceEnumerator registered; returning null");
                return ScreenSourcePickResult.Abandoned();
            }

            // On the UI thread the picker is awaited directly instead of being queued through the
            // dispatcher.
            if (Dispatcher.UIThread.CheckAccess())
            {
                return await ShowPickerAsync(enumerator);
            }

            // The completion source carries the picker's result, or any exception it throws, from
            // the UI-thread callback back to this caller.
            var tcs = new TaskCompletionSource<ScreenSourcePickResult>();
            await Dispatcher.UIThread.InvokeAsync(async () =>
            {
                try
                {
                    tcs.SetResult(await ShowPickerAsync(enumerator));
                }
                catch (Exception ex)
                {
                    tcs.SetException(ex);
                }
            });
            return await tcs.Task;
        }

        private async Task<ScreenSourcePickResult> ShowPickerAsync(IScreenSourceEnumerator enumerator)
        {
            var owner = GetMainWindow();
            // ShowDialog needs an owner, so a missing main window ends the pick as Abandoned.
            if (owner == null)
            {
                Log.Warn("[SCREENSHARE] Cannot show source picker - no main window to own the modal; returning null");
                return ScreenSourcePickResult.Abandoned();
            }

            try
            {
                // Unhide a tray-hidden main window first so the modal lands on a visible parent.
                WindowSurface.SurfaceMain();
                var window = new ScreenSourcePickerWindow(enumerator);
                // Completes when the picker closes, with null when no source was chosen.
                var result = await window.ShowDialog<ScreenShareSource>(owner);
                return ClassifyShownPicker(result);
            }
            catch (Exception ex)
            {
                Log.Error($"[SCREENSHARE] Source picker failed to show: {ex.Message}", ex);
                return ScreenSourcePickResult.Abandoned();
            }
        }

        /// <summary>
        /// Maps a shown picker's return value to a <see cref="ScreenSourcePickResult"/>:
        /// a chosen source is a Selected pick; null is Declined. A shown picker is never
        /// Abandoned.
        /// </summary>
        internal static ScreenSourcePickResult ClassifyShownPicker(ScreenShareSource? source)
            => source != null
                ? ScreenSourcePickResult.Selected(source)
                : ScreenSourcePickResult.Declined();

        private Window? GetMainWindow()
        {
            // Only the classic desktop lifetime exposes MainWindow; any other lifetime yields
            // null.
            if (_app.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
            {
                return lifetime.MainWindow;
            }
            return null;
        }
    }
}
