/*
 * Serializable site record that holds its id, which defaults to empty, and its list of drive
 * settings.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace MELRAVAN.Common.Json.Context
{
    public class PersistedUnasSite
    {
        [JsonProperty("site_id")]
        public string SiteId { get; set; } = string.Empty;

        [JsonProperty("drives")]
        public List<PersistedUnasDrive> Drives
        {
            get => _drives;
            // A null assignment, including an explicit JSON null, is replaced by an empty list, so
            // Drives never reads null.
            set => _drives = value ?? new List<PersistedUnasDrive>();
        }

        private List<PersistedUnasDrive> _drives = new List<PersistedUnasDrive>();
    }
}
