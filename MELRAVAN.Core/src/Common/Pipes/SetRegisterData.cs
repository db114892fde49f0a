/*
 * Sends a key/value pair over the service IPC without waiting for a reply.
 */
namespace MELRAVAN.Common.Pipes;

internal class SetRegisterData
{
    public string? Key { get; set; }
    public string? Value { get; set; }

    public static void Send(SetRegisterData data)
    {
        Platform.PlatformServices.ServiceIpc?.Send(STDMessageType.SetRegister, data);

    }
}
