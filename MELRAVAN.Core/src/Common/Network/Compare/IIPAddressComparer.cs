/*
 * Orders two IPAddress values the usual compare way: negative, zero or positive.
 */
using System.Net;

namespace MELRAVAN.Common.Network.Compare
{
    public interface IIPAddressComparer
    {
        int Compare(IPAddress x, IPAddress y);
    }
}
