/*
 * Builds request bodies that upload a public key for two flows, one carrying a code and one
 * carrying a username and password. Each factory method sets Id to the link id from the import
 * context's invitation data, then calls Populate. Populate fills the shared base fields: public
 * key, user agent, schema version and the device details from app config. The subclasses add their
 * own keys beside the inherited ones, so each serializes as a single flat object.
 */
using Newtonsoft.Json;
using MELRAVAN.Common.Platform;

namespace MELRAVAN.Common.Json
{
    internal static class UcsPostPublickeyDataFactory
    {
        /// <summary>
        /// A missing import context or invitation leaves Id null rather than failing.
        /// </summary>
        public static IdpPostPublickeyData CreateIdp(string code, string publicKey)
        {
            var data = new IdpPostPublickeyData { Code = code };
            data.Id = PlatformServices.ImportContext?.InviteData?.LinkId;
            Populate(data, publicKey);
            return data;
        }

        public static AdPostPublickeyData CreateAd(string publicKey, string username, string password)
        {
            var data = new AdPostPublickeyData
            {
                Id = PlatformServices.ImportContext?.InviteData?.LinkId,
                Username = username,
                Password = password
            };
            Populate(data, publicKey);
            return data;
        }

        /// <summary>
        /// Populate overwrites PublicKey, UserAgent, DeviceSchemaVersion and Device, so any custom
        /// values for these must be set after it returns.
        /// </summary>
        private static void Populate(UcsPostPublickeyData data, string publicKey)
        {
            var appConfig = PlatformServices.AppConfig;
            data.PublicKey = publicKey;
            data.UserAgent = PlatformServices.UidApi?.GetUserAgent();
            data.DeviceSchemaVersion = PlatformServices.ImportContext?.SchemaVersion;
            data.Device = new UcsPostPublickeyData.DeviceInfo
            {
                Name = appConfig?.DeviceName,
                Fingerprint = appConfig?.FingerPrint,
                Manufacturer = appConfig?.Manufacturer
            };
        }
    }

    public class UcsPostPublickeyData
    {
        [JsonProperty("public_key")]
        public string PublicKey { get; set; }

        [JsonProperty("user_agent")]
        public string UserAgent { get; set; }

        [JsonProperty("device_schema_version")]
        public string DeviceSchemaVersion { get; set; }

        [JsonProperty("device")]
        public DeviceInfo Device { get; set; }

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

    public class IdpPostPublickeyData : UcsPostPublickeyData
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("code")]
        public string Code { get; set; }
    }

    /// <summary>
    /// Declares its own "id" key, just as IdpPostPublickeyData does, because the base class has
    /// none.
    /// </summary>
    public class AdPostPublickeyData : UcsPostPublickeyData
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("username")]
        public string Username { get; set; }

        [JsonProperty("password")]
        public string Password { get; set; }
    }
}
