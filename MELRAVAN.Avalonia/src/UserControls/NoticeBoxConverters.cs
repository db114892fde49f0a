/*
 * Maps notice icon kinds to bitmaps loaded from the app's embedded imgs assets. The converter
 * turns an enum value into a file name, and LoadIcon loads it through a shared thread-safe cache,
 * so each file is opened at most once per process.
 */
using System;
using System.Collections.Concurrent;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using MELRAVAN.Common;

namespace MELRAVAN.Avalonia.View.UserControls
{
    internal static class NoticeBoxConverters
    {
        // 图标资产基址：imgs 资源（avares:// 路径大小写敏感）
        private const string AssetsBase = "avares://MELRAVAN.Avalonia/Resources/imgs/";

        /// <summary>
        /// GetOrAdd stores whatever the factory returns, including null. A file that fails to load
        /// is logged and cached as null, so later lookups return null without retrying or logging
        /// again.
        /// </summary>
        private static IImage? LoadIcon(string fileName)
        {
            return _iconCache.GetOrAdd(fileName, fn =>
            {
                try
                {
                    using var stream = AssetLoader.Open(new Uri(AssetsBase + fn));
                    return new Bitmap(stream);
                }
                catch (Exception e)
                {
                    Logger.Warn($"NoticeBoxConverters: failed to load '{fn}' -> {e.GetType().Name}: {e.Message}", "[COMMON]");
                    return null;
                }
            });
        }

        /// <summary>
        /// Keyed by file name rather than enum value, so enum values that map to the same file
        /// share one Bitmap instance.
        /// </summary>
        private static readonly ConcurrentDictionary<string, IImage?> _iconCache = new ConcurrentDictionary<string, IImage?>();

        /// <summary>将 NoticeBox.NoticeIconType 枚举转换为对应的图标 IImage。</summary>
        public static readonly IValueConverter IconTypeToSource = new FuncValueConverter<NoticeBox.NoticeIconType, IImage?>(icon =>
        {
            // 映射枚举 -> 图像文件名，统一走缓存加载
            var file = icon switch
            {
                NoticeBox.NoticeIconType.Alert => "ic_alert.png",
                NoticeBox.NoticeIconType.Checked => "ic_notice_checked.png",
                NoticeBox.NoticeIconType.Checked_Green => "ic_notice_checked_green.png",
                NoticeBox.NoticeIconType.Notice => "ic_notice_blue.png",
                _ => "ic_notice_blue.png"
            };
            // Notice and any value not listed in the switch both resolve to "ic_notice_blue.png",
            // so they hit the same cache entry. A failed load makes the binding receive null.
            return LoadIcon(file);
        });
    }
}
