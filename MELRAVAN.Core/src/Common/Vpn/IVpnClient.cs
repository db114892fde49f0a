/*
 * Declares the VPN client contract: set a data context, connect with a preshared key under a
 * cancellation source, disconnect, query state and address, and reload by standard id.
 * FailureReason has a default member, so implementers may omit it.
 */
using System.Threading;
using System.Threading.Tasks;
using MELRAVAN.Common.Context;

namespace MELRAVAN.Common.Vpn
{
    interface IVpnClient
    {
        bool IsSplit { get; }
        void SetContext(DataContext ctx);
        Task<bool> Connect(string presharedKey, CancellationTokenSource cts);
        void Disconnect();
        bool IsConnected();
        string FetchConnectedIp();

        Task<bool> Reload(string standardId, DataContext ctx);

        // Failure reason when Connect() returns false; null by default.
        string FailureReason => null;
    }
}
