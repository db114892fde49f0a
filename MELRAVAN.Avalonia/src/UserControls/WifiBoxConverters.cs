/*
 * Maps Wi-Fi state flags bound from the WifiBox view to brushes, icons, title and message text,
 * visibility flags and toggle layout values for XAML bindings. Each multi-value converter reads
 * its bindings by position, so the binding order in XAML decides what each index means. When fewer
 * values arrive than a converter needs, it returns a fixed fallback. Icons are loaded from the
 * app's assets on first use and cached by file name. Text goes through Loc, and brushes are shared
 * immutable instances created once in the type initializer.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Identity.Net;
using MELRAVAN.Common;

namespace MELRAVAN.Avalonia.View.UserControls;

/// <summary>
/// WifiBox 用的 XAML 值转换器：根据 Wi-Fi 状态变更图片/字体颜色、切换开关样式等。
///
/// 图片统一通过 AssetLoader 从 avares://MELRAVAN.Avalonia/Resources/imgs 加载，
/// 使用 ConcurrentDictionary 做缓存。
/// </summary>
internal static class WifiBoxConverters
{
    /// <summary>
    /// The trailing slash matters, because LoadIcon appends the bare file name directly to this
    /// base.
    /// </summary>
    private const string AssetsBase =
        "avares://MELRAVAN.Avalonia/Resources/imgs/";

    /// <summary>
    /// Keyed by file name, and it stores null for a file that failed to load, so a failed icon is
    /// not retried and stays null for the life of the process.
    /// </summary>
    private static readonly ConcurrentDictionary<string, IImage?> _iconCache = new();

    private static IImage? LoadIcon(string fileName) =>
        _iconCache.GetOrAdd(fileName, fn =>
        {
            try
            {
                // GetOrAdd may run this factory more than once for the same key under concurrent
                // first calls, but only one result is kept in the cache.
                using var stream = AssetLoader.Open(new Uri(AssetsBase + fn));
                return new Bitmap(stream);
            }
            catch (Exception ex)
            {
                // Failures are logged and turned into null, so a binding shows no image instead of
                // throwing during conversion.
                Logger.Warn(
                    $"WifiBoxConverters: failed to load '{fn}' -> {ex.GetType().Name}: {ex.Message}", "[COMMON]");
                return null;
            }
        });

    // 主题渐变 #006FFF -> #46C7FD
    private static IBrush BuildGradient()
    {
        // The brush is horizontal, running from 10% to 100% of the element's width, so the
        // leftmost 10% is filled with the start color.
        var g = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0.1, 0.0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(1.0, 0.0, RelativeUnit.Relative),
        };
        g.GradientStops.Add(new GradientStop(Color.Parse("#006FFF"), 0.0));
        g.GradientStops.Add(new GradientStop(Color.Parse("#46C7FD"), 1.0));
        // Freezing the brush into an immutable one lets a single instance be shared by every tile
        // that binds to it.
        return g.ToImmutable();
    }

    /// <summary>
    /// When the lookup returns null, the key itself is shown, so a missing resource appears as its
    /// key instead of an empty string.
    /// </summary>
    private static string Loc(string key) => Resource.GetString(key) ?? key;

    // 「正在关闭/正在连接」态 -> 渐变色块，否则 -> 白色
    public static readonly IMultiValueConverter TransientToTileBrush = new FuncMultiValueConverter<bool, IBrush>(values =>
    {
        var list = new List<bool>(values);
        // The tile is in the transient state if either of the first two bindings is true. With
        // fewer than two values it falls back to the non-transient white tile.
        bool transient = list.Count >= 2 && (list[0] || list[1]);
        return transient ? Gradient : White;
    });

    public static readonly IMultiValueConverter TransientToForeground = new FuncMultiValueConverter<bool, IBrush>(values =>
    {
        var list = new List<bool>(values);
        bool transient = list.Count >= 2 && (list[0] || list[1]);
        return transient ? WhiteFg : MutedFg;
    });

    public static readonly IMultiValueConverter TransientToTitleForeground = new FuncMultiValueConverter<bool, IBrush>(values =>
    {
        var list = new List<bool>(values);
        bool transient = list.Count >= 2 && (list[0] || list[1]);
        return transient ? WhiteFg : BodyFg;
    });

    public static readonly IMultiValueConverter StatusIconSource = new FuncMultiValueConverter<bool, IImage?>(values =>
    {
        var list = new List<bool>(values);
        // Six flags are expected. Any shorter input shows the "no Wi-Fi" icon.
        if (list.Count < 6) return LoadIcon("ic_wifi_no.png");

        bool wsConnected = list[0];
        bool toConnect = list[1];
        bool toDisconnect = list[2];
        bool wsEqualOn = list[3];
        bool sysWifiOn = list[4];
        bool sysConfigDone = list[5];

        // The checks are ordered, and the first match wins, so a pending connect or disconnect
        // takes precedence over the connected state.
        if (toDisconnect || toConnect) return LoadIcon("ic_wifi_connecting.png");
        if (wsConnected && !toConnect) return LoadIcon("ic_wifi_ok.png");
        // This covers the case where the link flag is false but the remaining three flags are all
        // true. For example, [false,false,false,true,true,true] shows the OK icon.
        if (!wsConnected && !toDisconnect && wsEqualOn && sysWifiOn && sysConfigDone)
            return LoadIcon("ic_wifi_ok.png");
        return LoadIcon("ic_wifi_no.png");
    });

    public static readonly IValueConverter ConnectedToToggleTrackBrush = new FuncValueConverter<bool, IBrush?>(connected =>
        connected ? ToggleOnBrush : ToggleOffBrush);

    public static readonly IValueConverter ConnectedToToggleKnobAlignment = new FuncValueConverter<bool, HorizontalAlignment>(connected =>
        connected ? HorizontalAlignment.Right : HorizontalAlignment.Left);

    public static readonly IValueConverter ConnectedToNameMaxWidth = new FuncValueConverter<bool, double>(connected =>
        connected ? 120.0 : 180.0);

    public static readonly IMultiValueConverter TitleText = new FuncMultiValueConverter<bool, string>(values =>
    {
        var list = new List<bool>(values);
        if (list.Count < 3) return Loc("dashboard.wifi");
        // Index 0 is checked before index 1, so if both are true the "connecting" title wins.
        if (list[0]) return Loc("dashboard.connecting");
        if (list[1]) return Loc("dashboard.disconnecting");
        if (list[2] && !list[1]) return Loc("dashboard.wifi.connected");
        return Loc("dashboard.wifi");
    });

    public static readonly IValueConverter AlertVisible = new FuncValueConverter<bool, bool>(configProperly => !configProperly);

    public static readonly IMultiValueConverter MsgTipVisible = new FuncMultiValueConverter<bool, bool>(values =>
    {
        var list = new List<bool>(values);
        // All four conditions must hold: index 0 false and indices 1 through 3 true. Any missing
        // value hides the tip.
        if (list.Count < 4) return false;
        return !list[0] && list[1] && list[2] && list[3];
    });

    public static readonly IMultiValueConverter NotFoundRowVisible = new FuncMultiValueConverter<bool, bool>(values =>
    {
        var list = new List<bool>(values);
        return list.Count >= 2 && !list[0] && list[1];
    });

    public static readonly IValueConverter NotAvailableRowVisible = new FuncValueConverter<bool, bool>(available => !available);

    public static readonly IMultiValueConverter NameAndTimeRowVisible = new FuncMultiValueConverter<bool, bool>(values =>
    {
        var list = new List<bool>(values);
        return list.Count >= 2 && list[0] && list[1];
    });

    public static readonly IMultiValueConverter LocationBannerVisible = new FuncMultiValueConverter<bool, bool>(values =>
    {
        var list = new List<bool>(values);
        if (list.Count < 3) return false;
        return list[0] && !list[1] && list[2];
    });

    public static readonly IMultiValueConverter TurnOnVisible = new FuncMultiValueConverter<bool, bool>(values =>
    {
        var list = new List<bool>(values);
        return list.Count >= 2 && !list[0] && list[1];
    });

    public static readonly IMultiValueConverter ConnectButtonVisible = new FuncMultiValueConverter<bool, bool>(values =>
    {
        var list = new List<bool>(values);
        // The button is visible only when the first four flags are true and the last two are
        // false.
        if (list.Count < 6) return false;
        return list[0] && list[1] && list[2] && list[3] && !list[4] && !list[5];
    });

    public static readonly IMultiValueConverter ConnectedTimerVisible = new FuncMultiValueConverter<bool, bool>(values =>
    {
        var list = new List<bool>(values);
        return list.Count >= 2 && list[0] && !list[1];
    });

    /// <summary>
    /// White and WhiteFg hold equal colors but are separate fields, one for tile backgrounds and
    /// one for foregrounds.
    /// </summary>
    private static readonly IBrush White = new ImmutableSolidColorBrush(Colors.White);
    private static readonly IBrush WhiteFg = new ImmutableSolidColorBrush(Colors.White);
    private static readonly IBrush MutedFg = new ImmutableSolidColorBrush(Color.Parse("#808893"));
    private static readonly IBrush BodyFg = new ImmutableSolidColorBrush(Color.Parse("#212427"));
    private static readonly IBrush ToggleOnBrush = new ImmutableSolidColorBrush(Color.Parse("#0D6FFF"));
    /// <summary>
    /// This is black at alpha 0x0D, which is 13 out of 255, or about 5% opacity.
    /// </summary>
    private static readonly IBrush ToggleOffBrush = new ImmutableSolidColorBrush(Color.FromArgb(0x0D, 0, 0, 0));
    /// <summary>
    /// These fields are declared after the converters, which works only because the lambdas read
    /// them when they are called. If one were used directly in an earlier initializer, it would
    /// still be null at that point.
    /// </summary>
    private static readonly IBrush Gradient = BuildGradient();

    // 「不可用」描述
    public static readonly IMultiValueConverter NotAvailableText = new FuncMultiValueConverter<bool, string>(values =>
    {
        var list = new List<bool>(values);
        if (list.Count < 2) return string.Empty;
        // Index 1 is checked first, so when both flags are false the missing-adapter message is
        // shown rather than the not-enabled one.
        if (!list[1]) return Loc("error.wifi.no_wifi_adapter");
        if (!list[0]) return Loc("error.wifi.not_enabled");
        return string.Empty;
    });

    // 「未找到 / 搜索中」状态行
    public static readonly IMultiValueConverter NotFoundText = new FuncMultiValueConverter<object, string>(values =>
    {
        var list = new List<object>(values);
        // Values arrive as object, so a null or missing first value becomes an empty address
        // string.
        string addrs = list.Count >= 1 ? list[0]?.ToString() ?? string.Empty : string.Empty;
        // Any non-bool second value counts as not searching.
        bool searching = list.Count >= 2 && list[1] is bool b && b;
        string template = Loc(searching ? "error.wifi.not_found.searching" : "error.wifi.not_found");
        // The template's {0} placeholder receives the address text. If the template is empty, the
        // raw address text is returned instead.
        return string.IsNullOrEmpty(template) ? addrs : string.Format(template, addrs);
    });
}
