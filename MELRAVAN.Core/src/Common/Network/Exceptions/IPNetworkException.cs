/*
 * Common base for the network exceptions here, so callers can catch them together.
 */
using System;

namespace MELRAVAN.Common.Network.Exceptions
{
    public abstract class IPNetworkException : Exception
    {
        public IPNetworkException(string message, Exception innerException = null)
            : base(message, innerException)
        {
        }
    }
}
