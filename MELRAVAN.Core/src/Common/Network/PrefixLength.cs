namespace MELRAVAN.Common.Network
{
    // Prefix Length for IPv4/CIDR notation
    public enum PrefixLength
    {
        /// <summary>
        /// Values equal the prefix bit counts, so casting to int gives the prefix length; /24
        /// covers 256 addresses and /30 covers 4.
        /// </summary>
        CIDR24 = 24,
        CIDR30 = 30
    }
}
