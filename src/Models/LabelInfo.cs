using Newtonsoft.Json;

namespace PrinterAutoInstaller.Models
{
    // 서버가 만든 라벨 하나: 코드, 주소 토큰(/i/<토큰>), 붙일 프린터.
    public class LabelInfo
    {
        [JsonProperty("code")]
        public string Code { get; set; }

        [JsonProperty("token")]
        public string Token { get; set; }

        [JsonProperty("ip")]
        public string IP { get; set; }

        [JsonProperty("manufacturer")]
        public string Manufacturer { get; set; }

        [JsonProperty("model")]
        public string Model { get; set; }

        [JsonProperty("printerName")]
        public string PrinterName { get; set; }
    }
}
