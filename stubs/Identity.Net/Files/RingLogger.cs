// Stand-in for the maker's Identity.Net library (no registry serves it), written from its callers.
using System.Text;

namespace Identity.Net.Files
{
    /// <summary>
    /// Follows a log file that a tunnel process appends text lines to. The cursor is the byte
    /// offset up to which lines have been read; <see cref="CursorAll"/> starts at the beginning.
    /// A file that shrank (was replaced or truncated) is read again from its start.
    /// </summary>
    public class RingLogger
    {
        public static readonly long CursorAll = 0;

        private readonly string _path;
        private readonly string _prefix;

        /// <param name="tag">Name of the log source (for example "VPN"); each returned line carries it as a prefix.</param>
        public RingLogger(string path, string tag)
        {
            _path = path ?? throw new ArgumentNullException(nameof(path));
            _prefix = string.IsNullOrEmpty(tag) ? string.Empty : $"[{tag}] ";
        }

        /// <summary>
        /// The complete lines written after <paramref name="cursor"/>, which moves past them; a
        /// line still being written is left for the next call. Empty when nothing new is there or
        /// the file does not exist (yet).
        /// </summary>
        public IEnumerable<string> FollowFromCursor(ref long cursor)
        {
            var lines = new List<string>();
            FileStream stream;
            try
            {
                stream = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            }
            catch (Exception ex) when (ex is FileNotFoundException || ex is DirectoryNotFoundException || ex is UnauthorizedAccessException || ex is IOException)
            {
                return lines;
            }

            using (stream)
            {
                if (cursor < 0 || cursor > stream.Length) cursor = CursorAll;
                if (cursor == stream.Length) return lines;

                stream.Position = cursor;
                var buffer = new byte[stream.Length - cursor];
                int read = 0;
                while (read < buffer.Length)
                {
                    int n = stream.Read(buffer, read, buffer.Length - read);
                    if (n == 0) break;
                    read += n;
                }

                int lineStart = 0;
                for (int i = 0; i < read; i++)
                {
                    if (buffer[i] != (byte)'\n') continue;
                    var line = Encoding.UTF8.GetString(buffer, lineStart, i - lineStart).TrimEnd('\r');
                    lines.Add(_prefix + line);
                    lineStart = i + 1;
                }
                cursor += lineStart;
            }
            return lines;
        }
    }
}
