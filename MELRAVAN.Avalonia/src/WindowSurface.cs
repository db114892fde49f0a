using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform;
using MELRAVAN.Avalonia.Platform;

namespace MELRAVAN.Avalonia.View
{
    /// <summary>
    /// Brings windows forward relative to the application's main window.
    ///
    /// - <see cref="SurfaceMain"/> raises the main window itself.
    /// - <see cref="ShowOwnedByMain"/> opens a window owned by the main window,
    ///   so it stacks above it.
    /// </summary>
    internal static class WindowSurface
    {
        /// <summary>
        /// Null when there is no application or it does not run with a classic desktop lifetime, so
        /// every caller must handle a missing main window.
        /// </summary>
        private static Window? MainWindow
            => Application.Current?.ApplicationLifetime
                is IClassicDesktopStyleApplicationLifetime desktop
                    ? desktop.MainWindow
                    : null;

        /// <summary>
        /// Restores, raises and focuses the main window, also requesting
        /// activation through the platform window activator.
        /// </summary>
        public static void SurfaceMain()
        {
            Window? main = MainWindow;
            if (main is null)
            {
                return;
            }

            // A minimised window stays minimised after Show and Activate, so it is restored first.
            if (main.WindowState == WindowState.Minimized)
            {
                main.WindowState = WindowState.Normal;
            }

            main.Show();
            main.Activate();
            LinuxWindowActivator.TryForceForeground(main);
        }

        /// <summary>
        /// Opens a window owned by the main window, falling back to a plain
        /// owner-less window when the main window is not up yet.
        /// </summary>
        public static void ShowOwnedByMain(Window secondary)
        {
            Window? main = MainWindow;
            if (main is not null)
            {
                // The main window is raised first so the owned window opens above a visible owner
                // rather than a minimised one.
                SurfaceMain();
                secondary.Show(main);
            }
            else
            {
                secondary.Show();
            }

            secondary.Activate();
        }
        /// <summary>
        /// Positions <paramref name="window"/> in the center of the home
        /// monitor.
        ///
        /// The home monitor is the one holding the main window, falling back
        /// to the primary screen (or the first screen) when there is none.
        /// </summary>
        public static void CenterOnHomeScreen(Window window)
        {
            Screens? screens = window.Screens;
            var all = screens?.All;
            if (all is null || all.Count == 0)
            {
                return;
            }

            Window? main = MainWindow;
            // The main window's screen comes first; if that is null, the primary screen is used,
            // then the first listed screen.
            Screen? home = main is not null ? screens!.ScreenFromVisual(main) : null;
            home ??= screens!.Primary ?? all[0];

            PixelRect area = home.WorkingArea;
            // A scaling of zero or less would collapse the size to zero, so 1.0 is used instead.
            double scale = home.Scaling > 0 ? home.Scaling : 1.0;

            // Before layout the client size can be zero, so the declared Width and MinHeight stand
            // in; for this welcome window that is 378 by 526.
            double cw = window.ClientSize.Width > 0 ? window.ClientSize.Width : window.Width;
            double ch = window.ClientSize.Height > 0 ? window.ClientSize.Height : window.MinHeight;
            // Logical size is turned into pixels to match the pixel working area; at scale 1.5,
            // 378 becomes 567.
            int width = (int)(cw * scale);
            int height = (int)(ch * scale);

            // Integer halving; in a 1920-wide area a 567-wide window gets x = area.X + 676.
            int x = area.X + ((area.Width - width) / 2);
            int y = area.Y + ((area.Height - height) / 2);
            window.Position = new PixelPoint(x, y);

            MELRAVAN.Common.Logger.Info(
                $"WindowSurface.CenterOnHomeScreen: {window.GetType().Name} -> " +
                $"screen {area.Width}x{area.Height}@{scale:F2}x, Position=({x},{y})",
                "[WINDOW]");
        }
    }
}
