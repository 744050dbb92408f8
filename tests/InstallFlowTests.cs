/*
 * Runs whole installs through the forms against the test server and a print system with printers
 * at 127.42.0.x, then inspects what the print system and the server recorded. ServerUi hosts the
 * forms: Do and Call run code on its thread, WaitFor polls, OnModal answers dialogs and SawText
 * checks shown messages. The first test fills MainForm the way a user would and checks the
 * resulting queues, the defaults of each queue and the default printer. The second builds
 * InstallProgressForm directly with three configs: one succeeds, one has no registered driver and
 * one fails at driver install.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using PrinterAutoInstaller.Api;
using PrinterAutoInstaller.Forms;
using PrinterAutoInstaller.Installer;
using PrinterAutoInstaller.Models;
using Xunit;
using static PrinterAutoInstaller.Tests.ServerUi;

namespace PrinterAutoInstaller.Tests
{
    // 설치를 화면(MainForm → InstallProgressForm)으로 끝까지 돌린다: 대역 프린터·인쇄 시스템·서버 상대.
    [Collection("Server")]
    public class InstallFlowTests
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own PrinterManager for
        /// reading installed state after the UI closes.
        /// </summary>
        readonly PrinterManager pm = new PrinterManager();
        /// <summary>
        /// Root folder holding the server's db.json and errors.jsonl.
        /// </summary>
        static readonly string State = Environment.GetEnvironmentVariable("PAI_STATE");

        static InstallProgressForm WaitDone(ServerUi ui)
        {
            InstallProgressForm prog = null;
            // The assignment inside the condition captures the form once it appears; an enabled
            // close button is taken as the end of the install, and the wait allows up to 240 s.
            ui.WaitFor(() => (prog = Application.OpenForms.OfType<InstallProgressForm>().FirstOrDefault()) != null
                             && F<Button>(prog, "btnClose").Enabled, 240000);
            return prog;
        }

        [Fact]
        public void MainForm_AddByIp_PurposeRows_Install_AndTestPageIsCounted()
        {
            using (var ui = new ServerUi())
            {
                // 끝난 뒤 「프린터 폴더를 열겠습니까?」 에는 아니오, 나머지(시험 인쇄 물음 등)는 예.
                ui.OnModal = f => { if (f.Text != "설치 완료") return false; f.DialogResult = DialogResult.No; return true; };
                // MainForm must be created and shown on the ServerUi thread, so Call returns the
                // instance it made there.
                var main = ui.Call(() => { var f = new MainForm(); f.Show(); return f; });
                // 시작(서버 확인·제조사 목록·첫 실행 안내)이 끝나면 IP 칸에 커서가 온다.
                ui.WaitFor(() => main.ActiveControl == F<TextBox>(main, "txtIpSuffix") && !Application.OpenForms.Cast<Form>().Any(f => f.Modal));

                // IP 끝자리로 추가 → 줄을 고르면 제조사·모델이 맞춰진다.
                ui.Do(() => { F<TextBox>(main, "txtIpSuffix").Text = "12"; F<Button>(main, "btnAddPrinter").PerformClick(); });
                var grid = F<DataGridView>(main, "dgvPrinters");
                // One row whose model cell reads "D330" means the address lookup has finished and
                // the model has been matched.
                ui.WaitFor(() => grid.Rows.Count == 1 && (string)grid.Rows[0].Cells["colModel"].Value == "D330");
                ui.Do(() => { grid.ClearSelection(); grid.Rows[0].Selected = true; });
                // Selecting the row loads it into the settings panel, and the model combo follows.
                ui.WaitFor(() => (F<ComboBox>(main, "cboModel").SelectedItem as ModelInfo)?.Name == "D330");

                string[] preview = null, bad = null;
                ui.Do(() =>
                {
                    F<TextBox>(main, "txtPrinterName").Text = "2층 D330";
                    F<CheckBox>(main, "chkInstallFax").Checked = false;
                    F<CheckBox>(main, "chkInstallScan").Checked = false;
                    F<ComboBox>(main, "cboColorDuplex").SelectedIndex = 3;   // 단면+양면 각각
                    F<ComboBox>(main, "cboBWDuplex").SelectedIndex = 1;      // 양면(긴 쪽)
                    F<ComboBox>(main, "cboColorTray").SelectedIndex = 1;     // 1번 용지함
                    F<ComboBox>(main, "cboBwTray").SelectedIndex = 2;        // 2번 용지함
                    var def = F<ComboBox>(main, "cboDefaultPrinter");
                    // The default printer is chosen by its visible text, so changing that wording
                    // breaks the lookup.
                    def.SelectedIndex = def.Items.IndexOf("컬러 드라이버 (양면)");
                    F<CheckBox>(main, "chkPurposes").Checked = true;
                    F<Button>(main, "btnAddThick").PerformClick();
                    F<Button>(main, "btnAddA3").PerformClick();
                    // Index 1 of the purpose-row combos is the A3 row added just above, since the
                    // thick-paper row is row 0.
                    F<ComboBox[]>(main, "_rowColor")[1].SelectedIndex = 1;   // A3 는 흑백
                    // 쓰이는 이름을 꼬리로 적은 줄: 저장이 막히고 줄에 이유가 뜨며, 미리보기에는 빠진다.
                    F<Button>(main, "btnAddCustom").PerformClick();
                    F<TextBox[]>(main, "_rowSuffix")[2].Text = "컬러";
                    // This first save is expected to be refused because row 2 reuses the color
                    // queue name; the row errors and the preview are captured before that row is
                    // removed.
                    F<Button>(main, "btnSaveConfig").PerformClick();
                    bad = F<Label[]>(main, "_rowError").Select(l => l.Text).ToArray();
                    // The names label and the description label hold parallel lines, which are
                    // zipped into "name | description" strings.
                    preview = F<Label>(main, "lblPreviewNames").Text.Split('\n')
                        .Zip(F<Label>(main, "lblPreviewDesc").Text.Split('\n'), (n, d) => n + " | " + d).ToArray();
                    F<Button[]>(main, "_rowRemove")[2].PerformClick();
                    // With the bad row removed, the second save goes through and the row is marked
                    // as finished.
                    F<Button>(main, "btnSaveConfig").PerformClick();
                });
                Assert.True(ui.SawText("입력 확인"));
                // Only the first three rows are compared, and only row 2, the colliding one,
                // carries a reason.
                Assert.Equal(new[] { "", "", "「컬러」 은 이미 쓰이는 이름입니다. 다른 이름을 적어 주세요." }, bad.Take(3));
                // The expected order is the color one-sided and duplex pair, then black-and-white,
                // then the purpose rows; the rejected custom row is not in the list.
                Assert.Equal(new[]
                {
                    "2층 D330_컬러 | 평소 · 1단 · 컬러",
                    "2층 D330_컬러_양면 | 평소 · 1단 · 컬러 · 양면 · 기본 프린터",
                    "2층 D330_흑백 | 평소 · 2단 · 흑백 · 양면",
                    "2층 D330_두꺼운용지 | 수동 급지 · 두꺼운 용지 · 컬러",
                    "2층 D330_A3 | 자동 선택 · 일반 용지 · A3 · 흑백",
                }, preview);
                // Grid cells belong to the UI thread, so they are read through Call.
                Assert.Equal("완료", ui.Call(() => grid.Rows[0].Cells["colConfigStatus"].Value));

                // 설치 → 진행창이 단계를 지나고, 시험 인쇄(예)가 프린터의 인쇄 매수로 확인된다.
                ui.Do(() => F<Button>(main, "btnInstall").PerformClick());
                var prog = WaitDone(ui);
                // The install-complete question shows up after the progress form is already
                // closable, so it gets its own wait of up to 120 s.
                ui.WaitFor(() => ui.SawText("프린터 폴더를 열겠습니까"), 120000);
                Assert.Equal(0, prog.FailedCount);
                Assert.True(ui.SawText("설치 완료 - 테스트 페이지"));
                Assert.Contains("모두 완료", ui.Call(() => F<Label>(prog, "lblOverallInfo").Text));
                // The first nine step labels must all carry the check mark.
                Assert.All(ui.Call(() => F<Label[]>(prog, "lblSteps").Take(9).Select(l => l.Text).ToList()), t => Assert.Contains("✓", t));
                // The tuple compares both counters at once: two queues were targeted for the test
                // print, and one page was confirmed by the printer's page count.
                Assert.Equal((2, 1), (prog.TestPrintTargetCount, prog.PrintConfirmedCount));
                ui.Do(() => { prog.Close(); main.Close(); });
            }

            // 인쇄 시스템(대역)에 남은 것 — 대기열·드라이버·포트, 대기열마다 기본 설정, 기본 프린터.
            var queues = pm.ListInstalledPrinters().Where(q => q.Name.StartsWith("2층 D330")).ToList();
            // Ordinal ordering compares by code point, so the expected order of the Hangul names
            // does not depend on culture.
            Assert.Equal(new[] { "2층 D330_A3", "2층 D330_두꺼운용지", "2층 D330_컬러", "2층 D330_컬러_양면", "2층 D330_흑백" },
                queues.Select(q => q.Name).OrderBy(n => n, StringComparer.Ordinal));
            // Every queue shares one driver and one port, whose name comes from the IP with dots
            // replaced by underscores.
            Assert.All(queues, q => Assert.Equal(("Sindoh D330 PCL6", "IP_127_42_0_12"), (q.DriverName, q.PortName)));
            // settings builds "bin,media,size,color,duplex" for a queue. Each ID in the queue
            // defaults is mapped back to a name through that queue's own list, and an ID with no
            // match leaves its segment empty. For example, "A3" gives an empty bin, then "일반용지",
            // then "A3".
            Func<string, string> settings = n =>
            {
                var d = pm.GetQueueDefaults("2층 D330_" + n);
                // FirstOrDefault returns null for an ID not in the list, and string.Join writes
                // null as an empty field.
                Func<List<KeyValuePair<int, string>>, int?, string> name = (l, id) => l.Where(kv => kv.Key == id).Select(kv => kv.Value).FirstOrDefault();
                return string.Join(",", name(pm.GetBins("2층 D330_" + n), d.Bin), name(pm.GetMediaTypes("2층 D330_" + n), d.MediaType),
                    name(pm.GetPaperSizes("2층 D330_" + n), d.PaperSize), d.Color == true ? "컬러" : "흑백", d.Duplex);
            };
            Assert.Equal("카세트 1,,,컬러,OneSided", settings("컬러"));
            Assert.Equal("카세트 1,,,컬러,TwoSidedLongEdge", settings("컬러_양면"));
            Assert.Equal("카세트 2,,,흑백,TwoSidedLongEdge", settings("흑백"));
            Assert.Equal("수동 급지(다목적),두꺼운 용지,,컬러,OneSided", settings("두꺼운용지"));
            Assert.Equal(",일반용지,A3,흑백,OneSided", settings("A3"));
            // The default printer set in the print system is the queue picked in the form, the
            // duplex queue of the color pair.
            Assert.Equal("2층 D330_컬러_양면", pm.GetDefaultPrinter());
        }

        [Fact]
        public void InstallProgress_EpsonWithScan_NoDriverModel_AndRefusedInf()
        {
            // Scanner folders that do not exist yet are recorded now, so the finally block deletes
            // only what this test created.
            var made = new[] { EpsonScan2Setup.MachineRoot, EpsonScan2Setup.UserRoot }
                .Select(Path.GetDirectoryName).Where(d => !Directory.Exists(d)).ToList();
            // The config builder sets the address, maker and model, then derives PrinterName with
            // GeneratePrinterName.
            Func<string, string, string, PrinterConfig> cfg = (ip, maker, model) =>
            {
                var c = new PrinterConfig { IP = ip, Manufacturer = maker, Model = model };
                c.PrinterName = c.GeneratePrinterName();
                return c;
            };
            var epson = cfg("127.42.0.11", "EPSON", "WF-C5890");
            epson.InstallScan = true; epson.ScanType = "epson"; epson.MacAddress = "0026AB420011";
            var configs = new List<PrinterConfig> { epson, cfg("127.42.0.13", "Kyocera", "ECOSYS P2040dn"), cfg("127.42.0.15", "HP", "HP LaserJet Pro M404dn") };
            try
            {
                using (var ui = new ServerUi())
                {
                    // The progress form is built directly with a new DrvApiClient, without going
                    // through MainForm.
                    ui.Do(() => new InstallProgressForm(new DrvApiClient(), configs).Show());
                    var prog = WaitDone(ui);
                    // Two of the three printers fail, and scanner setup for the .11 printer
                    // reports no failures.
                    Assert.Equal(2, prog.FailedCount);
                    Assert.Empty(prog.ScanFailed);
                    var errs = prog.InstallErrors;
                    // Each error is flattened to "ip:step:NotRegistered". The .13 printer fails at
                    // driver lookup as not registered, and the .15 printer fails at driver
                    // install.
                    Assert.Equal(new[] { "127.42.0.13:드라이버 정보 조회:True", "127.42.0.15:드라이버 설치:False" },
                        errs.Select(e => e.PrinterIp + ":" + e.Step + ":" + e.NotRegistered));
                    // The unregistered model causes a model request to be sent to the server.
                    Assert.True(prog.ModelRequestSent);
                    // The advice text is built only from failures of registered models; the
                    // not-registered printer is reported separately by the count line checked
                    // below.
                    Assert.True(ui.SawText(InstallProgressForm.BuildFailAdvice(errs.Where(e => !e.NotRegistered))));
                    Assert.True(ui.SawText(FailureAdvice.For("드라이버 설치", null)));
                    Assert.True(ui.SawText("그 밖에 1대는 아직 드라이버가 준비되지 않은 모델"));
                    ui.Do(() => prog.Close());
                }
                // EPSON Scan 2 파일에 스캐너가 들어갔다.
                string conn = EpsonScan2Setup.DecodeText(File.ReadAllBytes(Path.Combine(EpsonScan2Setup.MachineRoot, "Connection", "ConnectInfo.dat")));
                Assert.Contains("127.42.0.11", conn);
            }
            finally
            {
                foreach (var d in made.Where(Directory.Exists)) Directory.Delete(d, true);
            }
            // The .11 queue outlives the cleanup of the scanner folders.
            Assert.True(pm.PrinterExists(epson.PrinterName));

            // 서버(대역)가 받은 것: 모델 요청(프린터 IP 가 메모에), 오류 보고(드라이버 설치 단계).
            var db = JObject.Parse(File.ReadAllText(Path.Combine(State, "server", "db.json")));
            // Single fails if the server recorded zero requests, or more than one, for this model.
            var req = db["modelRequests"].Single(r => (string)r["model"] == "ECOSYS P2040dn");
            // The requesting printer's address must appear in at least one memo of the request.
            Assert.Contains(req["memos"], m => ((string)m).Contains("127.42.0.13"));
            // errors.jsonl holds one JSON object per line, filtered here to the .15 printer's
            // model and address.
            var reports = File.ReadAllLines(Path.Combine(State, "server", "errors.jsonl")).Select(JObject.Parse)
                .Where(e => (string)e["Model"] == "HP LaserJet Pro M404dn" && (string)e["PrinterIp"] == "127.42.0.15").ToList();
            // The reported message for the driver-install step must mention pnputil.
            Assert.Contains(reports, e => (string)e["Step"] == "드라이버 설치" && ((string)e["ErrorMessage"]).Contains("pnputil"));
        }
    }
}
