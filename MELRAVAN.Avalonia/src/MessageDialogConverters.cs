/*
 * Supplies an Avalonia value converter that maps a dialog parameter to an icon image. Images come
 * from embedded avares resources, file URIs or rooted local paths. Each loaded image is kept in a
 * shared concurrent dictionary keyed by its source string, so a source is decoded once and then
 * reused.
 */
using Avalonia.Data.Converters;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using System;
using System.Collections.Concurrent;
using System.IO;
using MELRAVAN.Common;
using MELRAVAN.ViewModel;

namespace MELRAVAN.Avalonia.View
{
    internal static class MessageDialogConverters
    {
        // 资源放在 MELRAVAN.Avalonia/Resources/imgs/ 下；用 avares:// 形式读取内嵌资源
        private const string AssetsBase = "avares://MELRAVAN.Avalonia/Resources/imgs/";

        private static IImage LoadBitmap(string source)
        {
            if (string.IsNullOrWhiteSpace(source))
            {
                return null;
            }
            // A null result is cached as well, so a source that is missing or fails to load is not
            // retried while the process runs.
            return _cache.GetOrAdd(source, key =>
            {
                try
                {
                    if (key.StartsWith("avares://", StringComparison.OrdinalIgnoreCase))
                    {
                        // "avares://Assembly/path" 形式，由 Avalonia.AssetLoader 解析
                        using var stream = AssetLoader.Open(new Uri(key));
                        return new Bitmap(stream);
                    }
                    else if (key.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
                    {
                        var local = new Uri(key).LocalPath;
                        return File.Exists(local) ? new Bitmap(local) : null;
                    }
                    else if (Path.IsPathRooted(key) && File.Exists(key))
                    {
                        return new Bitmap(key);
                    }
                    // Relative paths, unknown schemes and rooted paths that do not exist all end
                    // here with null.
                    return null;
                }
                catch (Exception ex)
                {
                    // Load errors are logged and turned into a missing icon instead of being
                    // passed on to the binding.
                    Logger.Warn($"MessageDialogConverters.LoadBitmap '{key}' -> {ex.GetType().Name}: {ex.Message}", "[COMMON]");
                    return null;
                }
            });
        }

        public static readonly IValueConverter ParameterToIconSource =
            new FuncValueConverter<DialogParameter, IImage>(p =>
            {
                // A null parameter gets the same alert icon as the Alert type.
                if (p == null) return LoadBitmap(AssetsBase + "ic_alert.png");
                // A Custom type with an empty icon path falls through to the tip icon, the same as
                // any other type.
                return p.Type switch
                {
                    DialogParameter.DialogType.Alert => LoadBitmap(AssetsBase + "ic_alert.png"),
                    DialogParameter.DialogType.Custom when !string.IsNullOrEmpty(p.CustomIconPath)
                        => LoadBitmap(p.CustomIconPath),
                    _ => LoadBitmap(AssetsBase + "ic_msg_tip.png"),
                };
            });

        /// <summary>
        /// This field is declared after the converter, but the lambda reads it only when the
        /// converter is called, which happens after static initialization has finished.
        /// </summary>
        private static readonly ConcurrentDictionary<string, IImage> _cache
            = new ConcurrentDictionary<string, IImage>();
    }
}
