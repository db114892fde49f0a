/*
 * Carries the two networks involved in a size conflict; the constructor rejects null for either
 * with ArgumentNullException, so both properties are set once it is thrown.
 */
using System;

namespace MELRAVAN.Common.Network.Exceptions
{
    public class IPNetworkLargerThanIPNetworkException : IPNetworkException
    {
        public IpNetworkInfo IpNetworkInfo { get; private set; }

        public IpNetworkInfo Other { get; private set; }

        public IPNetworkLargerThanIPNetworkException(IpNetworkInfo networkInfo, IpNetworkInfo other)
            : base("Network is larger than networkInfo")
        {
            IpNetworkInfo = networkInfo ?? throw new ArgumentNullException(nameof(networkInfo));
            Other = other ?? throw new ArgumentNullException(nameof(other));
        }
    }
}
