/*
 * Data shapes for a UCPv4 message. A message has a header and a body, and each is a component that
 * pairs an eight-byte metadata block with its string data. Enums name the values for the metadata
 * type, format and compression bytes.
 */
using Newtonsoft.Json;

namespace MELRAVAN.Common.ConsoleConnection.Data.UCPv4
{
    public enum MetaFormat
    {
        /// <summary>
        /// Format values start at 1, so a zero format byte matches none of them.
        /// </summary>
        MetaFormat_JSON = 1,
        MetaFormat_STRING = 2,
        MetaFormat_BINARY = 3
    };

    public enum MetaType
    {
        MetaType_HEADER = 1,
        MetaType_BODY = 2
    };

    public enum MetaCompression
    {
        MetaCompression_NONE = 0, 
        MetaCompression_ZLIB = 1
    };

    public struct Metadata
    {
        public byte type;
        public byte format;
        public byte compression;
        public byte reserved; // Pad to 8 bytes
        public uint length;
    };

    public struct MessageComponent
    {
        public Metadata metadata;
        public string data;
    };

    public struct Message
    {
        public MessageComponent header;
        public MessageComponent body;
    };
}
