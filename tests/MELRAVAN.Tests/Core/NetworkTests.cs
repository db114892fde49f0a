using System.Net;
using MELRAVAN.Common.Network;
using Xunit;

namespace MELRAVAN.Tests.Core;

public class NetworkTests
{
    private static Subnet S(string ip, string mask) => new(IPAddress.Parse(ip), IPAddress.Parse(mask));

    [Fact]
    public void SplitTunSubnet_IsAFreeSlash30()
    {
        // How the split VPN picks its tun address: the first /30 candidate no local subnet overlaps.
        var picked = NetworkFinder.FindAvailableSubnet(PrefixLength.CIDR30);

        Assert.NotNull(picked);
        Assert.Equal(IPAddress.Parse("255.255.255.252"), picked.SubnetMask);
        Assert.Equal(picked.NetworkAddress, S(picked.DefaultIpAddress.ToString(), "255.255.255.252").NetworkAddress);
        // The default address lies inside the /30 but is not its network address.
        Assert.NotEqual(picked.NetworkAddress, picked.DefaultIpAddress);
        Assert.DoesNotContain(NetworkFinder.GetLocalSubnets(), local => picked.OverlapsWith(local));
    }

    [Fact]
    public void Candidates_StartInPrivateRangesInOrder()
    {
        // Sixteen 172.16 candidates come before the first 192.168 one, at index 16.
        var first = NetworkFinder.GenerateCandidateSubnets(PrefixLength.CIDR30).Take(17).ToList();
        Assert.Equal("172.16.0.0/255.255.255.252", first[0].ToString());
        Assert.Equal("172.16.0.1", first[0].DefaultIpAddress.ToString());
        Assert.Equal("192.168.0.0/255.255.255.252", first[16].ToString());
        // Without an argument the candidates are /24.
        Assert.Equal("172.16.0.0/255.255.255.0", NetworkFinder.GenerateCandidateSubnets().First().ToString());
    }

    [Fact]
    public void Subnet_OverlapIsClosedRangeIntersection()
    {
        var lan = S("192.168.1.77", "255.255.255.0");
        Assert.Equal("192.168.1.0", lan.NetworkAddress.ToString());
        Assert.True(lan.OverlapsWith(S("192.168.1.252", "255.255.255.252")));   // inside
        Assert.True(S("192.168.0.0", "255.255.0.0").OverlapsWith(lan));          // contains
        Assert.False(lan.OverlapsWith(S("192.168.2.0", "255.255.255.252")));     // adjacent
        // .4 to .7 against .0 to .3: adjacent ranges, no overlap.
        Assert.False(S("172.16.0.4", "255.255.255.252").OverlapsWith(S("172.16.0.0", "255.255.255.252")));
        // An IPv6 address with an IPv4 mask throws.
        Assert.Throws<ArgumentException>(() => S("::1", "255.255.255.0"));
    }

    /// <summary>
    /// Bad input (an unparsable address, a prefix over 32, mixed families) gives false, not an
    /// exception.
    /// </summary>
    [Theory]
    [InlineData("10.1.2.3", "10.0.0.0/8", true)]
    [InlineData("10.1.2.3", "10.1.2.4/30", false)]
    [InlineData("fd00::5", "fd00::/64", true)]
    [InlineData("10.1.2.3", "fd00::/64", false)]
    [InlineData("not-an-ip", "10.0.0.0/8", false)]
    [InlineData("10.1.2.3", "10.0.0.0/33", false)]
    public void IpUnderRange(string ip, string cidr, bool inside)
    {
        Assert.Equal(inside, NetworkUtils.IsIpAddressUnderRange(ip, cidr));
    }

    [Fact]
    public void RefreshBackoff_DoublesUpToTheCap()
    {
        // Base times 2^n, capped: 10·2³ = 80. At n = 30 the product no longer fits an int, yet the
        // cap of 240 still comes back. A cap of 0 keeps the base fixed.
        Assert.Equal(10, RefreshIntervalTimer.ComputeIntervalSec(10, 240, 0));
        Assert.Equal(80, RefreshIntervalTimer.ComputeIntervalSec(10, 240, 3));
        Assert.Equal(240, RefreshIntervalTimer.ComputeIntervalSec(10, 240, 30));
        Assert.Equal(10, RefreshIntervalTimer.ComputeIntervalSec(10, 0, 5));  // fixed interval
    }
}
