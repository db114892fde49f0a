/*
 * An injectable launcher that takes a URL string.
 */
namespace MELRAVAN.Common.Utils;

internal interface IProcessLauncher
{
    void Launch(string url);
}
