/*
 * Declares the four DNS backend categories and a filesystem interface covering existence checks,
 * reads, plain and durable writes, directory sync, moves, deletes, permission changes and symbolic
 * links, so resolver-file handling can be driven through an abstraction.
 */
namespace MELRAVAN.PrivilegedHelper.Linux;

internal enum DnsBackend
{
    SystemdResolved,
    Resolvconf,
    None,
    ActivelyManaged,
}

internal interface IResolvFs
{
    bool FileExists(string path);

    void CreateDirectory(string path);

    string ReadAllText(string path);

    void WriteAllText(string path, string content);

    void WriteAllTextDurable(string path, string content);

    void SyncDirectory(string directoryPath);

    void Move(string source, string destination, bool overwrite);

    void Delete(string path);

    void SetUnixFileMode(string path, UnixFileMode mode);

    string GetLinkTarget(string path);

    void CreateSymbolicLink(string path, string target);
}
