using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Identity.Net;
using Identity.Net.Time;
using MELRAVAN.Common;

namespace MELRAVAN.Avalonia.View;

public partial class AboutWindow : Window
{
    /// <summary>
    /// Holds the open instance. The Closed handler clears it, so the next ShowOrFocus call builds a
    /// new window instead of activating a closed one.
    /// </summary>
    private static AboutWindow? _active;

    private readonly TextBlock _tbVersion;
    private readonly TextBlock _tbCopyRight;

    public static void ShowOrFocus()
    {
        if (_active != null)
        {
            if (_active.WindowState == WindowState.Minimized)
            {
                _active.WindowState = WindowState.Normal;
            }

            WindowSurface.SurfaceMain();
            _active.Activate();
            return;
        }

        _active = new AboutWindow();
        _active.Closed += (_, _) => _active = null;
        WindowSurface.ShowOwnedByMain(_active);
    }

    private long _lastClickTime = TimeHelper.GetTimestamp();
    private int _count;
    private long _rightLastClickTime = TimeHelper.GetTimestamp();
    private int _rightCount;

    public AboutWindow()
    {
        AvaloniaXamlLoader.Load(this);

        _tbVersion = this.FindControl<TextBlock>("tbVersion")!;
        _tbCopyRight = this.FindControl<TextBlock>("tbCopyRight")!;

        _tbVersion.Text = string.Format(Resource.GetString("about.version"), FileHelper.GetVersion());
        _tbCopyRight.Text = string.Format(Resource.GetString("about.copyright"), DateTime.Now.Year.ToString());
    }

    private void Close_Click(object? sender, RoutedEventArgs e)
    {
        Close();
    }

    private void OnCardPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            BeginMoveDrag(e);
        }
    }


    private void Button_Click(object? sender, RoutedEventArgs e)
    {
        // Only a click within 600 timestamp units of the stored time is counted. A slower click
        // just stores a new time and leaves _count as it is. Quick clicks do not refresh the
        // stored time, so each one is measured from the slow click that began the run.
        if (TimeHelper.GetTimestamp() - _lastClickTime > 600)
        {
            _lastClickTime = TimeHelper.GetTimestamp();
            return;
        }

        _count++;

        // The seventh counted click takes _count to 7. The counter resets before the window opens,
        // so the next burst starts from zero.
        if (_count > 6)
        {
            _count = 0;
            WindowSurface.ShowOwnedByMain(new SwitchWindow());
        }
    }

    private void Button_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (!e.GetCurrentPoint(this).Properties.IsRightButtonPressed)
        {
            return;
        }

        // This uses the same timing scheme as Button_Click, but with its own timestamp and
        // counter, and only for right-button presses.
        if (TimeHelper.GetTimestamp() - _rightLastClickTime > 600)
        {
            _rightLastClickTime = TimeHelper.GetTimestamp();
            return;
        }

        _rightCount++;

        if (_rightCount > 6)
        {
            _rightCount = 0;
            WindowSurface.ShowOwnedByMain(new ImportStatsWindow());
        }
    }

}
