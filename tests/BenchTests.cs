/*
 * Tests the bench command end to end, using shared state under the directory named by PAI_STATE.
 * It first registers a one-model driver with pnputil and with PrinterManager. It then runs the
 * program's bench command against one IP address. It checks that variants A1, B1 and C1 each
 * report success on that address's port, and that no bench-prefixed printer is left afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using PrinterAutoInstaller.Installer;
using PrinterAutoInstaller.Utils;
using Xunit;

namespace PrinterAutoInstaller.Tests
{
    // 프린터 만들기 비교(bench)를 프로그램 시작부터 — winspool.drv 대역 위에서 printsys 대역 상태로 일한다.
    public class BenchTests
    {
        [Fact]
        public void Bench_MakesThreeVariantsOnRealPort_AndLeavesNoQueue()
        {
            var pm = new PrinterManager();
            string dir = Path.Combine(Environment.GetEnvironmentVariable("PAI_STATE"), "bench-driver");
            Directory.CreateDirectory(dir);
            string inf = Path.Combine(dir, "bench.inf");
            // The model name in this INF must match the driver name passed to AddDriver and to the
            // bench command.
            File.WriteAllText(inf, "[Version]\r\nSignature=\"$Windows NT$\"\r\nClass=Printer\r\nDriverVer=03/04/2024,3.1.0.7\r\n"
                + "[Manufacturer]\r\n\"PAI\"=PAI,NTamd64\r\n[PAI.NTamd64]\r\n\"PAI Bench Laser\" = PAI_INST, PAI_HWID\r\n");
            var r = ExternalCommand.Run(new ProcessStartInfo("pnputil.exe", PnpUtilArgs.AddDriver(inf)), 30000);
            Assert.True(r.ExitCode == 0, r.Output + r.Error);
            pm.AddDriver("PAI Bench Laser", inf);

            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PrinterAutoInstaller.exe");
            // The expected port name IP_127_42_0_12 is this address with its dots turned into
            // underscores.
            var psi = new ProcessStartInfo("mono", "\"" + exe + "\" bench 127.42.0.12 \"PAI Bench Laser\" 1")
                { UseShellExecute = false, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8 };
            psi.EnvironmentVariables["XDG_DATA_HOME"] = dir;
            var p = Process.Start(psi);
            // Standard output is read to the end before WaitForExit, so a full output pipe cannot
            // block the child process.
            string report = p.StandardOutput.ReadToEnd();
            Assert.True(p.WaitForExit(120000));

            foreach (var v in new[] { "A1", "B1", "C1" })
                Assert.Contains(report.Split('\n'), l => l.StartsWith("  " + v + " 됨") && l.Contains("포트 IP_127_42_0_12"));
            // This queue listing runs after the process has exited, so it checks what bench left
            // behind.
            Assert.DoesNotContain(pm.ListInstalledPrinters(), e => e.Name.StartsWith(AddPrinterBench.NamePrefix));
        }
    }
}
