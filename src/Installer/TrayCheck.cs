/*
 * Inspects, without changing anything, how each IP-connected printer queue on this PC knows its
 * paper trays, and returns a summary for the admin. RunAsync picks the queues and runs Collect for
 * each one in turn; Collect builds a text report from the driver's own bin, media and size lists,
 * the registry DEVMODE and driver data, the device's SNMP input table and, for EPSON, the vendor
 * registry keys. Every report is written to one local log file. When sending is on, each report
 * also goes to the server as its own error-log entry through ToErrorInfo.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Win32;
using PrinterAutoInstaller.Api;
using PrinterAutoInstaller.Models;
using PrinterAutoInstaller.Network;
using PrinterAutoInstaller.Utils;

namespace PrinterAutoInstaller.Installer
{
    /// <summary>
    /// 용지함 점검(기사) — 이 PC에 IP 로 잡혀 있는 프린터(EPSON 먼저)가 "용지함을 어떻게 알고 있는지"를
    /// 아무것도 바꾸지 않고 살펴본다.
    /// </summary>
    public static class TrayCheck
    {
        /// <summary>
        /// Sent as the Step of every uploaded report, so the server can tell these entries apart
        /// from real install steps.
        /// </summary>
        public const string StepName = "용지함 점검(기사)";
        /// <summary>오류 리포트의 종류(ErrorCode).</summary>
        public const string Code = "TrayCheck";

        /// <summary>
        /// Caps how many queues one run inspects, after EPSON queues have been sorted to the front.
        /// </summary>
        internal const int MaxPrinters = 8;
        /// <summary>
        /// A Default DevMode larger than this many bytes is described but not appended as base64.
        /// </summary>
        internal const int MaxDevModeBytes = 3000;
        /// <summary>
        /// Binary registry values larger than this are shown as "(큼)" instead of hex.
        /// </summary>
        internal const int MaxValueHexBytes = 2048;
        /// <summary>
        /// Only the uploaded and on-screen text is cut at this length; the local file keeps the
        /// full report.
        /// </summary>
        internal const int MaxReportChars = 80000;
        private const string OID_PRT_INPUT = "1.3.6.1.2.1.43.8.2.1";

        /// <summary>
        /// 이 PC에 잡힌 IP 프린터(EPSON 먼저)를 살펴보고(읽기만) 기술지원에 알린다.
        /// send=false 면 화면에만 보여 준다(시험 실행). 반환: 관리자에게 보여 줄 요약.
        /// </summary>
        public static async Task<string> RunAsync(DrvApiClient api, bool send, Action<string> progress)
        {
            string when = KstNow();
            // OrderByDescending on a bool puts true (EPSON) first, and LINQ's stable sort keeps
            // the installed order within each group; only after that does Take apply, so EPSON
            // queues are never the ones dropped.
            var printers = new PrinterManager().ListInstalledPrinters()
                .Where(p => !string.IsNullOrEmpty(p.PortHostIp)) // USB 는 대상이 아니다
                .OrderByDescending(p => (p.DriverName ?? "").IndexOf("EPSON", StringComparison.OrdinalIgnoreCase) >= 0) // EPSON 먼저
                .Take(MaxPrinters)
                .ToList();
            if (printers.Count == 0)
                return "이 PC 에 네트워크(IP)로 연결된 프린터가 없습니다. 먼저 프린터를 설치한 뒤 다시 점검해 주세요.";

            var reports = new List<Report>();
            for (int i = 0; i < printers.Count; i++)
            {
                var p = printers[i];
                if (progress != null) progress(string.Format("용지함 점검 중 ({0}/{1}) — {2}", i + 1, printers.Count, p.Name));
                // Collect does blocking registry, spooler and SNMP calls, so it runs off the
                // caller's thread; the await keeps printers strictly one at a time.
                var r = await Task.Run(() => Collect(p.Name, p.DriverName, p.PortName, p.PortHostIp, when));
                reports.Add(r);
            }

            // The file is written before any upload, so the reports survive even if every send
            // fails.
            var file = SaveFile(reports, when);
            int sent = 0;
            if (send && api != null)
            {
                for (int i = 0; i < reports.Count; i++)
                {
                    var r = reports[i];
                    if (progress != null) progress(string.Format("점검 결과를 보내는 중 ({0}/{1})", i + 1, reports.Count));
                    // One report per request, so a failed send loses only that printer; sent
                    // counts the successes for the summary below.
                    if (await api.SendErrorLog(new List<InstallErrorInfo> { ToErrorInfo(r) })) sent++;
                }
            }

            var sb = new StringBuilder();
            sb.AppendLine("용지함 점검을 마쳤습니다 (읽기만 했고 아무것도 바꾸지 않았습니다).");
            sb.AppendLine();
            foreach (var r in reports)
                sb.AppendLine("·  " + r.Queue + " — 드라이버가 아는 용지함 " + r.BinCount + "개" + (r.HasCassette2 ? " (2단 있음)" : " (2단 없음)"));
            sb.AppendLine();
            if (!send) sb.AppendLine("서버로는 보내지 않았습니다(시험 실행).");
            else if (sent == reports.Count) sb.AppendLine("결과 " + sent + "건을 서버로 보냈습니다.");
            else sb.AppendLine("결과 " + reports.Count + "건 중 " + sent + "건만 보냈습니다 — 인터넷을 확인하고 한 번 더 점검해 주세요.");
            if (file != null) sb.AppendLine("이 PC 에도 남겼습니다: " + file);
            return sb.ToString().TrimEnd();
        }

        public class Report
        {
            /// <summary>
            /// Text is Full passed through CapText, so it is at most MaxReportChars plus a short
            /// note.
            /// </summary>
            public string Queue;       // Windows 프린터 이름
            public string Driver;      // 드라이버 이름(리포트의 Model)
            public string Port;
            public string Ip;
            public string Manufacturer;
            public int BinCount;
            public bool HasCassette2;
            public string Text;        // 사람에게 보이는 보고서(잘린 것)
            public string Full;        // 파일에 쌓는 보고서(전부)
        }

        // ------------------------------------------------------------------ collect

        internal static Report Collect(string queue, string driver, string port, string ip, string when)
        {
            // Null driver, port or IP become empty strings so the report lines and the
            // manufacturer guess never see null.
            var r = new Report { Queue = queue, Driver = driver ?? "", Port = port ?? "", Ip = ip ?? "" };
            r.Manufacturer = GuessManufacturer(r.Driver);

            var sb = new StringBuilder();
            sb.AppendLine("[용지함 점검] " + when + " (한국 시각) · 읽기만");
            sb.AppendLine("큐: " + queue + " | 드라이버: " + r.Driver + " | 포트: " + r.Port + " | IP: " + r.Ip);

            var pm = new PrinterManager();

            // ① 드라이버가 스스로 신고하는 용지함
            var bins = Safe(() => pm.GetBins(queue), new List<KeyValuePair<int, string>>());
            // The "tray2" test uses the same matcher that maps server tray keys to driver bins, so
            // the report shows whether a 2nd-tray setting could be applied on this queue.
            r.BinCount = bins.Count;
            r.HasCassette2 = TrayMatcher.FindBin(bins, "tray2") != null;
            sb.AppendLine("① 드라이버 용지함(DC_BINS) " + bins.Count + "개: "
                          + string.Join(" · ", bins.Select(b => b.Key + "=" + b.Value)));
            sb.AppendLine("   2단으로 알아보는 것: " + (r.HasCassette2 ? "있음" : "없음"));

            // ② 종이 종류·크기
            int media = Safe(() => pm.GetMediaTypes(queue).Count, -1);
            int sizes = Safe(() => pm.GetPaperSizes(queue).Count, -1);
            sb.AppendLine("② 종이 종류 " + media + "개 · 용지 크기 " + sizes + "개");

            // ③ PC 전체 기본 설정 DEVMODE
            string pkey = @"SYSTEM\CurrentControlSet\Control\Print\Printers\" + queue;
            string devModeB64 = null;
            try
            {
                // The 64-bit registry view is opened explicitly so the spooler's printer key is
                // read at the same path whatever the process bitness.
                using (var lm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (var root = lm.OpenSubKey(pkey))
                {
                    if (root == null) { sb.AppendLine("③ 프린터 키 없음: HKLM\\" + pkey); }
                    else
                    {
                        var dm = root.GetValue("Default DevMode") as byte[];
                        sb.AppendLine("③ PC 전체 기본 설정(Default DevMode) " + DescribeDevMode(dm));
                        if (dm != null && dm.Length <= MaxDevModeBytes)
                            devModeB64 = System.Convert.ToBase64String(dm);

                        // ⑤ 이 프린터 키의 하위 키와 PrinterDriverData 값
                        sb.AppendLine("⑤ 하위 키: " + string.Join(", ", root.GetSubKeyNames()));
                        using (var pdd = root.OpenSubKey("PrinterDriverData"))
                        {
                            if (pdd == null) sb.AppendLine("④ PrinterDriverData 없음");
                            else
                            {
                                var names = pdd.GetValueNames().OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
                                sb.AppendLine("④ PrinterDriverData 값 " + names.Count + "개:");
                                foreach (var n in names)
                                    sb.AppendLine("   " + DescribeValue(n, pdd.GetValueKind(n), pdd.GetValue(n)));
                            }
                        }
                    }
                }
            }
            catch (Exception ex) { sb.AppendLine("③~⑤ 레지스트리 읽기 실패: " + ex.Message); }

            // ③' 계정별 설정 DEVMODE
            try
            {
                // Per-user DEVMODEs are stored as values named after the queue, and a missing key
                // or value is reported as "없음".
                using (var k = Registry.CurrentUser.OpenSubKey(@"Printers\DevModePerUser"))
                    sb.AppendLine("③ 계정 설정(DevModePerUser) " + DescribeDevMode(k == null ? null : k.GetValue(queue) as byte[]));
                using (var k = Registry.CurrentUser.OpenSubKey(@"Printers\DevModes2"))
                    sb.AppendLine("③ 계정 설정(DevModes2) " + DescribeDevMode(k == null ? null : k.GetValue(queue) as byte[]));
            }
            catch (Exception ex) { sb.AppendLine("③ 계정 설정 읽기 실패: " + ex.Message); }

            // ⑥ 장비 자신의 SNMP 용지함(1.3.6.1.2.1.43.8.2.1) — 드라이버 표와 대조하려고
            if (!string.IsNullOrEmpty(r.Ip))
            {
                // Each row returned by the walk is copied as-is; if the walk fails, Safe returns
                // an empty list and the report says no answer.
                var rows = Safe(() => new SnmpClient("public", 2000).WalkLines(r.Ip, OID_PRT_INPUT, 300), new List<string>());
                sb.AppendLine("⑥ 기계 입력 용지함 표(SNMP " + OID_PRT_INPUT + ") " + rows.Count + "줄" + (rows.Count == 0 ? " — 답 없음" : ":"));
                foreach (var x in rows) sb.AppendLine("   " + x);
            }

            // ⑦ HKLM\SOFTWARE\EPSON 의 하위 키 이름
            if (r.Manufacturer == "EPSON")
            {
                try
                {
                    using (var lm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                    using (var ep = lm.OpenSubKey(@"SOFTWARE\EPSON"))
                    {
                        if (ep == null) sb.AppendLine(@"⑦ HKLM\SOFTWARE\EPSON 없음");
                        else
                        {
                            sb.AppendLine(@"⑦ HKLM\SOFTWARE\EPSON 하위 키:");
                            // At most 40 vendor subkeys, each with up to 20 child names, keep this
                            // section bounded; a subkey that cannot be opened just shows no
                            // children.
                            foreach (var name in ep.GetSubKeyNames().Take(40))
                            {
                                string subs = "";
                                try
                                {
                                    using (var sub = ep.OpenSubKey(name))
                                        subs = sub == null ? "" : string.Join(", ", sub.GetSubKeyNames().Take(20));
                                }
                                catch { }
                                sb.AppendLine("   " + name + (subs.Length > 0 ? " → " + subs : ""));
                            }
                        }
                    }
                }
                catch (Exception ex) { sb.AppendLine("⑦ 엡손 키 읽기 실패: " + ex.Message); }
            }

            // The base64 goes last so the readable sections stay at the top even when the text is
            // capped.
            if (devModeB64 != null)
                sb.AppendLine("[Default DevMode base64] " + devModeB64);

            r.Full = sb.ToString();
            r.Text = CapText(r.Full);
            return r;
        }

        internal static string CapText(string s)
        {
            // Example: a 80,005-character report keeps its first 80,000 characters and gains a
            // note that 5 were cut.
            if (s == null || s.Length <= MaxReportChars) return s;
            return s.Substring(0, MaxReportChars) + Environment.NewLine + "…(보고서가 길어 " + (s.Length - MaxReportChars) + "글자를 잘랐습니다 — 전체는 이 PC "
                   + "Logs 폴더의 파일에)";
        }

        internal static InstallErrorInfo ToErrorInfo(Report r)
        {
            // The error-log shape is reused as a carrier: ErrorCode "TrayCheck" and the message
            // marking it as not an error let it be told apart from install failures.
            return new InstallErrorInfo
            {
                Step = StepName,
                Manufacturer = r.Manufacturer,
                Model = r.Driver,
                PrinterIp = r.Ip,
                ErrorCode = Code,
                ErrorMessage = "용지함 점검(오류 아님) — 드라이버 용지함 " + r.BinCount + "개, 2단 " + (r.HasCassette2 ? "있음" : "없음")
                               + " · 큐 " + r.Queue,
                LogTail = r.Text,
            };
        }

        // ------------------------------------------------------------------ 서술

        internal static string DescribeDevMode(byte[] dm)
        {
            if (dm == null) return "없음";
            // In the Unicode DEVMODE layout, offset 88 is dmDefaultSource (the default bin number)
            // and offset 70 is dmDriverExtra (size of the driver's private block); shorter buffers
            // show "?" or skip the part.
            string tray = dm.Length >= 90 ? BitConverter.ToInt16(dm, 88).ToString() : "?";
            string priv = dm.Length >= 70 ? " · 드라이버 사설 " + BitConverter.ToUInt16(dm, 70) + "바이트" : "";
            return dm.Length + "바이트 · 지문 " + Sha1(dm) + " · 용지함 칸 " + tray + priv;
        }

        internal static string DescribeValue(string name, RegistryValueKind kind, object v)
        {
            // Binary values are fingerprinted on their own bytes, but strings and multi-strings
            // are fingerprinted on the UTF-16 bytes of the displayed text, so B counts for those
            // are twice the character count.
            byte[] bytes; string text;
            var b = v as byte[];
            // Example: a 10-byte binary value shows as 20 hex digits with "10B".
            if (b != null) { bytes = b; text = b.Length <= MaxValueHexBytes ? BitConverter.ToString(b).Replace("-", "") : "(큼)"; }
            else
            {
                var arr = v as string[];
                if (arr != null) { text = string.Join(" | ", arr); bytes = Encoding.Unicode.GetBytes(text); }
                else { text = v == null ? "" : v.ToString(); bytes = Encoding.Unicode.GetBytes(text); }
            }
            if (text.Length > 300) text = text.Substring(0, 300) + "…";
            return name + " | " + kind + " | " + bytes.Length + "B | " + Sha1(bytes) + " | " + text;
        }

        internal static string GuessManufacturer(string driver)
        {
            string d = (driver ?? "").ToUpperInvariant();
            // The first name in this list found anywhere in the upper-cased driver name wins, so
            // list order decides when a name contains two of them.
            foreach (var m in new[] { "EPSON", "CANON", "HP", "KYOCERA", "SAMSUNG", "BROTHER",
                                      "RICOH", "SINDOH", "KONICA", "FUJI", "XEROX", "LEXMARK" })
                if (d.Contains(m)) return m;
            return "";
        }

        private static string Sha1(byte[] b)
        {
            // Only the first 12 hex digits (6 bytes) of the SHA-1 are kept, enough to spot
            // identical values across reports.
            using (var s = SHA1.Create()) return BitConverter.ToString(s.ComputeHash(b)).Replace("-", "").Substring(0, 12);
        }

        private static T Safe<T>(Func<T> f, T fallback)
        {
            // Any exception is logged as a warning and turned into the fallback, so one failing
            // query never stops the rest of the report.
            try { return f(); }
            catch (Exception ex) { Logger.Instance.Warning("[용지함 점검] " + ex.Message); return fallback; }
        }

        private static string SaveFile(List<Report> reports, string when)
        {
            try
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PrinterAutoInstaller", "Logs");
                Directory.CreateDirectory(dir);
                // The file name uses local time, while the report text carries the Korea time from
                // KstNow.
                string path = Path.Combine(dir, "traycheck_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".txt");
                // UTF-8 with a byte order mark, so the Korean text opens correctly in Windows
                // editors.
                File.WriteAllText(path, string.Join(Environment.NewLine, reports.Select(r => r.Full ?? r.Text)), new UTF8Encoding(true));
                return path;
            }
            catch (Exception ex) { Logger.Instance.Warning("[용지함 점검] 파일 저장 실패: " + ex.Message); return null; }
        }

        private static string KstNow()
        {
            try
            {
                var kst = TimeZoneInfo.FindSystemTimeZoneById("Korea Standard Time");
                return TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, kst).ToString("yyyy-MM-dd HH:mm:ss");
            }
            catch { return DateTime.UtcNow.AddHours(9).ToString("yyyy-MM-dd HH:mm:ss"); }
        }
    }
}
