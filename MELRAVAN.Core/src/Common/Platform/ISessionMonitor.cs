/*
 * Standard EventHandler events for session lock, session unlock and console connect.
 */
using System;

namespace MELRAVAN.Common.Platform
{
    public interface ISessionMonitor
    {
        public event EventHandler SessionLocked;
        public event EventHandler SessionUnlocked;
        public event EventHandler ConsoleConnected;
    }
}
