using System.Runtime.CompilerServices;
using Identity.Net.Log;
using MELRAVAN.Common;

namespace MELRAVAN.Tests.Core;

/// <summary>
/// 005's Logger needs its log4net repositories set up, as the app does at start; here they write
/// to a temporary directory.
/// </summary>
internal static class CoreLog
{
    [ModuleInitializer]
    internal static void Configure()
    {
        var dir = Path.Combine(Path.GetTempPath(), "melravan-tests-log");
        foreach (var repo in Logger.Repositories)
            LogConfigurator.Configure(repo, dir, false);
    }
}
