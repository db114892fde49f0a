/*
 * Exposes the XDG-based application data and log directories through IPathProvider.
 */
using MELRAVAN.Common.Platform;

namespace MELRAVAN.Platform.Linux
{
    public sealed class LinuxPathProvider : IPathProvider
    {
        public string StandardAppDataPath => XdgPaths.AppDataHome;
        public string AppDataLogPath => XdgPaths.AppLogPath;
    }
}
