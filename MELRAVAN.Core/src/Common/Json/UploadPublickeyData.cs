/*
 * Upload body whose public field names are themselves the snake_case JSON keys. The token field is
 * marked JsonIgnore, so Newtonsoft never writes or reads it.
 */
using Newtonsoft.Json;
using MELRAVAN.Common.Json;

namespace MELRAVAN.Common.Json
{
    public class UploadPublickeyData
    {
        public string code;
        public string link_id;
        public string public_key;
        public string cloud_public_key;
        public string user_agent;
        public string device_schema_version;
        public DeviceInfo device;
        [JsonIgnore] public string token;

        public class DeviceInfo
        {
            public string name;
            public string fingerprint;
            public string manufacturer;
        }
    }
}
