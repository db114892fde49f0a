using System;

namespace MELRAVAN.Common.ScreenShare
{
    /// <summary>
    /// Event args reporting that a single audit event was dropped.
    /// </summary>
    internal sealed class PerEventDropEventArgs : EventArgs
    {
        public PerEventDropEventArgs(string reason) { Reason = reason; }
        public string Reason { get; }
    }

    /// <summary>
    /// Event args for the disk-persist gate transitions; <see cref="Persisting"/> tells whether
    /// persisting began or ended.
    /// </summary>
    internal sealed class DropPersistenceEventArgs : EventArgs
    {
        /// <summary>
        /// Persisting is true when the gate starts writing drops to disk and false when it stops.
        /// </summary>
        public DropPersistenceEventArgs(string reason, bool persisting) { Reason = reason; Persisting = persisting; }
        public string Reason { get; }
        public bool Persisting { get; }
    }
}
