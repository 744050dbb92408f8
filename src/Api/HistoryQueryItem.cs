using Newtonsoft.Json;

namespace PrinterAutoInstaller.Api
{
    // 설치 이력 조회에 보내는 프린터 하나(시리얼, 지금 주소, 모델, MAC).
    public class HistoryQueryItem
    {
        [JsonProperty("serial")]
        public string Serial { get; set; }

        [JsonProperty("ip")]
        public string Ip { get; set; }

        [JsonProperty("model")]
        public string Model { get; set; }

        [JsonProperty("mac")]
        public string Mac { get; set; }
    }
}
