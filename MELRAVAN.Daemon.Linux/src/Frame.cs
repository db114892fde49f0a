using System.Net.Sockets;
using MELRAVAN.Platform.Linux;

namespace MELRAVAN.Daemon.Linux;

/// <summary>
/// The daemon's side of the service socket's framing: the app's own codec (001
/// LinuxServiceIpc.Framing.cs, compiled into this project too), a 4-byte little-endian length and
/// a UTF-8 JSON body of 1..1 MiB. A peer that closes mid-frame gives EndOfStreamException, a
/// length out of range InvalidDataException.
/// </summary>
internal static class Frame {
    public static byte[] Read(Socket socket) => LinuxServiceIpc.ReadFramed(socket);

    public static void Write(Socket socket, byte[] payload) => LinuxServiceIpc.WriteFramed(socket, payload);
}
