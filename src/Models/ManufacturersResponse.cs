/*
 * Maps a JSON reply through Newtonsoft.Json attributes into a success flag and a list of
 * manufacturer names.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace PrinterAutoInstaller.Models
{
    public class ManufacturersResponse
    {
        [JsonProperty("success")]
        public bool Success { get; set; }

        [JsonProperty("manufacturers")]
        public List<string> Manufacturers { get; set; }
    }
}
