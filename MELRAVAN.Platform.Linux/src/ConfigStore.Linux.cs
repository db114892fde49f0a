using System.Text;

namespace MELRAVAN.Platform.Linux;

/// <summary>
/// Linux INI file–backed configuration store: <c>$XDG_CONFIG_HOME/BrariRia-Endpoint/config.ini</c>.
/// </summary>
public class LinuxConfigStore : MELRAVAN.Common.Platform.IConfigStore
{
    /// <summary>
    /// Every file path derives from this one; the temporary file is always this path plus ".tmp",
    /// so two stores on the same path would share it.
    /// </summary>
    private readonly string _filePath;
    /// <summary>
    /// Guards the read-modify-write in SetString so concurrent setters on this instance cannot drop
    /// each other's keys. It does not coordinate with other processes or other instances.
    /// </summary>
    private readonly object _lock = new();

    public LinuxConfigStore() : this(ResolveDefaultPath()) { }

    /// <summary>
    /// Lets a caller (e.g. a unit test) point the store at an arbitrary file path
    /// instead of the default config location.
    /// </summary>
    internal LinuxConfigStore(string filePath)
    {
        _filePath = filePath;
    }

    public string? GetString(string key)
    {
        lock (_lock)
            return ReadAll().TryGetValue(key, out var v) ? v : null;
    }

    public int GetInt(string key, int defaultValue = 0)
    {
        // A missing key gives null, which TryParse rejects, so absent and non-numeric values both
        // yield the default.
        return int.TryParse(GetString(key), out var v) ? v : defaultValue;
    }

    public bool GetBool(string key, bool defaultValue = false)
        => GetInt(key, defaultValue ? 1 : 0) == 1;

    public void SetString(string key, string value)
    {
        // Validate the key before taking the lock. Rejects embedded '=' (would split
        // the record into key=rest), embedded newlines (would break the line
        // structure), and a '#' prefix (would be read back as a comment).
        ValidateKey(key);
        lock (_lock)
        {
            // Re-reading the file under the lock makes each set a full read-modify-write, so a
            // failed read here means only this key is written back.
            var data = ReadAll();
            data[key] = value ?? string.Empty;
            WriteAll(data);
        }
    }

    private static void ValidateKey(string key)
    {
        ArgumentException.ThrowIfNullOrEmpty(key);
        // Leading or trailing whitespace is not rejected, but ReadAll trims keys, so " a" is
        // written as-is and read back as "a".
        if (key.IndexOf('=') >= 0 || key.IndexOf('\n') >= 0 || key.IndexOf('\r') >= 0 || key.StartsWith('#'))
            throw new ArgumentException(
                $"LinuxConfigStore: key contains a reserved character ('=', '#' prefix, CR, or LF): '{key}'",
                nameof(key));
    }

    public void SetInt(string key, int value) => SetString(key, value.ToString());

    public void SetBool(string key, bool value) => SetInt(key, value ? 1 : 0);

    // ── file I/O ──────────────────────────────────────────────────────────

    private Dictionary<string, string> ReadAll()
    {
        // Ordinal comparison makes keys case-sensitive. A duplicate key in the file keeps its last
        // occurrence.
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        try
        {
            if (!File.Exists(_filePath)) return result;
            foreach (var line in File.ReadAllLines(_filePath))
            {
                // Comment lines are skipped on read but never written, so any comments in the file
                // disappear on the next set.
                if (string.IsNullOrWhiteSpace(line) || line.StartsWith('#')) continue;
                var idx = line.IndexOf('=');
                // A line with no '=' or starting with '=' (empty key) is dropped silently.
                if (idx <= 0) continue;
                var k = line[..idx].Trim();
                // The value is not trimmed, so spaces after '=' are part of the value; only the
                // first '=' splits, so "a=b=c" gives value "b=c".
                var v = UnescapeValue(line[(idx + 1)..]);
                result[k] = v;
            }
        }
        catch (Exception ex) { MELRAVAN.Common.Logger.Warn($"LinuxConfigStore.ReadAll({_filePath}) failed: {ex.Message}", "[SETTINGS]"); }
        return result;
    }

    /// <summary>
    /// Atomic write: serialise to a sibling <c>.tmp</c> file, flush and fsync it,
    /// then <see cref="File.Move(string, string, bool)"/> with <c>overwrite:true</c>
    /// (a <c>rename(2)</c> on POSIX) and finally fsync the parent directory so the
    /// rename itself is durable. A crash mid-write therefore never leaves a
    /// truncated <c>config.ini</c> behind.
    /// </summary>
    /// <remarks>
    /// fsync failures are logged and otherwise ignored: the new content is still
    /// in place, and a failed directory fsync is expected on filesystems that
    /// do not support it.
    /// </remarks>
    private void WriteAll(Dictionary<string, string> values)
    {
        try
        {
            var dir = Path.GetDirectoryName(_filePath);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);

            // Writing to a sibling keeps the temporary file on the same filesystem, which
            // rename(2) needs to stay atomic.
            var tmpPath = _filePath + ".tmp";
            using (var fs = new FileStream(
                tmpPath, FileMode.Create, FileAccess.Write, FileShare.None))
            using (var writer = new StreamWriter(fs, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false)))
            {
                foreach (var (k, v) in values)
                    writer.WriteLine($"{k}={EscapeValue(v)}");

                // Flush the writer buffer to the FileStream, then flush the
                // FileStream to disk. On Linux additionally call fsync(2) on the
                // fd directly; a failure is logged and the write goes on.
                writer.Flush();
                fs.Flush(flushToDisk: true);

                if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Linux))
                {
                    // The reference count keeps the descriptor from being closed and reused while
                    // fsync uses the raw number.
                    bool acquired = false;
                    try
                    {
                        fs.SafeFileHandle.DangerousAddRef(ref acquired);
                        int fsyncRc = fsync(fs.SafeFileHandle.DangerousGetHandle().ToInt32());
                        if (fsyncRc != 0)
                        {
                            int errno = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
                            MELRAVAN.Common.Logger.Warn($"LinuxConfigStore.WriteAll fsync failed (errno={errno})", "[SETTINGS]");
                        }
                    }
                    finally
                    {
                        if (acquired) fs.SafeFileHandle.DangerousRelease();
                    }
                }
            }

            // Atomic replace: File.Move(overwrite:true) translates to rename(2) on Linux.
            File.Move(tmpPath, _filePath, overwrite: true);

            // Runs only after the move succeeds; if the move throws, the catch skips this step and
            // may leave the .tmp file behind.
            FsyncParentDirectory();
        }
        catch (Exception ex) { MELRAVAN.Common.Logger.Warn($"LinuxConfigStore.WriteAll({_filePath}) failed: {ex.Message}", "[SETTINGS]"); }
    }

    /// <summary>
    /// fsync the parent directory of <see cref="_filePath"/> after a rename
    /// has landed. No-op on non-Linux hosts. Uses <c>open</c> + <c>fsync(2)</c>
    /// + <c>close(2)</c> via P/Invoke because <see cref="FileStream"/> cannot
    /// open a directory. Failures are logged and ignored.
    /// </summary>
    private void FsyncParentDirectory()
    {
        if (!System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Linux))
            return;

        var dir = Path.GetDirectoryName(_filePath);
        if (string.IsNullOrEmpty(dir))
            return;

        int dirFd = open_(dir, O_RDONLY);
        if (dirFd < 0)
        {
            int errno = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
            MELRAVAN.Common.Logger.Warn($"LinuxConfigStore.WriteAll dir open('{dir}') failed (errno={errno})", "[SETTINGS]");
            return;
        }
        try
        {
            int fsyncRc = fsync(dirFd);
            if (fsyncRc != 0)
            {
                int errno = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
                MELRAVAN.Common.Logger.Warn($"LinuxConfigStore.WriteAll dir fsync failed (errno={errno})", "[SETTINGS]");
            }
        }
        finally
        {
            // The close result is ignored; the descriptor was opened only for this fsync.
            close_(dirFd);
        }
    }

    [System.Runtime.InteropServices.DllImport("libc", SetLastError = true)]
    private static extern int fsync(int fd);

    private const int O_RDONLY = 0;

    [System.Runtime.InteropServices.DllImport("libc", EntryPoint = "open", SetLastError = true)]
    private static extern int open_(string pathname, int flags);

    [System.Runtime.InteropServices.DllImport("libc", EntryPoint = "close", SetLastError = true)]
    private static extern int close_(int fd);

    /// <summary>
    /// Round-trip-safe escape applied by <see cref="WriteAll"/> on the value side of
    /// every <c>key=value</c> line. Encoded pairs:
    /// <list type="bullet">
    /// <item>newline → <c>\n</c> (two characters backslash + n)</item>
    /// <item>carriage return → <c>\r</c> (two characters backslash + r)</item>
    /// <item>backslash → <c>\\</c> (two consecutive backslashes)</item>
    /// </list>
    /// A raw newline in a value would otherwise split the record and corrupt the file.
    /// </summary>
    private static string EscapeValue(string? value)
    {
        // Null and empty both serialise as an empty value, so a stored null reads back as "".
        if (string.IsNullOrEmpty(value)) return string.Empty;

        var sb = new StringBuilder(value.Length);
        foreach (var ch in value)
        {
            switch (ch)
            {
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                // Backslash must be escaped too, otherwise a literal "\n" in a value would be read
                // back as a newline.
                case '\\': sb.Append("\\\\"); break;
                default: sb.Append(ch); break;
            }
        }
        return sb.ToString();
    }

    /// <summary>Inverse of <see cref="EscapeValue"/>. Unknown escapes (e.g. <c>\x</c>) are
    /// passed through verbatim rather than dropped. Returns the input unchanged if it is
    /// null, empty or contains no backslash.</summary>
    private static string? UnescapeValue(string? value)
    {
        if (string.IsNullOrEmpty(value)) return value;
        if (value.IndexOf('\\') < 0) return value;

        var sb = new StringBuilder(value.Length);
        for (var i = 0; i < value.Length; i++)
        {
            var ch = value[i];
            // A trailing lone backslash has nothing to pair with and is kept as a literal.
            if (ch != '\\' || i + 1 >= value.Length)
            {
                sb.Append(ch);
                continue;
            }
            // Advancing i here consumes both characters of the pair, so "\\n" decodes to a
            // backslash followed by 'n' rather than a newline.
            var next = value[++i];
            switch (next)
            {
                case 'n': sb.Append('\n'); break;
                case 'r': sb.Append('\r'); break;
                case '\\': sb.Append('\\'); break;
                default:
                    // unknown escape — preserve the two-char sequence verbatim
                    sb.Append('\\');
                    sb.Append(next);
                    break;
            }
        }
        return sb.ToString();
    }

    private static string ResolveDefaultPath()
        => Path.Combine(MELRAVAN.Common.Platform.XdgPaths.ConfigHome, "BrariRia-Endpoint", "config.ini");
}
