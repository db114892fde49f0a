// Replacement for the maker's MQTT wrapper (not served by any registry), written from its caller
// in this repository (005 ScreenShare/SiteConnection.cs). A small real client on MQTTnet 5: MQTT
// 3.1.1 over WebSocket. A bare host name is reached over TLS at wss://host/mqtt with a URL signed
// by the credentials in ConnectionData (AWS Signature V4, query-string form); a ws:// or wss://
// Host is used as given, so a local broker (e.g. mosquitto with a websockets listener) can stand in.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using BrariRia.Net.MQTT.Data;
using MQTTnet;
using MQTTnet.Protocol;

namespace BrariRia.Net.MQTT
{
    public class Connector
    {
        private const string SigningService = "iotdevicegateway";
        private IMqttClient _client;

        public Action<MqttClientConnectedEventArgs> OnConnected;
        public Action<MqttClientDisconnectedEventArgs> OnDisconnected;
        /// <summary>Topic and UTF-8 payload of each message received on a subscription.</summary>
        public Action<string, string> OnTopicMessageReceived;

        public bool IsConnected => _client?.IsConnected ?? false;

        /// <summary>Connects once; true when the broker accepted the session. Transport and TLS
        /// failures surface as exceptions from MQTTnet.</summary>
        public async Task<bool> Connect(ConnectionData data)
        {
            if (data == null || string.IsNullOrEmpty(data.Host))
                throw new ArgumentException("no MQTT host", nameof(data));
            var url = BuildUrl(data, DateTime.UtcNow);
            var builder = new MqttClientOptionsBuilder()
                .WithWebSocketServer(o => o.WithUri(url))
                .WithClientId(data.ClientId ?? Guid.NewGuid().ToString("N"))
                .WithProtocolVersion(MQTTnet.Formatter.MqttProtocolVersion.V311)
                .WithCleanSession();
            if (url.StartsWith("wss://", StringComparison.OrdinalIgnoreCase))
                builder = builder.WithTlsOptions(o => o.UseTls());

            var client = new MqttClientFactory().CreateMqttClient();
            client.ConnectedAsync += args =>
            {
                OnConnected?.Invoke(args);
                return Task.CompletedTask;
            };
            client.DisconnectedAsync += args =>
            {
                OnDisconnected?.Invoke(args);
                return Task.CompletedTask;
            };
            client.ApplicationMessageReceivedAsync += args =>
            {
                OnTopicMessageReceived?.Invoke(args.ApplicationMessage.Topic, args.ApplicationMessage.ConvertPayloadToString() ?? string.Empty);
                return Task.CompletedTask;
            };
            _client = client;
            var result = await client.ConnectAsync(builder.Build()).ConfigureAwait(false);
            return result.ResultCode == MqttClientConnectResultCode.Success;
        }

        public async Task Disconnect()
        {
            var client = _client;
            _client = null;
            if (client == null)
                return;
            if (client.IsConnected)
                await client.DisconnectAsync().ConfigureAwait(false);
            client.Dispose();
        }

        /// <summary>Subscribes at QoS 1; the filter may hold + and # wildcards.</summary>
        public async Task SubscribeTo(string topic)
        {
            var client = _client ?? throw new InvalidOperationException("MQTT client is not connected");
            var options = new MqttClientFactory().CreateSubscribeOptionsBuilder()
                .WithTopicFilter(topic, MqttQualityOfServiceLevel.AtLeastOnce)
                .Build();
            await client.SubscribeAsync(options).ConfigureAwait(false);
        }

        /// <summary>Publishes at QoS 1; false when not connected or when the broker refused it.</summary>
        public async Task<bool> PublishMessage(string payload, string topic)
        {
            var client = _client;
            if (client == null || !client.IsConnected)
                return false;
            var message = new MqttApplicationMessageBuilder()
                .WithTopic(topic)
                .WithPayload(payload ?? string.Empty)
                .WithQualityOfServiceLevel(MqttQualityOfServiceLevel.AtLeastOnce)
                .Build();
            var result = await client.PublishAsync(message).ConfigureAwait(false);
            return result.IsSuccess;
        }

        internal static string BuildUrl(ConnectionData data, DateTime utcNow)
        {
            if (data.Host.StartsWith("ws://", StringComparison.OrdinalIgnoreCase)
                || data.Host.StartsWith("wss://", StringComparison.OrdinalIgnoreCase))
                return data.Host;
            const string path = "/mqtt";
            var host = data.Host.Trim().TrimEnd('/');
            if (string.IsNullOrEmpty(data.AccessKey) || string.IsNullOrEmpty(data.SecretKey))
                return $"wss://{host}{path}";

            var amzDate = utcNow.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);
            var date = amzDate.Substring(0, 8);
            var scope = $"{date}/{data.Region}/{SigningService}/aws4_request";
            // Query parameters in byte order of their names, as the canonical request needs.
            var query = "X-Amz-Algorithm=AWS4-HMAC-SHA256"
                        + "&X-Amz-Credential=" + Uri.EscapeDataString($"{data.AccessKey}/{scope}")
                        + "&X-Amz-Date=" + amzDate
                        + "&X-Amz-SignedHeaders=host";
            var canonicalRequest = $"GET\n{path}\n{query}\nhost:{host}\n\nhost\n{Hex(SHA256.HashData(Array.Empty<byte>()))}";
            var stringToSign = $"AWS4-HMAC-SHA256\n{amzDate}\n{scope}\n{Hex(SHA256.HashData(Encoding.UTF8.GetBytes(canonicalRequest)))}";

            var key = Encoding.UTF8.GetBytes("AWS4" + data.SecretKey);
            foreach (var part in new[] { date, data.Region, SigningService, "aws4_request" })
                key = HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(part ?? string.Empty));
            var signature = Hex(HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(stringToSign)));

            var url = $"wss://{host}{path}?{query}&X-Amz-Signature={signature}";
            // The session token is appended after signing; the broker checks it on its own.
            if (!string.IsNullOrEmpty(data.SessionToken))
                url += "&X-Amz-Security-Token=" + Uri.EscapeDataString(data.SessionToken);
            return url;
        }

        private static string Hex(byte[] bytes) => Convert.ToHexString(bytes).ToLowerInvariant();
    }
}
