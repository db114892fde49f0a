/*
 * Deserialization targets for two firmware lookup responses. FirmwareLatestResponse nests a list
 * under "_embedded", and its Fetch helpers read only the first list entry. GrayUpdateResponse is a
 * flat record.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace MELRAVAN.Common.Json
{
    public class FirmwareLatestResponse
    {
        [JsonProperty("_embedded")]
        public EmbeddedFirmware Embedded;

        public class EmbeddedFirmware
        {
            [JsonProperty("firmware")]
            public List<FirmwareData> Firmware;
        }
        public class FirmwareData
        {
            [JsonProperty("_links")]
            public LinkBlock Links;

            [JsonProperty("channel")]
            public string Channel;

            [JsonProperty("platform")]
            public string Platform;

            [JsonProperty("product")]
            public string Product;

            [JsonProperty("version")]
            public string Version;

            [JsonProperty("file_size")]
            public long FileSize;

            [JsonProperty("sha256_checksum")]
            public string Sha256Checksum;
        }
        public class LinkBlock
        {
            [JsonProperty("data")]
            public DataLink Data;

            public class DataLink
            {
                [JsonProperty("href")]
                public string Href;
            }
        }
        /// <summary>
        /// A null list and an empty list both give null here, so every Fetch method returns null
        /// instead of throwing.
        /// </summary>
        private FirmwareData First => Embedded?.Firmware is { Count: > 0 } ? Embedded.Firmware[0] : null;
        public string FetchChecksum() => First?.Sha256Checksum;
        public long? FetchFileSize() => First?.FileSize;
        public string FetchDownloadLink() => First?.Links?.Data?.Href;
        public string FetchVersion() => First?.Version?.TrimStart('v')?.Replace('+', '.')?.Replace('-', '.');
        /// <summary>
        /// A null Firmware list makes the lifted comparison false, so a valid response needs at
        /// least one entry and a first entry whose normalized version is non-empty.
        /// </summary>
        public bool IsValid() => Embedded?.Firmware?.Count >= 1 && !string.IsNullOrEmpty(FetchVersion());
    }
    public class GrayUpdateResponse
    {
        [JsonProperty("channel")]
        public string Channel;

        /// <summary>
        /// This response's file size is a string, while FirmwareData.FileSize is a long.
        /// </summary>
        [JsonProperty("file_size")]
        public string FileSize;

        [JsonProperty("link")]
        public string Link;

        [JsonProperty("md5")]
        public string Md5;

        [JsonProperty("name")]
        public string Name;

        [JsonProperty("platform")]
        public string Platform;

        [JsonProperty("product")]
        public string Product;

        [JsonProperty("sha256_checksum")]
        public string Checksum;

        [JsonProperty("updated")]
        public string Updated;

        [JsonProperty("version")]
        public string Version;

        /// <summary>
        /// Only '+' is replaced here, so "v1.2+3" gives "1.2.3" but "v1.2-3" keeps its hyphen; a
        /// null Version throws when this is read.
        /// </summary>
        [JsonIgnore]
        public string VersionString => Version.TrimStart('v').Replace('+', '.');
    }
}
