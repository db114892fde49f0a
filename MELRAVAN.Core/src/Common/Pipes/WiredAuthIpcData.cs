using STDLog = MELRAVAN.Common.Logger;

namespace MELRAVAN.Common.Pipes;

/// <summary>
/// Request body for STDMessageType.SetWiredAuth on the service IPC.
/// </summary>
internal class WiredAuthIpcData
{
    public bool Install { get; set; }
    public string ConnectionName { get; set; } = string.Empty;
    /// <summary>
    /// Key material is never written to the log. Only the direction and the outcome are logged.
    /// </summary>
    public string KeyfileContent { get; set; } = string.Empty;
    public string CaCertContent { get; set; } = string.Empty;

    /// <summary>
    /// Sends the install or uninstall request to the launcher service and
    /// returns its reported result. <c>Message</c> carries the service's
    /// error text and is empty when there is none.
    /// </summary>
    public static (bool Success, string Message) Send(WiredAuthIpcData data)
    {
        STDLog.Info("sending wired-auth " + (data.Install ? "install" : "uninstall") + " request", "[PORT_SECURITY]");
        var result = Platform.PlatformServices.ServiceIpc?.SendAndWait(STDMessageType.SetWiredAuth, data);

        if (result == null)
        {
            STDLog.Warn("wired-auth IPC failed (no response from service)", "[PORT_SECURITY]");
            return (false, "service unreachable");
        }

        bool ok = false;
        // A missing or non-bool "Result" is treated as failure rather than thrown.
        if (result.TryGetValue("Result", out var r) && r is bool b)
        {
            ok = b;
        }

        var message = string.Empty;
        if (result.TryGetValue("Message", out var m) && m is string ms)
        {
            message = ms;
        }

        var logBuilder = new System.Text.StringBuilder("wired-auth ");
        logBuilder.Append(data.Install ? "install" : "uninstall");
        logBuilder.Append($" result: success={ok}");
        STDLog.Info(logBuilder.ToString(), "[PORT_SECURITY]");

        return (ok, message);
    }
}
