/*
 * Records a rejection by a HostGateLog gate, along with the parameter, reason code and raw value.
 */
namespace MELRAVAN.Common.Http
{
    internal interface IHostGateLogSink
    {
        void Reject(HostGateLog.Gate gate, string param, string reasonCode, string rawValue);
    }
}
