/*
 * Keeps a window handle on the screen-share consent registry while the approval card named
 * "controlCard" is visible. Showing the card pushes the handle, and hiding it or removing this
 * control from the visual tree pops it. _pushedHwnd pairs each push with exactly one pop.
 */
using System;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.VisualTree;
using MELRAVAN.Common.ScreenShare;

namespace MELRAVAN.Avalonia.View.UserControls;

public partial class ControlRequestBox : UserControl
{
    /// <summary>
    /// IntPtr.Zero means nothing is pushed; both methods check it, so repeated visibility changes
    /// cannot push twice or pop twice.
    /// </summary>
    private IntPtr _pushedHwnd;

    public ControlRequestBox()
    {
        AvaloniaXamlLoader.Load(this);

        var controlCard = this.FindControl<ApprovalCard>("controlCard");
        if (controlCard != null)
        {
            controlCard.PropertyChanged += (_, e) =>
            {
                if (e.Property == IsVisibleProperty)
                {
                    if (controlCard.IsVisible) PushHostHwnd();
                    else PopHostHwnd();
                }
            };
        }

        // Without this, removing the control while the card is showing would leave the handle in
        // the registry.
        DetachedFromVisualTree += (_, _) => PopHostHwnd();
    }

    private void PushHostHwnd()
    {
        if (_pushedHwnd != IntPtr.Zero) return;

        var hwnd = ConsentGateToken.Resolve(this);

        ScreenShareManager.GetInstance()
            .GetConsentRegistry()?.Push(hwnd);
        // Set even when the registry is null, so the later pop also goes through the same
        // null-conditional call.
        _pushedHwnd = hwnd;
    }

    private void PopHostHwnd()
    {
        if (_pushedHwnd == IntPtr.Zero) return;
        ScreenShareManager.GetInstance()
            .GetConsentRegistry()?.Pop(_pushedHwnd);
        _pushedHwnd = IntPtr.Zero;
    }
}
