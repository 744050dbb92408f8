/*
 * Groups the color, black-and-white and fax driver details that a driver lookup response carries
 * under its drivers key.
 */
using Newtonsoft.Json;

namespace PrinterAutoInstaller.Models
{
    public class DriverCollection
    {
        [JsonProperty("color")]
        public DriverDetail Color { get; set; }

        [JsonProperty("bw")]
        public DriverDetail Bw { get; set; }

        [JsonProperty("fax")]
        public DriverDetail Fax { get; set; }
    }
}
