/*
 * Times three ways of creating a local print queue bound to a TCP/IP port. It also reports, for
 * each attempt, whether the queue ended up on the real port and whether bidirectional support
 * stayed on. Run creates the real port once through PrinterManager and clears leftover bench
 * queues. It then calls Once for each variant in each round and summarises the creation times of
 * the successful attempts. Once either adds the queue straight on the real port (A), or adds it on
 * a temporary Local Port monitor port and switches it with a PRINTER_INFO_5 round trip (B, C). It
 * reads the result back, then always deletes what it made. Cleanup deletes every installed printer
 * whose name starts with NamePrefix, before the rounds, after them, and after an exception.
 */
using System;
using System.Drawing.Printing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace PrinterAutoInstaller.Installer
{
    /// <summary>
    /// 프린터를 만드는 방법 셋을 실제로 재 본다.
    ///  A 지금 방식: AddPrinter 로 곧장 진짜 포트에 만든다
    ///  B 임시 자리표에 만들고 바꾸기: AddPort(XcvData) → AddPrinter(임시 포트) → 포트 바꾸기(SetPrinter level 5)
    ///  C B + 포트를 바꿀 때 양방향을 끈다(V208)
    /// 만든 프린터는 전부 지운다(이름이 PAI_BENCH_ 인 것만 — 손님 프린터는 안 건드린다).
    /// </summary>
    public static class AddPrinterBench
    {
        /// <summary>
        /// Result of one attempt; CreateSec stays 0 when an attempt returns early, and PortAfter
        /// and BidiAfter stay null when the level-5 read-back fails.
        /// </summary>
        public sealed class Trial
        {
            public string Variant;
            public string Name;          // 최종 이름
            public string Note;          // 실패한 곳·주의
            public double CreateSec;     // 만드는 데 든 시간
            public double DeleteSec;     // 지우는 데 든 시간
            public bool Ok;              // 포트가 진짜 포트로 되어 있나
            public bool? BidiAfter;      // 만든 뒤 양방향 켜짐이 남아 있나
            public string PortAfter;
        }

        private const uint PRINTER_ALL_ACCESS = 0x000F000C;
        private const uint SERVER_ACCESS_ADMINISTER = 0x00000001;
        private const uint PRINTER_ATTRIBUTE_LOCAL = 0x00000040;
        /// <summary>
        /// The bit variant C clears and every trial inspects afterwards.
        /// </summary>
        private const uint PRINTER_ATTRIBUTE_ENABLE_BIDI = 0x00000800;
        /// <summary>
        /// Cleanup deletes any printer whose name starts with this, so bench queue names must keep
        /// it and real queues must not.
        /// </summary>
        internal const string NamePrefix = "PAI_BENCH_";

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "AddPrinterW")]
        private static extern IntPtr AddPrinter(string pName, uint level, [In] ref PRINTER_INFO_2 pPrinter);
        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "OpenPrinterW")]
        private static extern bool OpenPrinter(string name, out IntPtr h, ref PRINTER_DEFAULTS pd);
        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "ClosePrinter")]
        private static extern bool ClosePrinter(IntPtr h);
        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "DeletePrinter")]
        private static extern bool DeletePrinter(IntPtr h);
        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "GetPrinterW")]
        private static extern bool GetPrinter(IntPtr h, uint level, IntPtr buf, uint cb, out uint needed);
        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "SetPrinterW")]
        private static extern bool SetPrinter(IntPtr h, uint level, IntPtr buf, uint cmd);
        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "XcvDataW")]
        private static extern bool XcvData(IntPtr h, string dataName, IntPtr input, uint cbInput, IntPtr output, uint cbOutput, out uint needed, out uint status);
        /// <summary>
        /// Only DesiredAccess is set; datatype and devmode pointers stay null.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct PRINTER_DEFAULTS
        {
            public IntPtr pDatatype;
            public IntPtr pDevMode;
            public uint DesiredAccess;
        }

        /// <summary>
        /// Field order and types must match the Win32 PRINTER_INFO_2 layout exactly, because
        /// AddPrinter reads the struct sequentially.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct PRINTER_INFO_2
        {
            public string pServerName, pPrinterName, pShareName, pPortName, pDriverName,
                          pComment, pLocation;
            public IntPtr pDevMode;
            public string pSepFile, pPrintProcessor, pDatatype, pParameters;
            public IntPtr pSecurityDescriptor;
            public uint Attributes, Priority, DefaultPriority, StartTime, UntilTime,
                        Status, cJobs, AveragePPM;
        }

        /// <summary>
        /// Marshalled to and from unmanaged memory by Get5 and Set5, so the layout must match Win32
        /// PRINTER_INFO_5.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct PRINTER_INFO_5
        {
            public string pPrinterName;
            public string pPortName;
            public uint Attributes;
            public uint DeviceNotSelectedTimeout;
            public uint TransmissionRetryTimeout;
        }

        public static string Run(string ip, string driverName, int rounds)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"프린터 만들기 비교 — {DateTime.Now:yyyy-MM-dd HH:mm:ss} · 프린터 {ip} · 드라이버 「{driverName}」 · {rounds}번씩");
            try
            {
                var pm = new PrinterManager();
                // A null version means the driver is not registered, and the run stops before any
                // port or queue is created.
                var ver = pm.GetRegisteredDriverVersion(driverName);
                if (ver == null)
                {
                    sb.AppendLine("이 PC 에 그 드라이버가 등록돼 있지 않습니다 — 그 프린터를 한 번 설치한 뒤 다시 돌려 주세요.");
                    return sb.ToString();
                }

                // 진짜 포트는 한 번 만들어 두고 세 방식이 함께 쓴다
                string realPort = "IP_" + ip.Replace(".", "_");
                pm.CreateTcpIpPort(ip, realPort, false);
                // Removes queues left over from an earlier aborted run, so names like PAI_BENCH_A1
                // do not collide in AddPrinter.
                Cleanup(sb);

                var list = new System.Collections.Generic.List<Trial>();
                // Variants run A, B, C inside each round; rounds = 2 gives six trials named
                // PAI_BENCH_A1, B1, C1, A2, B2, C2.
                for (int i = 1; i <= rounds; i++)
                {
                    foreach (string v in new[] { "A", "B", "C" })
                    {
                        var t = Once(v, NamePrefix + v + i, realPort, driverName);
                        list.Add(t);
                        sb.AppendLine($"  {t.Variant}{i} {(t.Ok ? "됨" : "실패")} — 만들기 {t.CreateSec:F1}초 · 지우기 {t.DeleteSec:F1}초 · 양방향 {(t.BidiAfter == null ? "?" : (t.BidiAfter.Value ? "켜짐" : "꺼짐"))} · 포트 {t.PortAfter ?? "?"}"
                            + (string.IsNullOrEmpty(t.Note) ? "" : " · " + t.Note));
                    }
                }

                sb.AppendLine();
                foreach (string v in new[] { "A", "B", "C" })
                {
                    // Only trials with Ok set count towards average, minimum and maximum, so a
                    // variant whose trials all failed prints the "none" line.
                    var ok = list.FindAll(t => t.Variant == v && t.Ok);
                    string name = v == "A" ? "A 지금 방식" : v == "B" ? "B 임시 자리 → 진짜 포트" : "C 임시 자리 + 양방향 끄기(V208)";
                    sb.AppendLine(ok.Count == 0 ? $"{name}: 된 것 없음"
                        : $"{name}: 평균 {ok.ConvertAll(t => t.CreateSec).Average():F1}초 (가장 빠름 {ok.ConvertAll(t => t.CreateSec).Min():F1} · 가장 느림 {ok.ConvertAll(t => t.CreateSec).Max():F1}, {ok.Count}번)");
                }
                Cleanup(sb);
            }
            catch (Exception ex)
            {
                sb.AppendLine("재다가 멈춤: " + ex.GetType().Name + ": " + ex.Message);
                // Cleanup is still attempted after a failure, and its own exception is swallowed
                // so the collected report is still returned.
                try { Cleanup(sb); } catch { }
            }
            return sb.ToString();
        }

        private static Trial Once(string variant, string name, string realPort, string driverName)
        {
            var t = new Trial { Variant = variant, Name = name };
            // Started before the temporary port is added, so B and C times include AddPort,
            // AddPrinter and the port switch.
            var w = System.Diagnostics.Stopwatch.StartNew();
            IntPtr hq = IntPtr.Zero;
            string tempPort = null;
            try
            {
                if (variant == "A")
                {
                    // 지금 방식: 곧장 진짜 포트
                    hq = AddQueue(name, realPort, driverName);
                    // Early returns leave Ok false and CreateSec 0, and the finally block still
                    // cleans up.
                    if (hq == IntPtr.Zero) { t.Note = "AddPrinter 오류 " + Marshal.GetLastWin32Error(); return t; }
                }
                else
                {
                    // B/C: 임시 자리표에 만들고 포트를 바꾼다
                    tempPort = "PAI_BENCH_TMP_" + DateTime.Now.Ticks + ":";
                    uint xr = Xcv("AddPort", tempPort);
                    if (xr != 0) { t.Note = "임시 포트 만들기 오류 " + xr; return t; }
                    hq = AddQueue(name, tempPort, driverName);
                    if (hq == IntPtr.Zero) { t.Note = "AddPrinter(임시) 오류 " + Marshal.GetLastWin32Error(); return t; }
                    // The current level-5 data is written back in full, so only the port and, for
                    // C, the bidi bit change.
                    var w5 = Get5(hq);
                    if (w5 == null) { t.Note = "GetPrinter 5 오류 " + Marshal.GetLastWin32Error(); return t; }
                    var v = w5.Value;
                    if (variant == "C") v.Attributes &= ~PRINTER_ATTRIBUTE_ENABLE_BIDI;   // 포트를 바꿀 때 양방향을 끈다(V208)
                    v.pPortName = realPort;
                    if (!Set5(hq, v)) { t.Note = "포트 바꾸기 오류 " + Marshal.GetLastWin32Error(); return t; }
                }
                // Captured before the read-back, so the verification is not counted in the
                // creation time.
                t.CreateSec = w.Elapsed.TotalSeconds;

                var back = Get5(hq);
                if (back != null)
                {
                    t.BidiAfter = (back.Value.Attributes & PRINTER_ATTRIBUTE_ENABLE_BIDI) != 0;
                    t.PortAfter = back.Value.pPortName;
                }
                // If the read-back failed, PortAfter is null and the trial counts as failed.
                t.Ok = string.Equals(t.PortAfter, realPort, StringComparison.OrdinalIgnoreCase);
                if (!t.Ok && t.Note == null) t.Note = "끝난 뒤 포트가 진짜 포트가 아님";
            }
            finally
            {
                // The delete time covers both removing the queue and removing the temporary port;
                // their return values are not checked.
                var wd = System.Diagnostics.Stopwatch.StartNew();
                if (hq != IntPtr.Zero) { DeletePrinter(hq); ClosePrinter(hq); }
                // The temporary port is removed after the queue, which may still point at it if
                // the port switch failed.
                if (tempPort != null) Xcv("DeletePort", tempPort);
                t.DeleteSec = wd.Elapsed.TotalSeconds;
            }
            return t;
        }

        private static IntPtr AddQueue(string name, string port, string driver)
        {
            // Fields left unset stay null or zero, so there is no share, comment, devmode or
            // security descriptor.
            var info = new PRINTER_INFO_2
            {
                pPrinterName = name,
                pPortName = port,
                pDriverName = driver,
                pPrintProcessor = "winprint",
                pDatatype = "RAW",
                Attributes = PRINTER_ATTRIBUTE_LOCAL,
            };
            // A null server name targets the local machine; the result is a queue handle, or zero
            // with the error left in last-error.
            return AddPrinter(null, 2, ref info);
        }

        private static PRINTER_INFO_5? Get5(IntPtr q)
        {
            uint needed = 0;
            // A first call with no buffer only reports the required size; its false return is
            // expected, so only needed is checked.
            GetPrinter(q, 5, IntPtr.Zero, 0, out needed);
            if (needed == 0) return null;
            IntPtr buf = Marshal.AllocHGlobal((int)needed);
            try
            {
                if (!GetPrinter(q, 5, buf, needed, out needed)) return null;
                // PtrToStructure copies the strings into managed memory before the finally block
                // frees the buffer.
                return (PRINTER_INFO_5)Marshal.PtrToStructure(buf, typeof(PRINTER_INFO_5));
            }
            finally { Marshal.FreeHGlobal(buf); }
        }

        private static bool Set5(IntPtr q, PRINTER_INFO_5 v)
        {
            // The buffer holds only the struct; StructureToPtr allocates the strings separately,
            // and DestroyStructure releases them.
            IntPtr buf = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(PRINTER_INFO_5)));
            try
            {
                Marshal.StructureToPtr(v, buf, false);
                // Command 0 applies the supplied info instead of a pause, resume or purge command.
                bool ok = SetPrinter(q, 5, buf, 0);
                Marshal.DestroyStructure(buf, typeof(PRINTER_INFO_5));
                return ok;
            }
            finally { Marshal.FreeHGlobal(buf); }
        }

        private static uint Xcv(string command, string portName)
        {
            var d = new PRINTER_DEFAULTS { DesiredAccess = SERVER_ACCESS_ADMINISTER };
            // Opens the Local Port monitor's Xcv channel on the local server; a failure is
            // returned as the Win32 error code.
            if (!OpenPrinter(",XcvMonitor Local Port", out IntPtr h, ref d))
                return (uint)Marshal.GetLastWin32Error();
            IntPtr mem = Marshal.StringToHGlobalUni(portName);
            try
            {
                // Byte count of the UTF-16 name including its terminator, for example "AB:" gives
                // (3+1)*2 = 8.
                uint cb = (uint)((portName.Length + 1) * 2), need, status;
                bool ok = XcvData(h, command, mem, cb, IntPtr.Zero, 0, out need, out status);
                // Zero means success: the monitor status when XcvData succeeds, otherwise the last
                // Win32 error.
                return (uint)(ok ? (int)status : Marshal.GetLastWin32Error());
            }
            finally { Marshal.FreeHGlobal(mem); ClosePrinter(h); }
        }

        /// <summary>이름이 PAI_BENCH_ 로 시작하는 프린터만 지운다(만든 것·남은 것).</summary>
        private static void Cleanup(StringBuilder sb)
        {
            int n = 0;
            try
            {
                // The prefix match is ordinal, so it is case-sensitive.
                foreach (string pn in PrinterSettings.InstalledPrinters)
                    if (pn.StartsWith(NamePrefix, StringComparison.Ordinal))
                    {
                        var d = new PRINTER_DEFAULTS { DesiredAccess = PRINTER_ALL_ACCESS };
                        if (OpenPrinter(pn, out IntPtr q, ref d))
                        {
                            // Only successful deletes are counted; an exception ends the scan
                            // silently, so the count may be partial.
                            if (DeletePrinter(q)) n++;
                            ClosePrinter(q);
                        }
                    }
            }
            catch { }
            // A line is written only when something was actually deleted.
            if (n > 0) sb.AppendLine($"  (남아 있던 비교용 프린터 {n}대 지움)");
        }
    }
}
