using MELRAVAN.PrivilegedHelper.Linux;

namespace MELRAVAN.Tests.Helper;

/// <summary>In-memory IResolvFs: plain files and symlinks in two maps, so the DNS managers run without /etc.</summary>
internal sealed class MemResolvFs : IResolvFs
{
    /// <summary>
    /// Each path lives in at most one of the two maps.
    /// </summary>
    public readonly Dictionary<string, string> Files = new();
    public readonly Dictionary<string, string> Links = new();

    public bool FileExists(string path) => Files.ContainsKey(path);
    /// <summary>
    /// Directories, sync and file modes have no meaning here, so these are no-ops.
    /// </summary>
    public void CreateDirectory(string path) { }
    /// <summary>
    /// A missing file throws, the same as the real file API, so managers see the same failure.
    /// </summary>
    public string ReadAllText(string path) =>
        Files.TryGetValue(path, out var text) ? text : throw new FileNotFoundException(path);
    /// <summary>
    /// A write removes any link at that path, so a path is never both a file and a link.
    /// </summary>
    public void WriteAllText(string path, string content) { Links.Remove(path); Files[path] = content; }
    public void WriteAllTextDurable(string path, string content) => WriteAllText(path, content);
    public void SyncDirectory(string directoryPath) { }
    /// <summary>
    /// A move is copy then remove, with no atomicity to model.
    /// </summary>
    public void Move(string source, string destination, bool overwrite)
    {
        WriteAllText(destination, ReadAllText(source));
        Files.Remove(source);
    }
    public void Delete(string path) { Files.Remove(path); Links.Remove(path); }
    public void SetUnixFileMode(string path, UnixFileMode mode) { }
    public string? GetLinkTarget(string path) => Links.TryGetValue(path, out var target) ? target : null;
    public void CreateSymbolicLink(string path, string target) => Links[path] = target;
}
