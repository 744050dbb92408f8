/*
 * Registers a network scanner with the installed scanner software by editing its JSON settings
 * files directly, and can first run the vendor setup unattended. InstallSilentAsync extracts the
 * bundle, starts the setup and polls WaitForInstallAsync, which uses InstallerRunning to decide
 * when installation has gone quiet. Apply then picks a model through FindModel, ReadModel,
 * ParseModelJson and ModelMatches. It merges a device built by BuildDevice into ConnectInfo.dat
 * with AddDevice, points PreferredInfo.dat at it and sets the image type in UserSettings.SF2.
 * Files are decoded by DecodeText, reshaped by ParseJson and Write, and saved by WriteFileSafely,
 * which backs up first and writes UTF-16LE with a BOM.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PrinterAutoInstaller.Utils;

namespace PrinterAutoInstaller.Installer
{
    /// <summary>
    /// EPSON Scan 2 스캐너 자동 등록.
    ///
    /// EPSON Scan 2 는 기종 설치(기종 묶음, 응답 감시자)를 끝내야 프린터가
    /// 보이고, 스캔창의 [추가] 마법사를 마치면 <c>%ProgramData%\EPSON\Epson Scan 2\
    /// Connection\ConnectInfo.dat</c> 에 IP·기종·고유번호(GUID)가 JSON 으로 적힌다.
    /// 그래서 드라이버·감시자까지 깔렸고 IP 대역이 맞으면, 이 파일에 한 줄을 더해
    /// [추가] 과 흡사한 결과를 그대로 만들 수 있다.
    ///
    /// 쓰는 모양: 파일은 유니코드(BOM), JSON 사전 구간에 빈칸 네 칸 들여쓰기,
    /// 키는 적힌 순서 그대로, 숫자 자료는 성격별로 int/float 표지.
    /// </summary>
    public static class EpsonScan2Setup
    {
        /// <summary>
        /// Model data read from one installed model's packed JSON; ParseModelJson turns missing
        /// strings into empty strings and missing arrays into empty lists, so ModelMatches and
        /// BuildDevice can use the lists themselves without null checks.
        /// </summary>
        public class ModelInfo
        {
            /// <summary>
            /// "ES" plus the JSON's ESModelID, or the model folder name when that is missing;
            /// FindModel compares it with the before set, and Apply builds the per-model settings
            /// folder path from it.
            /// </summary>
            public string ScannerId;
            public string ProductId;
            public string ModelName;
            public string IconName;
            /// <summary>
            /// TwainIds, ProductNames and DeviceIds are all candidate names for ModelMatches;
            /// BuildDevice writes ProductNames followed by DeviceIds into deviceIDs.
            /// </summary>
            public List<string> TwainIds = new List<string>();
            public List<string> ProductNames = new List<string>();
            public List<string> DeviceIds = new List<string>();
        }

        /// <summary>
        /// Outcome of Apply. Message is set on every return path, ScannerId once a model is chosen,
        /// and ImageTypeAuto becomes true only after the settings file was written.
        /// </summary>
        public class Result
        {
            /// <summary>
            /// True once ConnectInfo.dat holds the device, whether written now or already present;
            /// it is not reset if a later step throws.
            /// </summary>
            public bool Registered;
            public bool ImageTypeAuto;
            public string ScannerId;
            public string Message;
        }

        /// <summary>
        /// Written as {"int": 0} into ESDocImageType by both branches of MakeImageTypeAuto.
        /// </summary>
        public const int ImageTypeAuto = 0;        // ESDocImageType — 0=자동 인식

        // =====================================================================
        //  경로
        // =====================================================================

        public static string MachineRoot =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "EPSON", "Epson Scan 2");

        /// <summary>
        /// Per-user roaming root; PreferredInfo.dat and the per-model settings live here, while
        /// ConnectInfo.dat sits under the machine-wide MachineRoot, so one registration touches
        /// both trees.
        /// </summary>
        public static string UserRoot =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "EPSON", "Epson Scan 2");

        /// <summary>
        /// Manifest resource name LoadTemplate looks up; it must match the embedded resource's full
        /// name exactly, otherwise LoadTemplate returns null and a first-time settings file cannot
        /// be built.
        /// </summary>
        public const string TemplateResourceName = "EpsonScan2.UserSettings.ES0152.template";

        // =====================================================================
        //  설치 — 기종 목록 보기, 설치 창 감시, 무인 설치
        // =====================================================================

        /// <summary>지금 설치돼 있는 기종들 이름표(ES….) 목록.</summary>
        public static HashSet<string> SnapshotModelIds()
        {
            // Case-insensitive, so FindModel's Contains check on ScannerId ignores case
            // differences between folder names and the ID built from JSON.
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Any IO failure is swallowed and whatever was collected is returned; an empty
            // snapshot makes every installed model count as new in FindModel.
            try
            {
                var models = Path.Combine(MachineRoot, "Models");
                if (Directory.Exists(models))
                    foreach (var d in Directory.GetDirectories(models, "ES*"))
                        set.Add(Path.GetFileName(d));
            }
            catch { }
            return set;
        }

        /// <summary>EPSON Scan 2 자체 설치 창/프로세스가 지금 돌고 있는지.
        /// 창 제목은 언어팩에 따라 달라 프로세스 이름 위주로 본다.</summary>
        public static bool InstallerRunning()
        {
            // Each process object is disposed in the finally block whether or not it matched.
            foreach (var p in Process.GetProcesses())
            {
                try
                {
                    var name = p.ProcessName ?? "";
                    // A process is a candidate if its name has the first prefix, or is exactly one
                    // of the two generic names, which then need extra evidence below.
                    bool mine = name.StartsWith("EpsonScan2", StringComparison.OrdinalIgnoreCase) ||
                                name.Equals("Setup", StringComparison.OrdinalIgnoreCase) ||
                                name.Equals("essext", StringComparison.OrdinalIgnoreCase);
                    if (!mine) continue;

                    // Setup·essext 는 흔한 이름이라, 창 제목·실행파일이 Epson 것일 때만 센다.
                    if (name.StartsWith("EpsonScan2", StringComparison.OrdinalIgnoreCase)) return true;
                    // Title and module path are read in separate try blocks because either
                    // property can throw, for example for a process that has exited or belongs to
                    // another account; a failed read leaves an empty string that matches nothing.
                    string title = "";
                    try { title = p.MainWindowTitle ?? ""; } catch { }
                    if (title.IndexOf("Epson Scan 2", StringComparison.OrdinalIgnoreCase) >= 0) return true;
                    string path = "";
                    try { path = p.MainModule?.FileName ?? ""; } catch { }
                    if (path.IndexOf("epson", StringComparison.OrdinalIgnoreCase) >= 0) return true;
                }
                catch { }
                finally
                {
                    try { p.Dispose(); } catch { }
                }
            }
            // No candidate process, or every candidate failed its checks.
            return false;
        }

        /// <summary>
        /// 기종 설치가 끝났다고 보이는 시점까지 기다린다 — 실행한 프로세스가 끝나고 EPSON 설치 창도
        /// 사라진 상태가 8초 이어진 때. 시간을 넘기면 false.
        /// </summary>
        public static async Task<bool> WaitForInstallAsync(Process launched, TimeSpan timeout, Action<int> tick)
        {
            // Polls about once per second; busy means the launched process is alive or any
            // installer process is found. Returns true after 8 whole seconds of continuous quiet:
            // quiet first seen at t=20 returns on the first poll at t>=28.
            var sw = Stopwatch.StartNew();
            int lastTick = -1;
            // Second at which the current quiet stretch began, or -1 while busy.
            int quietSince = -1;
            while (sw.Elapsed < timeout)
            {
                bool running = false;
                // launched may be null; if HasExited throws, the launched process counts as not
                // running and only InstallerRunning decides.
                try { running = launched != null && !launched.HasExited; } catch { }
                bool busy = running || InstallerRunning();
                int t = (int)sw.Elapsed.TotalSeconds;
                if (busy)
                {
                    // Any busy poll restarts the quiet window, so a setup that starts helper
                    // processes one after another is not declared finished in a gap shorter than 8
                    // seconds.
                    quietSince = -1;
                }
                else
                {
                    if (quietSince < 0) quietSince = t;
                    if (t - quietSince >= 8) return true;       // 끝났다고 보이는 상태가 잠시 이어짐
                }
                // tick fires at most once per 5-second bucket a poll lands in: t=0 calls tick(0),
                // the first poll in 5..9 calls it again. Exceptions thrown by the callback are
                // ignored.
                if (tick != null && t / 5 != lastTick)
                {
                    lastTick = t / 5;
                    try { tick(t); } catch { }
                }
                // ConfigureAwait(false) lets the loop continue on a pool thread, so tick is not
                // marshalled back to the caller's context.
                await Task.Delay(1000).ConfigureAwait(false);
            }
            // Timing out returns false without stopping the launched process.
            return false;
        }

        /// <summary>
        /// 묶음 안의 <c>Setup.exe</c> 한 항목 고르기 — 이름이 <c>Setup.exe</c> 인 항목 가운데 폴더 깊이가
        /// 가장 얕은 것. 고를 만한 항목이 없으면 null.
        /// </summary>
        internal static string PickSetupEntry(IEnumerable<string> entryNames)
        {
            // Keeps the Setup.exe with the fewest slashes; strict less-than gives ties to the
            // earliest entry. Example: "Disk1/Setup.exe" (depth 1), "setup.exe" (depth 0) and
            // "a/b/Setup.exe" (depth 2) yield "setup.exe".
            string best = null;
            int bestDepth = int.MaxValue;
            foreach (var name in entryNames)
            {
                if (string.IsNullOrEmpty(name)) continue;
                // Backslashes become slashes first so depth and file name are computed the same
                // way for both separator styles; the returned name uses slashes.
                string n = name.Replace('\\', '/');
                var fileName = n.Substring(n.LastIndexOf('/') + 1);
                if (!fileName.Equals("Setup.exe", StringComparison.OrdinalIgnoreCase)) continue;
                int depth = n.Count(c => c == '/');
                if (depth < bestDepth) { best = n; bestDepth = depth; }
            }
            return best;
        }

        /// <summary>
        /// EPSON 설치 묶음(압축 실행 파일)을 작업 폴더에 풀고 <c>Setup.exe /SI</c> 로 무인 설치한 뒤,
        /// 설치가 끝날 때까지(또는 시간을 넘길 때까지) 기다린다.
        /// </summary>
        public static async Task<SilentResult> InstallSilentAsync(string bundleExe, string workRoot,
            TimeSpan timeout, Action<int> tick)
        {
            var res = new SilentResult();
            string setupExe;
            try
            {
                // Each call extracts into its own folder under workRoot, named with the current
                // local time to the second.
                string dir = Path.Combine(workRoot,
                    "EpsonScan2_silent_" + DateTime.Now.ToString("yyyyMMddHHmmss"));
                Directory.CreateDirectory(dir);
                string entry;
                // The bundle is opened as a zip archive to choose the Setup.exe entry before
                // anything is extracted, so a bundle without one fails fast with only an empty
                // folder created.
                using (var z = ZipFile.OpenRead(bundleExe))
                    entry = PickSetupEntry(z.Entries.Select(e => e.FullName));
                if (entry == null) { res.Detail = "묶음 안에 Setup.exe 가 없음"; return res; }
                // Full extraction runs on a pool thread; ExtractToDirectory throws if a file
                // already exists, which lands in the catch below.
                await Task.Run(() => ZipFile.ExtractToDirectory(bundleExe, dir)).ConfigureAwait(false);
                // The chosen entry's slashes become the platform separator to form the path on
                // disk.
                setupExe = Path.Combine(dir, entry.Replace('/', Path.DirectorySeparatorChar));
                if (!File.Exists(setupExe)) { res.Detail = "풀었는데 Setup.exe 가 없음: " + entry; return res; }
            }
            catch (Exception ex)
            {
                res.Detail = "묶음을 풀지 못함 — " + ex.GetType().Name + ": " + ex.Message;
                return res;
            }

            Process p;
            try
            {
                // UseShellExecute false starts the executable directly, with /SI as its argument
                // and its extracted folder as working directory.
                p = Process.Start(new ProcessStartInfo
                {
                    FileName = setupExe,
                    Arguments = "/SI",
                    WorkingDirectory = Path.GetDirectoryName(setupExe),
                    UseShellExecute = false,
                });
                if (p == null) { res.Detail = "Setup.exe 를 띄우지 못함"; return res; }
            }
            catch (Exception ex)
            {
                res.Detail = "Setup.exe 를 띄우지 못함 — " + ex.GetType().Name + ": " + ex.Message;
                return res;
            }
            // Started stays true from here on even if the wait later times out.
            res.Started = true;

            var sw = Stopwatch.StartNew();
            // The wait also watches other installer processes, so Finished means everything went
            // quiet, not just that this process exited.
            res.Finished = await WaitForInstallAsync(p, timeout, tick).ConfigureAwait(false);
            // ExitCode stays null when the process had not exited at this moment; Detail then
            // shows "?".
            try { if (p.HasExited) res.ExitCode = p.ExitCode; } catch { }
            res.Detail = "Setup.exe /SI " + (res.Finished ? "끝" : "시간 넘김")
                + " — " + (int)sw.Elapsed.TotalSeconds + "초, 끝 코드 "
                + (res.ExitCode.HasValue ? res.ExitCode.Value.ToString() : "?")
                + " (" + setupExe + ")";
            return res;
        }

        /// <summary>
        /// Setup.exe /SI 는 시작 메뉴에는 바로가기를 만들지만 바탕화면에는 만들지 않는다 —
        /// 시작 메뉴 바로가기를 바탕화면에 복사해 준다. 이미 있으면 그대로 둔다.
        /// </summary>
        public static bool CopyDesktopShortcut(out string detail)
        {
            try
            {
                // Targets the all-users desktop; an existing shortcut there counts as success with
                // no change.
                string desktop = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory),
                    "Epson Scan 2.lnk");
                if (File.Exists(desktop)) { detail = "바탕화면에 Epson Scan 2 아이콘이 이미 있음"; return true; }
                string src = null;
                // The all-users Start Menu is searched before the current user's, recursively, and
                // the first match wins.
                foreach (var folder in new[]
                {
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms),
                    Environment.GetFolderPath(Environment.SpecialFolder.Programs),
                })
                {
                    if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) continue;
                    src = Directory.GetFiles(folder, "Epson Scan 2.lnk", SearchOption.AllDirectories).FirstOrDefault();
                    if (src != null) break;
                }
                if (src == null)
                {
                    detail = "시작 메뉴에서 Epson Scan 2 바로가기를 못 찾아 바탕화면 아이콘을 만들지 못함";
                    return false;
                }
                // Overwrite is false; after the earlier existence check this creates a new file,
                // and any exception, such as missing write permission, is reported through detail.
                File.Copy(src, desktop, false);
                detail = "바탕화면에 Epson Scan 2 아이콘을 만듦 (" + src + " 복사)";
                return true;
            }
            catch (Exception ex)
            {
                detail = "바탕화면 아이콘을 만들지 못함 — " + ex.GetType().Name + ": " + ex.Message;
                return false;
            }
        }

        // =====================================================================
        //  기종 자료 읽기 — 다 깔린 기종 안에서 이 프린터의 것을 고른다
        // =====================================================================

        /// <summary>기종 폴더에서 .db(압축된 기종 묶음)를 찾아 안쪽 .json 을 읽는다.</summary>
        public static ModelInfo ReadModel(string modelDir)
        {
            // The folder name doubles as model ID and as the fallback for ParseModelJson; for a
            // folder named ES0152 the first choice is es0152.db inside it.
            string scannerId = Path.GetFileName(modelDir);      // ES0152
            string db = Path.Combine(modelDir, scannerId.ToLowerInvariant() + ".db");
            // Otherwise any .db whose name does not end in _hw.db is taken; with none, db is null
            // and the method returns null.
            if (!File.Exists(db))
                db = Directory.GetFiles(modelDir, "*.db")
                    .FirstOrDefault(f => !Path.GetFileName(f).EndsWith("_hw.db", StringComparison.OrdinalIgnoreCase));
            if (db == null) return null;

            // The .db is a zip archive; errors opening it propagate to FindModel, which logs and
            // skips the folder.
            using (var zip = ZipFile.OpenRead(db))
            {
                // Prefers an entry named after the folder plus .json, case-insensitive, then falls
                // back to the first ES*.json entry.
                var entry = zip.Entries.FirstOrDefault(e => e.Name.Equals(scannerId + ".json", StringComparison.OrdinalIgnoreCase))
                             ?? zip.Entries.FirstOrDefault(e => e.Name.StartsWith("ES", StringComparison.OrdinalIgnoreCase)
                                                                && e.Name.EndsWith(".json", StringComparison.OrdinalIgnoreCase));
                if (entry == null) return null;
                using (var s = entry.Open())
                using (var ms = new MemoryStream())
                {
                    // Copied to memory so DecodeText can check the BOM on the whole byte array.
                    s.CopyTo(ms);
                    return ParseModelJson(DecodeText(ms.ToArray()), scannerId);
                }
            }
        }

        public static ModelInfo ParseModelJson(string json, string scannerIdFallback)
        {
            // Throws on invalid JSON. Only the first element of HardwareInfo is read; without it
            // the result is null.
            var root = JObject.Parse(json);
            var hw = root["HardwareInfo"]?[0] as JObject;
            if (hw == null) return null;

            // Each value is wrapped in a typed object, {"string": ...} or {"array_str": [...]};
            // missing keys give null strings or empty lists.
            Func<string, string> str = k => (string)hw[k]?["string"];
            Func<string, List<string>> arr = k =>
            {
                var a = hw[k]?["array_str"] as JArray;
                return a == null ? new List<string>() : a.Select(x => (string)x).ToList();
            };

            // An ESModelID of "123" gives ScannerId "ES123"; an empty or missing ID falls back to
            // the folder name.
            string id = str("ESModelID");
            return new ModelInfo
            {
                ScannerId = !string.IsNullOrEmpty(id) ? "ES" + id : scannerIdFallback,
                ProductId = str("ESProductID") ?? "",
                ModelName = str("ESModelName") ?? "",
                IconName = str("ESIconFileName") ?? "",
                TwainIds = arr("ESTWAINID"),
                ProductNames = arr("ESProductName"),
                DeviceIds = arr("ESDeviceID"),
            };
        }

        /// <summary>기종 이름을 비교용으로 다듬는다(EPSON·Series 뺌, 영문 숫자만).</summary>
        public static string NormalizeModel(string s)
        {
            // Null or empty gives "", which ModelMatches treats as no match.
            if (string.IsNullOrEmpty(s)) return "";
            // Example: "AB-12 Series" becomes "AB-12 SERIES", then "AB-12 ", then "AB12"; the
            // brand word is removed the same way, anywhere in the name, not only at its ends.
            var t = s.ToUpperInvariant().Replace("EPSON", "").Replace("SERIES", "");
            var sb = new StringBuilder();
            // char.IsLetterOrDigit also accepts non-Latin letters and digits, so those survive.
            foreach (char c in t) if (char.IsLetterOrDigit(c)) sb.Append(c);
            return sb.ToString();
        }

        /// <summary>프린터 기종 이름이 기종 자료의 이름들 중 하나와 (다듬은 뒤) 같은지.</summary>
        public static bool ModelMatches(ModelInfo m, string printerModel)
        {
            // An empty normalized printer name never matches, so a blank model cannot match every
            // entry.
            string want = NormalizeModel(printerModel);
            if (want.Length == 0 || m == null) return false;
            // Candidates are device IDs, TWAIN IDs and the model name; null elements normalize to
            // "", which never equals a non-empty want.
            var names = new List<string>(m.DeviceIds);
            names.AddRange(m.TwainIds);
            names.Add(m.ModelName);
            // 'EPSON-801/802' 같은 묶음 이름은 나누고, 앞 조각의 가족명('EPSON-')을 뒷조각에도 붙여 본다.
            foreach (var n in names.ToList())
            {
                // The loop walks a copy because it appends to names, and added names are not split
                // again. Trace for "AB-801/802": parts "AB-801" and "802", the last '-' gives
                // family "AB-", and "AB-801" and "AB-802" are added, normalizing to "AB801" and
                // "AB802".
                var parts = (n ?? "").Split('/');
                if (parts.Length < 2) continue;
                var prefix = parts[0];
                int cut = prefix.LastIndexOf('-');
                // With no '-' in the first part the family is empty and later parts are added as
                // they are.
                string family = cut >= 0 ? prefix.Substring(0, cut + 1) : "";
                for (int i = 0; i < parts.Length; i++) names.Add(i == 0 ? parts[i] : family + parts[i]);
            }
            // Both sides are normalized, so case, spaces, punctuation and the two removed words do
            // not affect the match.
            return names.Any(n => NormalizeModel(n) == want);
        }

        /// <summary>
        /// 설치돼 있는 기종 중 이 프린터에 맞는 것. 이름이 맞지 않으면 이번 설치에서 새로 들어온 기종 하나,
        /// 그것도 안 되면 기종이 하나뿐이면 그것.
        /// </summary>
        public static ModelInfo FindModel(string printerModel, HashSet<string> before, out string why)
        {
            // why describes every outcome, including which rule chose the model, for Apply's
            // messages and log.
            why = "";
            var root = Path.Combine(MachineRoot, "Models");
            if (!Directory.Exists(root)) { why = "EPSON Scan 2 기종 자료 폴더가 없음"; return null; }
            var all = new List<ModelInfo>();
            foreach (var d in Directory.GetDirectories(root, "ES*"))
            {
                // A folder that fails to read is logged and skipped; a null from ReadModel is
                // dropped silently.
                try { var m = ReadModel(d); if (m != null) all.Add(m); }
                catch (Exception ex) { Logger.Instance.Warning("EPSON Scan 2 기종 자료 읽기 실패 " + d + ": " + ex.Message); }
            }
            if (all.Count == 0) { why = "읽을 수 있는 기종 자료가 없음"; return null; }

            // Rule 1: a name match; with several, the first in directory listing order wins.
            var hit = all.Where(m => ModelMatches(m, printerModel)).ToList();
            if (hit.Count >= 1) { why = "이름 일치"; return hit[0]; }

            if (before != null)
            {
                // Rule 2: exactly one model whose ID was not in the before snapshot; zero or
                // several fall through.
                var added = all.Where(m => !before.Contains(m.ScannerId)).ToList();
                if (added.Count == 1) { why = "이번에 새로 설치된 기종"; return added[0]; }
            }
            // Rule 3: a single installed model is used even if its name does not match.
            if (all.Count == 1) { why = "설치된 기종이 하나뿐"; return all[0]; }

            // No rule applied; the message lists every readable model ID.
            why = "기종을 고를 수 없음 (" + string.Join(",", all.Select(m => m.ScannerId)) + ")";
            return null;
        }

        // =====================================================================
        //  인코딩 — 읽을 때는 BOM 을 보고, 쓸 때는 UTF-16LE(BOM)
        // =====================================================================

        public static string DecodeText(byte[] b)
        {
            // Checks the UTF-16LE BOM (FF FE), then the UTF-8 BOM (EF BB BF), and strips it before
            // decoding; the array must not be null.
            if (b.Length >= 2 && b[0] == 0xFF && b[1] == 0xFE)
                return Encoding.Unicode.GetString(b, 2, b.Length - 2);       // UTF-16LE BOM
            if (b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF)
                return Encoding.UTF8.GetString(b, 3, b.Length - 3);
            // BOM 없음 → UTF-8 로 읽는다
            return Encoding.UTF8.GetString(b);
        }

        public static byte[] EncodeText(string s)
        {
            // Encoding.Unicode.GetBytes emits no BOM, so the two marker bytes are prepended by
            // hand; DecodeText's first branch reads the result back.
            var body = Encoding.Unicode.GetBytes(s);
            var outb = new byte[body.Length + 2];
            outb[0] = 0xFF; outb[1] = 0xFE;
            Buffer.BlockCopy(body, 0, outb, 2, body.Length);
            return outb;
        }

        // =====================================================================
        //  JSON (Epson 식 들여쓰기로 내보내기)
        // =====================================================================

        public static JToken ParseJson(string text)
        {
            // Reads one token from the text; invalid JSON throws, which AddDevice and SetPreferred
            // catch and MakeImageTypeAuto passes on to Apply.
            using (var r = new JsonTextReader(new StringReader(text)))
            {
                // Decimal keeps the written scale, so "2.0" or "1.50" prints back the same way
                // through WriteToken, while double would drop the trailing zeros.
                r.FloatParseHandling = FloatParseHandling.Decimal;   // float 표지를 보존하려고
                // Date-looking strings stay strings, so they are written back unchanged instead of
                // being reformatted.
                r.DateParseHandling = DateParseHandling.None;
                return JToken.ReadFrom(r);
            }
        }

        /// <summary>
        /// Serializes in the settings files' layout, starting at indentation 0 with no parent key.
        /// </summary>
        public static string Write(JToken t)
        {
            var sb = new StringBuilder();
            WriteToken(sb, t, 0, null);
            return sb.ToString();
        }

        // Epson 설정 파일(JSON)의 모양 : 들여쓰기는 네 칸(탭 아님), 키들은 원본 순서 그대로(사전순 아님),
        // 'float' 표지 아래의 숫자는 정수라도 소수점(".0")을 붙여 쓴다.
        private static void WriteToken(StringBuilder sb, JToken t, int ind, string key)
        {
            // pad is one level deeper than the current token, close is the current level. Example:
            // {"a":{"int":1}} prints as "{", four spaces and "\"a\": {", eight spaces and
            // "\"int\": 1", four spaces and "}", then "}", joined with \n, never \r\n.
            string pad = new string(' ', ind + 4), close = new string(' ', ind);
            switch (t.Type)
            {
                case JTokenType.Object:
                    // Properties keep insertion order, so files keep their key order and new keys
                    // come last.
                    var props = ((JObject)t).Properties().ToList();
                    // Empty objects and arrays print compactly as {} and [].
                    if (props.Count == 0) { sb.Append("{}"); break; }
                    sb.Append("{\n");
                    for (int i = 0; i < props.Count; i++)
                    {
                        sb.Append(pad).Append(JsonConvert.ToString(props[i].Name)).Append(": ");
                        // The property name is passed down so a number directly under a "float"
                        // key can be marked; array items get null and are never marked.
                        WriteToken(sb, props[i].Value, ind + 4, props[i].Name);
                        sb.Append(i < props.Count - 1 ? ",\n" : "\n");
                    }
                    sb.Append(close).Append('}');
                    break;
                case JTokenType.Array:
                    var items = ((JArray)t).ToList();
                    if (items.Count == 0) { sb.Append("[]"); break; }
                    sb.Append("[\n");
                    for (int i = 0; i < items.Count; i++)
                    {
                        sb.Append(pad);
                        WriteToken(sb, items[i], ind + 4, null);
                        sb.Append(i < items.Count - 1 ? ",\n" : "\n");
                    }
                    sb.Append(close).Append(']');
                    break;
                case JTokenType.String:
                    sb.Append(JsonConvert.ToString((string)t));
                    break;
                case JTokenType.Integer:
                    // Integers print invariantly; under "float", {"float": 2} is written as 2.0.
                    sb.Append(Convert.ToString(((JValue)t).Value, System.Globalization.CultureInfo.InvariantCulture));
                    if (key == "float") sb.Append(".0");
                    break;
                case JTokenType.Float:
                    var fv = ((JValue)t).Value;
                    // Decimals print with their own scale; doubles use round-trip "R" formatting.
                    string fs = fv is decimal fd ? fd.ToString(System.Globalization.CultureInfo.InvariantCulture)
                                                 : Convert.ToDouble(fv).ToString("R", System.Globalization.CultureInfo.InvariantCulture);
                    // ".0" is added only when the text has no point or exponent: 3 becomes 3.0,
                    // while 1E+20 stays as it is.
                    if (key == "float" && fs.IndexOf('.') < 0 && fs.IndexOf('E') < 0 && fs.IndexOf('e') < 0) fs += ".0";
                    sb.Append(fs);
                    break;
                case JTokenType.Boolean:
                    sb.Append((bool)t ? "true" : "false");
                    break;
                case JTokenType.Null:
                    sb.Append("null");
                    break;
                default:
                    // Any other token type is written compactly by the library.
                    sb.Append(t.ToString(Formatting.None));
                    break;
            }
        }

        /// <summary>
        /// Typed wrappers used by the settings files: {"string": s} with null stored as "", {"int":
        /// v}, and {"array_str": [...]} with each list item as one element.
        /// </summary>
        private static JObject Str(string s) => new JObject(new JProperty("string", s ?? ""));
        private static JObject Int(int v) => new JObject(new JProperty("int", v));
        private static JObject ArrStr(IEnumerable<string> list) =>
            new JObject(new JProperty("array_str", new JArray(list.Cast<object>().ToArray())));

        /// <summary>EPSON Scan 2 가 적는 모양의 기기(scanner) 칸 하나.</summary>
        public static JObject BuildDevice(ModelInfo m, string ip, string mac, string label, string guid)
        {
            // Property order here is the order written to the file, since WriteToken keeps
            // insertion order. deviceIDs is ProductNames followed by DeviceIds, displayName
            // repeats ModelName, and label comes from the caller.
            return new JObject(
                new JProperty("scannerID", Str(m.ScannerId)),
                new JProperty("productID", Str(m.ProductId)),
                new JProperty("twainIDs", ArrStr(m.TwainIds)),
                new JProperty("accessControlSupport", Int(1)),
                new JProperty("deviceIDs", ArrStr(m.ProductNames.Concat(m.DeviceIds))),
                new JProperty("productNames", ArrStr(m.ProductNames)),
                new JProperty("iconName", Str(m.IconName)),
                new JProperty("modelName", Str(m.ModelName)),
                new JProperty("networkConnectionSupport", Int(1)),
                new JProperty("2in1Support", Int(0)),
                new JProperty("type", Int(2)),                 // 2 = 네트워크
                new JProperty("displayName", Str(m.ModelName)),
                new JProperty("ipAddress", Str(ip)),
                new JProperty("macAddress", Str(mac ?? "")),
                new JProperty("isIPv6", Int(0)),
                new JProperty("label", Str(label)),
                new JProperty("GUID", Str(guid)));
        }

        /// <summary>
        /// ConnectInfo.dat 에 기기를 더한다. 이미 같은 IP·기종이 있으면 그대로 둔다. 같은 IP에 다른 기종이
        /// 적혀 있으면 그 자리를 새 기기로 바꾼다. 처음 보는 IP면 끝에 더한다.
        /// 돌아오는 것 : 파일 글, 쓰던 고유번호, 그대로 둠 여부.
        /// </summary>
        public static string AddDevice(string existingText, JObject device, out string usedGuid, out bool alreadyThere)
        {
            // ip and id come from the device object and are the keys for finding an existing
            // entry.
            alreadyThere = false;
            string ip = (string)device["ipAddress"]?["string"];
            string id = (string)device["scannerID"]?["string"];

            JObject root = null;
            // Empty text, unparsable text or JSON that is not an object all start from an empty
            // root, so earlier contents of such a file are not carried over.
            if (!string.IsNullOrWhiteSpace(existingText))
            {
                try { root = ParseJson(existingText) as JObject; } catch { root = null; }
            }
            if (root == null) root = new JObject();

            // DeviceList is an array of groups, and only the first group is read and changed. If
            // the list is missing, empty or its first element is not an array, it is replaced by a
            // single empty group.
            JArray groups = root["DeviceList"] as JArray;
            if (groups == null || groups.Count == 0 || !(groups[0] is JArray))
            {
                groups = new JArray();
                groups.Add(new JArray());                 // 첫 고리 = 우리가 쓰는 곳
                root["DeviceList"] = groups;
            }
            var first = (JArray)groups[0];

            // Entries come in two shapes, an array wrapping the device object or the object
            // itself; an entry of neither shape is skipped.
            for (int i = 0; i < first.Count; i++)
            {
                JObject g = first[i] as JArray != null
                    ? ((JArray)first[i]).FirstOrDefault() as JObject            // 배열에 싸인 모양
                    : first[i] as JObject;                                      // 바로 적힌 모양
                if (g == null) continue;
                // Only the first entry with the same IP, compared case-insensitively, is handled;
                // later ones are left alone.
                if (!string.Equals((string)g["ipAddress"]?["string"], ip, StringComparison.OrdinalIgnoreCase)) continue;
                if (string.Equals((string)g["scannerID"]?["string"], id, StringComparison.OrdinalIgnoreCase))
                {
                    // Same IP and model: the stored GUID is kept so PreferredInfo.dat points at
                    // the existing entry, with the new GUID reported only if the entry has none.
                    // The text is still rebuilt, but Apply does not save it in this case.
                    usedGuid = (string)g["GUID"]?["string"] ?? (string)device["GUID"]["string"];
                    alreadyThere = true;
                    return Write(root);
                }
                // 같은 IP에 다른 기종 — 그 자리를 새 기기로 바꾼다
                first[i] = new JArray(device);
                usedGuid = (string)device["GUID"]["string"];
                return Write(root);
            }
            // New entries use the wrapped shape and go at the end of the first group. The device
            // must carry GUID.string, which BuildDevice always sets.
            first.Add(new JArray(device));       // 처음 보는 IP — 끝에 더한다
            usedGuid = (string)device["GUID"]["string"];
            return Write(root);
        }

        /// <summary>Connection\PreferredInfo.dat — 스캔창에서 처음 잡히는 스캐너.</summary>
        public static string SetPreferred(string existingText, string scannerId, string guid)
        {
            // An empty, unparsable or non-object file starts from an empty object, dropping
            // earlier keys.
            JObject root = null;
            if (!string.IsNullOrWhiteSpace(existingText))
            {
                try { root = ParseJson(existingText) as JObject; } catch { root = null; }
            }
            if (root == null) root = new JObject();
            // Key "_" names the selected scanner ID and a key equal to that ID holds its GUID: ID
            // ES1 with GUID g gives {"_": {"string": "ES1"}, "ES1": {"string": "g"}}. Assigning an
            // existing key replaces its value in place; other keys stay.
            root["_"] = Str(scannerId);
            root[scannerId] = Str(guid);
            return Write(root);
        }

        // =====================================================================
        //  UserSettings.SF2 — 이미지 형식을 '자동 인식'으로
        // =====================================================================

        /// <summary>프로그램에 내장된 설정 틀을 읽는다. 없으면 null.</summary>
        public static string LoadTemplate()
        {
            // Returns null when no resource has exactly TemplateResourceName; the bytes are
            // decoded by BOM like the files on disk.
            using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream(TemplateResourceName))
            {
                if (s == null) return null;
                using (var ms = new MemoryStream())
                {
                    s.CopyTo(ms);
                    return DecodeText(ms.ToArray());
                }
            }
        }

        /// <summary>
        /// 설정 글의 이미지 형식(ESDocImageType)을 '자동 인식'(0)으로 바꾼다.
        /// 이미 설정 글이 있으면 그것을, 없으면 내장 틀을 바탕으로 한다. 마지막에 쓴 값(ESDMLastUsed)이
        /// 있으면 그 형식만 바꾸고, 없으면 기본값(ESDMDefault)을 복사해 새로 만든다.
        /// </summary>
        public static string MakeImageTypeAuto(string existingText, string templateText, string previewPath)
        {
            // Without existing text the template is the base; JSON that is not an object throws
            // InvalidDataException, which Apply catches and logs.
            bool fresh = string.IsNullOrWhiteSpace(existingText);
            var root = ParseJson(fresh ? templateText : existingText) as JObject;
            if (root == null) throw new InvalidDataException("설정 글이 사전 모양이 아님");

            // Preset's first element is an object whose property values are arrays; the first
            // object in each has Name.string, which identifies the default and last-used presets.
            var preset = root["Preset"] as JArray;
            var list = preset?.FirstOrDefault() as JObject;
            if (list == null) throw new InvalidDataException("Preset 묶음이 없음");

            // 기본값(ESDMDefault)과 전에 골랐던 값(ESDMLastUsed)
            JObject def = null, last = null;
            // If a name appears more than once, the later property wins.
            foreach (var p in list.Properties())
            {
                var item = (p.Value as JArray)?.FirstOrDefault() as JObject;
                string itemName = (string)item?["Name"]?["string"];
                if (itemName == "ESDMDefault") def = item;
                else if (itemName == "ESDMLastUsed") last = item;
            }

            // With a last-used preset present, only its ESDocImageType is set.
            if (last != null)
            {
                // 최근에 쓰던 값만 고친다 — 나머지는 손대지 않는다.
                var t = (last["Ticket"] as JArray)?.FirstOrDefault() as JObject;
                if (t == null) throw new InvalidDataException("마지막에 쓴 값 묶음에 Ticket 이 없음");
                t["ESDocImageType"] = Int(ImageTypeAuto);
            }
            else
            {
                // 처음 설정 — 기본값을 복사해 마지막에 쓴 값으로 만든다
                if (def == null) throw new InvalidDataException("기본값 묶음(ESDMDefault)이 없음");
                // Deep clone so the default preset stays untouched.
                var fresh2 = (JObject)def.DeepClone();
                fresh2["Name"] = Str("ESDMLastUsed");
                var ri = (fresh2["Ticket"] as JArray)?.FirstOrDefault() as JObject;
                if (ri == null) throw new InvalidDataException("기본값 묶음에 Ticket 이 없음");
                // The clone gets ESPreset 1, the auto image type and preview info reset to
                // [{"baseTicketInfo": [{}]}].
                ri["ESPreset"] = Int(1);
                ri["ESDocImageType"] = Int(ImageTypeAuto);
                ri["ESPreviewInfo"] = new JArray(new JObject(
                    new JProperty("baseTicketInfo", new JArray(new JObject()))));

                // The new preset goes under the first free numeric key: with "0" and "1" present
                // it is stored as "2", after the existing keys.
                int idx = 0;
                while (list[idx.ToString(System.Globalization.CultureInfo.InvariantCulture)] != null) idx++;
                list[idx.ToString(System.Globalization.CultureInfo.InvariantCulture)] = new JArray(fresh2);
            }

            // ESPreviewPath is only added when building from the template; existing files keep
            // their own value.
            if (fresh && !string.IsNullOrEmpty(previewPath))
                root["ESPreviewPath"] = Str(previewPath);

            return Write(root);
        }

        // =====================================================================
        //  구현 — MAC 알아내기, 파일 쓰기, 등록
        // =====================================================================

        /// <summary>ARP 로 같은 망에 있는 기기의 MAC 알아내기(못 알아내면 null).</summary>
        public static string ArpMac(string ip)
        {
            // Any exception returns null, the same as a failed lookup.
            try
            {
                // Only IPv4 addresses are looked up.
                if (!IPAddress.TryParse(ip, out var addr) || addr.AddressFamily != AddressFamily.InterNetwork) return null;
                // Bytes are read in memory order, so on a little-endian machine the uint holds the
                // address in network order as SendARP expects.
                uint dest = BitConverter.ToUInt32(addr.GetAddressBytes(), 0);   // 네트워크 순서(큰끝) 그대로
                var mac = new byte[6];
                uint len = 6;
                // A non-zero return or a length other than 6 counts as failure.
                if (SendARP(dest, 0, mac, ref len) != 0 || len != 6) return null;
                // An all-zero reply is treated as no answer.
                if (mac.All(b => b == 0)) return null;
                // Formatted as 12 uppercase hex digits with no separators.
                return string.Concat(mac.Select(b => b.ToString("X2")));
            }
            catch { return null; }
        }

        /// <summary>
        /// Win32 iphlpapi export; srcIp 0 lets the system pick the source interface.
        /// </summary>
        [DllImport("iphlpapi.dll", ExactSpelling = true)]
        private static extern int SendARP(uint destIp, uint srcIp, byte[] macAddr, ref uint physAddrLen);

        /// <summary>
        /// TryParse alone also accepts short forms such as a bare number or two dotted parts, so
        /// exactly three dots are required too; null and blank are rejected.
        /// </summary>
        public static bool IsIPv4(string ip)
        {
            return !string.IsNullOrWhiteSpace(ip) && IPAddress.TryParse(ip, out var a) &&
                   a.AddressFamily == AddressFamily.InterNetwork && ip.Count(c => c == '.') == 3;
        }

        /// <summary>고치기 전에 원래 파일을 시각별 백업 폴더에 복사해 둔다.</summary>
        private static void Backup(string file)
        {
            // Missing files need no backup. Folders are named by local time to the second, so
            // files saved in the same second share one, and a same-named copy there is
            // overwritten. A failed backup is only logged and the write goes ahead.
            try
            {
                if (!File.Exists(file)) return;
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "PrinterAutoInstaller", "EpsonScan2Backup", DateTime.Now.ToString("yyyyMMdd_HHmmss"));
                Directory.CreateDirectory(dir);
                File.Copy(file, Path.Combine(dir, Path.GetFileName(file)), true);
            }
            catch (Exception ex) { Logger.Instance.Warning("EPSON Scan 2 설정 백업 실패 " + file + ": " + ex.Message); }
        }

        /// <summary>원자적 쓰기 — 임시 파일(`.obtatia_tmp`)에 먼저 쓰고 원래 파일과 바꾼다.</summary>
        private static void WriteFileSafely(string file, string text)
        {
            // Order: create the folder, back up the current file, write the temporary file as
            // UTF-16LE with BOM, then swap it in with File.Replace, or File.Move when no target
            // exists yet.
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            Backup(file);
            var tmp = file + ".obtatia_tmp";
            File.WriteAllBytes(tmp, EncodeText(text));
            // .NET Framework 4.x 의 File.Move 는 덮어쓰지 못하므로, 있으면 Replace 로 바꾼다
            if (File.Exists(file)) File.Replace(tmp, file, null);
            else File.Move(tmp, file);
        }

        /// <summary>
        /// A missing file and a failed read both return null, so callers build the content from
        /// empty either way; read failures are logged.
        /// </summary>
        private static string ReadIfExists(string file)
        {
            try { return File.Exists(file) ? DecodeText(File.ReadAllBytes(file)) : null; }
            catch (Exception ex) { Logger.Instance.Warning("EPSON Scan 2 파일 읽기 실패 " + file + ": " + ex.Message); return null; }
        }

        /// <summary>
        /// 기종 설치가 끝난 뒤, 스캐너를 ConnectInfo.dat 에 더하고 PreferredInfo.dat 에서 기본으로 고르며,
        /// 설정 글의 이미지 형식을 '자동 인식'으로 맞춘다. 파일이 아직 없으면 만든다.
        /// </summary>
        public static Result Apply(string ip, string printerModel, string label, string knownMac,
                                   HashSet<string> before)
        {
            // Steps run in order; the first two checks return early with only Message set.
            var r = new Result();
            try
            {
                // Only dotted four-part IPv4 input is registered; anything else returns without
                // touching files.
                if (!IsIPv4(ip))
                {
                    r.Message = "네트워크 주소가 없어 스캐너 등록을 건너뜀 (USB 연결은 EPSON Scan 2 가 저절로 찾는다)";
                    return r;
                }

                // why is kept for the final log line to record which rule chose the model.
                var model = FindModel(printerModel, before, out var why);
                if (model == null)
                {
                    r.Message = "EPSON Scan 2 기종을 찾지 못해 스캐너 등록을 건너뜀 — " + why;
                    return r;
                }
                r.ScannerId = model.ScannerId;

                // A fresh ARP reply is preferred over the caller's knownMac; with neither, an
                // empty MAC is written.
                string mac = ArpMac(ip) ?? knownMac ?? "";
                string connFile = Path.Combine(MachineRoot, "Connection", "ConnectInfo.dat");
                // A new GUID is made every time but only stored if AddDevice adds or replaces an
                // entry; otherwise usedGuid is the stored one.
                string guid = Guid.NewGuid().ToString();
                string usedGuid;
                bool had;
                string outText = AddDevice(ReadIfExists(connFile),
                    BuildDevice(model, ip, mac, label, guid), out usedGuid, out had);
                // When the same IP and model are already listed, ConnectInfo.dat is not rewritten,
                // and Registered still becomes true.
                if (!had) WriteFileSafely(connFile, outText);
                r.Registered = true;

                string prefFile = Path.Combine(UserRoot, "Connection", "PreferredInfo.dat");
                // PreferredInfo.dat is written even when the device was already there, with
                // usedGuid so it matches the stored entry.
                WriteFileSafely(prefFile, SetPreferred(ReadIfExists(prefFile), model.ScannerId, usedGuid));

                // 이미지 형식을 '자동 인식'으로 — 설정 글이 없으면 내장 틀을 바탕으로 만든다
                try
                {
                    // Settings sit under the per-user root in a folder named by ScannerId. A
                    // failure in this block is logged and only leaves ImageTypeAuto false; the
                    // registration above stays.
                    string sf2 = Path.Combine(UserRoot, "Settings", model.ScannerId, "UserSettings.SF2");
                    string existing = ReadIfExists(sf2);
                    // The template is loaded only when no settings file exists; with neither, the
                    // step fails with InvalidDataException.
                    string tmpl = existing == null ? LoadTemplate() : null;
                    if (existing == null && tmpl == null) throw new InvalidDataException("내장 설정 틀이 없음");
                    // MakeImageTypeAuto writes this path only into a file built from the template.
                    string preview = Path.Combine(UserRoot, "Settings", model.ScannerId, "Preview.data");
                    WriteFileSafely(sf2, MakeImageTypeAuto(existing, tmpl, preview));
                    r.ImageTypeAuto = true;
                }
                catch (Exception ex2)
                {
                    Logger.Instance.Warning("EPSON Scan 2 이미지 형식 자동 설정 실패: " + ex2.Message);
                }

                // The wording depends on had and ImageTypeAuto; the log line adds the model ID,
                // the chosen rule and the MAC.
                r.Message = (had ? "EPSON Scan 2 에 이미 등록된 스캐너" : "EPSON Scan 2 에 스캐너 등록") +
                            " — " + model.ModelName + " · " + ip + (r.ImageTypeAuto ? " · 이미지 형식 자동" : "");
                Logger.Instance.Info("EPSON Scan 2 자동 설정: " + r.Message +
                                    " (기종 " + model.ScannerId + ", 고른 까닭 " + why + ", MAC " + (mac.Length > 0 ? mac : "없음") + ")");
                return r;
            }
            catch (Exception ex)
            {
                // Any other failure is logged with its exception and answered with a message
                // asking for manual setup; fields set before the failure keep their values.
                Logger.Instance.Error("EPSON Scan 2 자동 설정 실패", ex);
                r.Message = "EPSON Scan 2 스캐너 자동 등록 실패 — Epson Scan 2 Utility 에서 [추가] 로 직접 넣어 주세요";
                return r;
            }
        }

        /// <summary>
        /// Returned by InstallSilentAsync; Started false means setup never ran, and Detail says
        /// why.
        /// </summary>
        public class SilentResult
        {
            public bool Started;
            public bool Finished;      // false = 시간을 넘겨 더 기다리지 않았음(실행은 그대로 진행될 수 있다)
            /// <summary>
            /// Null when the process had not exited at the check after the wait.
            /// </summary>
            public int? ExitCode;
            public string Detail;      // 보고서에 그대로 적을 까닭(작업 폴더·얼마나 걸렸는지 포함)
        }
    }
}
