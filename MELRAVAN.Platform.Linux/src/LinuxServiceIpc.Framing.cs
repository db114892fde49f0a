using System;
using System.IO;
using System.Net.Sockets;

namespace MELRAVAN.Platform.Linux
{
    // The frame codec of the service socket, in a file of its own so the daemon (002) compiles the
    // same code for its side of the socket.
    public partial class LinuxServiceIpc
    {
        // 1 MiB outer ceiling for frames; requests are tiny JSON envelopes, but
        // we cap responses defensively too.
        private const int MaxFrameSize = 1 << 20;

        /// <summary>
        /// Write a length-prefixed frame: 4-byte little-endian length followed by
        /// the payload.
        /// </summary>
        internal static void WriteFramed(Socket socket, byte[] payload)
        {
            if (payload.Length > MaxFrameSize)
            {
                throw new InvalidDataException($"LinuxServiceIpc: payload size {payload.Length} exceeds max {MaxFrameSize}");
            }

            Span<byte> lenBytes = stackalloc byte[4];
            // BitConverter writes in host byte order; the reverse below makes the prefix
            // little-endian on every host.
            BitConverter.TryWriteBytes(lenBytes, payload.Length);
            if (!BitConverter.IsLittleEndian)
            {
                lenBytes.Reverse();
            }
            // The prefix and body go in two Send calls; the reader does not depend on them
            // arriving together, because ReadExact loops until each part is complete.
            socket.Send(lenBytes);
            socket.Send(payload);
        }

        /// <summary>
        /// Read a length-prefixed frame. The 4-byte prefix is little-endian,
        /// matching <see cref="WriteFramed"/>.
        /// </summary>
        internal static byte[] ReadFramed(Socket socket)
        {
            var lengthBytes = new byte[4];
            ReadExact(socket, lengthBytes, 0, 4);

            // The prefix is little-endian on the wire; swap on big-endian hosts.
            if (!BitConverter.IsLittleEndian)
            {
                Array.Reverse(lengthBytes);
            }
            int length = BitConverter.ToInt32(lengthBytes, 0);

            // A zero-length frame is rejected, so the daemon must always send a non-empty body. A
            // negative value, from a high bit set in the prefix, is rejected here too.
            if (length <= 0 || length > MaxFrameSize)
            {
                throw new InvalidDataException($"LinuxServiceIpc: frame size {length} out of range");
            }

            var payload = new byte[length];
            ReadExact(socket, payload, 0, length);
            return payload;
        }

        private static void ReadExact(Socket socket, byte[] buffer, int offset, int count)
        {
            while (count > 0)
            {
                // Receive may return fewer bytes than asked for, so the loop repeats until the
                // whole frame is read. Each call is bound by ReceiveTimeout.
                int read = socket.Receive(buffer, offset, count, SocketFlags.None);
                // A return of zero means the peer closed the connection; without this check the
                // loop would spin forever.
                if (read == 0)
                {
                    throw new EndOfStreamException("LinuxServiceIpc: socket closed mid-frame");
                }
                offset += read;
                count -= read;
            }
        }
    }
}
