/*
 * Carries the UTC time of a local activity event, fixed at construction.
 */
using System;

namespace MELRAVAN.Common.ScreenShare
{
    internal sealed class LocalActivityEventArgs : EventArgs
    {
        public LocalActivityEventArgs(DateTime timestampUtc) { TimestampUtc = timestampUtc; }
        public DateTime TimestampUtc { get; }
    }
}
