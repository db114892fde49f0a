using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using MELRAVAN.ViewModel;

namespace MELRAVAN.Avalonia.View;

/// <summary>
/// Converters used by the screen-share views for state-based visibility
/// and banner styling. They are stateless singletons exposed as
/// public static so the AXAML can bind to them by property path.
/// Brush converters return shared immutable brush instances.
/// </summary>
internal static class ScreenShareConverters
{
    /// <summary>
    /// True when the view-model's ViewState matches the string set
    /// in ConverterParameter.
    /// </summary>
    public static readonly IValueConverter ViewStateIs =
        new ViewStateIsConverter();

    /// <summary>
    /// These brushes are immutable, so every converted binding can share one instance.
    /// </summary>
    private static readonly IBrush BlueBg =
        new ImmutableSolidColorBrush(Color.Parse("#006FFF"));

    private static readonly IBrush YellowBg =
        new ImmutableSolidColorBrush(Color.Parse("#FFE248"));

    private static readonly IBrush TransparentBg =
        new ImmutableSolidColorBrush(Colors.Transparent);

    private static readonly IBrush WhiteFg =
        new ImmutableSolidColorBrush(Colors.White);

    private static readonly IBrush DarkFg =
        new ImmutableSolidColorBrush(Color.Parse("#212427"));

    private static readonly IBrush BlueCloseFg =
        new ImmutableSolidColorBrush(Color.Parse("#99C5FF"));

    private static readonly IBrush YellowCloseFg =
        new ImmutableSolidColorBrush(Color.Parse("#A68E11"));

    /// <summary>
    /// Banner background brush per variant. Returns transparent for
    /// None so the host panel's own background shows through.
    /// </summary>
    public static readonly IValueConverter BannerVariantToBackground =
        new FuncValueConverter<BannerVariant, IBrush>(v => v switch
        {
            BannerVariant.Starting => BlueBg,
            BannerVariant.Active => BlueBg,
            BannerVariant.Ended => BlueBg,
            BannerVariant.Interrupted => YellowBg,
            BannerVariant.Expired => YellowBg,
            _ => TransparentBg
        });

    /// <summary>
    /// True when the banner is due to show.
    ///
    /// Bindings:
    ///   Value 1: banner variant (BannerVariant)
    ///   Value 2: dismissed flag (bool)
    /// </summary>
    public static readonly IMultiValueConverter BannerVisible =
        new FuncMultiValueConverter<object?, bool>(values =>
        {
            // A null values list is treated as empty. With fewer than two bindings the banner
            // stays hidden rather than indexing past the end.
            var list = values?.ToList() ?? new List<object?>();
            if (list.Count < 2)
            {
                return false;
            }

            // A missing or non-BannerVariant first value counts as None, so a broken binding
            // hides the banner instead of throwing.
            var v = list[0] is BannerVariant bv ? bv : BannerVariant.None;
            // Only a real true hides the banner. A null or non-bool dismissed value counts as not
            // dismissed.
            if (list[1] is bool dismissed && dismissed)
            {
                return false;
            }
            return v != BannerVariant.None;
        });

    /// <summary>
    /// Yellow variants (Interrupted, Expired) get dark title text. Every other variant, None
    /// included, gets white.
    /// </summary>
    public static readonly IValueConverter BannerVariantToTitleForeground =
        new FuncValueConverter<BannerVariant, IBrush>(v => v switch
        {
            BannerVariant.Interrupted => DarkFg,
            BannerVariant.Expired => DarkFg,
            _ => WhiteFg
        });

    /// <summary>
    /// This follows the same yellow/blue split as the background. None falls to the blue close
    /// colour.
    /// </summary>
    public static readonly IValueConverter BannerVariantToCloseForeground =
        new FuncValueConverter<BannerVariant, IBrush>(v => v switch
        {
            BannerVariant.Interrupted => YellowCloseFg,
            BannerVariant.Expired => YellowCloseFg,
            _ => BlueCloseFg
        });

    /// <summary>
    /// These are the blue-background variants. IsWarnGlyph covers the yellow ones, so at most one
    /// glyph shows and None shows neither.
    /// </summary>
    public static readonly IValueConverter IsInfoGlyph =
        new FuncValueConverter<BannerVariant, bool>(v => v switch
        {
            BannerVariant.Starting => true,
            BannerVariant.Active => true,
            BannerVariant.Ended => true,
            _ => false
        });

    public static readonly IValueConverter IsWarnGlyph =
        new FuncValueConverter<BannerVariant, bool>(v => v switch
        {
            BannerVariant.Interrupted => true,
            BannerVariant.Expired => true,
            _ => false
        });

    /// <summary>
    /// Only Active counts as active; Starting does not.
    /// </summary>
    public static readonly IValueConverter IsActiveVariant =
        new FuncValueConverter<BannerVariant, bool>(v => v == BannerVariant.Active);

    /// <summary>
    /// True when the banner is in a terminal variant (Ended /
    /// Interrupted / Expired).
    /// </summary>
    public static readonly IValueConverter IsTerminalVariant =
        new FuncValueConverter<BannerVariant, bool>(v => v switch
        {
            BannerVariant.Ended => true,
            BannerVariant.Interrupted => true,
            BannerVariant.Expired => true,
            _ => false
        });

    /// <summary>
    /// These are the two non-terminal variants, the complement of IsTerminalVariant apart from
    /// None.
    /// </summary>
    public static readonly IValueConverter IsActionLinkVariant =
        new FuncValueConverter<BannerVariant, bool>(v => v switch
        {
            BannerVariant.Starting => true,
            BannerVariant.Active => true,
            _ => false
        });

    /// <summary>
    /// A whitespace-only string counts as empty, as does null.
    /// </summary>
    public static readonly IValueConverter IsNonEmptyString =
        new FuncValueConverter<string?, bool>(s => !string.IsNullOrWhiteSpace(s));

    private sealed class ViewStateIsConverter : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (value is ScreenShareViewState state
                && parameter is string expected)
            {
                // This compares the enum member name ordinally, so ConverterParameter must spell
                // the name with the same case. A non-string parameter or a
                // non-ScreenShareViewState value gives false.
                return string.Equals(state.ToString(), expected, StringComparison.Ordinal);
            }
            return false;
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            // This converter is one-way; a two-way binding would throw here.
            throw new NotSupportedException();
        }
    }
}
