// Stand-in for the maker's Identity.Net library (no registry serves it), written from its callers.
using Newtonsoft.Json;

namespace Identity.Net.Json
{
    /// <summary>Newtonsoft.Json helpers with one shared set of settings (also handed to Flurl).</summary>
    public static class Extension
    {
        /// <summary>
        /// Shared settings: unknown members are ignored, and collections that a constructor
        /// already fills are replaced rather than appended to (so a copy equals its source).
        /// </summary>
        public static JsonSerializerSettings JsonSettings { get; } = new JsonSerializerSettings
        {
            MissingMemberHandling = MissingMemberHandling.Ignore,
            ObjectCreationHandling = ObjectCreationHandling.Replace,
        };

        public static string SerializeObject(this object value)
        {
            return JsonConvert.SerializeObject(value, JsonSettings);
        }

        /// <summary>Default (null for classes) for null or empty text.</summary>
        public static T DeserializeObject<T>(this string json)
        {
            if (string.IsNullOrEmpty(json)) return default;
            return JsonConvert.DeserializeObject<T>(json, JsonSettings);
        }

        /// <summary>Copy through a JSON round trip (members JSON skips are not copied).</summary>
        public static T DeepCopy<T>(this T value)
        {
            if (value == null) return default;
            return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(value, JsonSettings), JsonSettings);
        }
    }
}
