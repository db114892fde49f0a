/*
 * Builds and parses UCP v4 binary frames, each made of two components (header, then body) that are
 * each preceded by an 8-byte metadata block with a big-endian length. GenerateMessage serializes
 * an ApiRequestData header and hands a Message to GetBytes, which marshals the metadata structs
 * and UTF-8 strings into one array. On the receiving side, IsMessageCanParse checks that a buffer
 * holds a whole frame and trims trailing bytes. ParseMessage walks the frame through
 * ConvertToMetadata, bounds-checks each declared length with TryGetComponentData and decodes the
 * data, inflating zlib data up to a size cap.
 */
using Ionic.Zlib;
using Newtonsoft.Json;
using System.Buffers.Binary;
using MELRAVAN.Common.ConsoleConnection.Data.UCPv4;
using System.Runtime.InteropServices;
using System.Text;
using Identity.Net.Security;

namespace MELRAVAN.Common.ConsoleConnection
{
    internal static class UCPHelper
    {
        /// <summary>
        /// Sets the read size of the TryDecompress loop. The cap is checked before each chunk is
        /// written, so the output never goes past MaxDecompressedSize.
        /// </summary>
        private const int DecompressChunkSize = 8 * 1024;

        /// <summary>
        /// The parsing code uses this fixed block size, while GetBytes sizes blocks with
        /// Marshal.SizeOf of the Metadata struct.
        /// </summary>
        internal const int MetadataSize = 8;

        // Upper bound on a single decompressed component (header or body). The cap defends
        // against a small high-ratio deflate stream that would otherwise inflate unbounded.
        internal const int MaxDecompressedSize = 16 * 1024 * 1024; // 16 MiB

        /// <summary>
        /// Build a UCP v4 frame for an upload/POST request.
        ///
        /// Frame layout (total = 16 bytes + header JSON + body):
        ///   metadata[0] (8 bytes) = Message header metadata
        ///     [0]=type, [1]=format, [2]=compression, [3]=reserved,
        ///     [4..8]=header data length (big-endian uint32)
        ///   metadata[1] (8 bytes) = Message body metadata (same schema)
        ///   data[0]                = ApiRequestData JSON (routing: path, method, headers)
        ///   data[1]                = body
        ///
        /// `authToken` populates the Authorization: Bearer header. Pass null for
        /// unauthenticated paths.
        /// </summary>
        public static byte[] GenerateMessage(string url, string bodyStr, string authToken = null)
        {
            // Content-Length is the UTF-8 byte count of bodyStr.
            ApiRequestData apiRequestData = new ApiRequestData
            {
                path = url,
                headers = new ApiRequestData.ApiHeaders
                {
                    content_length = Encoding.UTF8.GetByteCount(bodyStr).ToString(),
                    authorization = authToken == null ? null : "Bearer " + authToken,
                },
            };

            // Ignoring nulls drops fields such as authorization when authToken is null.
            string header = JsonConvert.SerializeObject(apiRequestData, new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore,
            });

            // Each length is set with HostToNetworkOrder so the struct's raw bytes hold it
            // big-endian. On a little-endian host, a header of 300 bytes (0x12C) is stored as
            // bytes 00 00 01 2C.
            var arr = GetBytes(new Message
            {
                header = new MessageComponent
                {
                    metadata = new Metadata
                    {
                        compression = (byte)MetaCompression.MetaCompression_NONE,
                        format = (byte)MetaFormat.MetaFormat_JSON,
                        type = (byte)MetaType.MetaType_HEADER,
                        length = (uint)System.Net.IPAddress.HostToNetworkOrder(Encoding.UTF8.GetByteCount(header)),
                    },
                    data = header,
                },
                body = new MessageComponent
                {
                    metadata = new Metadata
                    {
                        compression = (byte)MetaCompression.MetaCompression_NONE,
                        format = (byte)MetaFormat.MetaFormat_BINARY,
                        type = (byte)MetaType.MetaType_BODY,
                        length = (uint)System.Net.IPAddress.HostToNetworkOrder(Encoding.UTF8.GetByteCount(bodyStr)),
                    },
                    data = bodyStr,
                },
            });
            Logger.Debug($"generate upload msg header: {Desensitizer.DesenJsonString(header)}, body: {Desensitizer.DesenJsonString(bodyStr)}", "[WEBRTC]");
            // GetBytes returns null when marshalling fails, so callers of GenerateMessage can get
            // null rather than an exception.
            return arr;
        }

        /// <summary>
        /// Lays the frame out as: header metadata at 0, header data at m, body metadata at m+h, and
        /// body data at 2m+h, where m is the metadata size and h is the header's UTF-8 length. For
        /// example, with m=8, a 300-byte header and a 50-byte body, the array is 366 bytes, the
        /// body metadata starts at 308 and the body data at 316.
        /// </summary>
        private static byte[] GetBytes(Message msgJson)
        {
            // The pointers start at IntPtr.Zero so that the finally block can free all four even
            // if an exception happens before some are allocated. FreeHGlobal and FreeCoTaskMem
            // ignore IntPtr.Zero.
            IntPtr unmanagedPointer = IntPtr.Zero;
            IntPtr headerDataPointer = IntPtr.Zero;
            IntPtr bodyPointer = IntPtr.Zero;
            IntPtr bodyDataPointer = IntPtr.Zero;
            try
            {
                var metadata_size = Marshal.SizeOf(msgJson.header.metadata);
                // Sizes are UTF-8 byte counts, matching the UTF-8 bytes copied below.
                int header_data_size = Encoding.UTF8.GetByteCount(msgJson.header.data);
                int body_data_size = Encoding.UTF8.GetByteCount(msgJson.body.data);
                var arr = new byte[metadata_size * 2 + header_data_size + body_data_size];
                unmanagedPointer = Marshal.AllocHGlobal(metadata_size);

                Marshal.StructureToPtr(msgJson.header.metadata, unmanagedPointer, false);
                Marshal.Copy(unmanagedPointer, arr, 0, metadata_size);

                headerDataPointer = Marshal.StringToCoTaskMemUTF8(msgJson.header.data);
                // StringToCoTaskMemUTF8 appends a null terminator, but only header_data_size bytes
                // are copied, so the terminator stays out of the frame.
                Marshal.Copy(headerDataPointer, arr, metadata_size, header_data_size);

                bodyPointer = Marshal.AllocHGlobal(metadata_size);
                Marshal.StructureToPtr(msgJson.body.metadata, bodyPointer, false);
                Marshal.Copy(bodyPointer, arr, metadata_size + header_data_size, metadata_size);

                bodyDataPointer = Marshal.StringToCoTaskMemUTF8(msgJson.body.data);
                Marshal.Copy(bodyDataPointer, arr, metadata_size + header_data_size + metadata_size, body_data_size);
                return arr;
            }
            catch (Exception e)
            {
                // Errors are logged and turned into a null result instead of being thrown.
                Logger.Error("convert ucp message to binary failed", e, "[WEBRTC]");
                return null;
            }
            finally
            {
                Marshal.FreeHGlobal(unmanagedPointer);
                Marshal.FreeHGlobal(bodyPointer);
                Marshal.FreeCoTaskMem(headerDataPointer);
                Marshal.FreeCoTaskMem(bodyDataPointer);
            }
        }


        /// <summary>
        /// Succeeds only when arr holds at least the length that the two metadata blocks declare.
        /// Extra trailing bytes are cut off through the ref parameter, which replaces the caller's
        /// array. For example, a header length of 20 and a body length of 10 require 8+20+8+10=46
        /// bytes: a 50-byte array is resized to 46, and a 40-byte array returns false.
        /// </summary>
        public static bool IsMessageCanParse(ref byte[] arr)
        {
            Logger.Debug($"check if msg can parse, msg length: {arr?.Length}", "[WEBRTC]");
            if (arr == null) return false;
            try
            {
                ReadOnlySpan<byte> span = new ReadOnlySpan<byte>(arr);
                // At least one metadata block is needed before the header length can be read.
                if (span.Length < MetadataSize) return false;
                var headerDataLength = ReadMetadataLength(span);
                // int plus uint promotes to long here, so a huge declared length can't wrap into a
                // small required size.
                var requiredSize = MetadataSize + headerDataLength + MetadataSize;
                // requiredSize already includes the body metadata block, so the body length read
                // on the next line stays inside the span.
                if (span.Length < requiredSize) return false;
                var bodyDataLength = ReadMetadataLength(span.Slice(MetadataSize + (int)headerDataLength));
                var totalSize = requiredSize + bodyDataLength;
                if (span.Length < totalSize) return false;
                if (span.Length > totalSize)
                {
                    Array.Resize(ref arr, (int)totalSize);
                }
                return true;
            }
            catch (Exception e)
            {
                Logger.Error("check message parseable failed", e, "[WEBRTC]");
                return false;
            }
        }

        /// <summary>
        /// The length takes bytes 4 to 7 of a block, stored big-endian to match how GenerateMessage
        /// writes it. Slice throws if the block is shorter than 8 bytes, so callers check first.
        /// </summary>
        private static uint ReadMetadataLength(ReadOnlySpan<byte> metadata)
        {
            return BinaryPrimitives.ReadUInt32BigEndian(metadata.Slice(4, 4));
        }

        /// <summary>
        /// Inflates a zlib stream chunk by chunk. It returns false, leaving inflated null, when a
        /// chunk would take the total past the cap. For example, 2048 full 8 KiB chunks come to
        /// exactly 16 MiB, which is allowed because the test is strictly greater, while any further
        /// byte fails. Exceptions thrown by the stream on bad data are not caught here and reach
        /// ParseMessage's handler.
        /// </summary>
        private static bool TryDecompress(byte[] compressed, string component, out byte[] inflated)
        {
            inflated = null;
            using var input = new MemoryStream(compressed, writable: false);
            using var stream = new ZlibStream(input, CompressionMode.Decompress);
            using var output = new MemoryStream();
            var buffer = new byte[DecompressChunkSize];
            int read;
            while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                if (output.Length + read > MaxDecompressedSize)
                {
                    Logger.Error($"convert ucp message error - {component} inflates past the {MaxDecompressedSize} byte ceiling", "[WEBRTC]");
                    return false;
                }
                output.Write(buffer, 0, read);
            }
            inflated = output.ToArray();
            return true;
        }

        /// <summary>
        /// Reads the four one-byte fields in order and then the big-endian length. The caller has
        /// to pass at least MetadataSize bytes.
        /// </summary>
        private static Metadata ConvertToMetadata(ReadOnlySpan<byte> data)
        {
            return new Metadata
            {
                type = data[0],
                format = data[1],
                compression = data[2],
                reserved = data[3],
                length = ReadMetadataLength(data),
            };
        }

        /// <summary>
        /// Returns the <paramref name="declaredLength"/> bytes of a component that actually fit inside
        /// <paramref name="frame"/> at <paramref name="offset"/>. False (message logged) when the
        /// declaration cannot be satisfied, so a hostile length field cannot force a huge allocation
        /// or read past the end of the buffer.
        /// </summary>
        private static bool TryGetComponentData(ReadOnlySpan<byte> frame, int offset, uint declaredLength, string component, out ReadOnlySpan<byte> data)
        {
            data = default;
            // Widening to long keeps the comparison with the uint length from wrapping. For
            // example, with a 30-byte frame, offset 8 and a declared 40, only 22 bytes are
            // available, so the call fails.
            var available = (long)frame.Length - offset;
            if (declaredLength > available)
            {
                Logger.Error($"convert ucp message error - {component} length {declaredLength} exceeds the {available} bytes available", "[WEBRTC]");
                return false;
            }
            // The cast to int can't overflow because declaredLength is no larger than the
            // available span length at this point.
            data = frame.Slice(offset, (int)declaredLength);
            return true;
        }

        /// <summary>
        /// Any compression value other than NONE is treated as zlib. The result is null when
        /// inflation hits the size cap.
        /// </summary>
        private static string DecodeComponent(ReadOnlySpan<byte> data, byte compression, string component)
        {
            if (compression == (byte)MetaCompression.MetaCompression_NONE)
            {
                return Encoding.UTF8.GetString(data);
            }
            if (!TryDecompress(data.ToArray(), component, out var inflated)) return null;
            return Encoding.UTF8.GetString(inflated);
        }

        /// <summary>
        /// Fills msg step by step and returns early on the first problem. The caller can therefore
        /// get a partial Message, for example with header data set but body still null or empty.
        /// </summary>
        private static void ConvertToMessage(byte[] data, ref Message msg)
        {
            var span = new ReadOnlySpan<byte>(data);
            if (span.Length < MetadataSize)
            {
                Logger.Error($"convert ucp message error - frame shorter than a metadata block: total={span.Length}", "[WEBRTC]");
                return;
            }

            msg.header = new MessageComponent();
            msg.header.metadata = ConvertToMetadata(span);
            Logger.Info("rtc msg header metadata: " + JsonConvert.SerializeObject(msg.header.metadata), "[WEBRTC]");

            var headerDataLength = msg.header.metadata.length;
            if (!TryGetComponentData(span, MetadataSize, headerDataLength, "header", out var headerData)) return;
            msg.header.data = DecodeComponent(headerData, msg.header.metadata.compression, "header");

            msg.body = new MessageComponent();
            // headerData.Length equals the declared header length once TryGetComponentData
            // succeeds, so the body metadata starts right after the header data.
            var bodyMetadataOffset = MetadataSize + headerData.Length;
            var remaining = span.Length - bodyMetadataOffset;
            // A frame that ends right after the header data is a valid header-only response. The
            // body is left as an empty MessageComponent with default metadata and null data.
            if (remaining == 0)
            {
                Logger.Debug("rtc msg header-only response, no body", "[WEBRTC]");
                return;
            }
            // One to seven leftover bytes can't hold a body metadata block.
            if (remaining < MetadataSize)
            {
                Logger.Error($"convert ucp message error - body truncated: total={span.Length}, header.length={headerDataLength}, remaining={remaining}", "[WEBRTC]");
                return;
            }
            msg.body.metadata = ConvertToMetadata(span.Slice(bodyMetadataOffset));
            Logger.Info("rtc msg body metadata: " + JsonConvert.SerializeObject(msg.body.metadata), "[WEBRTC]");

            var bodyDataLength = msg.body.metadata.length;
            // The body data follows its metadata block. For example, with a 20-byte header, the
            // body metadata is at 28 and the body data at 36.
            if (!TryGetComponentData(span, bodyMetadataOffset + MetadataSize, bodyDataLength, "body", out var bodyData)) return;
            msg.body.data = DecodeComponent(bodyData, msg.body.metadata.compression, "body");
        }

        /// <summary>
        /// Parse from Console
        /// </summary>
        public static Message ParseMessage(byte[] data)
        {
            // Never throws: any exception is logged, and whatever was parsed before it is
            // returned.
            Message msg = new Message();
            try
            {
                ConvertToMessage(data, ref msg);
            }
            catch (Exception e)
            {
                Logger.Error("rtc convert msg failed", e, "[WEBRTC]");
            }

            return msg;
        }
    }
}
