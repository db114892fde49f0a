/*
 * Raises NetAdapterArrived, a standard EventHandler event, for network adapter arrival.
 */
using System;

namespace MELRAVAN.Common.Platform
{
    public interface INetAdapterNotifier
    {
        event System.EventHandler NetAdapterArrived;
    }
}
