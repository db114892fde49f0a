/*
 * Orders two IpNetworkInfo values the usual compare way: negative, zero or positive.
 */
using System.Net.Sockets;

namespace MELRAVAN.Common.Network.Compare
{
    public interface IIPNetworkComparer
    {
        int Compare(IpNetworkInfo x, IpNetworkInfo y);
    }
}
