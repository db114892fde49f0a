using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Flurl.Http;
using System.Threading.Tasks;
using MELRAVAN.Common.Platform;

namespace MELRAVAN.Common.Utils
{
    public class ImageDownloader
    {
        // Dedupe concurrent downloads of the same URL. Entries are removed immediately on
        // completion or failure, so a failed URL retries on the next request.
        private static readonly ConcurrentDictionary<string, byte> InFlight =
            new ConcurrentDictionary<string, byte>(StringComparer.Ordinal);
        // Process-lifetime success memo: repeat requests for a downloaded URL never re-hit the network.
        private static readonly ConcurrentDictionary<string, byte> DownloadedUrls =
            new ConcurrentDictionary<string, byte>(StringComparer.Ordinal);

        internal static bool HasDownloaded(string url)
        {
            return url != null && DownloadedUrls.ContainsKey(url);
        }

        internal static void MarkDownloaded(string url)
        {
            if (!string.IsNullOrEmpty(url))
            {
                DownloadedUrls.TryAdd(url, 0);
            }
        }

        internal static void ResetDownloadedUrlsForTesting()
        {
            DownloadedUrls.Clear();
        }

        /// <summary>Fires after a real (non-skipped) network download succeeds.</summary>
        internal static event Action<string> OnIconDownloaded;

        public static async Task<string> DownloadIcon(string url, int timeoutInS = 5)
        {
            // Non-HTTPS or empty URLs are returned unchanged for the caller to use directly.
            if (string.IsNullOrEmpty(url) || !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                return url;

            string filename = IconCacheFileName(url);
            string filePath = Path.Combine(FileHelper.GetIconsPath(), filename);

            if (HasDownloaded(url))
            {
                // A deleted cache file falls back to the URL instead of downloading again.
                return File.Exists(filePath) ? filePath : url;
            }
            if (!InFlight.TryAdd(url, 0))
            {
                // Another caller is already downloading this URL; wait for its file rather
                // than racing a second writer on the same path.
                return await Task.Run(async () =>
                {
                    // Waits up to timeoutInS seconds for the file to appear.
                    SpinWait.SpinUntil(() => File.Exists(filePath), timeoutInS * 1000);
                    if (File.Exists(filePath))
                    {
                        // The file can exist before the other writer finishes; the pause gives it
                        // time to complete.
                        await Task.Delay(800);
                        return filePath;
                    }
                    return url;
                });
            }
            try
            {
                Logger.Info("start download icon", Logger.Tag.SITE);
                var localfile = await url.WithTimeout(timeoutInS)
                 .WithHeader("user-agent", PlatformServices.UidApi?.GetUserAgent())
                 .DownloadFileAsync(FileHelper.GetIconsPath(), filename, bufferSize: 4096);
                // Marked only after a successful download, so failures retry on the next request.
                MarkDownloaded(url);
                NotifyDownloaded(url);
                return localfile;
            }
            catch (Exception e)
            {
                Logger.Error("ImageDownloader error, ", e, Logger.Tag.SITE);
            }
            finally
            {
                // Cleared on both success and failure so the URL can be requested again.
                InFlight.TryRemove(url, out _);
            }
            return url;
        }

        /// <summary>
        /// The query string is dropped before naming the file, so URLs differing only in the query
        /// share one cached file. A hash of the rest leads the URL's file name, so icons of one
        /// name on other sites or paths keep their own files.
        /// </summary>
        internal static string IconCacheFileName(string url)
        {
            string withoutQuery = url.Split('?')[0];
            string name = Path.GetFileName(withoutQuery);
            return string.IsNullOrEmpty(name) ? name
                : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(withoutQuery)), 0, 8).ToLowerInvariant() + "_" + name;
        }

        /// <summary>
        /// Subscriber exceptions are logged and swallowed so a handler cannot fail a completed
        /// download.
        /// </summary>
        private static void NotifyDownloaded(string url)
        {
            try
            {
                OnIconDownloaded?.Invoke(url);
            }
            catch (Exception e)
            {
                Logger.Error("ImageDownloader notify error, ", e, Logger.Tag.SITE);
            }
        }
    }
}
