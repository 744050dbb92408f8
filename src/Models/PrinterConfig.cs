/*
 * Defines the JSON-mapped server payloads for driver lookup, shared configuration search and save,
 * and model requests, plus the per-printer install settings the installer works from.
 * SharedPrinterConfig.ToPrinterConfig turns a shared record into a PrinterConfig, filling blank
 * strings with defaults and copying the purpose list. PrinterConfig derives printer names from
 * model, manufacturer and the IP or USB port, and sets color, black-and-white and fax choices from
 * a server type token, using a manufacturer alias table that its static naming helpers share.
 * PrinterInfo carries detection results, and the key classes map stored tray, media and paper
 * tokens to Korean display labels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace PrinterAutoInstaller.Models
{
    /// <summary>
    /// Driver lookup result for one manufacturer and model, read from snake_case server keys;
    /// Drivers holds the per-queue details and the remaining flags come straight from the response.
    /// </summary>
    public class DriverResponse
    {
        [JsonProperty("success")]
        public bool Success { get; set; }

        [JsonProperty("manufacturer")]
        public string Manufacturer { get; set; }

        [JsonProperty("model")]
        public string Model { get; set; }

        [JsonProperty("driver_type")]
        public string DriverType { get; set; }

        [JsonProperty("drivers")]
        public DriverCollection Drivers { get; set; }

        [JsonProperty("supports_duplex")]
        public bool SupportsDuplex { get; set; }

        [JsonProperty("default_duplex")]
        public string DefaultDuplex { get; set; }

        [JsonProperty("ipp_print")]
        public bool IppPrint { get; set; }

        // 서버 SNMP bidi 양방향 조회 결과
        [JsonProperty("snmp_bidi")]
        public bool SnmpBidi { get; set; }

        // 설치 시 신뢰 확인 표시 여부
        [JsonProperty("trust_prompt")]
        public bool TrustPrompt { get; set; }
    }

    /// <summary>
    /// Progress payload for one printer within a multi-printer install; TotalSteps starts at 9
    /// unless the sender sets another value.
    /// </summary>
    public class InstallProgressEventArgs : System.EventArgs
    {
        public int PrinterIndex { get; set; }
        public int TotalPrinters { get; set; }
        public int CurrentStep { get; set; }
        public int TotalSteps { get; set; } = 9;
        public string StepName { get; set; }
        public string Detail { get; set; }
        public int StepProgress { get; set; }
        public System.DateTime Timestamp { get; set; }
        public bool IsWarning { get; set; }
    }

    /// <summary>
    /// One saved shared configuration found by search, identified by company, business number,
    /// phone and management code; its Printers entries become install settings through
    /// SharedPrinterConfig.ToPrinterConfig.
    /// </summary>
    public class ConfigSearchResult
    {
        [JsonProperty("companyName")]
        public string CompanyName { get; set; }

        [JsonProperty("bizNumber")]
        public string BizNumber { get; set; }

        [JsonProperty("phone")]
        public string Phone { get; set; }
        
        [JsonProperty("mgmtCode")]
        public string MgmtCode { get; set; }

        [JsonProperty("printerCount")]
        public int PrinterCount { get; set; }

        [JsonProperty("updatedAt")]
        public string UpdatedAt { get; set; }

        [JsonProperty("printers")]
        public List<SharedPrinterConfig> Printers { get; set; }
    }

    public class ConfigSaveResponse : IApiResponse
    {
        [JsonProperty("success")]
        public bool Success { get; set; }

        [JsonProperty("bizNumber")]
        public string BizNumber { get; set; }

        [JsonProperty("companyName")]
        public string CompanyName { get; set; }

        /// <summary>
        /// PrinterCount is read from the wire key count, not printerCount as in ConfigSearchResult,
        /// so the two classes keep separate mappings.
        /// </summary>
        [JsonProperty("count")]
        public int PrinterCount { get; set; }

        [JsonProperty("isUpdate")]
        public bool IsUpdate { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }
    }

    /// <summary>
    /// Reply to a model request; Duplicated and EmailSaved are reported as flags separate from
    /// Success.
    /// </summary>
    public class ModelRequestResponse
    {
        [JsonProperty("success")]
        public bool Success { get; set; }

        [JsonProperty("duplicated")]
        public bool Duplicated { get; set; }

        [JsonProperty("emailSaved")]
        public bool EmailSaved { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }
    }

    /// <summary>
    /// Wire form of one printer inside a shared configuration; its option strings may arrive blank
    /// and are only defaulted when ToPrinterConfig converts them.
    /// </summary>
    public class SharedPrinterConfig
    {
        [JsonProperty("ip")]
        public string IP { get; set; }

        [JsonProperty("manufacturer")]
        public string Manufacturer { get; set; }

        [JsonProperty("model")]
        public string Model { get; set; }

        [JsonProperty("printerName")]
        public string PrinterName { get; set; }

        [JsonProperty("installColor")]
        public bool InstallColor { get; set; }

        [JsonProperty("installBW")]
        public bool InstallBW { get; set; }

        [JsonProperty("installFax")]
        public bool InstallFax { get; set; }

        [JsonProperty("installScan")]
        public bool InstallScan { get; set; }

        [JsonProperty("scanAvailable")]
        public bool ScanAvailable { get; set; }

        [JsonProperty("scanType")]
        public string ScanType { get; set; }

        [JsonProperty("scanProgram")]
        public string ScanProgram { get; set; }

        [JsonProperty("defaultPrinter")]
        public string DefaultPrinter { get; set; }

        [JsonProperty("colorDuplex")]
        public string ColorDuplex { get; set; }

        [JsonProperty("bwDuplex")]
        public string BWDuplex { get; set; }

        [JsonProperty("installLabel")]
        public bool InstallLabel { get; set; }

        // 한 IP → 여러 출력 목적(InstallHistory 재생과 동일, wire 키 유지).
        [JsonProperty("purposes")]
        public List<PurposePrinter> Purposes { get; set; }

        [JsonProperty("colorTray")]
        public string ColorTray { get; set; }

        [JsonProperty("bwTray")]
        public string BwTray { get; set; }

        /// <summary>
        /// Builds a fresh PrinterConfig: blank scan program, duplex and tray strings take the
        /// PrinterConfig defaults, and a blank DefaultPrinter takes defaultPrinterFallback, which
        /// replaces the constructor's bw because the object initializer runs after the constructor.
        /// For example an empty DefaultPrinter with the default argument gives none, while color is
        /// kept. PrinterName passes through the sanitizing setter, and Connection is not copied, so
        /// the result is always a network printer.
        /// </summary>
        public PrinterConfig ToPrinterConfig(string defaultPrinterFallback = "none")
        {
            return new PrinterConfig
            {
                IP = IP,
                Manufacturer = Manufacturer,
                Model = Model,
                PrinterName = PrinterName,
                InstallColor = InstallColor,
                InstallBW = InstallBW,
                InstallFax = InstallFax,
                InstallScan = InstallScan,
                ScanAvailable = ScanAvailable,
                ScanType = ScanType,
                ScanProgram = string.IsNullOrEmpty(ScanProgram) ? "melvato" : ScanProgram,
                DefaultPrinter = string.IsNullOrEmpty(DefaultPrinter) ? defaultPrinterFallback : DefaultPrinter,
                ColorDuplex = string.IsNullOrEmpty(ColorDuplex) ? "single" : ColorDuplex,
                BWDuplex = string.IsNullOrEmpty(BWDuplex) ? "single" : BWDuplex,
                InstallLabel = InstallLabel,
                ColorTray = string.IsNullOrEmpty(ColorTray) ? "auto" : ColorTray,
                BwTray = string.IsNullOrEmpty(BwTray) ? "auto" : BwTray,
                // 목적 목록도 복사 — 공유 원본과 분리하고 Results 는 걷어낸다.
                Purposes = PurposePrinter.CopyWithoutResults(Purposes)
            };
        }
    }

    /// <summary>
    /// Mutable install settings for one printer, keyed by IP for network devices or by USB port
    /// name; option strings are tokens such as single, auto, bw or color rather than display text.
    /// </summary>
    public class PrinterConfig
    {
        private string _printerName;
        public string IP { get; set; }
        public string Manufacturer { get; set; }
        public string Model { get; set; }
        /// <summary>
        /// Every assignment goes through SanitizePrinterName, so the stored name has no text after
        /// a semicolon and no commas or slashes, and null stays null.
        /// </summary>
        public string PrinterName 
        { 
            get => _printerName; 
            set => _printerName = SanitizePrinterName(value);
        }

        public bool InstallColor { get; set; } = true; // 컬러 프린터 설치 여부
        public bool InstallBW { get; set; } = true;    // 흑백 프린터 설치 여부
        public bool InstallFax { get; set; } = true;   // 팩스 드라이버 설치 여부 (복합기)

        // 스캔 설치 여부
        public bool InstallScan { get; set; } = false;
        /// <summary>
        /// ScanAvailable is kept apart from InstallScan; ApplyUsbDefaults clears both.
        /// </summary>
        public bool ScanAvailable { get; set; } = false;
        public string ScanType { get; set; } = null;    // SMB, FTP, Email
        public string ScanProgram { get; set; } = "melvato";
        /// <summary>
        /// This none is only the initializer value; the constructor below replaces it with bw, so a
        /// new PrinterConfig starts with bw unless a caller or ToPrinterConfig sets it again.
        /// </summary>
        public string DefaultPrinter { get; set; } = "none";
        public string ColorDuplex { get; set; } = "single";
        public string BWDuplex { get; set; } = "single";
        public string ColorTray { get; set; } = "auto";
        public string BwTray { get; set; } = "auto";
        public bool InstallLabel { get; set; } = false;
        // 출력 목적이 설치 이력에서 온 것인지 표시
        public bool PurposesFromHistory { get; set; } = false;

        public PrinterConfig()
        {
            DefaultPrinter = "bw";
        }

        // 구버전 데이터의 라벨 표지(InstallLabel=true)를 별도 '라벨' 목적으로 승격한다. 멱등.
        public void NormalizeLegacyLabel()
        {
            // A null list is replaced first so the lookup and Add below cannot throw on it.
            if (Purposes == null) Purposes = new List<PurposePrinter>();
            // An existing label purpose wins: the flag is set to match and nothing is added, which
            // is what makes repeated calls harmless.
            if (Purposes.Any(p => p != null && p.Suffix == "라벨"))
            {
                InstallLabel = true;
                return; // 이미 별도 목적
            }
            if (InstallLabel)
            {
                // Only a black-and-white-only printer (color off, black-and-white on) gets a
                // laser_bw label purpose; every other combination, including both off, gets
                // laser_color.
                var bw_only = (!InstallColor && InstallBW);
                var purposeName = bw_only ? "laser_bw" : "laser_color";
                Purposes.Add(PurposePrinter.QuickAdd("라벨", purposeName));
            }
        }

        /// <summary>
        /// Starts empty but may be assigned null; NormalizeLegacyLabel restores an empty list in
        /// that case.
        /// </summary>
        public List<PurposePrinter> Purposes { get; set; } = new List<PurposePrinter>();

        public DriverResponse DriverInfo { get; set; }
        
        // SNMP 검증 정보
        public string SerialNumber { get; set; }     // 일련번호
        public string ReportedModel { get; set; }    // 실제 장비가 보고하는 모델명
        public string MacAddress { get; set; }       // MAC 주소

        // 연결 종류 — "network"(TCP/IP, IP 기준) | "usb"(로컬 USB 포트, PortName 기준).
        public string Connection { get; set; } = "network";

        public bool IsUsb => Connection == "usb";

        public string PortName { get; set; }

        // USB 대수 순번: 2 이상이면 이름 뒤에 순번을 붙인다.
        public int UsbOrdinal { get; set; } = 0;

        /// <summary>
        /// Identifies the printer in collections: the IP for network printers and USB: plus
        /// PortName for USB, so two USB printers need distinct port names to stay apart.
        /// DisplayAddress here gives the same text, unlike PrinterInfo, which shows only USB.
        /// </summary>
        public string Key => IsUsb ? "USB:" + PortName : IP;
        public string DisplayAddress => IsUsb ? "USB:" + PortName : IP;

        // USB 는 팩스/스캔 미해당
        public void ApplyUsbDefaults()
        {
            InstallFax = false;
            InstallScan = false;
            ScanAvailable = false;
        }

        // 이름 규칙: 모델명 + "_" + IP 끝자리, USB 는 모델명 + "_USB"(대수 2+ 는 순번).
        public string GeneratePrinterName()
        {
            // The suffix stays empty unless IP has exactly four dot-separated parts, so a missing
            // or malformed IP gives a network name ending in a bare underscore; an IP whose last
            // part is 25 gives the suffix 25.
            string ip_suffix = "";
            if (!string.IsNullOrEmpty(IP))
            {
                var ipParts = IP.Split('.');
                if (ipParts.Length == 4) ip_suffix = ipParts[3];
            }

            string model = Model ?? "Printer";
            // Remove firmware version suffix (e.g. "CF3445A 3000.009.04" -> "CF3445A")
            model = Regex.Replace(model, @"\s+\d+(\.\d+)+$", "");

            // The short form is tried first on the sanitized model; when it finds a token with a
            // digit it decides the whole name and the prefix rules below are skipped. For example
            // Canon with iR-ADV C5535 III on an IP ending in 25 gives C5535 III_25.
            string shortName = ShortModelName(SanitizePrinterName(model), Manufacturer);
            if (shortName != null)
            {
                // USB names take no IP part; UsbOrdinal 0 or 1 adds nothing and 2 gives _USB2, so
                // the first USB unit keeps the plain name.
                if (IsUsb) return shortName + "_USB" + (UsbOrdinal > 1 ? UsbOrdinal.ToString() : "");
                return shortName + "_" + ip_suffix;
            }

            // Fallback for models with no digit: an HP model is made to start with HP, for example
            // LaserJet Pro becomes HP LaserJet Pro, while other manufacturers have their own name
            // or a non-empty alias stripped from the front. The HP test here is an exact
            // case-insensitive match, unlike the substring test in IsMfpModel.
            if (!string.IsNullOrEmpty(Manufacturer) && Manufacturer.Equals("HP", StringComparison.OrdinalIgnoreCase))
            {
                if (!model.StartsWith("HP", StringComparison.OrdinalIgnoreCase))
                    model = "HP " + model;
            }
            else if (!string.IsNullOrEmpty(Manufacturer))
            {
                // Remove manufacturer prefix to avoid duplication
                if (model.StartsWith(Manufacturer + " ", StringComparison.OrdinalIgnoreCase))
                    model = model.Substring(Manufacturer.Length + 1);
                else if (
                        ManufacturerAliases.TryGetValue(Manufacturer, out var alias) &&
                        !string.IsNullOrEmpty(alias) &&
                        model.StartsWith(alias + " ", StringComparison.OrdinalIgnoreCase)
                    )
                    model = model.Substring(alias.Length + 1);
            }

            // Sanitizing again cleans what the prefix steps left, since the model here is the
            // unsanitized text after firmware stripping.
            model = SanitizePrinterName(model);

            if (IsUsb) return model + "_USB" + (UsbOrdinal > 1 ? UsbOrdinal.ToString() : "");

            return model + "_" + ip_suffix;
        }

        // 주력 모델명: 숫자가 든 첫 토큰을 주력으로 삼고, 바로 뒤 II/III/IV 는 유지한다.
        // 캐논은 앞 변종 접두를 걷어낸다. 주력이 숫자로 시작하면 브랜드를 앞에 붙인다.
        // 숫자 토큰이 없으면 null(호출부가 기존 이름 규칙으로 폴백).
        public static string ShortModelName(string model, string manufacturer)
        {
            // Null or empty input returns null, the same signal as finding no digit token.
            if (string.IsNullOrEmpty(model)) return null;

            // Empty entries are dropped, so repeated spaces are harmless; only the first token
            // containing any digit becomes the core, and tokens before it are discarded.
            var tokens = model.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            int coreIndex = -1;
            for (int i = 0; i < tokens.Length; i++)
            {
                if (tokens[i].Any(char.IsDigit))
                {
                    coreIndex = i;
                    break;
                }
            }
            if (coreIndex < 0) return null;

            string core = tokens[coreIndex];
            // For Canon, the first pattern strips a leading iR or iR-, ADV and DX only when a
            // digit, optionally after C, follows, so iRADV4545 becomes 4545 and iR-ADVC5535
            // becomes C5535. The second splits off a roman numeral stuck to the number, so 4525III
            // becomes 4525 III; unlike the first, it is case-sensitive.
            if (IsCanon(manufacturer))
            {
                core = Regex.Replace(core, @"^(iR-?)?(ADV)?(DX)?(?=C?\d)", "", RegexOptions.IgnoreCase);
                core = Regex.Replace(core, @"(\d[a-z]*)(III|II|IV)$", "$1 $2");
            }

            // A following II, III or IV token is kept; any other later token is dropped, so bizhub
            // C258 Series gives C258.
            if (coreIndex + 1 < tokens.Length && Regex.IsMatch(tokens[coreIndex + 1], "^(II|III|IV)$"))
                core = core + " " + tokens[coreIndex + 1];

            // A brand is added only when the core starts with a digit; for example manufacturer
            // 미놀타 with bizhub 4752 gives MINOLTA 4752, while a Hangul name with no alias gets no
            // brand and stays 4752.
            if (char.IsDigit(core[0]))
            {
                string brand = BrandForName(manufacturer);
                if (!string.IsNullOrEmpty(brand)) core = brand + " " + core;
            }
            return core;
        }

        private static bool IsCanon(string manufacturer)
        {
            // Trims and accepts Canon in any case or the Korean spelling; no other form counts as
            // Canon.
            string m = (manufacturer ?? "").Trim();
            return m.Equals("Canon", StringComparison.OrdinalIgnoreCase) || m == "캐논";
        }

        // 이름에 붙일 브랜드: 별칭을 거친 뒤 영문으로 시작하는 표기만 사용, 그 외는 빈 문자열.
        private static string BrandForName(string manufacturer)
        {
            if (string.IsNullOrWhiteSpace(manufacturer)) return "";
            string m = manufacturer.Trim();
            // A matched alias replaces the name, so aliases mapped to an empty string yield no
            // brand.
            if (ManufacturerAliases.TryGetValue(m, out var alias)) m = alias ?? "";
            // Only names starting with a Latin letter and made of letters, digits, spaces and
            // hyphens pass, so Samsung stays Samsung while a Hangul name with no alias returns
            // empty.
            if (!Regex.IsMatch(m, @"^[A-Za-z][A-Za-z0-9 \-]*$"))
                return "";
            return m;
        }

        /// <summary>
        /// Keeps only the text before the first semicolon unless it is at position 0, then turns
        /// commas, backslashes, slashes and any remaining semicolons into spaces and collapses
        /// whitespace. For example HP A/B,C;rev gives HP A B C, and null or empty comes back
        /// unchanged.
        /// </summary>
        public static string SanitizePrinterName(string name)
        {
            if (string.IsNullOrEmpty(name)) return name;
            int si = name.IndexOf(';');
            if (si > 0) name = name.Substring(0, si);
            name = name.Replace(',', ' ').Replace('\\', ' ').Replace('/', ' ').Replace(';', ' ');
            name = Regex.Replace(name, @"\s+", " ").Trim();
            return name;
        }

        // Apply printer-type defaults. `type` is server classification token (laser_color/laser_bw/inkjet[_color]).
        public void ApplyTypeDefaults(string type)
        {
            // Every branch overwrites all four choices: empty or unrecognised tokens install
            // color, black-and-white and fax with bw as default, the inkjet tokens install only
            // color with color as default, and laser_bw only black-and-white.
            if (string.IsNullOrEmpty(type))
            {
                InstallColor = true;
                InstallBW = true;
                InstallFax = true;
                DefaultPrinter = "bw";
                return;
            }
            switch (type)
            {
                case "inkjet":
                case "inkjet_color":
                    InstallColor = true;
                    InstallBW = false;
                    InstallFax = false;
                    DefaultPrinter = "color";
                    break;
                case "laser_bw":
                    InstallColor = false;
                    InstallBW = true;
                    InstallFax = false;
                    DefaultPrinter = "bw";
                    break;
                // Fax reads Manufacturer and Model as they are at call time, so they must be
                // assigned first; for example HP with LaserJet M479FDW turns fax on.
                case "laser_color":
                    InstallColor = true;
                    InstallBW = true;
                    // FAX 는 복합기 모델일 때만.
                    InstallFax = IsMfpModel(Manufacturer, Model);
                    DefaultPrinter = "bw";
                    break;
                default:
                    InstallColor = true;
                    InstallBW = true;
                    InstallFax = true;
                    DefaultPrinter = "bw";
                    break;
            }
        }

        // Detect MFP (multi-function) models so FAX driver is installed for them.
        public static bool IsMfpModel(string manufacturer, string model)
        {
            // Both inputs are upper-cased and null becomes empty, so every check below is a
            // case-insensitive substring test, and one manufacturer string can reach more than one
            // brand block.
            string m = (model ?? "").ToUpperInvariant();
            string mfr = (manufacturer ?? "").ToUpperInvariant();

            // Generic signal
            if (m.Contains("MFP") || m.Contains("복합기")) return true;

            // HP: MFP printers typically have suffix letters F/FDW/FDN/FW after product number
            if (mfr.Contains("HP"))
            {
                // Any of these substrings or a trailing F is enough, so LaserJet M479FDW counts as
                // MFP.
                if (m.Contains("FDW") || m.Contains("FDN") || m.Contains("FW") ||
                    m.EndsWith("F") || m.Contains("MFP"))
                    return true;
            }

            // Ricoh: IM/MP/MPC series are MFP-only
            if (mfr.Contains("RICOH"))
            {
                // IM and MP need a following space, so IM C3000 matches; MPC matches without one.
                if (m.Contains("IM ") || m.Contains("MP ") || m.Contains("MPC")) return true;
            }

            // Konica Minolta: bizhub series are MFPs
            if (mfr.Contains("KONICA") || mfr.Contains("MINOLTA"))
            {
                if (m.Contains("BIZHUB")) return true;
            }

            // Canon: imageRUNNER / iR / MF series
            if (mfr.Contains("CANON"))
            {
                // IR matches anywhere in the upper-cased model, so both iR-ADV C5535 and
                // imageRUNNER count.
                if (m.Contains("IMAGERUNNER") || m.Contains("IR") || m.Contains("MF")) return true;
            }

            // Kyocera: ECOSYS M / TASKalfa are MFPs
            if (mfr.Contains("KYOCERA"))
            {
                if (m.Contains("ECOSYS M") || m.Contains("TASKALFA")) return true;
            }

            // Brother: MFC series
            if (mfr.Contains("BROTHER"))
            {
                if (m.Contains("MFC")) return true;
            }

            // Epson: L15160 / L15150 / WF- series
            if (mfr.Contains("EPSON"))
            {
                if (m.Contains("L15160") || m.Contains("L15150") || m.Contains("WF-")) return true;
            }

            // No generic or brand signal, including an empty model, means not MFP, which leaves
            // fax off for laser_color.
            return false;
        }

        // 한글/영문 변형 동일 취급.
        private static readonly System.Collections.Generic.Dictionary<string, string> ManufacturerAliases =
            new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
            {
                { "미놀타",       "MINOLTA" },
                { "Minolta",      "MINOLTA" },
                { "삼성",         "Samsung" },
                { "Samsung",      "Samsung" },
                { "solrilio",      "" },
                { "MelvaTo",      "" },
                { "신도",          "SINDOH" },
                { "Sindoh",        "SINDOH" },
            };
    }

    /// <summary>
    /// Detection result for one device; unlike PrinterConfig, its Key falls back to DeviceId when a
    /// USB PortName is null, and DisplayAddress shows only USB without the port.
    /// </summary>
    public class PrinterInfo
    {
        public string IP { get; set; }
        public string Connection { get; set; } = "network";
        public bool IsUsb => Connection == "usb";
        public string PortName { get; set; }
        public string DeviceId { get; set; }
        public int UsbOrdinal { get; set; }
        public string Key => IsUsb ? "USB:" + (PortName ?? DeviceId) : IP;
        public string DisplayAddress => IsUsb ? "USB" : IP;
        public string Manufacturer { get; set; }
        public string Model { get; set; }
        public string Type { get; set; }
        public string Status { get; set; }
        public bool IsConfigured { get; set; }
        
        // SNMP 검증 정보
        public string SerialNumber { get; set; }      // 일련번호
        public string SysDescription { get; set; }    // 시스템 설명
        public string SnmpModel { get; set; }         // prtGeneralModel 또는 sysDescription에서 추출한 모델명
        public string MacAddress { get; set; }        // MAC 주소
        
        public string DisplayType
        {
            get
            {
                // Empty or null Type shows the unknown label; anything else goes through
                // TypeToDisplay, which returns tokens it does not know unchanged and null as an
                // empty string.
                if (!string.IsNullOrEmpty(Type))
                    return TypeToDisplay(Type);
                return "알 수 없음";
            }
        }

        // 출력 형식 토큰(server classification)을 사람이 읽는 라벨로
        public static string TypeToDisplay(string type)
        {
            switch (type)
            {
                case "laser_bw":    return "흑백 레이저";
                case "laser_color":  return "컬러 레이저";
                case "inkjet":       // back-compat
                case "inkjet_color": return "컬러 잉크젯";
                default:           return type ?? "";
            }
        }

        public string ConfigStatusText
        {
            get
            {
                // Only two states come from IsConfigured: not configured or done.
                if (!IsConfigured) return "미설정";
                return "완료";
            }
        }
    }

    // 트레이(급지방향) 콤보 라벨 — json tray 필드값 그대로.
    public static class TrayKeys
    {
        public const string Auto = "auto";
        public const string Tray1 = "tray1";
        public const string Tray2 = "tray2";
        public const string Tray3 = "tray3";
        public const string Tray4 = "tray4";
        public const string Rear = "rear";
        public const string Manual = "manual";

        /// <summary>
        /// Matching is exact and case-sensitive; any other key, including null, comes back as is.
        /// </summary>
        public static string Label(string key)
        {
            switch (key)
            {
                case Auto: return "자동 선택";
                case Tray1: return "1단";
                case Tray2: return "2단";
                case Tray3: return "3단";
                case Tray4: return "4단";
                case Rear: return "후면 급지";
                case Manual: return "수동 급지";
                default: return key;
            }
        }
    }

    // 용지 종류 콤보 라벨 — json media 필드값 그대로.
    public static class MediaKeys
    {
        public const string Plain = "plain";
        public const string Thick = "thick";
        public const string LabelStock = "label";
        public const string Envelope = "envelope";
        public const string Glossy = "glossy";
        public const string Preprinted = "preprinted";

        /// <summary>
        /// Same pass-through rule as TrayKeys.Label: an unknown or differently cased key is
        /// returned unchanged.
        /// </summary>
        public static string Label(string key)
        {
            switch (key)
            {
                case Plain: return "일반 용지";
                case Thick: return "두꺼운 용지";
                case LabelStock: return "라벨";
                case Envelope: return "봉투";
                case Glossy: return "광택지";
                case Preprinted: return "양식지";
                default: return key;
            }
        }
    }

    // 용지규격 토큰과 한글 라벨. "keep"=변경 안 함.
    public static class PaperKeys
    {
        public const string Keep = "keep";          // = 그대로(변경 안 함)
        public const string A4 = "a4";
        public const string A3 = "a3";
        public const string B4 = "b4";
        public const string B5 = "b5";
        public const string A5 = "a5";
        public const string Letter = "letter";      // 레터(8.5×11)
        public const string Envelope = "envelope";
        public const string Postcard = "postcard";

        /// <summary>
        /// Known lists every accepted token, so a new constant must be added here too or Normalize
        /// will turn it into keep.
        /// </summary>
        private static readonly string[] Known = { Keep, A4, A3, B4, B5, A5, Letter, Envelope, Postcard };

        public static bool IsKeep(string key)
        {
            // Null and empty count as keep, matching what Normalize returns for them.
            return string.IsNullOrEmpty(key) || key == Keep;
        }

        // 공백·대소문자를 정리하고, 알 수 없는 값은 keep 으로 접는다.
        public static string Normalize(string key)
        {
            // For example " A4 " becomes a4, while null, empty or tabloid becomes keep.
            string k = (key ?? "").Trim().ToLowerInvariant();
            return System.Array.IndexOf(Known, k) >= 0 ? k : Keep;
        }

        public static string Label(string key)
        {
            // Expects a normalized token: A4 in upper case reaches the default branch and is
            // returned unchanged.
            switch (key)
            {
                case Keep: return "그대로";
                case A4: return "A4";
                case A3: return "A3";
                case B4: return "B4";
                case B5: return "B5";
                case A5: return "A5";
                case Letter: return "레터";
                case Envelope: return "봉투";
                case Postcard: return "엽서";
                default: return key;
            }
        }
    }
}
