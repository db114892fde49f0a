using System;
using Avalonia.Controls;
using Avalonia.Input;
using MELRAVAN.Common.ScreenShare;
using log4net;

namespace MELRAVAN.Avalonia.View;

/// <summary>
/// Small modal (380 wide) asking the user to confirm ending the
/// screen-share session, with Cancel and a destructive End Session
/// button. The dialog result tells the caller whether to end the
/// session; the dialog closes itself when sharing stops while open.
/// </summary>
public partial class ScreenShareEndConfirmDialog : Window
{
    private static ScreenShareEndConfirmDialog? _current;

    private static readonly ILog Log = log4net.LogManager.GetLogger(
        "screen-share", "screen-share");

    private readonly ScreenShareEndConfirmDecision _decision;
    private nint _pushedHwnd;
    private readonly EventHandler<SharingStateChangedEventArgs> _onSharingStateChanged;
    public ScreenShareEndConfirmDialog()
    {
        InitializeComponent();
        _decision = new ScreenShareEndConfirmDecision();
                // The delegate is cached so OnClosed removes the same instance that OnOpened
                // added.
                _onSharingStateChanged = OnSharingStateChanged;
        Opened += OnOpened;
        Closed += OnClosed;
    }

    /// <summary>
    /// Singleton entry point — prevents stacking multiple confirm
    /// dialogs when the user hammers the close button.
    /// </summary>
    public static async System.Threading.Tasks.Task<bool> ShowOrFocus(Window owner)
    {
        if (owner == null) throw new ArgumentNullException(nameof(owner));

        if (_current != null)
        {
            _current.Activate();
            // A repeated request only focuses the open dialog and answers false, so only the first
            // caller acts on the user's choice.
            return false;
        }

        var dlg = new ScreenShareEndConfirmDialog();
        _current = dlg;

        try
        {
            return await dlg.ShowDialog<bool>(owner);
        }
        finally
        {
            // Clear this only if it still points at this dialog. ResetForTesting or a later dialog
            // may have replaced it meanwhile.
            if (ReferenceEquals(_current, dlg))
            {
                _current = null;
            }
        }
    }

    /// <summary>
    /// Pure decision: should the dialog auto-dismiss for this state
    /// change? Returns true only when sharing has gone false; null
    /// args return false.
    /// </summary>
    internal static bool ShouldAutoDismiss(SharingStateChangedEventArgs? args)
        => args != null && !args.IsSharing;

    private void OnOpened(object? sender, EventArgs e)
    {
        var mgr = ScreenShareManager.GetInstance();
        mgr.SharingStateChanged += _onSharingStateChanged;
        // Race guard: if the session already ended before this dialog
        // appeared, the event that would have closed it has already
        // fired, so check the current state and close on the UI thread.
        if (_decision.OnOpened(mgr.IsSharing))
        {
            Log.Debug("[SCREENSHARE] EndConfirm opened - session already ended, auto-dismissing");
            // The close is posted rather than called inside Opened. The early return skips the
            // consent push, so there is nothing to pop.
            global::Avalonia.Threading.Dispatcher.UIThread.Post(() => SafeClose(false));
            return;
        }
        // The push happens only once sharing is known to be still live.
        PushConsentHwnd();
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        ScreenShareManager.GetInstance().SharingStateChanged -= _onSharingStateChanged;
        PopConsentHwnd();
    }

    private void OnSharingStateChanged(object? sender, SharingStateChangedEventArgs e)
    {
        if (!ShouldAutoDismiss(e)) return;
        // The event may arrive off the UI thread, and Close must run on it.
        global::Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            // Suppress runs before closing, so a queued End Session click cannot report true for a
            // session that has already ended.
            _decision.Suppress();
            SafeClose(false);
        });
    }

    private void OnEndSessionClick(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        // The decision may refuse the click, for instance after Suppress; the dialog then stays as
        // it is.
        if (!_decision.OnEndSessionClick())
        {
            return;
        }
        SafeClose(true);
    }

    private void OnCancelClick(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        SafeClose(false);
    }

    private void OnKeyDown(object? sender, global::Avalonia.Input.KeyEventArgs e)
    {
        // Escape = Cancel.
        if (e.Key == Key.Escape)
        {
            SafeClose(result: false);
            return;
        }
    }

    private void OnPointerPressed(object? sender, global::Avalonia.Input.PointerPressedEventArgs e)
    {
        // The window has no system decorations, so a left-button drag on the card is the only way
        // to move it.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            BeginMoveDrag(e);
        }
    }

    private void SafeClose(bool result)
    {
        try
        {
            // Cancel, End Session, auto-dismiss and the race guard can all close the dialog, so a
            // second Close is expected and only logged.
            Close(result);
        }
        catch (Exception ex)
        {
            Log.Debug("[SCREENSHARE] EndConfirm close on already-closing dialog: " + ex.Message);
        }
    }

    private void PushConsentHwnd()
    {
        // Zero means nothing is pushed yet. This guard stops a double push of the same handle.
        if (_pushedHwnd != IntPtr.Zero) return;
        var hwnd = ConsentGateToken.Resolve(this);
        ScreenShareManager.GetInstance().GetConsentRegistry()?.Push(hwnd);
        // The handle is recorded even when the registry is null, and Pop tolerates a null registry
        // the same way.
        _pushedHwnd = hwnd;
    }

    private void PopConsentHwnd()
    {
        if (_pushedHwnd == IntPtr.Zero) return;
        ScreenShareManager.GetInstance().GetConsentRegistry()?.Pop(_pushedHwnd);
        // The handle is reset so a repeated close cannot pop the same handle twice.
        _pushedHwnd = IntPtr.Zero;
    }

    /// <summary>
    /// Exposed for tests. Returns the currently-open confirm dialog
    /// (or null).
    /// </summary>
    internal static ScreenShareEndConfirmDialog? CurrentForTesting => _current;

    /// <summary>
    /// Exposed for tests. Drops the _current singleton reference
    /// without going through Close.
    /// </summary>
    internal static void ResetForTesting() => _current = null;
}
