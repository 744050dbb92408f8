/*
 * Exercises the installer's queue planning, default-printer choice and scanner-file setup, mostly
 * with in-memory configs and no print system. Drivers builds a DriverResponse in which each of the
 * color, black-and-white and fax driver slots is either filled or null, so a test can vary which
 * drivers exist. That response goes to DriverInstaller.GetQueuePlan, and the resulting plan is
 * checked directly or passed on to PickDefaultPrinter. The two EpsonScan2Setup tests first turn an
 * embedded template into JSON and then install from a zip under PAI_STATE, deleting only the
 * directories the run created.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using PrinterAutoInstaller.Installer;
using PrinterAutoInstaller.Models;
using Xunit;

namespace PrinterAutoInstaller.Tests
{
    public class DriverInstallerTests
    {
        /// <summary>
        /// Each flag decides whether its slot gets a DriverDetail or stays null, and the plan
        /// treats a null slot as a missing driver. Calling Drivers(false, true, false) is what
        /// yields the bare-name, black-and-white-only plan checked further down.
        /// </summary>
        static DriverResponse Drivers(bool color, bool bw, bool fax, string type = "laser") => new DriverResponse
        {
            Success = true, DriverType = type,
            Drivers = new DriverCollection
            {
                Color = color ? new DriverDetail { DriverName = "C" } : null,
                Bw = bw ? new DriverDetail { DriverName = "B" } : null,
                Fax = fax ? new DriverDetail { DriverName = "F" } : null
            }
        };

        [Fact]
        public void QueuePlanMakesOnlyQueuesWhoseDriverExists()
        {
            // Three purpose rows: a real one, one whose suffix is only a space, and one whose
            // suffix differs from the first only by a trailing space. The plan is expected to keep
            // only the first of these and then append a label row, because InstallLabel is true.
            var cfg = new PrinterConfig
            {
                PrinterName = "D330_12", ColorDuplex = "single+duplex", BWDuplex = "duplex-long", InstallLabel = true,
                Purposes = new List<PurposePrinter>
                {
                    PurposePrinter.QuickAdd("양식지", "laser_color"),
                    new PurposePrinter { Suffix = " " },
                    new PurposePrinter { Suffix = "양식지 " },
                }
            };
            var plan = DriverInstaller.GetQueuePlan(cfg, Drivers(true, true, true));
            Assert.Equal("D330_12_컬러", plan.ColorName);
            // "single+duplex" marks the color queue as a one-sided and two-sided pair, while
            // "duplex-long" for black-and-white does not make BwDual true.
            Assert.True(plan.ColorDual);
            Assert.Equal("D330_12_흑백", plan.BwName);
            Assert.False(plan.BwDual);
            Assert.Equal("D330_12_팩스", plan.FaxName);
            // 빈 꼬리·같은 꼬리는 빠지고, 라벨 설치가 켜져 있으면 라벨 줄이 붙는다.
            Assert.Equal(new[] { "D330_12_양식지", "D330_12_라벨" }, plan.Purposes.Select(p => p.QueueName));
            // Only the appended label row carries IsLabel, so the flags line up with the two queue
            // names as false, true.
            Assert.Equal(new[] { false, true }, plan.Purposes.Select(p => p.IsLabel));
            // 시험 인쇄는 평소 대기열에만.
            Assert.Equal(new[] { "D330_12_컬러", "D330_12_흑백" }, plan.TestPrintQueueNames());

            // 흑백 드라이버뿐이면 이름에 꼬리가 없고, 팩스를 켜도 드라이버가 없으면 팩스 대기열이 없으며, 컬러 줄도 흑백이 된다.
            var bwOnly = DriverInstaller.GetQueuePlan(cfg, Drivers(false, true, false));
            // With no color driver in the response, no color queue is planned and the
            // black-and-white queue takes the printer name with no suffix.
            Assert.Null(bwOnly.ColorName);
            Assert.Equal("D330_12", bwOnly.BwName);
            Assert.Null(bwOnly.FaxName);
            // Even the row added as "laser_color" reports EffectiveColor false here, because no
            // color driver exists.
            Assert.All(bwOnly.Purposes, p => Assert.False(p.EffectiveColor));
        }

        [Fact]
        public void DefaultPrinterFollowsTheChoiceAndFallsBackToAPlannedQueue()
        {
            var cfg = new PrinterConfig { PrinterName = "P_1", ColorDuplex = "single+duplex" };
            var plan = DriverInstaller.GetQueuePlan(cfg, Drivers(true, true, true));
            // pick overwrites cfg.DefaultPrinter and reuses the same plan, so each call reflects
            // only the latest choice.
            Func<string, string> pick = d => { cfg.DefaultPrinter = d; return DriverInstaller.PickDefaultPrinter(cfg, plan); };
            // Because ColorDuplex is "single+duplex", "color-duplex" resolves to the duplex queue
            // of the pair ("P_1_컬러_양면") and "color" resolves to the one-sided queue.
            Assert.Equal("P_1_컬러_양면", pick("color-duplex"));
            Assert.Equal("P_1_컬러", pick("color"));
            Assert.Equal("P_1_흑백", pick("bw-duplex"));   // 흑백은 단면·양면 쌍이 아니다
            Assert.Equal("P_1_팩스", pick("fax"));
            // "none" means no default printer, so the result is null rather than any planned
            // queue.
            Assert.Null(pick("none"));
            // 잉크젯(컬러 드라이버뿐)에 흑백을 고르면 있는 대기열로.
            var inkjet = new PrinterConfig { PrinterName = "WF_11", DefaultPrinter = "bw" };
            // The inkjet plan has only a color driver, so the "bw" choice falls back to the single
            // planned queue, which carries the bare name "WF_11".
            Assert.Equal("WF_11", DriverInstaller.PickDefaultPrinter(inkjet, DriverInstaller.GetQueuePlan(inkjet, Drivers(true, false, false, "inkjet"))));
        }

        [Fact]
        public void EmbeddedEpsonTemplateBecomesImageTypeAuto()
        {
            string tmpl = EpsonScan2Setup.LoadTemplate();
            Assert.NotNull(tmpl);
            // The existing content passed is null, so the template alone is the base; the preview
            // path is expected to land as a top-level ESPreviewPath string.
            var root = JObject.Parse(EpsonScan2Setup.MakeImageTypeAuto(null, tmpl, "/p/Preview.data"));
            // Each property of the first preset holds an array, and its first element is the entry
            // inspected; Single fails if "ESDMLastUsed" appears zero times or more than once.
            var last = root["Preset"][0].Children<JProperty>().Select(p => p.Value[0])
                .Single(x => (string)x["Name"]["string"] == "ESDMLastUsed");
            Assert.Equal(EpsonScan2Setup.ImageTypeAuto, (int)last["Ticket"][0]["ESDocImageType"]["int"]);
            Assert.Equal("/p/Preview.data", (string)root["ESPreviewPath"]["string"]);
        }

        [Fact]
        public void EpsonBundleInstallsSilentlyAndRegistersTheScanner()
        {
            // The bundle path hangs off PAI_STATE; when the variable is unset, the path becomes
            // relative and the assertion below fails with a message that names the path.
            string zip = Path.Combine(Environment.GetEnvironmentVariable("PAI_STATE") ?? "", "scansoft", "epson.zip");
            Assert.True(File.Exists(zip), "stubs/scansoft/up.sh 가 만든 묶음이 없음: " + zip);
            // 이 시험이 만든 EPSON 폴더만 치운다.
            var made = new[] { EpsonScan2Setup.MachineRoot, EpsonScan2Setup.UserRoot }
                .Select(Path.GetDirectoryName).Where(d => !Directory.Exists(d)).ToList();
            // A GUID-named folder under the temp directory keeps each run's unpacked files apart.
            string work = Path.Combine(Path.GetTempPath(), "pai-epson-" + Guid.NewGuid().ToString("N"));
            try
            {
                // The model IDs present before the install are captured and later passed to Apply
                // along with the address, model, queue name and MAC.
                var before = EpsonScan2Setup.SnapshotModelIds();
                // .Result blocks until the install finishes or the two-minute limit passes;
                // res.Detail becomes the failure message.
                var res = EpsonScan2Setup.InstallSilentAsync(zip, work, TimeSpan.FromMinutes(2), null).Result;
                Assert.True(res.Finished && res.ExitCode == 0, res.Detail);
                var r = EpsonScan2Setup.Apply("127.42.0.11", "WF-C5890", "WF-C5890_11", "0026AB420011", before);
                Assert.True(r.Registered && r.ImageTypeAuto, r.Message);
                Assert.Equal("ES0152", r.ScannerId);
                // ConnectInfo.dat is read as raw bytes and run through DecodeText before the
                // address is searched for, so the check is made on decoded text.
                string conn = EpsonScan2Setup.DecodeText(File.ReadAllBytes(Path.Combine(EpsonScan2Setup.MachineRoot, "Connection", "ConnectInfo.dat")));
                Assert.Contains("127.42.0.11", conn);
            }
            finally
            {
                // Only folders that did not exist before the test, plus the work folder, are
                // deleted; scanner folders that were already present are left in place.
                foreach (var d in made.Concat(new[] { work }).Where(Directory.Exists)) Directory.Delete(d, true);
            }
        }
    }
}
