/*
 * Static converters for XAML bindings that turn a row's connection state into badge visibility,
 * brushes and localized text, combine boolean flags into a visibility value, and turn image
 * strings into bitmaps. ImageStringToBitmap tries each source kind in a fixed order: asset URI,
 * loopback file URI, rooted non-UNC path, data URI, http(s) URL, and finally bare base64. Base64
 * results are cached by the full source string. HTTP icons are read only from the icon cache.
 * Failures are logged and yield null rather than throwing.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using Avalonia;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Immutable;
using Avalonia.Platform;
using Identity.Net;
using MELRAVAN.Common;
using MELRAVAN.Common.Profile;
using MELRAVAN.Common.Utils;

namespace MELRAVAN.Avalonia.View;

internal static class StdWindowConverters
{
    /// <summary>
    /// Incremented on every ImageStringToBitmap call so that only the first call is logged;
    /// Interlocked keeps the count correct across threads.
    /// </summary>
    private static int _imageStringToBitmapInvocations;

    public static readonly IValueConverter AvatarBgToBrush =
        new FuncValueConverter<AvatarColor, IBrush>(c => new ImmutableSolidColorBrush(Color.FromRgb(c.R, c.G, c.B)));

    private static readonly IBrush BadgeExpiredBg = new ImmutableSolidColorBrush(Color.Parse("#E5F1FF"));
    private static readonly IBrush BadgeExpiredFg = new ImmutableSolidColorBrush(Color.Parse("#006FFF"));
    private static readonly IBrush BadgeConnectedBg = new ImmutableSolidColorBrush(Color.Parse("#EBFAEF"));
    private static readonly IBrush BadgeConnectedFg = new ImmutableSolidColorBrush(Color.Parse("#258541"));

    /// <summary>
    /// These four states are the same ones that BadgeBackground, BadgeForeground and BadgeText map
    /// to non-null values, so the four converters must list the same set.
    /// </summary>
    public static readonly IValueConverter BadgeVisible =
        new FuncValueConverter<RowConnectionState, bool>(s =>
            s is RowConnectionState.WifiConnected
              or RowConnectionState.VpnConnected
              or RowConnectionState.WifiAndVpnConnected
              or RowConnectionState.SessionExpired);

    /// <summary>
    /// Any other state yields a null brush, matching BadgeVisible being false.
    /// </summary>
    public static readonly IValueConverter BadgeBackground =
        new FuncValueConverter<RowConnectionState, IBrush>(s => s switch
        {
            RowConnectionState.WifiConnected or RowConnectionState.VpnConnected or RowConnectionState.WifiAndVpnConnected => BadgeConnectedBg,
            RowConnectionState.SessionExpired => BadgeExpiredBg,
            _ => null,
        });

    public static readonly IValueConverter BadgeForeground =
        new FuncValueConverter<RowConnectionState, IBrush>(s => s switch
        {
            RowConnectionState.WifiConnected or RowConnectionState.VpnConnected or RowConnectionState.WifiAndVpnConnected => BadgeConnectedFg,
            RowConnectionState.SessionExpired => BadgeExpiredFg,
            _ => null,
        });

    public static readonly IValueConverter BadgeText =
        new FuncValueConverter<RowConnectionState, string>(s =>
        {
            // Unknown states give a null key, so Resource.GetString is never called with null.
            string key = s switch
            {
                RowConnectionState.SessionExpired => "dashboard.sites.session.expired",
                RowConnectionState.WifiConnected => "dashboard.sites.wifi.connected",
                RowConnectionState.VpnConnected => "dashboard.sites.vpn.connected",
                RowConnectionState.WifiAndVpnConnected => "dashboard.sites.wifi_vpn.connected",
                _ => null,
            };
            return key != null ? Resource.GetString(key) : null;
        });

    public static readonly IValueConverter Negate = new FuncValueConverter<bool, bool>(b => !b);

    /// <summary>
    /// Expects at least five bound booleans in this order. Fewer than five gives false. For
    /// example, (false, false, false, true, false) is true and (false, false, false, true, true) is
    /// false. A true value in either of the first two flags always gives false.
    /// </summary>
    public static readonly IMultiValueConverter ErrorConditionVisible =
        new FuncMultiValueConverter<bool, bool>(values =>
        {
            bool[] flags = values.ToArray();
            if (flags.Length < 5)
            {
                return false;
            }
            bool first = flags[0];
            bool second = flags[1];
            bool third = flags[2];
            bool fourth = flags[3];
            bool fifth = flags[4];
            return !first && !second && (third || (fourth && !fifth));
        });

    public static readonly IValueConverter CanShowResourceToTopMargin =
        new FuncValueConverter<bool, Thickness>(canShow => canShow ? new Thickness(0, 4, 0, 0) : new Thickness(0));

    /// <summary>
    /// Keyed by the whole source string, including any data: header. A failed decode is stored as
    /// null, so the same bad string is not decoded again.
    /// </summary>
    private static readonly ConcurrentDictionary<string, IImage> _base64Cache = new();

    public static readonly IValueConverter ImageStringToBitmap =
        new FuncValueConverter<string, IImage>(s =>
        {
            // Only the call that raises the count from zero to one gets the value 1, so the log
            // line appears once.
            if (Interlocked.Increment(ref _imageStringToBitmapInvocations) == 1)
            {
                Logger.Info("ImageStringToBitmap: first invocation", "[COMMON]");
            }
            if (string.IsNullOrWhiteSpace(s))
            {
                return null;
            }
            try
            {
                // The using statement disposes the asset stream after the Bitmap constructor
                // returns.
                if (s.StartsWith("avares://", StringComparison.OrdinalIgnoreCase))
                {
                    using Stream stream = AssetLoader.Open(new Uri(s));
                    return new Bitmap(stream);
                }
                if (s.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
                {
                    var uri = new Uri(s);
                    // Only URIs whose Uri.IsLoopback is true are read, so a file URI naming
                    // another host is rejected before any disk access.
                    if (!IsLocalFileUri(uri))
                    {
                        Logger.Warn("ImageStringToBitmap: rejected file:// URI with non-local authority", "[COMMON]");
                        return null;
                    }
                    string localPath = uri.LocalPath;
                    return File.Exists(localPath) ? new Bitmap(localPath) : null;
                }
                // A path that starts with two separators, such as \\host\share\a.png, skips this
                // branch. It does not match data: or http, so it ends in DecodeBase64Image, where
                // it fails to decode and is cached as null.
                if (Path.IsPathRooted(s) && !IsUncLikePath(s) && File.Exists(s))
                {
                    return new Bitmap(s);
                }
                if (s.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
                {
                    return DecodeBase64Image(s);
                }
                if (s.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || s.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    return LoadOrFetchHttpIcon(s);
                }
                // Anything left over is treated as bare base64 and goes through the same cache as
                // data URIs.
                return DecodeBase64Image(s);
            }
            catch (Exception ex)
            {
                Logger.Warn($"ImageStringToBitmap: '{s}' -> {ex.GetType().Name}: {ex.Message}", "[COMMON]");
                return null;
            }
        });

    /// <summary>
    /// Returns a bitmap only on a cache hit. On a miss it calls ImageDownloader.DownloadIcon and
    /// returns null for this conversion.
    /// </summary>
    private static IImage LoadOrFetchHttpIcon(string url)
    {
        try
        {
            string fileName = DeriveIconCacheFileName(url);
            if (string.IsNullOrEmpty(fileName))
            {
                return null;
            }
            string cachedPath = Path.Combine(FileHelper.GetIconsPath(), fileName);
            // The file must both exist and pass the icons-cache containment check before it is
            // opened.
            if (File.Exists(cachedPath) && IconPath.IsPathInsideIconsCache(cachedPath))
            {
                return new Bitmap(cachedPath);
            }
            ImageDownloader.DownloadIcon(url, 5);
            return null;
        }
        catch (Exception ex)
        {
            Logger.Warn($"LoadOrFetchHttpIcon '{url}' -> {ex.GetType().Name}: {ex.Message}", "[COMMON]");
            return null;
        }
    }

    /// <summary>
    /// A null url is passed on as an empty string; the caller treats an empty result as no cache
    /// file.
    /// </summary>
    internal static string DeriveIconCacheFileName(string url)
    {
        return ImageDownloader.IconCacheFileName(url ?? string.Empty);
    }

    internal static bool IsLocalFileUri(Uri uri)
    {
        return uri.IsLoopback;
    }

    internal static bool IsUncLikePath(string path)
    {
        // "\\host" and "//host" are both true. Strings shorter than two characters are false.
        return path.Length >= 2 && IsPathSeparator(path[0]) && IsPathSeparator(path[1]);
    }

    private static bool IsPathSeparator(char c)
    {
        return c == '\\' || c == '/';
    }

    private static IImage DecodeBase64Image(string source)
    {
        // Under contention GetOrAdd may run the factory more than once, but only one value is kept
        // for each key.
        return _base64Cache.GetOrAdd(source, key =>
        {
            if (!TryDecodeImageBase64(key, out byte[] bytes))
            {
                return null;
            }
            try
            {
                using var stream = new MemoryStream(bytes);
                return new Bitmap(stream);
            }
            catch (Exception ex)
            {
                Logger.Warn($"ImageStringToBitmap: base64 decode failed ({ex.GetType().Name}: {ex.Message})", "[COMMON]");
                return null;
            }
        });
    }

    internal static bool TryDecodeImageBase64(string source, out byte[] bytes)
    {
        bytes = Array.Empty<byte>();
        if (string.IsNullOrWhiteSpace(source))
        {
            return false;
        }
        string payload = source;
        // For "data:image/png;base64,<payload>", only the text after the first comma is decoded. A
        // header without ";base64" before that comma, as in "data:text/plain,abc", returns false.
        if (source.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
        {
            int comma = source.IndexOf(',');
            if (comma < 0)
            {
                return false;
            }
            if (source.Substring(0, comma).IndexOf(";base64", StringComparison.OrdinalIgnoreCase) < 0)
            {
                return false;
            }
            payload = source.Substring(comma + 1);
        }
        try
        {
            bytes = Convert.FromBase64String(payload);
            // A data URI with nothing after the comma decodes to zero bytes and is reported as
            // failure.
            return bytes.Length != 0;
        }
        catch (FormatException)
        {
            // Malformed base64 returns false, and bytes stays as the empty array set at the start.
            return false;
        }
    }
}
