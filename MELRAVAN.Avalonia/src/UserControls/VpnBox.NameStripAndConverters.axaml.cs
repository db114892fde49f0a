using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using Identity.Net;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Styling;
using MELRAVAN.Common;
using MELRAVAN.Common.Vpn;
using MELRAVAN.Feature.VpnSession;

namespace MELRAVAN.Avalonia.View.UserControls;

/// <summary>
/// One tile for a connected VPN.
/// </summary>
public partial class VpnBox : UserControl
{
    /// <summary>Builds the name strip: the measured name text followed by the
    /// chevron, which is shown only while the templated parent is enabled.</summary>
    internal static Control BuildNameStrip(INameScope scope)
    {
        // The fully transparent background is there so the whole strip, including the gap between
        // name and chevron, takes pointer input; with no background only the drawn text and image
        // would.
        var strip = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
        };

        var name = new TextBlock();
        name.Classes.Add("caption");
        // This works together with the ellipsis trimming and no-wrap settings below: a long name
        // is cut to one line that fits the narrower width while connected.
        name.Bind(Layoutable.MaxWidthProperty, new Binding("IsConnected")
        {
            Converter = VpnBoxConverters.ConnectedToNameMaxWidth,
        });
        name.TextTrimming = TextTrimming.CharacterEllipsis;
        name.TextWrapping = TextWrapping.NoWrap;

        var text = new MultiBinding { Converter = VpnBoxConverters.VpnNameOrSplit };
        text.Bindings.Add(new Binding("IsSplit"));
        text.Bindings.Add(new Binding("Vpn.Name"));
        name.Bind(TextBlock.TextProperty, text);

        var foreground = new MultiBinding { Converter = VpnBoxConverters.TransientToForeground };
        foreground.Bindings.Add(new Binding("IsTransient"));
        foreground.Bindings.Add(new Binding("IsConnecting"));
        name.Bind(TextBlock.ForegroundProperty, foreground);

        strip.Children.Add(name);

        var chevron = new Image
        {
            Name = "imgVpnCheckbox",
            Width = 16,
            Height = 16,
            Margin = new Thickness(0, -2, 0, 0),
        };
        // Registering the chevron under its name in the given scope lets the template and
        // code-behind find it with FindControl; the Name property alone does not put it in that
        // scope.
        scope.Register("imgVpnCheckbox", chevron);
        // A TemplateBinding only resolves inside a control template, so this strip must be built
        // as template content. The chevron hides whenever the templated parent is disabled.
        chevron.Bind(Visual.IsVisibleProperty, new TemplateBinding(InputElement.IsEnabledProperty));
        // Unlike LoadAvares below, this load is not guarded, so a missing asset throws while the
        // strip is built. The bitmap is decoded again for every strip.
        using (var s = AssetLoader.Open(new Uri("avares://MELRAVAN.Avalonia/Resources/imgs/ic_menu_down.png")))
            chevron.Source = new Bitmap(s);

        strip.Children.Add(chevron);
        return strip;
    }
}

/// <summary>
/// Multi-binding and value converters used by <c>VpnBox.axaml</c>.
/// </summary>
internal static class VpnBoxConverters
{
    /// <summary>
    /// A missing resource falls back to the key itself, so the label shows something like the raw
    /// key rather than null.
    /// </summary>
    static string Loc(string key) => Resource.GetString(key) ?? key;

    // `AssetLoader.Open` throws for an avares:// URI that does not resolve.
    // Swallow it into null so a converter never hard-faults, and log the miss.
    static global::Avalonia.Media.IImage? LoadAvares(string uri)
    {
        try
        {
            using var s = AssetLoader.Open(new Uri(uri));
            return new Bitmap(s);
        }
        catch (Exception ex)
        {
            // Only the exception type and message are logged, under the common category, so the
            // stack trace is not kept.
            Logger.Warn($"VpnBoxConverters: failed to load '{uri}' -> {ex.GetType().Name}: {ex.Message}", "[COMMON]");
            return null;
        }
    }

    static IBrush BuildGradient()
    {
        var stops = new GradientStops
        {
            new GradientStop(Color.Parse("#006FFF"), 0),
            new GradientStop(Color.Parse("#46c7fd"), 1),
        };
        var brush = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0.1, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(1, 0, RelativeUnit.Relative),
        };
        foreach (var s in stops)
            brush.GradientStops.Add(s);
        // The immutable copy can be shared by every tile at once, which the mutable brush built
        // above could not safely be.
        return brush.ToImmutable();
    }

    // Shared brushes. The gradient is built once.
    static readonly IBrush WhiteBrush = new ImmutableSolidColorBrush(Colors.White);
    static readonly IBrush WhiteFg = new ImmutableSolidColorBrush(Colors.White);
    static readonly IBrush MutedFg = new ImmutableSolidColorBrush(Color.Parse("#808893"));
    static readonly IBrush BodyFg = new ImmutableSolidColorBrush(Color.Parse("#212427"));
    static readonly IBrush AmberFg = new ImmutableSolidColorBrush(Color.Parse("#F59E0B"));
    static readonly IBrush ToggleOnBrush = new ImmutableSolidColorBrush(Color.Parse("#0D6FFF"));
    /// <summary>
    /// An alpha of 13 out of 255 is about 5% black, a faint track on the white tile.
    /// </summary>
    static readonly IBrush ToggleOffBrush = new ImmutableSolidColorBrush(Color.FromArgb(13, 0, 0, 0));
    static readonly IBrush GradientBrush = BuildGradient();

    // Both icons of the tile are decoded once and shared, so a converter
    // re-evaluation never reloads the bitmap.
    static readonly Lazy<global::Avalonia.Media.IImage?> _vpnOkIcon =
        new(() => LoadAvares("avares://MELRAVAN.Avalonia/Resources/imgs/ic_vpn_ok.png"));
    /// <summary>
    /// Lazy caches a null result too, so a failed load is logged once and the converter keeps
    /// returning null without retrying.
    /// </summary>
    static readonly Lazy<global::Avalonia.Media.IImage?> _vpnConnectingIcon =
        new(() => LoadAvares("avares://MELRAVAN.Avalonia/Resources/imgs/ic_vpn_connecting.png"));

    /// <summary>
    /// Maps <c>(isConnecting, isDisconnecting, isConnected[, noNetwork])</c> to
    /// the connection-state label text.
    /// </summary>
    public static readonly IMultiValueConverter ConnectionStateToStatusText =
        new FuncMultiValueConverter<bool, string>(values =>
        {
            var list = new List<bool>(values);
            // With fewer than three bindings the label falls back to the plain VPN text instead of
            // indexing past the end.
            if (list.Count < 3) return Loc("dashboard.vpn");
            bool connecting = list[0];
            bool disconnecting = list[1];
            bool connected = list[2];
            bool noNet = list.Count >= 4 && list[3];
            // The checks run in priority order. Connecting beats disconnecting, and losing the
            // network beats connected. For example, (false, false, true, true) gives the
            // no-network text, not connected.
            if (connecting) return Loc("dashboard.connecting");
            if (disconnecting) return Loc("dashboard.disconnecting");
            if (noNet) return Loc("dashboard.vpn.no_network");
            if (connected) return Loc("dashboard.vpn.connected");
            return Loc("dashboard.vpn");
        });

    /// <summary>
    /// Maps the connection-state trio to the label foreground: green while
    /// connected and not disconnecting, gray otherwise.
    /// </summary>
    public static readonly IMultiValueConverter ConnectionStateToStatusColor =
        new FuncMultiValueConverter<bool, string>(values =>
        {
            var list = new List<bool>(values);
            // This converter returns a colour string, not a brush, so the binding target has to
            // convert it.
            if (list.Count < 3) return "#666666";
            bool disconnecting = list[1];
            bool connected = list[2];
            if (!connected || disconnecting) return "#666666";
            return "#22C55E";
        });

    /// <summary>
    /// Tile fill: the gradient while either of the two flags is set,
    /// otherwise white.
    /// </summary>
    public static readonly IMultiValueConverter TransientToTileBrush =
        new FuncMultiValueConverter<bool, global::Avalonia.Media.IBrush>(values =>
        {
            var list = new List<bool>(values);
            // With fewer than two values the tile stays white rather than throwing.
            if (list.Count >= 2 && (list[0] || list[1]))
                return GradientBrush;
            return WhiteBrush;
        });

    /// <summary>Label foreground over the transient gradient, otherwise the
    /// inactive-state gray.</summary>
    public static readonly IMultiValueConverter TransientToForeground =
        new FuncMultiValueConverter<bool, global::Avalonia.Media.IBrush>(values =>
        {
            var list = new List<bool>(values);
            if (list.Count >= 2 && (list[0] || list[1]))
                return WhiteFg;
            return MutedFg;
        });

    /// <summary>
    /// Name colour: white while the gradient fill is up, amber when the third
    /// flag reports a failure, the body colour otherwise.
    /// </summary>
    public static readonly IMultiValueConverter TransientToTitleForeground =
        new FuncMultiValueConverter<bool, global::Avalonia.Media.IBrush>(values =>
        {
            var list = new List<bool>(values);
            if (list.Count >= 2 && (list[0] || list[1]))
                return WhiteFg;
            // The failure flag only counts when neither transient flag is set, because the white
            // text over the gradient wins.
            if (list.Count >= 3 && list[2])
                return AmberFg;
            return BodyFg;
        });

    /// <summary>Status mark: <c>ic_vpn_connecting.png</c> while either flag
    /// is set, <c>ic_vpn_ok.png</c> otherwise.</summary>
    public static readonly IMultiValueConverter TransientToIcon =
        new FuncMultiValueConverter<bool, global::Avalonia.Media.IImage?>(values =>
        {
            var list = new List<bool>(values);
            if (list.Count >= 2 && (list[0] || list[1]))
                return _vpnConnectingIcon.Value;
            return _vpnOkIcon.Value;
        });

    /// <summary>Toggle track — primary blue when on, faint black when off.</summary>
    public static readonly IValueConverter ConnectedToToggleTrackBrush =
        new FuncValueConverter<bool, global::Avalonia.Media.IBrush>(
            c => c ? ToggleOnBrush : ToggleOffBrush);

    /// <summary>Knob alignment within the track — left when off, right when on.</summary>
    public static readonly IValueConverter ConnectedToToggleKnobAlignment =
        new FuncValueConverter<bool, global::Avalonia.Layout.HorizontalAlignment>(
            c => c ? global::Avalonia.Layout.HorizontalAlignment.Right : global::Avalonia.Layout.HorizontalAlignment.Left);

    /// <summary>Name strip MaxWidth: narrower while connected.</summary>
    public static readonly IValueConverter ConnectedToNameMaxWidth =
        new FuncValueConverter<bool, double>(
            c => c ? 108.0 : 156.0);

    /// <summary>
    /// Alert visibility from <c>(transient, connecting, connected, failure[,
    /// serviceChecking])</c>: shown when not transient, or when connected
    /// without a failure while the service is checking or no connect is
    /// running.
    /// </summary>
    public static readonly IMultiValueConverter AlertVisibility =
        new FuncMultiValueConverter<bool, bool>(values =>
        {
            var list = new List<bool>(values);
            // With fewer than four values the alert stays hidden. The fifth value is optional and
            // counts as false when it is absent.
            if (list.Count < 4) return false;
            bool transient = list[0], connecting = list[1];
            bool connected = list[2], failure = list[3];
            bool serviceChecking = list.Count >= 5 && list[4];
            if (!transient) return true;
            // When the tile is transient, the alert shows only for a connected tile without a
            // failure. For example, (true, true, true, false) needs serviceChecking to show, while
            // (true, false, true, false) shows without it.
            if (serviceChecking && connected && !failure) return true;
            if (!connecting && connected && !failure) return true;
            return false;
        });

    /// <summary>
    /// Name-strip text: <c>values[0]</c> is the split flag, <c>values[1]</c>
    /// the name. A set split flag gives the split label; otherwise the name,
    /// or null when it is missing.
    /// </summary>
    public static readonly IMultiValueConverter VpnNameOrSplit =
        new FuncMultiValueConverter<object?, string?>(values =>
        {
            var list = new List<object?>(values);
            // The split flag is checked before the count, so a single true value is enough for the
            // split label. Anything other than a boxed true, including an unset binding value,
            // falls through to the name.
            if (list.Count >= 1 && list[0] is bool split && split)
                return Resource.GetString("dashboard.vpn.split") ?? "Split";
            if (list.Count < 2) return null;
            // A null name stays null instead of becoming an empty string.
            return list[1]?.ToString();
        });

    /// <summary>Connect-timer gate: shows while connected, not
    /// disconnecting and with a network. values[1] isDisconnecting,
    /// values[2] isConnected, values[3] no network.</summary>
    public static readonly IMultiValueConverter ShowConnectedTimer =
        new FuncMultiValueConverter<bool, bool>(values =>
        {
            var list = new List<bool>(values);
            // With only three values the network flag counts as false, so the timer follows the
            // connected and disconnecting flags alone.
            bool oos = list.Count >= 4 && list[3];
            // With fewer than three values the timer is hidden.
            return list.Count >= 3 && list[2] && !list[1] && !oos;
        });

    /// <summary>Panel body visibility.
    /// Args: (mode, busy, allOk). Hidden when the mode is Empty, while busy,
    /// or once everything is fine.</summary>
    public static readonly IMultiValueConverter SubPanelBodyVisible =
        new FuncMultiValueConverter<object?, bool>(values =>
        {
            // A null values sequence is treated as empty, which then hides the body.
            var list = (values ?? System.Linq.Enumerable.Empty<object?>()).ToList();
            if (list.Count < 3) return false;
            // A mode value that is not a VpnSubPanelKind, such as null, does not count as Empty.
            bool isNone = list[0] is VpnSubPanelKind k && k == VpnSubPanelKind.Empty;
            // Only a boxed true counts as busy or all-ok. Null or an unset value counts as false,
            // which leaves the body visible.
            bool busy = list[1] is true;
            bool allOk = list[2] is true;
            return !isNone && !busy && !allOk;
        });

    /// <summary>Radio-style equality between the bound <see cref="VpnSubPanelKind"/>
    /// and the ConverterParameter string.</summary>
    public static readonly IValueConverter SubPanelKindIs =
        new SubPanelKindIsConverter();

    /// <summary>Radio-style equality between
    /// <see cref="VpnDependencyKind"/> and the ConverterParameter string.</summary>
    public static readonly IValueConverter DependencyKindIs =
        new DependencyKindIsConverter();

    private sealed class SubPanelKindIsConverter : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            // The parameter has to match the enum member name exactly, since the comparison is
            // ordinal and case-sensitive. A parameter that is not a string, or a value of another
            // type, gives false.
            return value is VpnSubPanelKind kind
                && parameter is string name
                && string.Equals(kind.ToString(), name, StringComparison.Ordinal);
        }

        /// <summary>
        /// These converters are one-way. A TwoWay binding, such as IsChecked on a radio button,
        /// would throw when the user changes it.
        /// </summary>
        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }

    private sealed class DependencyKindIsConverter : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            return value is VpnDependencyKind kind
                && parameter is string name
                && string.Equals(kind.ToString(), name, StringComparison.Ordinal);
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
