/*
 * Builds the request body that uploads this device's public keys during an import. Create takes
 * the code and both keys from the caller and gathers the rest through PlatformServices. From the
 * import context's invite data it takes the token and link id. It also takes the user agent, the
 * device name, fingerprint and manufacturer from app config, the schema version, and the cloud
 * environment from FileHelper. Each PlatformServices lookup uses null-conditional access, so an
 * absent service or context leaves the matching field null.
 */
using Newtonsoft.Json;
using MELRAVAN.Common.Context;
using MELRAVAN.Common.Platform;

namespace MELRAVAN.Common.Json
{
    internal static class PostPublickeyDataFactory
    {
        /// <summary>
        /// The tuple's env item becomes public_key and its cloudEnv item becomes cloud_public_key.
        /// </summary>
        public static PostPublickeyData Create(string code, (string env, string cloudEnv) pubKeys)
        {
            var appConfig = PlatformServices.AppConfig;
            var inviteData = PlatformServices.ImportContext?.InviteData;
            // ExchangeKey and ConsoleDeviceId are not set here and stay null unless the caller
            // assigns them afterwards.
            return new PostPublickeyData
            {
                Token = inviteData?.Token,
                Code = code,
                LinkId = inviteData?.LinkId,
                PublicKey = pubKeys.env,
                CloudPublicKey = pubKeys.cloudEnv,
                UserAgent = PlatformServices.UidApi?.GetUserAgent(),
                Device = new PostPublickeyData.DeviceInfo
                {
                    Name = appConfig?.DeviceName,
                    Fingerprint = appConfig?.FingerPrint,
                    Manufacturer = appConfig?.Manufacturer
                },
                DeviceSchemaVersion = PlatformServices.ImportContext?.SchemaVersion,
                NcaEnv = FileHelper.GetCloudEnv().ToString()
            };
        }
    }

    public class PostPublickeyData
    {
        [JsonProperty("public_key")]
        public string PublicKey { get; set; }

        [JsonProperty("cloud_public_key")]
        public string CloudPublicKey { get; set; }

        [JsonProperty("link_id")]
        public string LinkId { get; set; }

        [JsonProperty("code")]
        public string Code { get; set; }

        [JsonProperty("user_agent")]
        public string UserAgent { get; set; }

        [JsonProperty("token")]
        public string Token { get; set; }

        [JsonProperty("device")]
        public DeviceInfo Device { get; set; }

        [JsonProperty("device_schema_version")]
        public string DeviceSchemaVersion { get; set; }

        [JsonProperty("exchange_key")]
        public string ExchangeKey { get; set; }

        [JsonProperty("console_device_id")]
        public string ConsoleDeviceId { get; set; }

        [JsonProperty("nca_env")]
        public string NcaEnv { get; set; }

        public class DeviceInfo
        {
            [JsonProperty("name")]
            public string Name { get; set; }

            [JsonProperty("manufacturer")]
            public string Manufacturer { get; set; }

            [JsonProperty("fingerprint")]
            public string Fingerprint { get; set; }
        }
    }
}
