/*
 * Sends a RunCommandInfo over the service IPC channel as STD_RUN_COMMAND_REQUEST, either without
 * waiting or waiting for a dictionary reply.
 */
using Identity.Net.Rpc;
using System.Collections.Generic;
using MELRAVAN.Common.Pipes;
using MELRAVAN.Common.Platform;

namespace MELRAVAN.Common.Vpn;

/// <summary>
/// IDictionary-based round-trip for RunCommandInfo. SendRunCommandRequest => fire-and-forget;
/// GetCommandResponse => synchronous response.
/// </summary>
public static class RunCommandInfoIpcExtensions
{
    public static void SendRunCommandRequest(this RunCommandInfo runCommandInfo)
    {
        // If ServiceIpc is null, nothing is sent and no error is raised.
        PlatformServices.ServiceIpc?.Send(MELRAVAN.Common.Pipes.STDMessageType.STD_RUN_COMMAND_REQUEST, runCommandInfo);
    }

    public static SimpleResponse GetCommandResponse(this RunCommandInfo runCommandInfo)
    {
        // The default built here is returned unchanged when ServiceIpc is null or the reply is
        // null. Only a non-null dictionary is loaded into it.
        var data = new SimpleResponse(false, null);
        var responseDict = PlatformServices.ServiceIpc?.SendAndWait(MELRAVAN.Common.Pipes.STDMessageType.STD_RUN_COMMAND_REQUEST, runCommandInfo);
        if (responseDict != null) { data.FromDict(responseDict); }
        return data;
    }
}
