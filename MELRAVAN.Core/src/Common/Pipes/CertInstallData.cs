/*
 * Sends a certificate install or uninstall request over the service IPC and waits for the reply.
 * It returns true only when the reply has a Result entry that is true. A missing IPC or an absent
 * reply gives false, and Message is only logged.
 */
using STDLog = MELRAVAN.Common.Logger;

namespace MELRAVAN.Common.Pipes;

internal class CertInstallData
{
    public bool Install { get; set; }
    public string? Path { get; set; }
    public string? FingerPrint { get; set; }
    
    public static bool SendCertInstallRequest(CertInstallData certInstallData)
    {
        STDLog.Info("sending certificate install request", "[SSL]");
        var result = Platform.PlatformServices.ServiceIpc?.SendAndWait(STDMessageType.InstallCerFile, certInstallData);

        if (result == null)
        {
            STDLog.Warn("cert install IPC failed (no response)", "[SSL]");
            return false;
        }
        bool isInstalled = false;

        var builder = new System.Text.StringBuilder();
        builder.Append($"{(certInstallData.Install ? "install" : "uninstall")} cert result: ");

        if (result.ContainsKey("Result"))
        {
            builder.Append($"{result["Result"]}, ");
            // Result is unboxed straight to bool, so the reply must store it as a boolean.
            isInstalled = (bool)result["Result"];
        }

        if (result.ContainsKey("Message"))
        {
            builder.Append($"{result["Message"]} ");
        }
        
        STDLog.Info($"{builder}", "[SSL]");
        
        return isInstalled;
    }
}
