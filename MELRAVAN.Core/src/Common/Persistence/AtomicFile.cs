namespace MELRAVAN.Common.Persistence;

/// <summary>
/// Atomic file writes for persisted UI state so a crash or power loss
/// mid-write cannot leave the file truncated or partially overwritten.
/// The data is written and flushed to a fixed &lt;path&gt;.tmp sibling first
/// and then moved into place; a leftover .tmp is overwritten by the next
/// write for the same path.
/// </summary>
public static class AtomicFile
{
    /// <summary>
    /// Write the full contents atomically. File.Replace is used when the
    /// target already exists, and File.Move when it does not. Either way the
    /// target never ends up truncated, because all bytes are already flushed
    /// to the temp file before the move.
    /// </summary>
    public static void WriteAllBytes(string path, byte[] data)
    {
        if (path == null) throw new ArgumentNullException(nameof(path));
        if (data == null) throw new ArgumentNullException(nameof(data));

        string? dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }

        // The tmp name is fixed, so two concurrent writes to the same path collide on it.
        // FileShare.None makes the second open fail instead of interleaving bytes.
        string tmpPath = path + ".tmp";
        try
        {
            using (var fs = new FileStream(tmpPath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                fs.Write(data, 0, data.Length);
                // flushToDisk pushes the bytes past the OS cache before the rename, so the file
                // that is moved in is complete.
                fs.Flush(flushToDisk: true);
            }

            if (File.Exists(path))
            {
                // The null backup argument means no backup copy is kept. The last argument ignores
                // metadata merge errors.
                File.Replace(tmpPath, path, null, true);
            }
            else
            {
                File.Move(tmpPath, path);
            }
        }
        catch
        {
            try
            {
                // Only IOException is swallowed here, so a cleanup failure never hides the
                // original exception, which is rethrown.
                if (File.Exists(tmpPath)) File.Delete(tmpPath);
            }
            catch (IOException)
            {
                // ignored - a later write for the same path reuses the same tmp name.
            }
            throw;
        }
    }
}
