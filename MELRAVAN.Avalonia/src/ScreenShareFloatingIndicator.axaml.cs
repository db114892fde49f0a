using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Platform;
using Avalonia.Threading;
using log4net;
using MELRAVAN.Common.ScreenShare;
using MELRAVAN.ViewModel;

namespace MELRAVAN.Avalonia.View;

/// <summary>
/// Always-on-top floating indicator window shown while a screen share runs in the background.
///
/// Owns its <see cref="ScreenShareFloatingIndicatorModel"/> for the window's lifetime and
/// wires timer + global hot-key lifecycle in <see cref="Window.Opened"/> /
/// <see cref="Window.Closed"/>.
///
/// Layout: borderless, transparent, sized to its content and anchored bottom-center of the
/// source monitor with a 12dp margin from the working-area bottom. The window positions
/// itself in code-behind via <see cref="PositionBottomCenter"/>.
/// </summary>
public partial class ScreenShareFloatingIndicator : Window
{
    /// <summary>
    /// Bottom margin from the working-area bottom edge in device-independent units;
    /// converted to physical px at positioning time via the screen's scaling factor.
    /// </summary>
    private const double BottomMarginDip = 12.0;

    private static readonly ILog Log = LogManager.GetLogger("screen-share", "screen-share");

    private readonly ScreenShareFloatingIndicatorModel _vm;
    private readonly ScreenShareSourceBounds? _sourceBounds;
    private bool _programmaticClose;

    /// <summary>Parameterless form the XAML loader requires; an indicator with no admin name.</summary>
    public ScreenShareFloatingIndicator() : this(string.Empty, 0, null)
    {
    }

    public ScreenShareFloatingIndicator(
        string adminName,
        int totalDurationMinutes,
        ScreenShareSourceBounds? sourceBounds)
    {
        _sourceBounds = sourceBounds;
        _vm = new ScreenShareFloatingIndicatorModel(adminName, totalDurationMinutes);
        // Subscribed before the XAML loads and the DataContext is set, so a request raised once
        // bindings go live still has a handler.
        _vm.ShowEndConfirmRequested += OnShowEndConfirmRequested;
        AvaloniaXamlLoader.Load(this);
        DataContext = _vm;

        Opened += OnOpened;
        Closing += OnClosing;
        Closed += OnClosed;
    }

    internal ScreenShareFloatingIndicatorModel VmForTesting => _vm;

    /// <summary>
    /// Request a programmatic close that bypasses the user-close suppression check in
    /// <see cref="OnClosing"/>; the instance-level flag opens a one-shot escape hatch.
    /// </summary>
    public void CloseProgrammatic()
    {
        // The flag is never cleared, so every later close attempt on this instance also passes
        // OnClosing.
        _programmaticClose = true;
        Close();
    }

    private void OnOpened(object? sender, EventArgs e)
    {
        PositionBottomCenter();
        _vm.StartTicker();
        WireEndSessionHotKey();
    }

    /// <summary>
    /// User-initiated close attempts are suppressed while a session is active.
    /// Programmatic closes set <see cref="_programmaticClose"/> first to pass this check.
    /// </summary>
    private void OnClosing(object? sender, WindowClosingEventArgs e)
    {
        if (!_programmaticClose)
        {
            Log.Debug("[SCREENSHARE] Floating indicator user-close suppressed - active session in progress");
            e.Cancel = true;
        }
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        // The hot key and ticker are stopped before the model is disposed, and the event is
        // unhooked so nothing raised during disposal reaches this closed window.
        _vm.DetachHotKey();
        _vm.StopTicker();
        _vm.ShowEndConfirmRequested -= OnShowEndConfirmRequested;
        _vm.Dispose();
    }

    private async void OnShowEndConfirmRequested(object? sender, EventArgs e)
    {
        try
        {
            // End the session only when the dialog returns true. Exceptions are caught here
            // because an async void handler would otherwise let them escape to the dispatcher.
            if (await ScreenShareEndConfirmDialog.ShowOrFocus(this))
            {
                _vm.ConfirmEndSession();
            }
        }
        catch (Exception ex)
        {
            Log.Warn($"[SCREENSHARE] Floating indicator end-confirm failed: {ex.Message}");
        }
    }

    private void OpenEndSessionModal()
    {
        _vm.CmdEndSession?.Execute(null);
    }

    private void WireEndSessionHotKey()
    {
        var button = this.FindControl<Button>("endSessionButton");
        if (button != null)
        {
            ToolTip.SetTip(button, button.Content);
        }

        _vm.AttachHotKey(new NoOpHotKeyRegistrar());
    }

    private void PositionBottomCenter()
    {
        try
        {
            var screen = PickTargetScreen();
            if (screen == null)
            {
                return;
            }

            // A non-positive scaling is treated as 1.0 so pixel sizes never come out zero or
            // negative from the scale alone.
            var scale = screen.Scaling <= 0 ? 1.0 : screen.Scaling;

            // FrameSize can be null on the first Opened tick on some X11 window managers,
            // and ClientSize may still be 0 then, which would lock in a top-left position.
            // Post a deferred reposition so a second attempt runs once the window has
            // actually been measured.
            var rawSize = FrameSize ?? ClientSize;
            int pxWidth = (int)Math.Round(rawSize.Width * scale);
            int pxHeight = (int)Math.Round(rawSize.Height * scale);
            if (pxWidth <= 0 || pxHeight <= 0)
            {
                // The retry repeats on each UI-thread pass until both pixel sizes are positive.
                Dispatcher.UIThread.Post(PositionBottomCenter);
                return;
            }

            var working = screen.WorkingArea;
            // At scaling 1.5 the 12 dip margin becomes 18 px.
            int bottomMarginPx = (int)Math.Round(BottomMarginDip * scale);

            // Integer halving centres the window: area X 0, width 1920 and window 400 px gives x =
            // 760. A window wider than the area gets a negative offset.
            int x = working.X + ((working.Width - pxWidth) / 2);
            // Area Y 0, height 1040, window 40 px and margin 18 px gives y = 982.
            int y = working.Y + working.Height - pxHeight - bottomMarginPx;

            Position = new PixelPoint(x, y);
        }
        catch (Exception ex)
        {
            // On failure the window keeps whatever position the platform gave it.
            Log.Debug($"[SCREENSHARE] Floating indicator positioning failed, using default: {ex.Message}");
        }
    }

    private Screen? PickTargetScreen()
    {
        var screens = Screens;
        if (screens == null)
        {
            return null;
        }

        if (_sourceBounds.HasValue)
        {
            var bounds = _sourceBounds.Value;
            // The centre of the shared source picks the monitor, so a source straddling two
            // screens goes to the one holding most of its middle.
            var sourceCenter = new PixelPoint(
                bounds.X + (bounds.Width / 2),
                bounds.Y + (bounds.Height / 2));

            var fromPoint = screens.ScreenFromPoint(sourceCenter);
            if (fromPoint != null)
            {
                return fromPoint;
            }
        }

        // Fallback order is the window's own screen, then the primary, then any screen; null only
        // when none is reported.
        return screens.ScreenFromWindow(this) ?? screens.Primary ?? screens.All.FirstOrDefault();
    }

    private void OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // The window has no system decorations, so a left-button drag on the card is the only way
        // to move it.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            BeginMoveDrag(e);
        }
    }
}
