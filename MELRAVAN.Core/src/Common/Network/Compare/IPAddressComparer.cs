/*
 * Orders IP addresses of one family by their bytes in network order, which matches numeric order,
 * with null sorting first. A shared Default instance is created lazily on first use.
 */
using MELRAVAN.Common.Network.Exceptions;
using System;
using System.Collections.Generic;
using System.Net;

namespace MELRAVAN.Common.Network.Compare
{
    public class IPAddressComparer : Comparer<IPAddress>, IIPAddressComparer
    {
        private static readonly Lazy<IPAddressComparer> _default = new Lazy<IPAddressComparer>();
        public static IPAddressComparer Default => _default.Value;

        public override int Compare(IPAddress x, IPAddress y)
        {
            if (ReferenceEquals(x, y))
                return 0;
            if (x == null)
                return -1;
            if (y == null)
                return 1;
            if (x.AddressFamily != y.AddressFamily)
                throw new AddressFamilyMismatchException(x.AddressFamily, y.AddressFamily);
            byte[] xBytes = x.GetAddressBytes();
            byte[] yBytes = y.GetAddressBytes();
            if (xBytes.Length != yBytes.Length)
            {
                throw new ArgumentException("IP addresses must be of the same length.");
            }
            for (int i = 0; i < xBytes.Length; i++)
            {
                if (xBytes[i] != yBytes[i])
                {
                    return xBytes[i] < yBytes[i] ? -1 : 1;
                }
            }
            return 0;
        }
    }
}
