/*
 * Describes an IPv4 subnet by its network address and mask, and precomputes the network and
 * broadcast addresses as host-order integers so OverlapsWith can test range overlap with two
 * comparisons.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace MELRAVAN.Common.Network
{
    public class Subnet
    {
        public IPAddress NetworkAddress { get; }

        public IPAddress SubnetMask { get; }

        public IPAddress DefaultIpAddress { get; }

        public uint NetworkAddressAsInt { get; }

        public uint BroadcastAddressAsInt { get; }

        public Subnet(IPAddress address, IPAddress subnetMask)
        {
            // Both arguments must be IPv4, because the byte index 3 and the 32-bit conversion
            // below rely on four-byte addresses.
            if (address.AddressFamily != AddressFamily.InterNetwork ||
                subnetMask.AddressFamily != AddressFamily.InterNetwork)
            {
                throw new ArgumentException("Both IPAddress objects must be IPv4.");
            }

            NetworkAddress = GetNetworkAddress(address, subnetMask);
            SubnetMask = subnetMask;
            DefaultIpAddress = new Func<IPAddress>(() =>
            {
                var defaultBytes = NetworkAddress.GetAddressBytes();
                defaultBytes[3] = (byte)(defaultBytes[3] + 1);
                return new IPAddress(defaultBytes);
            }).Invoke();
            NetworkAddressAsInt = IpAddressToUint(NetworkAddress);
            BroadcastAddressAsInt = NetworkAddressAsInt | ~IpAddressToUint(SubnetMask);
        }

        public static IPAddress GetNetworkAddress(IPAddress address, IPAddress subnetMask)
        {
            byte[] addressBytes = address.GetAddressBytes();
            byte[] maskBytes = subnetMask.GetAddressBytes();

            if (addressBytes.Length != maskBytes.Length)
            {
                throw new ArgumentException("IP address and subnet mask must be of the same length.");
            }

            byte[] networkBytes = new byte[addressBytes.Length];

            for (int i = 0; i < addressBytes.Length; i++)
            {
                networkBytes[i] = (byte)(addressBytes[i] & maskBytes[i]);
            }

            return new IPAddress(networkBytes);
        }

        public bool OverlapsWith(Subnet other)
        {
            return this.NetworkAddressAsInt <= other.BroadcastAddressAsInt && this.BroadcastAddressAsInt >= other.NetworkAddressAsInt;
        }

        private static uint IpAddressToUint(IPAddress ip)
        {
            byte[] bytes = ip.GetAddressBytes();
            // Address bytes come in network order, so on little-endian hosts they are reversed to
            // make the first byte the most significant.
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(bytes);
            }
            return BitConverter.ToUInt32(bytes, 0);
        }

        public override string ToString()
        {
            return $"{NetworkAddress}/{SubnetMask}";
        }
    }
}
