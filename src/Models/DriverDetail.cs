using Newtonsoft.Json;

namespace PrinterAutoInstaller.Models
{
    /// <summary>
    /// One driver the server sends for a queue kind: the name as written in the INF, where to
    /// fetch the package, which INF inside it to use, and what the download must match.
    /// </summary>
    public class DriverDetail
    {
        [JsonProperty("driver_name")]
        public string DriverName { get; set; }

        [JsonProperty("download_url")]
        public string DownloadUrl { get; set; }

        [JsonProperty("inf_path")]
        public string InfPath { get; set; }

        [JsonProperty("version")]
        public string Version { get; set; }

        [JsonProperty("size")]
        public long Size { get; set; }

        [JsonProperty("sha256")]
        public string Sha256 { get; set; }
    }
}
