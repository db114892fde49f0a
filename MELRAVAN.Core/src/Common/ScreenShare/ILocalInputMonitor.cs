/*
 * A disposable monitor that raises LocalActivityDetected; instances come from
 * ILocalInputMonitorFactory.Create.
 */
using System;

namespace MELRAVAN.Common.ScreenShare
{
    internal interface ILocalInputMonitor : IDisposable
    {
        event EventHandler<LocalActivityEventArgs> LocalActivityDetected;
    }

    internal interface ILocalInputMonitorFactory
    {
        ILocalInputMonitor Create();
    }
}
