/*
 * Stores one successful install as JSON under short camel-case keys, so the same printer setup can
 * be installed again from history. An entry holds the printer name and whether it was auto-named,
 * which of color, black-and-white, fax, scan and label were installed, the duplex and tray
 * strings, and the list of output purposes.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace PrinterAutoInstaller.Models
{
    // 설치 성공 이력 한 건 — 이력대로 재설치할 때 쓰는 프린터 설정.
    public class InstallHistoryEntry
    {
        [JsonProperty("at")]
        public string At { get; set; }                 // ISO8601

        [JsonProperty("manufacturer")]
        public string Manufacturer { get; set; }

        [JsonProperty("model")]
        public string Model { get; set; }

        [JsonProperty("printerName")]
        public string PrinterName { get; set; }

        [JsonProperty("nameAuto")]
        public bool NameAuto { get; set; }

        [JsonProperty("installColor")]
        public bool InstallColor { get; set; }

        [JsonProperty("installBW")]
        public bool InstallBW { get; set; }

        [JsonProperty("installFax")]
        public bool InstallFax { get; set; }

        [JsonProperty("installScan")]
        public bool InstallScan { get; set; }

        [JsonProperty("scanType")]
        public string ScanType { get; set; }

        [JsonProperty("scanProgram")]
        public string ScanProgram { get; set; }

        /// <summary>
        /// Duplex and tray are kept as separate strings for the color and black-and-white queues,
        /// the same split PrinterConfig uses with its single and auto defaults.
        /// </summary>
        [JsonProperty("colorDuplex")]
        public string ColorDuplex { get; set; }

        [JsonProperty("bwDuplex")]
        public string BwDuplex { get; set; }

        [JsonProperty("colorTray")]
        public string ColorTray { get; set; }

        [JsonProperty("bwTray")]
        public string BwTray { get; set; }

        /// <summary>
        /// This is the older boolean form of a label printer; PrinterConfig.NormalizeLegacyLabel
        /// turns it into a separate purpose, so an entry may carry both the flag and a label
        /// purpose.
        /// </summary>
        [JsonProperty("installLabel")]
        public bool InstallLabel { get; set; }

        // 한 IP → 출력 목적이 여러 개일 수 있다.
        [JsonProperty("purposes")]
        public List<PurposePrinter> Purposes { get; set; }
    }
}
