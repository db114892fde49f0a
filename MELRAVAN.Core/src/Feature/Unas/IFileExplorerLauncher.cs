/*
 * Contracts for mapping shares to drive letters, listing and checking mounts, and opening a share
 * in the file manager.
 */
using System.Collections.Generic;

namespace MELRAVAN.Feature.Unas;

internal interface IDriveMountService
{
    /// <summary>
    /// Reports failure in two ways, through a false return and an error text in the out parameter.
    /// </summary>
    bool Mount(string letter, string ip, string driveName, out string error);

    bool Unmount(string target);

    List<string> GetMountedUncs();

    /// <summary>
    /// Takes both the site and drive names, so a letter choice can depend on either.
    /// </summary>
    string GetUsableDriveLetter(string siteName, string driveName);

    bool HasFreeDriveSlot();

    string GetMountedLetter(string ip, string shareName);

    string GetMountedFileManagerUrl(string ip, string shareName);

    List<UnasSmbData> GetAllMounted();

    bool TryGetUnavailableReason(out string reason);

    bool HasActiveMount();
}

internal interface IFileExplorerLauncher
{
    bool Open(string ip, string shareName);
}
