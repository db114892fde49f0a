using System;
using Avalonia;
using Avalonia.Data.Converters;
using MELRAVAN.ViewModel.ReportIssue;

namespace MELRAVAN.Avalonia.View.UserControls
{

  /// <summary>
  /// Kleine Converter, die für ReportIssueBox im XAML gebraucht werden.
  /// </summary>
  internal static class ReportIssueBoxConverters
  {
    /// <summary>
    /// Compares the bound state with the ConverterParameter, so one converter serves every state a
    /// view element checks for.
    /// </summary>
    public static readonly IValueConverter StateEquals =
        new FuncValueConverter<ReportIssueState, ReportIssueState, bool>(
            (state, target) => state == target);

    /// <summary>
    /// Inverse of StateEquals, for elements hidden only in one particular state.
    /// </summary>
    public static readonly IValueConverter StateNotEquals =
        new FuncValueConverter<ReportIssueState, ReportIssueState, bool>(
            (state, target) => state != target);

    /// <summary>
    /// VPN-Ecke des Button-Bereichs: keine Rundung wenn der WLAN-Button sichtbar ist,
    /// sonst nur links gerundet.
    /// </summary>
    public static readonly IValueConverter VpnCornerRadius =
        new FuncValueConverter<bool, CornerRadius>(wifiShown =>
            wifiShown ? new CornerRadius(0) : new CornerRadius(4, 0, 0, 4));

    /// <summary>
    /// Divider-Margin: leicht ueberlappend wenn der WLAN-Button sichtbar ist,
    /// sonst kein Margin.
    /// </summary>
    public static readonly IValueConverter VpnDividerMargin =
        new FuncValueConverter<bool, Thickness>(wifiShown =>
            wifiShown ? new Thickness(-1, 0, 0, 0) : new Thickness(0));
  }
}
