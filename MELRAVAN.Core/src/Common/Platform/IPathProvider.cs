/*
 * Gives the standard app data path and the app data log path.
 */
namespace MELRAVAN.Common.Platform
{
    public interface IPathProvider
    {
        string StandardAppDataPath { get; }

        string AppDataLogPath { get; }
    }
}
