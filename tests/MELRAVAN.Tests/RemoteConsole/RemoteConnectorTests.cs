using System;
using System.Buffers.Binary;
using System.Text;
using System.Threading.Tasks;
using Flurl.Http.Testing;
using Identity.Net.Mvvm;
using Ionic.Zlib;
using MELRAVAN.Common.ConsoleConnection;
using MELRAVAN.Common.ConsoleConnection.Data.UCPv4;
using MELRAVAN.Common.Http;
using MELRAVAN.Common.Platform;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MELRAVAN.Tests.RemoteConsole
{
    // Connect reaches the API through the process-wide ServiceLocator, so these run in the
    // collection that has it alone.
    [Collection("Core service locator")]
    public class RemoteConnectorTests : IDisposable
    {
        /// <summary>
        /// The locator is process-wide. Resetting it to an empty provider keeps the real UidApi
        /// from leaking into later tests in the collection.
        /// </summary>
        public void Dispose() => ServiceLocator.Initialize(new ServiceCollection().BuildServiceProvider());

        [Theory]
        [InlineData("{\"deviceId\":\"d1\"}")]
        [InlineData("{\"name\":\"Zoë Müller\"}")]
        public void RequestFrame_CarriesRoutingHeaderAndBody_BigEndianLengths(string body)
        {
            const string path = "/proxy/users/api/v2/identity/public_key";
            var bodyBytes = Encoding.UTF8.GetByteCount(body);

            var frame = UCPHelper.GenerateMessage(path, body);

            // Each block has an 8-byte meta: type at 0, format at 1, compression at 2, and a
            // big-endian payload length at 4–7. The payload follows.
            var headerLength = (int)BinaryPrimitives.ReadUInt32BigEndian(frame.AsSpan(4, 4));
            var header = JObject.Parse(Encoding.UTF8.GetString(frame, 8, headerLength));
            Assert.Equal(path, (string)header["path"]);
            Assert.Equal("POST", (string)header["method"]);
            Assert.Equal("httpRequest", (string)header["type"]);
            // Content-Length must be the UTF-8 byte count, not string.Length.
            Assert.Equal(bodyBytes.ToString(), (string)header["headers"]["Content-Length"]);
            Assert.Null(header["headers"]["Authorization"]);

            var bodyMeta = 8 + headerLength;
            Assert.Equal((uint)bodyBytes, BinaryPrimitives.ReadUInt32BigEndian(frame.AsSpan(bodyMeta + 4, 4)));
            Assert.Equal(body, Encoding.UTF8.GetString(frame, bodyMeta + 8, bodyBytes));
            // The frame ends exactly after the body; there are no trailing bytes.
            Assert.Equal(frame.Length, bodyMeta + 8 + bodyBytes);
            // Header and body blocks are typed apart, so the console can tell them from each other.
            Assert.NotEqual(frame[0], frame[bodyMeta]);
        }

        [Fact]
        public void Reply_SplitAcrossMessagesWithZlibBody_LandsInLastRequestResult()
        {
            const string reply = "{\"code\":1,\"msg\":\"success\",\"data\":{\"device_id\":\"abc\"}}";
            var frame = BuildReply("{\"status\":200}", reply);
            var connector = new RemoteConnector("token", ConnectionType.IdentityUser);

            // The first chunk of 5 bytes is shorter than the 8-byte meta, so the connector must
            // buffer partial metas across messages.
            connector.OnDataChannelMessage(frame[..5]);
            connector.OnDataChannelMessage(frame[5..^3]);
            // Nothing is published until the zlib body is complete.
            Assert.False(connector.HasReceivedMsg);
            Assert.Null(connector.LastRequestResult);

            connector.OnDataChannelMessage(frame[^3..]);
            Assert.True(connector.HasReceivedMsg);
            Assert.Equal(reply, connector.LastRequestResult);
        }

        [Theory]
        [InlineData(401, true)]
        [InlineData(500, false)]
        public async Task Connect_GuestCredentialsRefused_FailsWithStsReason(int status, bool expired)
        {
            UseRealUidApi();
            using var http = new HttpTest();
            // The access config has to succeed first, or the guest-credentials call is never
            // reached.
            http.ForCallsTo("*cloudAccessConfig.json")
                .RespondWithJson(new { braririaCloudAccess = new { region = "r1", iot = new { mqttHost = "mqtt.invalid" } } });
            http.ForCallsTo("*/sharelink/guest-credentials").RespondWith("{}", status);

            var connector = new RemoteConnector("invite-token", ConnectionType.Guest);
            Assert.False(await connector.Connect());

            Assert.False(connector.Connected);
            Assert.Equal(RTCFailReason.get_sts_credential_failed, connector.FailReason.reason);
            Assert.Equal(expired, connector.TokenExpired);
            // Guest invites authenticate with the "TEMP " scheme followed by the invite token.
            http.ShouldHaveCalled("*/sharelink/guest-credentials").WithHeader("Authorization", "TEMP invite-token");
            // A failed Connect leaves the connector unable to send.
            Assert.False(connector.SendMsg("/proxy/users/x", "{}", 20000));
        }

        [Fact]
        public async Task Connect_NoCloudAccessConfig_FailsBeforeCredentials()
        {
            UseRealUidApi();
            using var http = new HttpTest();
            // Every call gets 503, so the config fetch fails and no credentials are ever
            // requested.
            http.RespondWith("", 503);

            var connector = new RemoteConnector("user-token-id", ConnectionType.IdentityUser);
            Assert.False(await connector.Connect());

            Assert.Equal(RTCFailReason.get_access_config_failed, connector.FailReason.reason);
            Assert.False(connector.TokenExpired);
            http.ShouldNotHaveCalled("*/ids/remote-credentials");
        }

        private static void UseRealUidApi()
        {
            UIDHttp.Enable();
            // The real UidApi makes Flurl calls, which HttpTest intercepts.
            ServiceLocator.Initialize(new ServiceCollection().AddSingleton<IUidApi, UidApi>().BuildServiceProvider());
        }

        /// <summary>A console reply frame: JSON header block, then a zlib-compressed body block.</summary>
        private static byte[] BuildReply(string header, string body)
        {
            var headerBytes = Encoding.UTF8.GetBytes(header);
            // Only the body is compressed, and only the body's meta carries the ZLIB flag.
            var bodyBytes = ZlibStream.CompressBuffer(Encoding.UTF8.GetBytes(body));
            // 16 is the two 8-byte metas.
            var frame = new byte[16 + headerBytes.Length + bodyBytes.Length];
            frame[0] = (byte)MetaType.MetaType_HEADER;
            frame[1] = (byte)MetaFormat.MetaFormat_JSON;
            BinaryPrimitives.WriteUInt32BigEndian(frame.AsSpan(4), (uint)headerBytes.Length);
            headerBytes.CopyTo(frame, 8);
            var bodyMeta = 8 + headerBytes.Length;
            frame[bodyMeta] = (byte)MetaType.MetaType_BODY;
            frame[bodyMeta + 1] = (byte)MetaFormat.MetaFormat_JSON;
            frame[bodyMeta + 2] = (byte)MetaCompression.MetaCompression_ZLIB;
            BinaryPrimitives.WriteUInt32BigEndian(frame.AsSpan(bodyMeta + 4), (uint)bodyBytes.Length);
            bodyBytes.CopyTo(frame, bodyMeta + 8);
            return frame;
        }
    }
}
