/*
 * Collects platform logs, zips the app log folder minus excluded paths, seals the zip to a fixed
 * public key chunk by chunk, and lets the user save the sealed file through a save dialog.
 * GetSupportFileAsync runs these steps in order, because encryption reads the finished zip. Both
 * temporary files sit in the standard app-data folder and are deleted in finally, whether the save
 * succeeds, is canceled or throws. Every error is logged, not propagated.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Identity.Net.Time;
using Sodium;
using MELRAVAN.Common;
using MELRAVAN.Common.Platform;

namespace MELRAVAN.Avalonia.Platform;

// Builds the Linux support file: the log folder is zipped (minus a few exclusions), the zip is
// sealed chunk by chunk into an .sf file, and the result is saved through a save dialog.
internal static class LinuxSupportFileService
{
    /// <summary>
    /// Matched case-sensitively against the first path segment only, so "remote-session/a.log" is
    /// excluded but "logs/remote-session/a.log" is kept.
    /// </summary>
    internal const string RemoteSessionAuditFolder = "remote-session";

    // uidvpn.bin never enters the package, wherever it sits, and neither does anything inside
    // the remote-session audit folder.
    internal static bool IsExcludedFromBundle(string relativePath)
    {
        // An empty path is never excluded.
        if (string.IsNullOrEmpty(relativePath))
        {
            return false;
        }
        // The file-name match ignores case, so "UIDVPN.BIN" is dropped at any depth.
        if (string.Equals(Path.GetFileName(relativePath), "uidvpn.bin", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        var segments = relativePath.Split(
            new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar },
            StringSplitOptions.RemoveEmptyEntries);
        // Requiring more than one segment excludes the folder's contents while keeping a
        // root-level file named exactly remote-session.
        return segments.Length > 1 && string.Equals(segments[0], RemoteSessionAuditFolder, StringComparison.Ordinal);
    }

    public static async Task GetSupportFileAsync(Window owner)
    {
        string? tmpZip = null;
        string? tmpEncrypted = null;
        try
        {
            // libsodium is initialised before EncryptFile calls SealedPublicKeyBox.
            SodiumCore.Init();
            string appLogPath = FileHelper.GetAppDataLogPath();
            // With no log folder nothing is written; finally still runs, but both paths are null,
            // so TryDelete does nothing.
            if (!Directory.Exists(appLogPath))
            {
                Logger.Warn($"support file: log dir not found at {appLogPath}", "[SETTINGS]");
                return;
            }

            string standardApp = FileHelper.GetStandardAppDataPath();
            Directory.CreateDirectory(standardApp);

            // The .zip and .sf share this timestamped base name.
            string fileName = $"BrariRia_Endpoint_Linux_Log_{TimeHelper.GetTimestamp()}";
            tmpZip = Path.Combine(standardApp, $"{fileName}.zip");
            tmpEncrypted = Path.Combine(standardApp, $"{fileName}.sf");

            // Runs only when a collector is registered, and always before the zip is built.
            PlatformServices.SupportLogCollector?.CollectPlatformLogs();

            CreateFilteredZip(appLogPath, tmpZip);
            EncryptFile(tmpZip, tmpEncrypted);

            // Only the .sf file name is suggested, not its temporary folder.
            string? destination = await PickSaveDestinationAsync(owner, Path.GetFileName(tmpEncrypted));
            if (destination is null)
            {
                Logger.Info("support file: user canceled save dialog", "[SETTINGS]");
                return;
            }

            // Overwriting is allowed here because the picker has already asked about an existing
            // file.
            File.Copy(tmpEncrypted, destination, overwrite: true);
            Logger.Info($"support file: saved to {destination}", "[SETTINGS]");
        }
        catch (Exception ex)
        {
            // Nothing reaches the caller; a failure shows up only in the log.
            Logger.Error("support file: failed to produce/save", ex, "[SETTINGS]");
        }
        finally
        {
            // On every exit both temporaries go, so the copy at the chosen destination is the only
            // one left.
            TryDelete(tmpZip);
            TryDelete(tmpEncrypted);
        }
    }

    // Unreadable files are skipped rather than failing the whole bundle.
    private static void CreateFilteredZip(string sourceDir, string destZipPath)
    {
        // A leftover file with the same name is removed before writing.
        if (File.Exists(destZipPath))
        {
            File.Delete(destZipPath);
        }

        using var zipStream = new FileStream(destZipPath, FileMode.Create, FileAccess.Write);
        using var archive = new ZipArchive(zipStream, ZipArchiveMode.Create);

        string rootFull = Path.GetFullPath(sourceDir);
        // Recursive enumeration; paths relative to the full root keep the folder structure as
        // entry names.
        foreach (string file in Directory.EnumerateFiles(rootFull, "*", SearchOption.AllDirectories))
        {
            string relative = Path.GetRelativePath(rootFull, file);
            if (IsExcludedFromBundle(relative))
            {
                continue;
            }

            try
            {
                archive.CreateEntryFromFile(file, relative, CompressionLevel.Optimal);
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
            {
                // Only access and IO errors are skipped; any other exception aborts the bundle
                // through the outer catch.
                Logger.Warn($"support file: skipping unreadable {relative}: {ex.Message}", "[SETTINGS]");
            }
        }
    }

    private static void EncryptFile(string sourcePath, string destPath)
    {
        if (File.Exists(destPath))
        {
            File.Delete(destPath);
        }

        using var outStream = new FileStream(destPath, FileMode.Create, FileAccess.Write);
        using var inStream = File.OpenRead(sourcePath);
        // ReadAtLeast fills the 1 MiB buffer unless the stream ends, so a 2.5 MiB zip yields
        // chunks of 1, 1 and 0.5 MiB. Each sealed box adds 48 bytes, and none carries a length
        // prefix, so a reader splits the file into 1 MiB + 48 byte blocks with a shorter last one.
        byte[] buffer = new byte[1024 * 1024];
        int read;
        while ((read = inStream.ReadAtLeast(buffer, buffer.Length, throwOnEndOfStream: false)) > 0)
        {
            // Copying exactly read bytes keeps the stale tail of the buffer out of the last,
            // shorter chunk.
            byte[] chunk = new byte[read];
            Buffer.BlockCopy(buffer, 0, chunk, 0, read);
            byte[] sealed_ = SealedPublicKeyBox.Create(chunk, RecipientPublicKey);
            outStream.Write(sealed_, 0, sealed_.Length);
        }
    }

    private static async Task<string?> PickSaveDestinationAsync(Window owner, string suggestedName)
    {
        // The picker is opened from a hidden helper window rather than from owner itself.
        Window ghost = CreateCenteredGhostOwner(owner);
        try
        {
            var storageProvider = ghost.StorageProvider;
            var options = new FilePickerSaveOptions
            {
                Title = "Save Support File",
                SuggestedFileName = suggestedName,
                DefaultExtension = "sf",
                ShowOverwritePrompt = true,
                FileTypeChoices = new FilePickerFileType[]
                {
                    new("Support File (*.sf)") { Patterns = new[] { "*.sf" } },
                },
            };
            var file = await storageProvider.SaveFilePickerAsync(options);
            // Null means the dialog was canceled or the chosen file has no local path.
            return file?.TryGetLocalPath();
        }
        finally
        {
            // The helper window is closed even if the picker throws.
            ghost.Close();
        }
    }

    private static Window CreateCenteredGhostOwner(Window referenceOwner)
    {
        // Uses the screen holding the owner, then the primary screen, then a 1024x768 area at the
        // origin.
        var screen = referenceOwner.Screens?.ScreenFromVisual(referenceOwner)
                     ?? referenceOwner.Screens?.Primary;
        var workArea = screen?.WorkingArea ?? new global::Avalonia.PixelRect(0, 0, 1024, 768);

        // A borderless, fully transparent 1x1 window at the work-area centre; a (0,0,1920,1080)
        // area puts it at (960,540).
        var ghost = new Window
        {
            ShowInTaskbar = false,
            SystemDecorations = SystemDecorations.None,
            Background = Brushes.Transparent,
            TransparencyLevelHint = new[]
            {
                global::Avalonia.Controls.WindowTransparencyLevel.Transparent,
            },
            Width = 1,
            Height = 1,
            Opacity = 0,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.Manual,
            Position = new global::Avalonia.PixelPoint(
                workArea.X + workArea.Width / 2,
                workArea.Y + workArea.Height / 2),
        };

        ghost.Show();
        return ghost;
    }

    private static void TryDelete(string? path)
    {
        // A path never assigned (early return or failure) is a no-op.
        if (string.IsNullOrEmpty(path))
        {
            return;
        }
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception ex)
        {
            // Cleanup failures are only logged, so they cannot replace the outcome or the earlier
            // exception.
            Logger.Warn($"support file: cleanup of {path} failed: {ex.Message}", "[SETTINGS]");
        }
    }

    // Curve25519 public key the .sf chunks are sealed to: this project's stand-in support key,
    // whose private half is with stubs/SupportDesk.
    private static readonly byte[] RecipientPublicKey = Convert.FromBase64String("RrVV1CqY1nWXi0jXtq4B4HHKGkk76HT+tYwxz6XtDXs=");
}
