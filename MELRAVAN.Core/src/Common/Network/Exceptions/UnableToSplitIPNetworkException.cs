/*
 * Reports a network that could not be divided and can wrap the cause as the inner exception; a
 * null network throws ArgumentNullException.
 */
using System;

namespace MELRAVAN.Common.Network.Exceptions
{
    public class UnableToSplitIPNetworkException : IPNetworkException
    {
        public IpNetworkInfo IpNetworkInfo { get; private set; }

        public UnableToSplitIPNetworkException(IpNetworkInfo networkInfo, Exception innerException = null)
            : base("Unable to split networkInfo into smaller networkInfo", innerException)
        {
            IpNetworkInfo = networkInfo ?? throw new ArgumentNullException(nameof(networkInfo));
        }
    }
}
