/*
 * Shows one update-check window that reports whether a newer version exists and lets the user open
 * its download link. ShowOrFocus keeps at most one instance in the static _active field; a repeat
 * call restores and activates that window and reruns the check. StartCheck sets the in-flight flag
 * and shows the checking state. RunCheckAsync then awaits the platform update service and posts
 * the result to the UI dispatcher. There Render clears the flag and swaps the status text and the
 * Update button.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Identity.Net;
using MELRAVAN.Common;
using MELRAVAN.Common.Platform;
using MELRAVAN.Common.Update;

namespace MELRAVAN.Avalonia.View;

/// <summary>
/// In-app update checker. Opens immediately and shows a checking state,
/// runs the version check in the background, then renders the result in
/// place: up to date, an available update with an Update button, or a failure.
/// </summary>
public partial class UpdateWindow : Window
{
    /// <summary>
    /// Single live instance, set by ShowOrFocus and reset by the Closed handler so the next call
    /// builds a fresh window.
    /// </summary>
    private static UpdateWindow? _active;

    private readonly ProgressBar _pbChecking;
    private readonly TextBlock _tbStatus;
    private readonly Button _btnUpdate;
    private string? _downloadUrl;
    /// <summary>
    /// Blocks overlapping checks, e.g. a second ShowOrFocus while the first check is still
    /// awaiting; cleared only when a result is rendered or no service exists.
    /// </summary>
    private bool _checkInFlight;

    /// <summary>Brings the already-open update window forward, or opens a
    /// new one.</summary>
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
            // Reruns the check on refocus; StartCheck ignores this if a check is still running.
            _active.StartCheck();
            return;
        }

        _active = new UpdateWindow();
        // Dropping the reference on close keeps a closed window from being reactivated later.
        _active.Closed += (_, _) => _active = null;
        WindowSurface.ShowOwnedByMain(_active);
    }

    public UpdateWindow()
    {
        InitializeComponent();

        // Controls are found by name in the markup; the null-forgiving operator assumes each one
        // exists.
        _pbChecking = this.FindControl<ProgressBar>("pbChecking")!;
        _tbStatus = this.FindControl<TextBlock>("tbStatus")!;
        _btnUpdate = this.FindControl<Button>("btnUpdate")!;

        StartCheck();
    }

    /// <summary>Kicks off a background check, unless one is already mid-flight.
    /// </summary>
    private void StartCheck()
    {
        if (_checkInFlight)
        {
            return;
        }

        _checkInFlight = true;
        ShowChecking();
        // The task is discarded, but exceptions from CheckAsync are caught inside RunCheckAsync.
        _ = RunCheckAsync();
    }

    private async Task RunCheckAsync()
    {
        var service = PlatformServices.Update;
        if (service == null)
        {
            // With no update service registered, the window shows a failed check.
            _checkInFlight = false;
            Render(UpdateCheckResult.Failed());
            return;
        }

        UpdateCheckResult result;
        try
        {
            result = await service.CheckAsync(false);
        }
        catch (Exception ex)
        {
            Logger.Error("UpdateWindow: update check threw", ex);
            result = UpdateCheckResult.Failed();
        }

        // The flag reset and rendering run on the UI thread because they touch controls and window
        // state.
        Dispatcher.UIThread.Post(() =>
        {
            _checkInFlight = false;
            Render(result);
        });
    }

    private void Render(UpdateCheckResult result)
    {
        _pbChecking.IsVisible = false;
        _btnUpdate.IsVisible = false;
        // Cleared first so a URL from an earlier result can't be opened after a failed or
        // up-to-date result.
        _downloadUrl = null;

        switch (result.Status)
        {
            case UpdateStatus.UpdateAvailable:
                _downloadUrl = result.DownloadUrl;
                // A null LatestVersion becomes an empty string before it is inserted into the
                // message.
                _tbStatus.Text = string.Format(Resource.GetString("update.version_available"), result.LatestVersion ?? string.Empty);
                _btnUpdate.IsVisible = true;
                break;
            case UpdateStatus.Failed:
                _tbStatus.Text = Resource.GetString("update.check_failed");
                break;
            // Any other status counts as up to date and shows the running app's version.
            default:
                _tbStatus.Text = string.Format(Resource.GetString("update.version_is_up_to_date"), FileHelper.GetVersion());
                break;
        }
    }

    private void ShowChecking()
    {
        _pbChecking.IsVisible = true;
        _btnUpdate.IsVisible = false;
        _tbStatus.Text = Resource.GetString("update.checking_updates");
    }

    private void Update_Click(object? sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrEmpty(_downloadUrl))
        {
            // Without a URL launcher nothing opens, but the window still closes.
            PlatformServices.UrlLauncher?.Open(_downloadUrl);
        }
        Close();
    }

    private void Close_Click(object? sender, RoutedEventArgs e)
    {
        Close();
    }

    private void OnCardPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only a left-button press starts dragging the window from the card.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            BeginMoveDrag(e);
        }
    }
}
