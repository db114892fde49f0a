/*
 * Provides Avalonia binding converters for a VPN list: one hides the list when it holds exactly
 * one item, the other colours a dot by whether an entry is available.
 */
using System.Collections;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using MELRAVAN.Common.Json.Credential;

namespace MELRAVAN.Avalonia.View.UserControls;

internal static class VpnListMenuBoxConverters
{
    /// <summary>
    /// Null and empty lists count as 0, so they stay visible; only a count of 1 gives false.
    /// </summary>
    public static readonly IValueConverter ListVisibleUnlessSingle =
        new FuncValueConverter<IEnumerable, bool>(list => ListCount(list) != 1);

    public static readonly IValueConverter AvailabilityBrush =
        new FuncValueConverter<object, IBrush>(item =>
        {
            // The lambda reads the dot brushes only when it runs, after static initialisation, so
            // declaring them below is fine.
            if (item is not VpnGlobalInfo entry || !entry.IsAvailable())
                return NeutralDot;
            return PositiveDot;
        });

    private static readonly IBrush PositiveDot = new ImmutableSolidColorBrush(Color.Parse("#39CC64"));
    private static readonly IBrush NeutralDot = new ImmutableSolidColorBrush(Color.Parse("#C2C6CB"));

    internal static int ListCount(IEnumerable list)
    {
        if (list is ICollection collection)
            return collection.Count;

        if (list == null)
            return 0;

        // Lists that are not collections are enumerated in full to count them.
        var count = 0;
        foreach (var _ in list)
            count++;
        return count;
    }
}
