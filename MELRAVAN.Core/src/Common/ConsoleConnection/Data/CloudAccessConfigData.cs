/*
 * Maps the cloud access configuration JSON onto typed objects with Newtonsoft.Json, where the root
 * key "braririaCloudAccess" holds a BraririaCloudAccess. That object groups a region, an account
 * id, an Iot block of hosts, topics, a credentials provider and a device role, and two URL-only
 * gateway blocks.
 */
using Newtonsoft.Json;

namespace MELRAVAN.Common.ConsoleConnection.Data
{
    public class CloudAccessConfigData
    {
        [JsonProperty("braririaCloudAccess")]
        public BraririaCloudAccess AccessConfig { get; set; }

        /// <summary>
        /// Holds connection targets and topic names. Each value is kept as a plain string, so
        /// nothing here checks hosts or topics when deserializing.
        /// </summary>
        public class Iot
        {
            [JsonProperty("host")]
            public string Host { get; set; }

            [JsonProperty("mqttHost")]
            public string MqttHost { get; set; }

            [JsonProperty("sitesListTopic")]
            public string SitesListTopic { get; set; }

            [JsonProperty("userDataTopic")]
            public string UserDataTopic { get; set; }

            [JsonProperty("pingTopic")]
            public string PingTopic { get; set; }

            [JsonProperty("credentialsProvider")]
            public string CredentialsProvider { get; set; }

            [JsonProperty("deviceRole")]
            public string DeviceRole { get; set; }
        }

        /// <summary>
        /// ApiGateway and ApiGatewayUI have the same shape but are separate types, bound to the
        /// keys "apiGateway" and "apiGatewayUI".
        /// </summary>
        public class ApiGateway
        {
            [JsonProperty("url")]
            public string Url { get; set; }
        }

        public class ApiGatewayUI
        {
            [JsonProperty("url")]
            public string Url { get; set; }
        }

        /// <summary>
        /// The root object under "braririaCloudAccess". It groups region, account, IoT and API gateway
        /// settings.
        /// </summary>
        public class BraririaCloudAccess
        {
            [JsonProperty("region")]
            public string Region { get; set; }

            [JsonProperty("accountId")]
            public string AccountId { get; set; }

            [JsonProperty("iot")]
            public Iot Iot { get; set; }

            [JsonProperty("apiGateway")]
            public ApiGateway ApiGateway { get; set; }

            [JsonProperty("apiGatewayUI")]
            public ApiGatewayUI ApiGatewayUI { get; set; }
        }
    }
}
