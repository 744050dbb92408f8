/*
 * Carries one model record from server JSON, binding the lowercase keys id, name, type and
 * keywords to string properties.
 */
using System;
using Newtonsoft.Json;

namespace PrinterAutoInstaller.Models
{
    /// <summary>
    /// 서버에서 받는 모델 정보
    /// </summary>
    public class ModelInfo
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }

        /// <summary>
        /// Keywords is held as one string, not a list.
        /// </summary>
        [JsonProperty("keywords")]
        public string Keywords { get; set; }
    }
}
