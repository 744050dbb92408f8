/*
 * Reads and changes the Windows print spooler by running PrintManagement and CIM commands in a
 * fresh powershell.exe for each call, then parsing their JSON or XML output. Queue listing joins
 * printers with their ports' host addresses. FindStaleEntriesFor picks leftovers from that list by
 * address or previous name, and CleanupStaleEntries deletes those queues before deleting the
 * drivers they leave unused. Tray, media and paper choices come from the driver's
 * PrintCapabilities XML as numbers, and SetQueueDefaults and GetQueueDefaults both map between
 * numbers and option keywords through the same numbering. The test page is printed by a child copy
 * of this program, whose exit code tells the parent whether it printed, failed or died.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Printing;
using System.Linq;
using System.Text;
using System.Xml;
using Newtonsoft.Json.Linq;
using PrinterAutoInstaller.Models;
using PrinterAutoInstaller.Utils;

namespace PrinterAutoInstaller.Installer
{
    /// <summary>
    /// 윈도 인쇄 시스템(스풀러)을 보고 바꾸는 곳 — PowerShell PrintManagement 명령(powershell.exe)만 쓴다.
    /// 시험 페이지는 자식 프로세스에서 찍어 드라이버가 죽어도 프로그램은 남는다.
    /// </summary>
    public class PrinterManager
    {
        /// <summary>
        /// TryPrintTestPage starts this program with this argument followed by the quoted printer
        /// name.
        /// </summary>
        public const string TestPrintChildArg = "--testprint-child";

        // 시험 인쇄 자식의 종료 코드 — 이 밖의 값(및 int.MinValue = 응답 없음)은 자식이 죽은 것이다
        internal const int ChildOk = 0, ChildOwnPage = 10, ChildFailed = 11, ChildNoPrinter = 12;
        /// <summary>
        /// Mutable and internal, so other code in the assembly can change it; 90000 ms is 90
        /// seconds per test print.
        /// </summary>
        internal static int TestPrintTimeoutMs = 90000;
        /// <summary>
        /// Each PowerShell run gets two minutes before ExternalCommand reports it as timed out.
        /// </summary>
        private const int PsTimeoutMs = 120000;

        /// <summary>
        /// Phase text passed to ICleanupProgress.Report while queues are being deleted.
        /// </summary>
        private const string PhaseQueues = "예전 프린터를 지우고 있습니다";
        /// <summary>
        /// Phase text for the second cleanup pass, which deletes unused drivers.
        /// </summary>
        private const string PhaseDrivers = "쓰지 않는 드라이버를 지우고 있습니다";

        /// <summary>설치된 큐 하나(이름·드라이버·포트·포트의 IP). Reason은 정리 후보가 된 까닭.</summary>
        public class InstalledPrinterEntry
        {
            public string Name { get; set; }
            public string DriverName { get; set; }
            public string PortName { get; set; }
            /// <summary>
            /// Null when the port has no host address, for example a port that is not TCP/IP.
            /// </summary>
            public string PortHostIp { get; set; }
            /// <summary>
            /// Only FindStaleEntriesFor sets this; ListInstalledPrinters leaves it null.
            /// </summary>
            public string Reason { get; set; }
        }

        /// <summary>큐 기본 설정. null 은 '건드리지 않음'. Duplex: OneSided | TwoSidedLongEdge | TwoSidedShortEdge.</summary>
        public class QueueDefaults
        {
            /// <summary>
            /// These numbers use the same scheme as GetBins, GetMediaTypes and GetPaperSizes:
            /// standard DEVMODE numbers, or driver options numbered from 256.
            /// </summary>
            public int? Bin;
            public int? MediaType;
            public int? PaperSize;
            public bool? Color;
            public string Duplex;
        }

        // ------------------------------------------------------------------ PowerShell

        private static string Q(string s) { return "'" + (s ?? "").Replace("'", "''") + "'"; }

        /// <summary>PowerShell 한 번 — 명령은 -EncodedCommand 로 넘겨 따옴표·한글이 깨지지 않는다.</summary>
        private static ExternalCommand.Result Ps(string script)
        {
            // With Stop, a cmdlet error ends the script, so the failure shows up in the exit code
            // that PsOrThrow checks. UTF-8 output matches the decoding set below, so Korean queue
            // names survive the trip.
            string full = "$ErrorActionPreference='Stop'; [Console]::OutputEncoding=[Text.Encoding]::UTF8; " + script;
            // -EncodedCommand takes Base64 of UTF-16LE text, which is why Encoding.Unicode is used
            // and not UTF-8.
            var psi = new ProcessStartInfo("powershell.exe",
                "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(full)))
            {
                CreateNoWindow = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
            };
            // Counts one PowerShell run with StepTimer before it starts.
            StepTimer.CountHelper(StepTimer.PowerShell);
            return ExternalCommand.Run(psi, PsTimeoutMs);
        }

        /// <summary>
        /// A timeout is reported as such. Otherwise stderr is used, and when it is blank the
        /// trimmed stdout is used instead.
        /// </summary>
        private static string Why(ExternalCommand.Result r)
        {
            if (r.TimedOut) return "PowerShell 응답 없음";
            var s = (r.Error ?? "").Trim();
            return s.Length > 0 ? s : (r.Output ?? "").Trim();
        }

        /// <summary>실패하면 도구의 메시지로 InvalidOperationException.</summary>
        private static ExternalCommand.Result PsOrThrow(string script)
        {
            var r = Ps(script);
            // A timeout and a nonzero exit code are treated the same, and the message comes from
            // Why.
            if (r.TimedOut || r.ExitCode != 0) throw new InvalidOperationException(Why(r));
            return r;
        }

        /// <summary>ConvertTo-Json 출력 → 객체 목록(하나면 배열이 아니게 나온다).</summary>
        private static List<JObject> Objects(string json)
        {
            // Blank output, as when a query matches nothing, gives an empty list instead of a
            // parse error.
            json = (json ?? "").Trim();
            if (json.Length == 0) return new List<JObject>();
            var t = JToken.Parse(json);
            // ConvertTo-Json emits a bare object for one result and an array for several, so both
            // shapes end up as a list.
            return t is JArray a ? a.OfType<JObject>().ToList() : new List<JObject> { (JObject)t };
        }

        // ------------------------------------------------------------------ 큐 목록·정리

        public List<InstalledPrinterEntry> ListInstalledPrinters()
        {
            // Two separate PowerShell runs; if either fails, the exception ends the listing.
            var printers = Objects(PsOrThrow("Get-Printer | Select-Object Name,DriverName,PortName | ConvertTo-Json -Compress").Output);
            var ports = Objects(PsOrThrow("Get-PrinterPort | Select-Object Name,PrinterHostAddress | ConvertTo-Json -Compress").Output);
            var hosts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Index port names to host addresses so each queue can be given its port's IP; if a
            // name repeats, the later port wins.
            foreach (var p in ports) hosts[(string)p["Name"]] = (string)p["PrinterHostAddress"];
            return printers.Select(p =>
            {
                string port = (string)p["PortName"], host;
                // A queue with no port looks up "" and leaves host null.
                hosts.TryGetValue(port ?? "", out host);
                return new InstalledPrinterEntry
                {
                    Name = (string)p["Name"], DriverName = (string)p["DriverName"], PortName = port,
                    PortHostIp = string.IsNullOrEmpty(host) ? null : host
                };
            }).ToList();
        }

        /// <summary>
        /// 이 프린터의 예전 설치 — 같은 주소(IP, USB면 포트)에 걸린 큐와, 지난번 설치 이름(historyName)과 그 딸린 큐(_양면, 용도별).
        /// historyName 이 null 이나 "" 면 이력이 없는 것.
        /// </summary>
        public static IEnumerable<InstalledPrinterEntry> FindStaleEntriesFor(PrinterConfig config, string historyName, List<InstalledPrinterEntry> installed)
        {
            // A null installed list yields nothing.
            foreach (var e in installed ?? new List<InstalledPrinterEntry>())
            {
                // USB printers match on port name, ignoring case; network printers match on exact
                // IP text. An empty PortName or IP never matches.
                bool sameAddress = config.IsUsb
                    ? !string.IsNullOrEmpty(config.PortName) && string.Equals(e.PortName, config.PortName, StringComparison.OrdinalIgnoreCase)
                    : !string.IsNullOrEmpty(config.IP) && e.PortHostIp == config.IP;
                // With historyName "Office", "office" and "Office_양면" match, but "Office2" does
                // not.
                bool lastName = !string.IsNullOrEmpty(historyName) && e.Name != null
                    && (e.Name.Equals(historyName, StringComparison.OrdinalIgnoreCase)
                        || e.Name.StartsWith(historyName + "_", StringComparison.OrdinalIgnoreCase));
                // An entry is returned if either test matched.
                if (!sameAddress && !lastName) continue;
                // Copies are returned, so the caller's list is not changed; when both tests match,
                // the address reason is the one given.
                yield return new InstalledPrinterEntry
                {
                    Name = e.Name, DriverName = e.DriverName, PortName = e.PortName, PortHostIp = e.PortHostIp,
                    Reason = sameAddress ? "같은 주소의 예전 설치" : "지난번에 쓰던 이름"
                };
            }
        }

        /// <summary>예전 큐를 지우고, 그 큐들이 쓰던 드라이버 중 이제 아무 큐도 안 쓰는 것을 지운다. 항목마다 취소를 본다.</summary>
        public void CleanupStaleEntries(List<InstalledPrinterEntry> entries, ICleanupProgress progress)
        {
            // Holds only queues that were actually deleted, so drivers behind a failed deletion
            // are not considered.
            var removed = new List<InstalledPrinterEntry>();
            for (int i = 0; i < entries.Count; i++)
            {
                // Cancel is checked before each queue; returning here also skips the whole driver
                // pass.
                if (progress.Cancelled) { Logger.Instance.Info("기존 설치 정리: 취소됨 (큐 " + i + "/" + entries.Count + ")"); return; }
                // Reported before the deletion, so done counts finished queues.
                progress.Report(i, entries.Count, PhaseQueues, entries[i].Name);
                try { DeletePrinter(entries[i].Name); removed.Add(entries[i]); Logger.Instance.Info("기존 설치 정리: 큐 삭제 " + entries[i].Name); }
                catch (Exception ex) { Logger.Instance.Warning("기존 설치 정리: 큐 삭제 실패 " + entries[i].Name + " - " + ex.Message); }
            }
            // Final report for this phase, with no item name.
            progress.Report(entries.Count, entries.Count, PhaseQueues, "");

            // Re-listed after the deletions; a PowerShell failure here ends the cleanup with an
            // exception.
            var inUse = ListInstalledPrinters();
            // Removed A and B both on driver X with a remaining queue C also on X: X appears once,
            // then is dropped because C still uses it.
            var drivers = removed.Select(e => e.DriverName).Where(d => !string.IsNullOrEmpty(d))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Where(d => !inUse.Any(q => string.Equals(q.DriverName, d, StringComparison.OrdinalIgnoreCase)))
                .ToList();
            // Same pattern as the queue pass: check cancel, report, try the delete, log a failure
            // and carry on.
            for (int i = 0; i < drivers.Count; i++)
            {
                if (progress.Cancelled) { Logger.Instance.Info("기존 설치 정리: 취소됨 (드라이버 " + i + "/" + drivers.Count + ")"); return; }
                progress.Report(i, drivers.Count, PhaseDrivers, drivers[i]);
                try { DeleteDriver(drivers[i]); Logger.Instance.Info("기존 설치 정리: 드라이버 삭제 " + drivers[i]); }
                catch (Exception ex) { Logger.Instance.Warning("기존 설치 정리: 드라이버 삭제 실패 " + drivers[i] + " - " + ex.Message); }
            }
            // Closing report for the driver phase.
            progress.Report(drivers.Count, drivers.Count, PhaseDrivers, "");
        }

        /// <summary>'장치 및 프린터' 폴더를 연다. 예외를 내지 않는다.</summary>
        public static void OpenPrintersFolder()
        {
            try
            {
                // The returned process handle is disposed right away, if one was returned; start
                // errors are only logged.
                Process.Start(new ProcessStartInfo("control.exe", "printers") { UseShellExecute = false })?.Dispose();
            }
            catch (Exception ex) { Logger.Instance.Warning("프린터 폴더 열기 실패: " + ex.Message); }
        }

        // ------------------------------------------------------------------ 큐

        private JObject GetPrinter(string name)
        {
            // Unlike PsOrThrow, any failure here gives null, including Get-Printer failing on a
            // name that does not exist.
            var r = Ps("Get-Printer -Name " + Q(name) + " | Select-Object Name,DriverName,PortName | ConvertTo-Json -Compress");
            if (r.TimedOut || r.ExitCode != 0) return null;
            return Objects(r.Output).FirstOrDefault();
        }

        /// <summary>
        /// A timeout or any other PowerShell failure also reads as "does not exist".
        /// </summary>
        public bool PrinterExists(string name) { return GetPrinter(name) != null; }

        /// <summary>
        /// Null if the queue can't be read.
        /// </summary>
        public string GetDriverNameOf(string name) { return (string)GetPrinter(name)?["DriverName"]; }

        public void AddPrinter(string name, string driverName, string portName)
        {
            // Throws with the PowerShell message if the driver or port is not accepted.
            PsOrThrow("Add-Printer -Name " + Q(name) + " -DriverName " + Q(driverName) + " -PortName " + Q(portName));
            Logger.Instance.Info("프린터 추가: " + name + " (드라이버 " + driverName + ", 포트 " + portName + ")");
        }

        /// <summary>
        /// Throws if the queue can't be removed.
        /// </summary>
        public void DeletePrinter(string name) { PsOrThrow("Remove-Printer -Name " + Q(name)); }

        /// <summary>
        /// WQL escaping is done first, and the whole filter is then quoted for PowerShell by Q:
        /// a'b\c becomes Name='a\'b\\c' inside single quotes.
        /// </summary>
        private static string CimPrinter(string name)
        {
            // WQL 문자열 안에서는 \ 와 ' 를 \ 로 막는다
            return "Get-CimInstance -ClassName Win32_Printer -Filter " + Q("Name='" + name.Replace("\\", "\\\\").Replace("'", "\\'") + "'");
        }

        public void SetDefaultPrinter(string name)
        {
            // The method's ReturnValue is sent back as JSON.
            var rv = Objects(PsOrThrow(CimPrinter(name) + " | Invoke-CimMethod -MethodName SetDefaultPrinter | Select-Object ReturnValue | ConvertTo-Json -Compress").Output).FirstOrDefault();
            // No matching Win32_Printer gives empty output, which lands here.
            if (rv == null) throw new InvalidOperationException("프린터를 찾을 수 없습니다: " + name);
            // A nonzero ReturnValue is reported as an error with its code.
            if ((int)rv["ReturnValue"] != 0) throw new InvalidOperationException("기본 프린터 지정 실패 (코드 " + rv["ReturnValue"] + ")");
        }

        public string GetDefaultPrinter()
        {
            // Null on failure, or when no printer is marked default.
            var r = Ps("Get-CimInstance -ClassName Win32_Printer -Filter 'Default=TRUE' | Select-Object Name | ConvertTo-Json -Compress");
            if (r.TimedOut || r.ExitCode != 0) return null;
            return (string)Objects(r.Output).FirstOrDefault()?["Name"];
        }

        // ------------------------------------------------------------------ 드라이버·포트

        public void AddDriver(string driverName, string infPath)
        {
            // -InfPath is added only when a path is given.
            PsOrThrow("Add-PrinterDriver -Name " + Q(driverName) + (string.IsNullOrEmpty(infPath) ? "" : " -InfPath " + Q(infPath)));
            Logger.Instance.Info("드라이버 등록: " + driverName);
        }

        /// <summary>등록된 드라이버의 버전(a.b.c.d). 등록돼 있지 않으면 null.</summary>
        public string GetRegisteredDriverVersion(string driverName)
        {
            // Any failure, including an unknown driver name, gives null.
            var r = Ps("Get-PrinterDriver -Name " + Q(driverName) + " | Select-Object Name,DriverVersion | ConvertTo-Json -Compress");
            if (r.TimedOut || r.ExitCode != 0) return null;
            var d = Objects(r.Output).FirstOrDefault();
            if (d == null) return null;
            // DriverVersion 은 16비트 네 칸을 한 UInt64 에 담은 값이다
            ulong v = (ulong)d["DriverVersion"];
            return (v >> 48) + "." + ((v >> 32) & 0xFFFF) + "." + ((v >> 16) & 0xFFFF) + "." + (v & 0xFFFF);
        }

        public void DeleteDriver(string driverName) { PsOrThrow("Remove-PrinterDriver -Name " + Q(driverName)); }

        /// <summary>TCP/IP 포트(9100). 같은 이름이 같은 IP로 있으면 그대로 쓰고, 다른 IP면 다시 만든다.</summary>
        public void CreateTcpIpPort(string ip, string portName, bool snmp)
        {
            // Looking up a port that does not exist fails under Stop, which makes old null below.
            var r = Ps("Get-PrinterPort -Name " + Q(portName) + " | Select-Object Name,PrinterHostAddress | ConvertTo-Json -Compress");
            var old = r.ExitCode == 0 && !r.TimedOut ? Objects(r.Output).FirstOrDefault() : null;
            // Same name with the same IP returns without changes; the snmp argument is not
            // compared.
            if (old != null && (string)old["PrinterHostAddress"] == ip) return;
            string script = "Add-PrinterPort -Name " + Q(portName) + " -PrinterHostAddress " + Q(ip)
                            + (snmp ? " -SNMP 1 -SNMPCommunity 'public'" : "");
            // Remove and add run in one script, so under Stop a failed remove also skips the add.
            if (old != null) script = "Remove-PrinterPort -Name " + Q(portName) + "; " + script;
            // Throws if creating the port fails.
            PsOrThrow(script);
            Logger.Instance.Info("포트 만듦: " + portName + " → " + ip + (snmp ? " (SNMP)" : ""));
        }

        /// <summary>스풀러에 그 포트가 있는가. 알 수 없으면 null.</summary>
        public bool? SpoolerHasPort(string portName)
        {
            // Returns null when PowerShell fails or its output can't be read; no ports at all
            // gives false.
            var r = Ps("Get-PrinterPort | Select-Object Name | ConvertTo-Json -Compress");
            if (r.TimedOut || r.ExitCode != 0) return null;
            try { return Objects(r.Output).Any(p => string.Equals((string)p["Name"], portName, StringComparison.OrdinalIgnoreCase)); }
            catch { return null; }
        }

        // ------------------------------------------------------------------ 용지함·종이·크기 (PrintCapabilities / PrintTicket)

        private const string PsfNs = "http://schemas.microsoft.com/windows/2003/08/printing/printschemaframework";
        /// <summary>
        /// Print Schema keywords for the three features read from the capabilities XML.
        /// </summary>
        private const string FeatBin = "psk:PageInputBin", FeatMedia = "psk:PageMediaType", FeatPaper = "psk:PageMediaSize";

        // 표준 키워드 → DEVMODE 번호(DMBIN_*, DMMEDIA_*, DMPAPER_*). 그 밖은 드라이버 번호 256부터 차례로.
        private static readonly Dictionary<string, int> StdNumbers = new Dictionary<string, int>
        {
            { FeatBin + "|psk:Manual", 4 }, { FeatBin + "|psk:AutoSelect", 7 },
            { FeatMedia + "|psk:Plain", 1 }, { FeatMedia + "|psk:Transparency", 2 }, { FeatMedia + "|psk:PhotographicGlossy", 3 },
            { FeatPaper + "|psk:NorthAmericaLetter", 1 }, { FeatPaper + "|psk:NorthAmericaLegal", 5 }, { FeatPaper + "|psk:ISOA3", 8 },
            { FeatPaper + "|psk:ISOA4", 9 }, { FeatPaper + "|psk:ISOA5", 11 }, { FeatPaper + "|psk:JISB4", 12 },
            { FeatPaper + "|psk:JISB5", 13 }, { FeatPaper + "|psk:ISODLEnvelope", 27 }, { FeatPaper + "|psk:JapanHagakiPostcard", 43 },
        };

        /// <summary>한 기능의 선택지: (번호, 이름, 선택지 키워드).</summary>
        private static List<Tuple<int, string, string>> Options(XmlDocument caps, string feature)
        {
            // Options only selects from the capabilities XML, so the psf prefix must be bound to
            // the schema namespace.
            var ns = new XmlNamespaceManager(caps.NameTable);
            ns.AddNamespace("psf", PsfNs);
            var list = new List<Tuple<int, string, string>>();
            // Options without a standard number are numbered from 256 in document order. Bins
            // Manual, Tray1, Tray2 and AutoSelect become 4, 256, 257 and 7. The same XML always
            // yields the same numbers, so a number from GetBins can later be given to
            // SetQueueDefaults.
            int user = 256;
            foreach (XmlElement o in caps.SelectNodes("//psf:Feature[@name='" + feature + "']/psf:Option", ns))
            {
                string opt = o.GetAttribute("name");
                var disp = o.SelectSingleNode("psf:Property[@name='psk:DisplayName']/psf:Value", ns);
                int n;
                if (!StdNumbers.TryGetValue(feature + "|" + opt, out n)) n = user++;
                // The DisplayName property is used when present; otherwise the keyword doubles as
                // the name.
                list.Add(Tuple.Create(n, disp != null ? disp.InnerText : opt, opt));
            }
            return list;
        }

        /// <summary>
        /// Throws XmlException if the text is not XML.
        /// </summary>
        private static XmlDocument Xml(string s) { var d = new XmlDocument(); d.LoadXml(s); return d; }

        /// <summary>
        /// Throws if PowerShell fails or returns no usable XML.
        /// </summary>
        private XmlDocument Capabilities(string name)
        {
            return Xml(PsOrThrow("Get-PrintConfiguration -PrinterName " + Q(name) + " | Select-Object -ExpandProperty PrintCapabilitiesXML").Output.Trim());
        }

        /// <summary>
        /// Drops the keyword and keeps only the number and display name.
        /// </summary>
        private List<KeyValuePair<int, string>> Caps(string name, string feature)
        {
            return Options(Capabilities(name), feature).Select(t => new KeyValuePair<int, string>(t.Item1, t.Item2)).ToList();
        }

        public List<KeyValuePair<int, string>> GetBins(string name) { return Caps(name, FeatBin); }
        public List<KeyValuePair<int, string>> GetMediaTypes(string name) { return Caps(name, FeatMedia); }
        public List<KeyValuePair<int, string>> GetPaperSizes(string name) { return Caps(name, FeatPaper); }

        /// <summary>
        /// Null fields are left out, and when every field is null nothing runs.
        /// </summary>
        public void SetQueueDefaults(string name, QueueDefaults d)
        {
            var args = new StringBuilder();
            // A PrintTicket is built only when a tray, media or paper number is given.
            if (d.Bin != null || d.MediaType != null || d.PaperSize != null)
            {
                var caps = Capabilities(name);
                var t = new StringBuilder("<psf:PrintTicket version=\"1\"");
                // The capabilities root's xmlns declarations are copied so that the psf and psk
                // prefixes in the ticket resolve.
                foreach (XmlAttribute a in caps.DocumentElement.Attributes)
                    if (a.Name.StartsWith("xmlns:")) t.Append(" " + a.Name + "=\"" + a.Value + "\"");
                t.Append(">");
                foreach (var f in new[] { Tuple.Create(FeatBin, d.Bin), Tuple.Create(FeatMedia, d.MediaType), Tuple.Create(FeatPaper, d.PaperSize) })
                {
                    if (f.Item2 == null) continue;
                    // Turns the number back into the option keyword with the same numbering
                    // GetBins and the like use.
                    var o = Options(caps, f.Item1).FirstOrDefault(x => x.Item1 == f.Item2.Value);
                    // A number the driver does not offer fails the whole call before anything is
                    // set.
                    if (o == null) throw new InvalidOperationException(name + ": 드라이버에 없는 번호 " + f.Item2 + " (" + f.Item1 + ")");
                    t.Append("<psf:Feature name=\"" + f.Item1 + "\"><psf:Option name=\"" + o.Item3 + "\" /></psf:Feature>");
                }
                t.Append("</psf:PrintTicket>");
                // Q doubles any single quotes inside the XML for the PowerShell string.
                args.Append(" -PrintTicketXml " + Q(t.ToString()));
            }
            // Passed as a PowerShell boolean literal.
            if (d.Color != null) args.Append(" -Color " + (d.Color.Value ? "$true" : "$false"));
            // Passed unquoted, so it must be a DuplexingMode enum name such as TwoSidedLongEdge.
            if (!string.IsNullOrEmpty(d.Duplex)) args.Append(" -DuplexingMode " + d.Duplex);
            if (args.Length == 0) return;
            // All chosen settings go to a single Set-PrintConfiguration call.
            PsOrThrow("Set-PrintConfiguration -PrinterName " + Q(name) + args);
        }

        public QueueDefaults GetQueueDefaults(string name)
        {
            // First() throws if nothing comes back for this queue.
            var c = Objects(PsOrThrow("Get-PrintConfiguration -PrinterName " + Q(name)
                + " | Select-Object Color,DuplexingMode,PrintTicketXML,PrintCapabilitiesXML | ConvertTo-Json -Compress").Output).First();
            var caps = Xml((string)c["PrintCapabilitiesXML"]);
            var ticket = Xml((string)c["PrintTicketXML"]);
            var ns = new XmlNamespaceManager(ticket.NameTable);
            ns.AddNamespace("psf", PsfNs);
            // Finds the option selected in the ticket and numbers it as Options does. Null if the
            // feature is missing, or if the keyword is not in the capabilities.
            Func<string, int?> pick = feature =>
            {
                var o = ticket.SelectSingleNode("//psf:Feature[@name='" + feature + "']/psf:Option/@name", ns);
                return o == null ? null : Options(caps, feature).Where(x => x.Item3 == o.Value).Select(x => (int?)x.Item1).FirstOrDefault();
            };
            // DuplexingMode 는 ConvertTo-Json 에서 숫자(열거형 값)로 나온다
            var dm = c["DuplexingMode"];
            // Indexed by enum value: 1 maps to "TwoSidedLongEdge".
            string[] modes = { "OneSided", "TwoSidedLongEdge", "TwoSidedShortEdge" };
            return new QueueDefaults
            {
                Bin = pick(FeatBin), MediaType = pick(FeatMedia), PaperSize = pick(FeatPaper),
                Color = (bool?)c["Color"],
                Duplex = dm == null || dm.Type == JTokenType.Null ? null : dm.Type == JTokenType.Integer ? modes[(int)dm] : (string)dm,
            };
        }

        // ------------------------------------------------------------------ 시험 페이지

        /// <summary>
        /// 시험 페이지를 자식 프로세스(이 프로그램 + TestPrintChildArg)에서 찍는다. code 는 자식의 종료 코드,
        /// 제때 답이 없으면 int.MinValue.
        /// </summary>
        public bool TryPrintTestPage(string name, out string message, out int code)
        {
            // The child is this same program, given the argument and the printer name in quotes.
            var psi = new ProcessStartInfo(typeof(PrinterManager).Assembly.Location,
                TestPrintChildArg + " \"" + name + "\"")
            {
                CreateNoWindow = true,
                StandardOutputEncoding = Encoding.UTF8,
            };
            ExternalCommand.Result r;
            // A start failure is reported as ChildFailed, not as a crash.
            try { r = ExternalCommand.Run(psi, TestPrintTimeoutMs); }
            catch (Exception ex) { message = "시험 인쇄를 시작하지 못함: " + ex.Message; code = ChildFailed; return false; }

            // A timeout is turned into int.MinValue so IsTestPrintChildCrash counts it as a crash.
            code = r.TimedOut ? int.MinValue : r.ExitCode;
            // Only the last stdout line counts, which is the single result line the child writes.
            string said = (r.Output ?? "").Trim().Split('\n').Last().Trim();
            // Both the WMI page and the program's own page count as success; message is the
            // child's line.
            if (code == ChildOk || code == ChildOwnPage) { message = said; return true; }
            // A timeout gets its own message, given in seconds.
            if (r.TimedOut) message = "시험 인쇄가 " + TestPrintTimeoutMs / 1000 + "초 안에 끝나지 않았습니다 (드라이버 응답 없음)";
            else if (IsTestPrintChildCrash(code)) message = "시험 인쇄 중 드라이버가 멈췄습니다 (코드 " + code + ")" + (said.Length > 0 ? " - " + said : "");
            else message = said.Length > 0 ? said : "시험 인쇄 실패 (코드 " + code + ")";
            // A failure that the child reported itself keeps the child's text, or falls back to
            // its exit code.
            return false;
        }

        /// <summary>자식이 스스로 끝낸 것(성공·실패)이 아니라 죽었거나 답이 없었던 것인가.</summary>
        public static bool IsTestPrintChildCrash(int code)
        {
            // Any code other than the four known ones counts, such as int.MinValue for a timeout
            // or the code of a process that died.
            return code != ChildOk && code != ChildOwnPage && code != ChildFailed && code != ChildNoPrinter;
        }

        /// <summary>자식 프로세스 쪽: WMI(Win32_Printer.PrintTestPage) → 안 되면 자체 페이지. 결과 한 줄을 표준출력에.</summary>
        public static int RunTestPrintChild(string printerName)
        {
            // Setting the console encoding can throw when there is no console; it is ignored.
            try { Console.OutputEncoding = Encoding.UTF8; } catch { }
            try
            {
                var pm = new PrinterManager();
                // A missing queue ends the child with ChildNoPrinter before any printing is tried.
                if (!pm.PrinterExists(printerName)) { Console.WriteLine("프린터가 없습니다: " + printerName); return ChildNoPrinter; }

                // First try: WMI Win32_Printer.PrintTestPage.
                var r = Ps(CimPrinter(printerName) + " | Invoke-CimMethod -MethodName PrintTestPage | Select-Object ReturnValue | ConvertTo-Json -Compress");
                var rv = r.ExitCode == 0 && !r.TimedOut ? Objects(r.Output).FirstOrDefault() : null;
                // Only a ReturnValue of 0 counts as printed.
                if (rv != null && (int)rv["ReturnValue"] == 0) { Console.WriteLine("WMI 시험 페이지"); return ChildOk; }
                // The reason is logged, as a code or PowerShell's message, and the child falls
                // back to drawing its own page.
                Logger.Instance.Warning("WMI 시험 페이지 실패 (" + (rv != null ? "코드 " + rv["ReturnValue"] : Why(r)) + ") → 자체 페이지");

                using (var doc = new PrintDocument())
                {
                    doc.PrinterSettings.PrinterName = printerName;
                    doc.DocumentName = "시험 페이지";
                    // StandardPrintController prints without the progress dialog that
                    // PrintDocument shows by default.
                    doc.PrintController = new StandardPrintController();
                    doc.PrintPage += (s, e) =>
                    {
                        using (var f = new Font("맑은 고딕", 14F))
                        {
                            e.Graphics.DrawString("프린터 자동 설치 - 시험 페이지", f, Brushes.Black, 60, 60);
                            // The printer name and local time, so printed pages can be told apart.
                            e.Graphics.DrawString(printerName + "  " + DateTime.Now.ToString("yyyy-MM-dd HH:mm"), f, Brushes.Black, 60, 100);
                        }
                        // Exactly one page is printed.
                        e.HasMorePages = false;
                    };
                    // If the driver kills the process here, the parent sees a code outside the
                    // four known ones.
                    doc.Print();
                }
                // The last line written becomes the parent's message.
                Console.WriteLine("자체 페이지");
                return ChildOwnPage;
            }
            catch (Exception ex)
            {
                // Any exception becomes one result line and ChildFailed, and the parent shows that
                // line.
                Console.WriteLine("시험 인쇄 실패: " + ex.Message);
                return ChildFailed;
            }
        }
    }
}
