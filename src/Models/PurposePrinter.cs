using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;

using System;

namespace PrinterAutoInstaller.Models
{
    /// <summary>
    /// 손님 목적(이면지·양식지·라벨·A3·두꺼운 용지…)마다 따로 쓰는 프린터.
    /// 이름 꼬리를 붙여 프린터를 하나 더 만들고, 그 프린터에만 용지 규칙(용지함·용지모양·양면)을 심는다
    /// — 그래서 매일 같은 용지를 쓰면 손님이 한 번도 설정을 안 건드린다(됨 ≠ 좋음).
    /// 결과(Result*)는 프린터를 얻으면 돌아온 실제 값으로 채운다(보이는 정보도 그 값으로).
    /// </summary>
    public class PurposePrinter
    {
        /// <summary>
        /// Suffix is the name tail that tells this purpose printer apart; ValidateSuffix caps it at
        /// MaxSuffixLength after trimming and rejects reserved or duplicate tails, ignoring case.
        /// </summary>
        [JsonProperty("suffix")] public string Suffix { get; set; }
        [JsonProperty("color")] public bool Color { get; set; }
        /// <summary>
        /// Tray is a rule to fall back on when the printer reports nothing better, not a fixed tray
        /// name; "auto" is the default when a row leaves it empty.
        /// </summary>
        [JsonProperty("tray")] public string Tray { get; set; } = "auto";
        [JsonProperty("media")] public string Media { get; set; } = "plain";
        [JsonProperty("paperSize")] public string PaperSize { get; set; } = "keep";
        [JsonProperty("duplex")] public string Duplex { get; set; } = "single";
        /// <summary>
        /// The Result fields are filled after install and are dropped by CopyWithoutResults, so a
        /// reused row never carries stale results into a new install.
        /// </summary>
        [JsonProperty("resultTray")] public string ResultTray { get; set; }
        [JsonProperty("resultMedia")] public string ResultMedia { get; set; }
        [JsonProperty("resultPaper")] public string ResultPaper { get; set; }
        [JsonProperty("resultNote")] public string ResultNote { get; set; }

        /// <summary>
        /// A tail of exactly 10 characters passes and 11 is rejected; the count is taken after
        /// Trim.
        /// </summary>
        public const int MaxSuffixLength = 10;

        /// <summary>라벨 목적 프린터의 이름 꼬리.</summary>
        private const string LabelSuffix = "라벨";

        /// <summary>
        /// 이 목적 프린터가 쓰는 용지 묶음.
        /// 라벨은 언제나 A4(keep 이 아닌 고정값)이고, 나머지는 적어 둔 용지 크기를 고른 값으로 맞춘다.
        /// </summary>
        public static string PaperKeyOf(PurposePrinter p)
        {
            if (p == null) return "keep";
            // A label printer always gets "a4" whatever PaperSize holds, so an edited PaperSize on
            // a label row has no effect here.
            if ((p.Suffix ?? "").Trim() == LabelSuffix) return "a4";
            return PaperKeys.Normalize(p.PaperSize);
        }

        /// <summary>
        /// 빠른 추가 묶음.
        /// 자리(Tray)는 「이 값」이 아니라 값이 아무것도 모를 때 돌릴 규칙이다 — 프린터마다 종이함 이름이 다르니까.
        /// 두꺼운 용지는 잉크젯이면 뒤쪽 급지, 아니면 수동 급지를 쓰고, 라벨은 수동 급지에 A4로 둔다.
        /// </summary>
        public static PurposePrinter QuickAdd(string kind, string printerType)
        {
            var color = printerType != "laser_bw";
            var inkjet = printerType == "inkjet" || printerType == "inkjet_color";
            // Spaces are removed from the tail, so "두꺼운 용지" becomes "두꺼운용지"; the switch below
            // still matches on the unmodified kind.
            var p = new PurposePrinter { Suffix = (kind ?? "").Replace(" ", ""), Color = color, Duplex = "single" };
            switch (kind)
            {
                case "이면지": p.Tray = "tray2"; p.Media = "plain"; break;
                case "양식지": p.Tray = "tray2"; p.Media = "plain"; break;
                // Inkjets take thick paper from the rear feed and other printers take it from the
                // manual feed.
                case "두꺼운 용지": p.Tray = inkjet ? "rear" : "manual"; p.Media = "thick"; break;
                case "라벨": p.Tray = "manual"; p.Media = "label"; p.PaperSize = "a4"; break;
                case "A3": p.Tray = "auto"; p.Media = "plain"; p.PaperSize = "a3"; break;
                case "B4": p.Tray = "auto"; p.Media = "plain"; p.PaperSize = "b4"; break;
                default: p.Tray = "auto"; p.Media = "plain"; break;
            }
            return p;
        }

        /// <summary>
        /// 양식으로 저장된 목적 프린터 행 → 미리보기·설치에 넘길 복사본.
        /// 결과(Result*)는 떼어 내고, 이름 꼬리가 없는 행은 건너뛰며, 빈 값은 기본값으로 채운다.
        /// </summary>
        public static List<PurposePrinter> CopyWithoutResults(IEnumerable<PurposePrinter> rows)
        {
            var outList = new List<PurposePrinter>();
            if (rows == null) return outList;
            foreach (var p in rows)
            {
                // Rows without a tail are skipped because a printer cannot be named from them;
                // null rows are skipped the same way.
                if (p == null || string.IsNullOrEmpty(p.Suffix)) continue;
                outList.Add(new PurposePrinter
                {
                    Suffix = p.Suffix,
                    Tray = string.IsNullOrEmpty(p.Tray) ? "auto" : p.Tray,
                    Media = string.IsNullOrEmpty(p.Media) ? "plain" : p.Media,
                    PaperSize = PaperKeys.Normalize(p.PaperSize),
                    Color = p.Color,
                    Duplex = string.IsNullOrEmpty(p.Duplex) ? "single" : p.Duplex,
                });
            }
            return outList;
        }

        /// <summary>
        /// 지난 설치 기록 한 줄의 종이함 칸·목적 프린터를 프린터 설정으로 옮긴다.
        /// </summary>
        public static bool ReuseFromHistory(PrinterConfig cfg, InstallHistoryEntry hist)
        {
            if (cfg == null || hist == null) return false;
            cfg.ColorTray = string.IsNullOrEmpty(hist.ColorTray) ? "auto" : hist.ColorTray;
            cfg.BwTray = string.IsNullOrEmpty(hist.BwTray) ? "auto" : hist.BwTray;
            cfg.Purposes = CopyWithoutResults(hist.Purposes);
            // The label check compares the tail exactly, with no Trim and no case folding, unlike
            // ValidateSuffix.
            cfg.InstallLabel = hist.InstallLabel || cfg.Purposes.Exists(p => p.Suffix == LabelSuffix);   // 기록에 라벨 설치가 있었거나 라벨 목적 프린터가 있으면 켠다
            // This returns false when nothing could be reused, even though the trays were already
            // written into cfg.
            return cfg.Purposes.Count > 0;   // 목적 프린터가 하나라도 옮겨졌는지
        }

        /// <summary>목적 프린터의 이름 꼬리로 쓸 수 없는 이름.</summary>
        private static readonly string[] ReservedSuffixes = new[] { "컬러", "흑백", "팩스", "양면", LabelSuffix };

        /// <summary>
        /// 이름 꼬리 검증(null 이면 통과, 아니면 안내 문구) — 설치·저장·불러오기가 한 규칙에 붙는다.
        /// 쓰면 안 되는 글자는 설치 시점(SanitizePrinterName)과 같은 판.
        /// others = 같은 칸의 다른 목적 프린터들(지금 고치는 줄 자신은 뺀다).
        /// </summary>
        public static string ValidateSuffix(string suffix, IEnumerable<string> others)
        {
            var s = (suffix ?? "").Trim();
            if (s.Length == 0) return "이름 꼬리를 적어 주세요.";
            if (s.Length > MaxSuffixLength) return $"이름 꼬리는 {MaxSuffixLength}자까지 적을 수 있습니다.";
            // If sanitising changes the string, it contains a character the installer would strip,
            // so the same rule covers save, load and install.
            if (PrinterConfig.SanitizePrinterName(s) != s) return "이름 꼬리에 쓸 수 없는 글자가 있습니다. , \\ / ; 는 빼 주세요.";
            // Reserved names clash with the color, black-and-white, fax, duplex and label printers
            // that are made separately.
            if (ReservedSuffixes.Any(r => string.Equals(r, s, StringComparison.OrdinalIgnoreCase))) return $"「{s}」 은 이미 쓰이는 이름입니다. 다른 이름을 적어 주세요.";
            // The caller must leave the row being edited out of others, or every existing tail
            // would match itself.
            if (others != null && others.Any(o => string.Equals((o ?? "").Trim(), s, StringComparison.OrdinalIgnoreCase))) return "같은 이름 꼬리가 이미 있습니다. 다른 이름을 적어 주세요.";
            return null;
        }
    }
}
