/*
 * Filters and compares device capability names against a fixed supported list, which currently
 * holds only "screenshare".
 */
using System.Collections.Generic;
using System.Linq;

namespace MELRAVAN.Common.Credential;

internal static class DeviceCapabilities
{
    public const string ScreenShare = "screenshare";

    public static readonly IReadOnlyList<string> Supported = new[] { ScreenShare };

    public static List<string> Recognized(IEnumerable<string> capabilities)
    {
        if (capabilities == null)
            return [];

        // Entries not in Supported are dropped and duplicates removed, keeping first-seen order:
        // ["screenshare","x","screenshare"] gives ["screenshare"].
        return capabilities.Where(c => Supported.Contains(c)).Distinct().ToList();
    }

    public static bool Matches(IEnumerable<string> reported)
        => Matches(reported, Supported);

    internal static bool Matches(IEnumerable<string> reported, IEnumerable<string> supported)
    {
        // Null counts as empty, and the comparison is ordinal and ignores duplicates, so
        // ["screenshare","screenshare"] matches while ["Screenshare"] does not.
        var set = new HashSet<string>(reported ?? Enumerable.Empty<string>(), System.StringComparer.Ordinal);
        return set.SetEquals(supported);
    }
}
