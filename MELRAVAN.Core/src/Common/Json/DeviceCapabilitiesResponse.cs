/*
 * Holds the capability names read from the JSON "capabilities" array; stays null when that key is
 * absent.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
namespace MELRAVAN.Common.Json
{
    public class DeviceCapabilitiesResponse
    {
        [JsonProperty("capabilities")]
        public List<string> Capabilities { get; set; }
    }
}
