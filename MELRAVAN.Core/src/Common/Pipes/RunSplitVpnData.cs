/*
 * Asks the service over IPC to start or stop the split VPN. It logs every key/value pair in the
 * reply and returns true only when Result is a boolean true.
 */
using STDLog = MELRAVAN.Common.Logger;
using Newtonsoft.Json;
using MELRAVAN.Common.Vpn.SplitVpn;

namespace MELRAVAN.Common.Pipes;

internal class RunSplitVpnData
{
    public bool Run { get; set; }
    public string? Dir { get; set; }
    public string? ConfigPath { get; set; }


    /// <summary>
    /// Discards any Message from the reply.
    /// </summary>
    public bool Send() => Send(out _);

    /// <summary>
    /// Same as <see cref="Send()"/> but surfaces the optional
    /// <c>Message</c> field of the launcher service's response in
    /// <paramref name="failureMessage"/>.
    /// </summary>
    public bool Send(out string? failureMessage)
    {
        failureMessage = null;
        STDLog.Info($"handle RunSplitVpn send msg, start: {Run}");

        var result = Platform.PlatformServices.ServiceIpc?.SendAndWait(STDMessageType.RunSplitVPN, this);

        // A null ServiceIpc also lands here, because the null-conditional call yields null.
        if (result == null || result.Count == 0)
        {
            return false;
        }
        var strLogText = string.Join(", ", result.Select(kv => $"{kv.Key}: {kv.Value}"));
        STDLog.Info("RunSplitVpn msg sent, " + strLogText);

        if (result.ContainsKey("Message"))
        {
            if (result["Message"] is string msg) failureMessage = msg;
        }

        if (result.ContainsKey("Result"))
        {
            if (result["Result"] is bool b) return b;
        }
        return false;
    }
}
