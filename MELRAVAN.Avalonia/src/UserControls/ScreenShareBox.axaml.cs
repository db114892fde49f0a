/*
 * Hosts the screen-share view and, while the extend card is visible, keeps a window handle
 * registered in the consent registry. Card visibility changes push or pop it, and detaching from
 * the visual tree pops it.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using System;
using MELRAVAN.Common.ScreenShare;

namespace MELRAVAN.Avalonia.View.UserControls
{
  /// <summary>
  /// Host der Screen-Share-Ansicht: Konsens-Anfrage, Statusbanner und
  /// Verlaengerungs-Anfrage.
  /// </summary>
  public partial class ScreenShareBox : UserControl
  {
    /// <summary>
    /// Zero means nothing is pushed; otherwise it holds the exact handle that must be popped.
    /// </summary>
    private nint _extendCardPushedHwnd = IntPtr.Zero;

    public ScreenShareBox()
    {
      AvaloniaXamlLoader.Load(this);

      var extendCard = this.FindControl<ApprovalCard>("extendCard");
      if (extendCard != null)
      {
        extendCard.PropertyChanged += (_, e) =>
        {
          if (e.Property == IsVisibleProperty)
          {
            // Solange die Verlaengerungs-Karte sichtbar ist, bleibt ihr
            // Fenster-Handle in der Consent-Registry.
            if (extendCard.IsVisible) PushExtendCardHwnd();
            else PopExtendCardHwnd();
          }
        };
      }
      DetachedFromVisualTree += (_, _) => PopExtendCardHwnd();
    }

    private void PushExtendCardHwnd()
    {
      // Repeated visibility events must not push a second time.
      if (_extendCardPushedHwnd != IntPtr.Zero) return;
      var hwnd = ConsentGateToken.Resolve(this);
      ScreenShareManager.GetInstance().GetConsentRegistry()?.Push(hwnd);
      _extendCardPushedHwnd = hwnd;
    }

    private void PopExtendCardHwnd()
    {
      // Skips when nothing was pushed, such as on detach while the card is hidden.
      if (_extendCardPushedHwnd == IntPtr.Zero) return;
      ScreenShareManager.GetInstance().GetConsentRegistry()?.Pop(_extendCardPushedHwnd);
      _extendCardPushedHwnd = IntPtr.Zero;
    }
  }
}
