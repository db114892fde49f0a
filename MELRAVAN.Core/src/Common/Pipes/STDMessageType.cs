namespace MELRAVAN.Common.Pipes;

/// <summary>
/// Message ids on the service socket: the app sends them as the envelope's MsgType
/// (001 LinuxServiceIpc) and the daemon (002, which compiles this same file) picks its handler by
/// them. A byte, because the envelope carries (byte)type; 0 is left unused so a missing MsgType
/// matches no handler.
/// </summary>
public enum STDMessageType : byte
{
    AppPresence = 1,
    InstallCerFile = 2,
    SetWiredAuth = 3,
    STD_RUN_COMMAND_REQUEST = 4,
    RunSplitVPN = 5,
    SetRegister = 6,
    KillProcess = 7,
}
