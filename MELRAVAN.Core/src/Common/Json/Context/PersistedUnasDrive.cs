/*
 * Serializable drive setting with a drive id that defaults to empty, an enabled flag and an
 * optional pinned letter.
 */
using Newtonsoft.Json;

namespace MELRAVAN.Common.Json.Context
{
    public class PersistedUnasDrive
    {
        [JsonProperty("drive_id")]
        public string DriveId { get; set; } = string.Empty;

        [JsonProperty("enabled")]
        public bool Enabled { get; set; }

        [JsonProperty("pinned_letter")]
        public string PinnedLetter { get; set; }
    }
}
