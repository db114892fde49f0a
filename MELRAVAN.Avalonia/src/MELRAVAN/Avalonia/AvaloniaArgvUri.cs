using System;
using System.Collections.Generic;

namespace MELRAVAN.Avalonia;

/// <summary>
/// Raw argv[1] handling for deep links.
/// </summary>
internal static class AvaloniaArgvUri
{
    /// <summary>
    /// Caps the parameter names surfaced in logs. argv[1] is fully attacker-controlled,
    /// so an unbounded query would let a hostile link flood the log file.
    /// </summary>
    private const int MaxLoggedParamNames = 8;

    /// <summary>
    /// Only argv[1] is checked, and only with the identity-standard scheme in any letter case; on
    /// false, uri is an empty string.
    /// </summary>
    internal static bool TryExtractDeepLinkUri(string[] args, out string uri)
    {
        uri = string.Empty;
        if (args == null || args.Length < 2)
            return false;
        var candidate = args[1];
        if (string.IsNullOrWhiteSpace(candidate))
            return false;
        if (!candidate.StartsWith("identity-standard://", StringComparison.OrdinalIgnoreCase))
            return false;
        uri = candidate;
        return true;
    }

    /// <summary>
    /// Safe-to-log form of a deep link: only the path plus the parameter NAMES.
    /// The values are deliberately dropped so they never reach diagnostic logs.
    /// </summary>
    internal static string DescribeForLog(string uri)
    {
        if (string.IsNullOrWhiteSpace(uri))
            return "none";
        if (!Uri.TryCreate(uri, UriKind.Absolute, out var parsed))
            return "unparseable";

        var query = parsed.Query.TrimStart('?');
        if (query.Length == 0)
            return parsed.AbsolutePath;

        var names = new List<string>();
        foreach (var pair in query.Split('&'))
        {
            if (pair.Length == 0)
                continue;
            var equals = pair.IndexOf('=');
            var name = equals < 0 ? pair : pair.Substring(0, equals);
            // Empty and repeated names are skipped, so "a=1&a=2&&=3" yields only "a".
            if (name.Length == 0 || names.Contains(name))
                continue;
            names.Add(name);
            if (names.Count == MaxLoggedParamNames)
                break;
        }
        return names.Count == 0 ? parsed.AbsolutePath : $"{parsed.AbsolutePath}?{string.Join(",", names)}";
    }
}
