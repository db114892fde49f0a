/*
 * Latitude and longitude as doubles, mapped to lowercase JSON keys of the same names.
 */
using Newtonsoft.Json;

namespace MELRAVAN.Common.Json
{
    public class LocationData
    {
        [JsonProperty("latitude")]
        public double Latitude { get; set; }

        [JsonProperty("longitude")]
        public double Longitude { get; set; }
    }
}
