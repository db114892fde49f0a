/*
 * Keeps one process-wide host subscribed to the screen share manager and switches a floating
 * window on or off on the UI thread as each sharing event arrives. The open window lives in one
 * field, which is cleared either by a hide or by that window's own Closed event.
 */
using System;
using Avalonia.Threading;
using log4net;
using Product;
using MELRAVAN.Common.ScreenShare;

namespace MELRAVAN.Avalonia.View;

/// <summary>
/// Bridges <see cref="ScreenShareManager"/> state changes to the floating indicator window.
/// Shows <see cref="ScreenShareFloatingIndicator"/> when video is flowing and hides it
/// when sharing stops. Runs on the UI thread.
/// </summary>
internal sealed class ScreenShareIndicatorHost
{
    private static readonly ILog Log = LogManager.GetLogger("screen-share", "screen-share");

    private static ScreenShareIndicatorHost? _instance;

    private readonly ScreenShareManager _manager;

    private ScreenShareFloatingIndicator? _indicator;

    private ScreenShareIndicatorHost(ScreenShareManager manager)
    {
        _manager = manager;
        _manager.SharingStateChanged += OnSharingStateChanged;
    }

    /// <summary>
    /// Activates the indicator host.
    /// </summary>
    public static void Start()
    {
        if (!FeatureControl.EnableScreenShare) return;
        // A second call is a no-op, so the handler is never subscribed twice.
        if (_instance != null) return;

        _instance = new ScreenShareIndicatorHost(ScreenShareManager.GetInstance());
    }

    private void OnSharingStateChanged(object? sender, SharingStateChangedEventArgs e)
    {
        // Events may arrive off the UI thread; posting keeps all window and field access on it, in
        // event order.
        Dispatcher.UIThread.Post(() =>
        {
            if (e.IsVideoFlowing) ShowIndicator();
            else HideIndicator();
        });
    }

    private void ShowIndicator()
    {
        // Repeated flowing events leave the existing window as it is.
        if (_indicator != null) return;
        ScreenShareFloatingIndicator? indicator = null;
        try
        {
            indicator = new ScreenShareFloatingIndicator(
                _manager.ActiveUserName,
                _manager.CurrentSessionDurationMinutes,
                _manager.ActiveSourceBounds);
            indicator.Closed += (_, _) =>
            {
                // Only clears the field if it still points at this window, so a late close of an
                // older window can't drop a newer one.
                if (ReferenceEquals(_indicator, indicator))
                    _indicator = null;
            };
            _indicator = indicator;
            indicator.Show();
        }
        catch (Exception ex)
        {
            Log.Warn($"[SCREENSHARE] Failed to show floating indicator: {ex.Message}");
            // Resetting the field and closing any half-built window lets the next flowing event
            // try again.
            _indicator = null;
            if (indicator != null)
            {
                try { indicator.CloseProgrammatic(); }
                catch (Exception closeEx) { Log.Debug($"[SCREENSHARE] Failed to close partially-constructed floating indicator: {closeEx.Message}"); }
            }
        }
    }

    private void HideIndicator()
    {
        var window = _indicator;
        _indicator = null;   // assigned before close; Closed handler guards the re-entrancy
        if (window == null) return;
        try { window.CloseProgrammatic(); }
        catch (Exception ex) { Log.Debug($"[SCREENSHARE] Failed to close floating indicator: {ex.Message}"); }
    }
}
