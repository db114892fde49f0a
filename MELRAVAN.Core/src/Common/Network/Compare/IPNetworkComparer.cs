using System;
using System.Collections.Generic;

namespace MELRAVAN.Common.Network.Compare
{
    public class IPNetworkComparer : Comparer<IpNetworkInfo>, IIPNetworkComparer
    {
        private static readonly Lazy<IPNetworkComparer> _default = new Lazy<IPNetworkComparer>();
        public static IPNetworkComparer Default => _default.Value;

        public override int Compare(IpNetworkInfo x, IpNetworkInfo y)
        {
            if (ReferenceEquals(x, y))
                return 0;
            if (x == null)
                return -1;
            if (y == null)
                return 1;
            int prefixComparison = IPAddressComparer.Default.Compare(x.Prefix, y.Prefix);
            if (prefixComparison != 0)
            {
                return prefixComparison;
            }
            // Reached only when both prefixes are byte-for-byte equal.
            return x.PrefixLength.CompareTo(y.PrefixLength);
        }
    }
}
