/*
 * Models an IP network as a prefix plus a prefix length and tests whether addresses fall inside
 * it. The constructor caches the prefix bytes and builds a byte mask from the length. Contains
 * then applies that mask to the address byte by byte.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Logger = MELRAVAN.Common.Logger;

namespace MELRAVAN.Common.Network;

public class IpNetworkInfo
{
    public IpNetworkInfo(IPAddress prefix, int prefixLength)
    {
        Prefix = prefix;
        PrefixLength = prefixLength;
        PrefixBytes = Prefix.GetAddressBytes();
        Mask = CreateMask();
    }

    public IPAddress Prefix { get; }
    private byte[] PrefixBytes { get; }
    public int PrefixLength { get; }
    private byte[] Mask { get; }

    public bool Contains(IPAddress address)
    {
        if (Prefix.AddressFamily != address.AddressFamily) return false;
        var addressBytes = address.GetAddressBytes();
        // Comparison stops at the first all-zero mask byte, since every later byte holds only host
        // bits.
        for (var i = 0; i < PrefixBytes.Length && Mask[i] != 0; i++)
            if (PrefixBytes[i] != (addressBytes[i] & Mask[i]))
                return false;
        return true;
    }

    private byte[] CreateMask()
    {
        var maskBytes = new byte[PrefixBytes.Length];
        var bitsRemaining = PrefixLength;
        var index = 0;

        while (bitsRemaining >= 8)
        {
            maskBytes[index] = 0xFF;
            index++;
            bitsRemaining -= 8;
        }

        // Leftover bits fill the high end of one byte. Example: length 20 gives FF FF, then 0xFF
        // shifted left by 4 truncates to 0xF0.
        if (bitsRemaining > 0)
            maskBytes[index] = (byte)(0xFF << (8 - bitsRemaining));

        return maskBytes;
    }
}
