/*
 * Picks a private IPv4 subnet that collides with no network already configured on this machine.
 * Local subnets come from adapters that are up, not loopback and not virtual. FindAvailableSubnet
 * walks a lazy candidate list in the order 172.16–31, 192.168.x and then 10.x.y, and returns the
 * first candidate that overlaps none of them.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace MELRAVAN.Common.Network;

internal class NetworkFinder
{
    // 获取本地已有网段
    public static List<Subnet> GetLocalSubnets()
    {
        var localSubnets = new List<Subnet>();
        var interfaces = NetworkInterface.GetAllNetworkInterfaces();

        foreach (var ni in interfaces)
        {
            // Adapters whose description contains "virtual" in any letter case are skipped, so
            // their subnets never block a candidate.
            if (ni.OperationalStatus != OperationalStatus.Up ||
                ni.NetworkInterfaceType == NetworkInterfaceType.Loopback ||
                ni.Description.ToLower().Contains("virtual"))
                continue;

            foreach (var addrInfo in ni.GetIPProperties().UnicastAddresses)
            {
                if (addrInfo.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                // Entries without an IPv4 mask are dropped, since a Subnet needs one.
                if (addrInfo.IPv4Mask == null) continue;
                localSubnets.Add(new Subnet(addrInfo.Address, addrInfo.IPv4Mask));
            }
        }
        // Entries with the same network address and mask collapse into one through SubnetComparer.
        return localSubnets.Distinct(new SubnetComparer()).ToList();
    }

    // 枚举候选子网
    public static IEnumerable<Subnet> GenerateCandidateSubnets(
        PrefixLength prefixLength = PrefixLength.CIDR24)
    {
        // 先判断掩码
        var mask = prefixLength == PrefixLength.CIDR30
            ? IPAddress.Parse("255.255.255.252")
            : IPAddress.Parse("255.255.255.0");

        // 1) 172.16.0.1 - 172.31.0.1
        for (var i = 16; i <= 31; i++)
            yield return new Subnet(IPAddress.Parse($"172.{i}.0.1"), mask);

        // 2) 192.168.0.1 - 192.168.255.1
        for (var i = 0; i <= 255; i++)
            yield return new Subnet(IPAddress.Parse($"192.168.{i}.1"), mask);

        // 3) 10.0.0.1 - 10.255.255.1
        for (var i = 0; i <= 255; i++)
        for (var j = 0; j <= 255; j++)
            yield return new Subnet(IPAddress.Parse($"10.{i}.{j}.1"), mask);
    }

    public static Subnet? FindAvailableSubnet(PrefixLength prefixLength = PrefixLength.CIDR24)
    {
        var localSubnets = GetLocalSubnets();
        
        Logger.Info($"Existing Local Subnets: " + string.Join(", ", localSubnets?.Select(s => s.ToString())));

        var candidates = GenerateCandidateSubnets(prefixLength);
        foreach (var cand in candidates)
        {
            bool bConflict = false;
            foreach (var local in localSubnets)
            {
                if (cand.OverlapsWith(local))
                {
                    bConflict = true;
                    break;
                }
                
            }

            if (!bConflict)
            {
                return cand;  // 找到第一个不冲突的候选子网
            }
        }

        // Reached only when all 65,808 candidates (16 + 256 + 65,536) conflict.
        return null;  // 没有找到
    }
    
    // 子网比较器
    private class SubnetComparer : IEqualityComparer<Subnet>
    {
        public bool Equals(Subnet x, Subnet y)
        {
            if (ReferenceEquals(x, y)) return true;
            if (x is null || y is null) return false;
            return x.NetworkAddress.Equals(y.NetworkAddress)
                   && x.SubnetMask.Equals(y.SubnetMask);
        }

        /// <summary>
        /// Hashes the same two fields that Equals compares, which keeps Distinct consistent.
        /// </summary>
        public int GetHashCode(Subnet obj)
            => (obj.NetworkAddress, obj.SubnetMask).GetHashCode();
    }
}
