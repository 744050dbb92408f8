using System;
using System.Collections.Generic;
using System.Linq;
using PrinterAutoInstaller.Models;

namespace PrinterAutoInstaller.Installer
{
    /// <summary>
    /// 서버가 보내는 용지함/종이 종류/용지 크기 키(tray1..4, rear, manual, auto / plain, thick, ..., preprinted / a4, ...)를
    /// 드라이버가 스스로 신고한 목록(번호, 이름)에서 실제 번호로 짝짓는 일.
    /// </summary>
    public static class TrayMatcher
    {
        /// <summary>
        /// 용지함 키 → 드라이버 번호. auto 나 모르는 키, 목록에서 못 찾은 경우는 null.
        /// </summary>
        public static int? FindBin(IList<KeyValuePair<int, string>> bins, string trayKey)
        {
            // "auto" means the driver picks the bin, so no number is returned and the caller keeps
            // the driver's choice.
            if (bins == null || string.IsNullOrEmpty(trayKey) || trayKey == "auto") return null;

            switch (trayKey)
            {
                case "tray1": return First(bins, (n, raw) => IsTrayN(n, 1));
                case "tray2": return First(bins, (n, raw) => IsTrayN(n, 2));
                case "tray3": return First(bins, (n, raw) => IsTrayN(n, 3));
                case "tray4": return First(bins, (n, raw) => IsTrayN(n, 4));
                case "rear":
                    // Besides "rear" words, only an exact normalized name "용지트레이" counts, so
                    // longer names holding it do not match here.
                    return First(bins, (n, raw) => n.Contains("후면") || n.Contains("REAR") || n == "용지트레이");
                case "manual":
                    // 수동급지·다목적 칸. 봉투 칸은 고르지 않는다.
                    return First(bins, (n, raw) => (HasAny(n, "수동", "다목적", "다용도", "MANUAL", "BYPASS") || HasToken(raw, "mp")) && !HasAny(n, "봉투", "ENVELOPE"));
            }
            return null;
        }

        /// <summary>용지 종류 키 → (드라이버 번호, "정확히 없어서 대신 고른 것인지"). 모르면 null.</summary>
        public static int? FindMedia(IList<KeyValuePair<int, string>> media, string mediaKey, out bool fellBack)
        {
            fellBack = false;
            if (media == null || string.IsNullOrEmpty(mediaKey)) return null;
            var hit = FindMediaExact(media, mediaKey);
            if (hit == null && mediaKey == "preprinted")
            {
                var pl = FindMediaExact(media, "plain");
                if (pl != null) { fellBack = true; return pl; }
            }
            return hit;
        }

        private static int? FindMediaExact(IList<KeyValuePair<int, string>> media, string mediaKey)
        {
            switch (mediaKey)
            {
                case "preprinted": return First(media, (n, raw) => HasAny(n, "양식지", "미리인쇄", "PREPRINTED"));
                // Plain needs an exact normalized name, so names like "plain paper (thin)" are not
                // taken as plain.
                case "plain": return First(media, (n, raw) => n == "일반용지" || n == "PLAIN" || n == "PLAINPAPER");
                // Thick excludes user-defined and duplex variants so the basic thick media is
                // chosen.
                case "thick": return First(media, (n, raw) => HasAny(n, "두꺼운", "THICK", "HEAVY") && !HasAny(n, "사용자", "USER", "2면"));
                case "label": return First(media, (n, raw) => HasAny(n, "라벨", "레이블", "LABEL"));
                case "envelope": return First(media, (n, raw) => HasAny(n, "봉투", "ENVELOPE"));
                case "glossy": return First(media, (n, raw) => HasAny(n, "광택", "GLOSSY"));
            }
            return null;
        }

        /// <summary>
        /// 용지 크기 키 → 드라이버 번호. 목록에 표준 DMPAPER_* 번호가 있으면 그것, 없으면 크기 이름으로 찾는다.
        /// </summary>
        public static int? FindPaper(IList<KeyValuePair<int, string>> papers, string paperKey)
        {
            // Keep-type keys return null so the driver's current size is left alone.
            if (papers == null || PaperKeys.IsKeep(paperKey)) return null;
            int std = 0;             // 드라이버가 DMPAPER_* 번호로 아는 용지 — 있으면 이름보다 번호로 고른다
            string word = null;      // 크기 이름에서 찾을 낱말
            string word2 = null;
            switch (paperKey)
            {
                case "a4": std = 9; word = "A4"; break;
                case "a3": std = 8; word = "A3"; break;
                case "b4": std = 12; word = "B4"; break;
                case "b5": std = 13; word = "B5"; break;
                case "a5": std = 11; word = "A5"; break;
                case "letter": std = 1; word = "Letter"; word2 = "레터"; break;
                case "envelope":
                    // 번호로 아는 봉투(27, 그다음 20)가 목록에 있으면 그것, 없으면 이름이 봉투인 것.
                    if (papers.Any(kv => kv.Key == 27)) return 27;
                    if (papers.Any(kv => kv.Key == 20)) return 20;
                    return First(papers, (n, raw) => HasAny(n, "봉투", "ENVELOPE"));
                case "postcard":
                    // 엽서 번호(43)가 목록에 있으면 그것, 없으면 이름이 엽서인 것.
                    if (papers.Any(kv => kv.Key == 43)) return 43;
                    return First(papers, (n, raw) => HasAny(n, "엽서", "POSTCARD"));
                default: return null;
            }
            // A standard number wins over any name; for "a4", an entry keyed 9 is returned even if
            // an "A4+" entry comes first.
            if (papers.Any(kv => kv.Key == std)) return std;
            // "A4+", "비 표준 A4(130X260)" 같은 것이 먼저 잡히지 않게 한다
            string plus = word.ToUpperInvariant() + "+";
            // word is matched as a whole token in the raw name; word2 is matched as a substring
            // since Korean text has no token split.
            return First(papers, (n, raw) => (HasToken(raw, word) || (word2 != null && n.Contains(word2)))
                      && !HasAny(n, "봉투", "ENVELOPE", "ISO", "WIDE", "와이드", "탭", "TAB", "LONG") && !n.Contains(plus));
        }

        private static int? First(IList<KeyValuePair<int, string>> list, Func<string, string, bool> pred)
        {
            foreach (var kv in list)
            {
                var raw = kv.Value ?? "";
                var n = Norm(raw);
                // Order matters: the first matching entry in driver order is returned, never the
                // best match.
                if (pred(n, raw)) return kv.Key;
            }
            return null;
        }

        private static string Norm(string s)
        {
            // 대문자화하고 공백을 지운다("A4 + " → "A4+"). '+' 는 남긴다 — "A4+" 같은 것을 가려내는 데 쓴다.
            var sb = new System.Text.StringBuilder();
            // Whitespace is dropped, so "Tray 2" and "TRAY2" both normalize to "TRAY2".
            foreach (var ch in s ?? "") if (!char.IsWhiteSpace(ch)) sb.Append(char.ToUpperInvariant(ch));
            return sb.ToString();
        }

        private static bool HasAny(string norm, params string[] words) { return words.Any(w => norm.Contains(w)); }

        /// <summary>'A4'는 있고 'A42'는 없게 — 원본 이름을 토큰으로 쪼갠다.</summary>
        private static bool HasToken(string raw, string word)
        {
            var sb = new System.Text.StringBuilder();
            // Any non-letter-or-digit becomes a split, so "A4(210x297)" yields the tokens "A4" and
            // "210x297".
            foreach (var ch in raw ?? "") sb.Append(char.IsLetterOrDigit(ch) ? ch : ' ');
            return sb.ToString().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Any(t => string.Equals(t, word, StringComparison.OrdinalIgnoreCase));
        }

        private static bool IsTrayN(string norm, int n)
        {
            // "봉투" is also excluded so an envelope bin numbered like a tray is never taken as that
            // tray.
            if (HasAny(norm, "수동", "봉투")) return false; // "수동급지"는 1단이 아니라 수동급지 칸이다
            foreach (var head in new[] { "카세트", "트레이", "용지함", "CASSETTE", "TRAY" })
            {
                var tok = head + n;
                int from = 0;
                // Every hit is checked, not only the first, so "카세트12 카세트1" still matches tray 1
                // on the second hit.
                for (int i; (i = norm.IndexOf(tok, from, StringComparison.Ordinal)) >= 0; from = i + 1)
                {
                    int end = i + tok.Length;
                    if (end >= norm.Length || !char.IsDigit(norm[end])) return true; // "카세트12"를 "카세트1"로 오인하지 않는다
                }
            }
            return false;
        }
    }
}
