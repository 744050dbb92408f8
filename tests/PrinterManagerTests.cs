/*
 * Drives PrinterManager against the print-system commands available in the test environment.
 * Driver packages are written as INF files, staged with pnputil and registered, then TCP/IP ports
 * and queues are created and read back. The tests keep the order driver, then port, then queue,
 * because a queue refers to an existing driver and port by name. Stale cleanup is tested through
 * the real StaleCleanupDialog, whose buttons are pressed by a WinForms timer while a spy records
 * the reported phases.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using PrinterAutoInstaller.Forms;
using PrinterAutoInstaller.Installer;
using PrinterAutoInstaller.Models;
using PrinterAutoInstaller.Utils;
using Xunit;
using Entry = PrinterAutoInstaller.Installer.PrinterManager.InstalledPrinterEntry;

namespace PrinterAutoInstaller.Tests
{
    // printsys 대역(powershell.exe·pnputil.exe·CUPS) 위에서 PrinterManager 를 돌린다.
    public class PrinterManagerTests
    {
        /// <summary>
        /// xUnit builds a new class instance for each test, so each test gets its own manager.
        /// </summary>
        readonly PrinterManager pm = new PrinterManager();

        // 드라이버 패키지(INF)를 pnputil 로 저장소에 넣고 Add-PrinterDriver 로 등록한다
        string Driver(string tag, params string[] models)
        {
            // The folder name adds six hex digits of a GUID to the tag, for example "list-3f9a1c",
            // so repeated calls get separate folders.
            string dir = Path.Combine(Environment.GetEnvironmentVariable("PAI_STATE"), "pm-drivers", tag + "-" + Guid.NewGuid().ToString("N").Substring(0, 6));
            Directory.CreateDirectory(dir);
            string inf = Path.Combine(dir, tag + ".inf");
            // Every model is listed under one manufacturer section with the same install section
            // and hardware ID; DriverVer carries the version that GetRegisteredDriverVersion
            // reports later.
            File.WriteAllText(inf, "[Version]\r\nSignature=\"$Windows NT$\"\r\nClass=Printer\r\nDriverVer=03/04/2024,3.1.0.7\r\n"
                + "[Manufacturer]\r\n\"PAI\"=PAI,NTamd64\r\n[PAI.NTamd64]\r\n"
                + string.Concat(models.Select(m => "\"" + m + "\" = PAI_INST, PAI_HWID\r\n")));
            // Staging must exit with code 0 before any model is registered; output and error are
            // joined into the failure message.
            var r = ExternalCommand.Run(new ProcessStartInfo("pnputil.exe", PnpUtilArgs.AddDriver(inf)), 30000);
            Assert.True(r.ExitCode == 0, r.Output + r.Error);
            // Each model name becomes a separate registered driver from the same INF.
            foreach (var m in models) pm.AddDriver(m, inf);
            return inf;
        }

        void Queue(string name, string driver, string ip)
        {
            // The port comes first because AddPrinter refers to it by the name IP_ plus the
            // address.
            pm.CreateTcpIpPort(ip, "IP_" + ip, true);
            pm.AddPrinter(name, driver, "IP_" + ip);
        }

        [Fact]
        public void ListInstalledPrinters_GivesDriverPortAndHost()
        {
            Driver("list", "PAI List Laser");
            Queue("EPSON 5890_41 컬러", "PAI List Laser", "127.42.0.41");

            // Single fails if the queue is missing or listed twice.
            var e = pm.ListInstalledPrinters().Single(x => x.Name == "EPSON 5890_41 컬러");
            // One tuple compares the driver, the port and the host address resolved from that
            // port.
            Assert.Equal(("PAI List Laser", "IP_127.42.0.41", "127.42.0.41"), (e.DriverName, e.PortName, e.PortHostIp));
            Assert.Equal("3.1.0.7", pm.GetRegisteredDriverVersion("PAI List Laser"));
        }

        // 진행을 엿보는 것 — 대화상자(진짜 ICleanupProgress)에 그대로 넘긴다
        class Spy : ICleanupProgress
        {
            /// <summary>
            /// The lock and the volatile field let the cleanup that reports and the UI timer that
            /// reads Done run on different threads; Done stays -1 until the first report.
            /// </summary>
            public ICleanupProgress Inner; public List<string> Seen = new List<string>(); public volatile int Done = -1;
            /// <summary>
            /// Records the phase and the count, then passes the call unchanged to the dialog's own
            /// progress.
            /// </summary>
            public void Report(int done, int total, string phase, string name) { lock (Seen) Seen.Add(phase); Done = done; Inner.Report(done, total, phase, name); }
            /// <summary>
            /// Cancellation is read from the dialog, so pressing its Cancel button reaches
            /// CleanupStaleEntries through the spy.
            /// </summary>
            public bool Cancelled => Inner.Cancelled;
        }

        // "정리하고 설치"를 누르고, cancelAt 번째 항목이 보고되면 "취소"를 누른다
        Spy RunDialog(List<Entry> stale, int cancelAt)
        {
            var spy = new Spy();
            // A WinForms timer fires on the UI thread, so it can reach the dialog's controls while
            // AskCleanupAndRun is busy showing it.
            var timer = new System.Windows.Forms.Timer { Interval = 15 };
            bool started = false, cancelled = false;
            timer.Tick += (s, e) =>
            {
                // Ticks that come before the dialog opens do nothing.
                var dlg = Application.OpenForms.OfType<StaleCleanupDialog>().FirstOrDefault();
                if (dlg == null) return;
                var buttons = dlg.Controls.OfType<Button>().ToList();
                // The first tick that finds the dialog presses the clean-and-install button; a
                // later tick presses Cancel once, after the spy has seen a done count of at least
                // cancelAt, and a cancelAt of -1 never cancels.
                if (!started) { started = true; buttons.First(b => b.Text.StartsWith("정리하고 설치")).PerformClick(); }
                else if (!cancelled && cancelAt >= 0 && spy.Done >= cancelAt) { cancelled = true; buttons.First(b => b.Text == "취소").PerformClick(); }
            };
            timer.Start();
            // The callback stores the dialog's progress in the spy before cleanup starts, so every
            // report passes through the spy; the dialog must return true.
            try { Assert.True(StaleCleanupDialog.AskCleanupAndRun(null, stale, p => { spy.Inner = p; pm.CleanupStaleEntries(stale, spy); })); }
            finally { timer.Dispose(); }
            return spy;
        }

        [Fact]
        public void StaleCleanup_ThroughDialog_TwoPhases_CancelStopsMidway()
        {
            Driver("stale", "PAI Old Laser", "PAI Shared Laser");
            // Four queues share one address: three on one driver, and one on a driver that the
            // Keep queue at another address also uses.
            foreach (var n in new[] { "Old A", "Old B", "Old C" }) Queue(n, "PAI Old Laser", "127.42.0.31");
            Queue("Old D", "PAI Shared Laser", "127.42.0.31");
            Queue("Keep", "PAI Shared Laser", "127.42.0.32");
            var cfg = new PrinterConfig { IP = "127.42.0.31", Model = "WF-C5890" };

            // With no previous name given, only address matches are chosen, so Keep is left out.
            var stale = PrinterManager.FindStaleEntriesFor(cfg, null, pm.ListInstalledPrinters()).ToList();
            Assert.Equal(new[] { "Old A", "Old B", "Old C", "Old D" }, stale.Select(x => x.Name));
            Assert.All(stale, x => Assert.Equal("같은 주소의 예전 설치", x.Reason));

            // 두 번째 항목을 지우는 동안 취소 → 그 하나만 마치고 멈춘다(드라이버 단계로 가지 않는다)
            var first = RunDialog(stale, 1);
            // Cancelling on the second item leaves Old A and Old B removed; the order of the rest
            // is checked too.
            var left = pm.ListInstalledPrinters().Where(x => x.Name.StartsWith("Old")).Select(x => x.Name).ToList();
            Assert.Equal(new[] { "Old C", "Old D" }, left);
            // Only the queue phase was reported, and the old driver survives because the cancelled
            // run never reached the driver phase.
            Assert.Equal(new[] { "예전 프린터를 지우고 있습니다" }, first.Seen.Distinct());
            Assert.NotNull(pm.GetRegisteredDriverVersion("PAI Old Laser"));

            // 다시: 남은 것을 끝까지 — 큐, 그다음 아무도 안 쓰는 드라이버만
            stale = PrinterManager.FindStaleEntriesFor(cfg, "", pm.ListInstalledPrinters()).ToList();
            // An empty previous name acts like null, as FindStaleEntriesFor_AddressAndLastName
            // also checks.
            var second = RunDialog(stale, -1);
            Assert.Equal(new[] { "예전 프린터를 지우고 있습니다", "쓰지 않는 드라이버를 지우고 있습니다" }, second.Seen.Distinct());
            Assert.DoesNotContain(pm.ListInstalledPrinters(), x => x.Name.StartsWith("Old"));
            // With no queue left on it, the old driver is removed in the second phase.
            Assert.Null(pm.GetRegisteredDriverVersion("PAI Old Laser"));
            Assert.NotNull(pm.GetRegisteredDriverVersion("PAI Shared Laser"));   // Keep 이 아직 쓴다
        }

        [Fact]
        public void FindStaleEntriesFor_AddressAndLastName()
        {
            // Each entry sets only what matching reads: a name and host address, or a port name
            // for the USB queue.
            var installed = new List<Entry>
            {
                new Entry { Name = "D330_12", PortHostIp = "127.42.0.12" },
                new Entry { Name = "2층 프린터", PortHostIp = "127.42.0.99" },
                new Entry { Name = "2층 프린터_양면", PortHostIp = "127.42.0.99" },
                new Entry { Name = "2층 프린터2", PortHostIp = "127.42.0.98" },
                new Entry { Name = "USB 프린터", PortName = "USB001" },
            };
            var cfg = new PrinterConfig { IP = "127.42.0.12" };
            // Each match is joined as name:reason in result order, so one string comparison checks
            // both the set and the order.
            Func<string, string> find = h => string.Join(",", PrinterManager.FindStaleEntriesFor(cfg, h, installed).Select(x => x.Name + ":" + x.Reason));

            Assert.Equal("D330_12:같은 주소의 예전 설치", find(null));
            Assert.Equal(find(null), find(""));
            // The last name matches itself and the name with an underscore suffix, but not the
            // entry that appends a digit directly and sits at another address.
            Assert.Equal("D330_12:같은 주소의 예전 설치,2층 프린터:지난번에 쓰던 이름,2층 프린터_양면:지난번에 쓰던 이름", find("2층 프린터"));
            // An entry matched both by address and by name appears once, with the address reason.
            Assert.Equal("D330_12:같은 주소의 예전 설치", find("d330_12"));   // 주소가 이유로 앞선다

            // For a USB config the port name plays the role of the address, so the queue on that
            // port gets the same-address reason.
            cfg = new PrinterConfig { Connection = "usb", PortName = "USB001" };
            Assert.Equal("USB 프린터:같은 주소의 예전 설치", find(null));
        }

        [Fact]
        public void TestPage_ReachesThePrinterThroughTheChildProcess()
        {
            // 대역 프린터(127.42.0.11)의 SNMP 인쇄 매수가 늘면 페이지가 닿은 것이다
            Driver("page", "PAI Page Laser");
            Queue("시험 큐 11", "PAI Page Laser", "127.42.0.11");
            var snmp = new PrinterAutoInstaller.Network.SnmpClient("public", 2000);
            // .Value makes an unreadable counter fail the test at once.
            long before = snmp.ReadPageCount("127.42.0.11").Value;
            // The print runs in a child process whose exit code comes back through code; the
            // message doubles as the failure text.
            Assert.True(pm.TryPrintTestPage("시험 큐 11", out string msg, out int code), msg);
            Assert.Equal(0, code);
            // Polls up to 150 times at 200 ms, about 30 seconds, until the counter moves.
            for (int i = 0; i < 150 && snmp.ReadPageCount("127.42.0.11") == before; i++) Thread.Sleep(200);
            Assert.True(snmp.ReadPageCount("127.42.0.11") > before);
        }

        [Fact]
        public void UnknownQueueOrDriver_FailsWithMessage_NotCrash()
        {
            // An unknown queue gives false and a message naming it, not an exception.
            Assert.False(pm.TryPrintTestPage("없는 프린터", out string msg, out int code));
            Assert.Contains("없는 프린터", msg);
            // The code from this ordinary failure is not treated as a child crash, while
            // int.MinValue is.
            Assert.False(PrinterManager.IsTestPrintChildCrash(code));
            Assert.True(PrinterManager.IsTestPrintChildCrash(int.MinValue));
            Assert.False(pm.PrinterExists("없는 프린터"));

            pm.CreateTcpIpPort("127.42.0.51", "IP_127.42.0.51", false);
            // AddPrinter passes the print system's error text on in the exception message.
            var ex = Assert.Throws<InvalidOperationException>(() => pm.AddPrinter("새 큐", "No Such Driver", "IP_127.42.0.51"));
            Assert.Contains("driver does not exist", ex.Message);
            // Registering an unknown driver with a null INF path throws as well.
            Assert.Throws<InvalidOperationException>(() => pm.AddDriver("No Such Driver", null));
        }

        [Fact]
        public void QueueDefaults_WrittenAndReadBack_WithTrayMatcherNumbers()
        {
            Driver("defaults", "PAI Tray Laser");
            Queue("용지함 큐", "PAI Tray Laser", "127.42.0.61");
            var bins = pm.GetBins("용지함 큐");
            // Generic names are mapped to this queue's own numbers; the exact values are not
            // asserted, only reused below.
            int? tray2 = TrayMatcher.FindBin(bins, "tray2"), thick = TrayMatcher.FindMedia(pm.GetMediaTypes("용지함 큐"), "thick", out _);
            Assert.NotNull(tray2); Assert.NotNull(thick);
            // On this queue "a4" maps to paper size 9.
            Assert.Equal(9, TrayMatcher.FindPaper(pm.GetPaperSizes("용지함 큐"), "a4"));

            // Bin, media, paper, colour off and long-edge duplex are written in one call and then
            // read back together.
            pm.SetQueueDefaults("용지함 큐", new PrinterManager.QueueDefaults { Bin = tray2, MediaType = thick, PaperSize = 9, Color = false, Duplex = "TwoSidedLongEdge" });
            var d = pm.GetQueueDefaults("용지함 큐");
            Assert.Equal((tray2, thick, (int?)9, (bool?)false, "TwoSidedLongEdge"), (d.Bin, d.MediaType, d.PaperSize, d.Color, d.Duplex));

            // A bin number the queue does not offer is rejected.
            Assert.Throws<InvalidOperationException>(() => pm.SetQueueDefaults("용지함 큐", new PrinterManager.QueueDefaults { Bin = 9999 }));
            pm.SetDefaultPrinter("용지함 큐");
            Assert.Equal("용지함 큐", pm.GetDefaultPrinter());
        }

        [Fact]
        public void OpenPrintersFolder_OpensWithoutThrowing()
        {
            string log = Path.Combine(Environment.GetEnvironmentVariable("PAI_STATE"), "printsys", "opened.log");
            PrinterManager.OpenPrintersFolder();
            // The log may be written after the call returns, so it is polled up to 100 times at
            // 100 ms until it mentions printers.
            for (int i = 0; i < 100 && !(File.Exists(log) && File.ReadAllText(log).Contains("printers")); i++) Thread.Sleep(100);
            Assert.Contains("printers", File.ReadAllText(log));
        }
    }
}
