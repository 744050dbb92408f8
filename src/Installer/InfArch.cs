using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace PrinterAutoInstaller.Installer {

    /// <summary>
    /// INF가 선언한 모델을 읽어서 "이 PC(OS 아키텍처)에 맞는 것인가"를 가른다.
    ///
    /// 드라이버팩은 여러 아키텍처용 INF를 한 폴더에 담을 수 있다. 모델 섹션은
    /// [모델섹션.NTamd64], [모델섹션.NTx86]처럼 데코레이션으로 아키텍처를 나눈다.
    /// 이 OS에 맞는 데코레이션이 없는 INF는 설치 시 Architecture 검사에 막힐 수 있으므로
    /// 후보 순서에서 뒤로 보낸다. 데코레이션이 없는 모델은 OS 무관으로 본다.
    /// </summary>
    public static class InfArch {
        /// <summary>INF에서 읽은 모델 이름</summary>
        public class Models {
            /// <summary>이 OS에 맞는 데코레이션(또는 데코레이션 없는) 섹션의 모델.</summary>
            public List<string> PlatformNames = new List<string>();
            /// <summary>
            /// INF에 선언된 모델이 "이 OS가 아닌 데코레이션"뿐이면 true.
            /// </summary>
            public bool NotForThisPlatform =>
                DeclaresModels && PlatformNames.Count == 0;
            /// <summary>참고용 — 모든 모델명(데코레이션 무관).</summary>
            public List<string> AllNames = new List<string>();
            /// <summary>
            /// Set from AllNames after every Manufacturer line is read, so NotForThisPlatform stays
            /// false for an INF with no model sections at all.
            /// </summary>
            public bool DeclaresModels;
        }

        /// <summary>현재 프로세스가 도는 OS의 아키텍처. WOW64 x86이 아니라 실제 OS 기준.</summary>
        public static string CurrentPlatform() {
            try {
                // OSArchitecture can throw on runtimes without it; the catch falls through to the
                // 64-bit check, so an ARM64 PC that throws here is reported as ntamd64.
                if (RuntimeInformation.OSArchitecture == Architecture.Arm64) return "ntarm64";
            } catch { }
            return Environment.Is64BitOperatingSystem ? "ntamd64" : "ntx86";
        }

        internal static bool DecorationFits(string decoration, string platform) {
            // Only the part before the first dot is compared, so "NTamd64.10.0" still matches
            // "ntamd64"; a null decoration becomes "" and fits nothing.
            var os = (decoration ?? "").Split('.')[0].Trim().ToLowerInvariant();
            // 숫자 없는 "nt"는 OS 무관 공용 — 어디서나 맞다
            return os == platform || os == "nt";
        }

        public static Models ReadFile(string infPath, string platform = null) {
            try {
                if (string.IsNullOrEmpty(infPath) || !File.Exists(infPath)) return new Models();
                // Encoding.Default is the system ANSI code page; a Unicode INF without a BOM may
                // read wrongly, and any read failure returns an empty Models.
                return Read(File.ReadAllText(infPath, Encoding.Default), platform ?? CurrentPlatform());
            }
            catch { return new Models(); }
        }

        public static Models Read(string infText, string platform) {
            var m = new Models();
            // Lowercased because DecorationFits compares against lowercased decorations with
            // ordinal equality.
            platform = (platform ?? "").ToLowerInvariant();

            // ---- 섹션 -> 줄 ----
            var secs = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            List<string> cur = null;
            // Splitting on '\n' leaves '\r' at line ends; Trim removes it.
            foreach (var raw in (infText ?? "").Split('\n')) {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith(";")) continue;
                if (line.StartsWith("[")) {
                    var end = line.IndexOf(']');
                    var name = (end > 1 ? line.Substring(1, end - 1) : line.Trim('[', ']')).Trim();
                    // A repeated section header appends to the existing list instead of replacing
                    // it.
                    if (!secs.TryGetValue(name, out cur)) { cur = new List<string>(); secs[name] = cur; }
                    continue;
                }
                // Lines before the first section header are dropped.
                if (cur != null) cur.Add(line);
            }

            // ---- 문자열 테이블(%NAME%용) ----
            var strings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (secs.TryGetValue("Strings", out var strLines)) {
                foreach (var l in strLines) {
                    var eq = l.IndexOf('=');
                    if (eq <= 0) continue;
                    var key = l.Substring(0, eq).Trim();
                    var val = l.Substring(eq + 1).Trim();
                    if (val.StartsWith("\"")) {
                        var end = val.IndexOf('"', 1);
                        // Only the first quoted run is kept, e.g. "A" "B" gives A; an unclosed
                        // quote just has its quotes trimmed.
                        val = end > 0 ? val.Substring(1, end - 1) : val.Trim('"');
                    } else {
                        var c = val.IndexOf(';');
                        if (c >= 0) val = val.Substring(0, c).Trim();
                    }
                    // First definition wins when a key repeats.
                    if (key.Length > 0 && !strings.ContainsKey(key)) strings[key] = val;
                }
            }
            // ---- Manufacturer 섹션에서 모델 섹션 이름 ----
            if (!secs.TryGetValue("Manufacturer", out var mfLines)) return m;

            foreach (var raw in mfLines) {
                // 등호 없는 줄은 모델 섹션 참조가 아니므로 건너뛴다
                var eq = raw.IndexOf('=');
                // Lines without '=' carry no model section reference, so they are skipped.
                if (eq < 0) continue;
                var rhs = raw.Substring(eq + 1);
                var semi = rhs.IndexOf(';');
                if (semi >= 0) rhs = rhs.Substring(0, semi);
                var parts = rhs.Split(',').Select(p => p.Trim()).ToList();
                var baseName = parts[0];
                // 모델 섹션 이름이 %MFG_DESC% 같은 Strings 참조일 수 있다 — 풀어서 쓴다
                if (baseName.StartsWith("%") && baseName.EndsWith("%") && baseName.Length > 2) {
                    var k = baseName.Trim('%');
                    // An unknown %KEY% falls back to the bare key name.
                    baseName = strings.TryGetValue(k, out var rv) ? rv : k;
                }
                if (baseName.Length == 0) continue;
                var decos = parts.Skip(1).Where(p => p.Length > 0).ToList();

                // 데코레이션 없는 모델(예외적)과 ".decor"가 붙은 모델을 모두 받는다
                foreach (var kv in secs) {
                    // Collects names from the base and every decorated section regardless of OS,
                    // so AllNames tells whether the INF declares any models at all.
                    if (kv.Key.Equals(baseName, StringComparison.OrdinalIgnoreCase) ||
                        kv.Key.StartsWith(baseName + ".", StringComparison.OrdinalIgnoreCase))
                        AddNames(kv.Value, strings, m.AllNames);
                }

                // 이 OS에 맞는 데코레이션만 본다
                var fits = decos.Where(d => DecorationFits(d, platform)).ToList();
                // 맞는 데코레이션이 하나도 없으면 base 섹션을 쓴다 — OS 무관
                var useSecs = fits.Count > 0 ? fits.Select(d => baseName + "." + d).ToList()
                                             : new List<string> { baseName };
                // Listed sections absent from the file add nothing, which can leave PlatformNames
                // empty and mark the INF unsuitable.
                foreach (var sec in useSecs) {
                    if (secs.TryGetValue(sec, out var lines)) AddNames(lines, strings, m.PlatformNames);
                }
            }
            m.DeclaresModels = m.AllNames.Count > 0;
            return m;
        }

        /// <summary>
        /// platform에 안 맞는 INF는 뒤로 — 그리고 맞는 것이 하나도 없으면 원래 순서대로 돌아간다.
        /// </summary>
        public static List<string> PreferPlatform(IList<string> infs,
                Func<string, Models> read, Action<string> log = null) {
            // 각 INF를 한 번만 읽는다
            var arch = infs.Select(p => new { p, bad = read(p).NotForThisPlatform }).ToList();
            // Where and AddRange keep input order within each group, e.g. [a(bad), b, c(bad)]
            // gives [b, a, c].
            var use = arch.Where(a => !a.bad).Select(a => a.p).ToList();
            var skip = arch.Where(a => a.bad).Select(a => a.p).ToList();
            if (skip.Count > 0 && log != null)
                log("이 PC(" + CurrentPlatform() + ")에서 못 쓰는 INF " + skip.Count + "개를 뒤로: " +
                    string.Join(", ", skip.Select(Path.GetFileName)));
            // Unsuitable INFs are kept at the end rather than dropped, so they are still tried
            // last.
            use.AddRange(skip);
            return use;
        }

        private static void AddNames(List<string> lines, Dictionary<string, string> strings,
                                     List<string> into) {
            foreach (var l in lines) {
                string name = null;
                if (l.StartsWith("\"")) {
                    var q = l.IndexOf('"', 1);
                    if (q > 1) name = l.Substring(1, q - 1).Trim();
                } else if (l.StartsWith("%")) {
                    var e = l.IndexOf('%', 1);
                    // Unknown %KEY% leaves name null and the line is skipped.
                    if (e > 1) strings.TryGetValue(l.Substring(1, e - 1), out name);
                }
                // Keeps first-seen order and drops duplicates across all sections read.
                if (!string.IsNullOrEmpty(name) && !into.Contains(name)) into.Add(name);
            }
        }
    }
}
