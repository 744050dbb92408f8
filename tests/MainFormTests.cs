/*
 * Exercises MainForm through its controls and private handlers against the test server, printers
 * at 127.42.0.x and the print system under PAI_STATE. The helpers do recurring steps: Open shows
 * the form and waits for loading to finish, AddByIp enters an address suffix and waits for the
 * lookup, Select loads a grid row and waits for model matching, and OldQueue plants an older
 * driver, port and queue. F and Invoke reach controls and private members by their string names,
 * so renaming a member of MainForm breaks these tests at run time, not at compile time. CloseAll
 * closes the UI thread's windows however a test ends.
 */
#pragma warning disable xUnit1031 // 폼은 .Result 로 기다리는 쪽이라 시험도 UI 스레드를 막고 기다린다
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using PrinterAutoInstaller.Forms;
using PrinterAutoInstaller.Installer;
using PrinterAutoInstaller.Models;
using PrinterAutoInstaller.Utils;
using Xunit;
using static PrinterAutoInstaller.Tests.ServerUi;

namespace PrinterAutoInstaller.Tests
{
    // 상세 설정 화면(MainForm)의 일을 화면의 컨트롤·처리기로 돌린다(대역 프린터·서버·인쇄 시스템 상대).
    [Collection("Server")]
    public class MainFormTests
    {
        /// <summary>
        /// Read once when the class loads, so this keeps the original root even while the tray test
        /// points PAI_STATE elsewhere.
        /// </summary>
        static readonly string State = Environment.GetEnvironmentVariable("PAI_STATE");

        // 창을 띄우고 불러오기(서버 확인·제조사 목록·안내)가 끝날 때까지 기다린다
        static MainForm Open(ServerUi ui)
        {
            var f = ui.Call(() => { var m = new MainForm(); m.Show(); return m; });
            // A status text that starts with the light-bulb tip marks the end of loading (server
            // check, maker list and any guide dialog).
            ui.WaitFor(() => F<ToolStripStatusLabel>(f, "tsslStatus").Text.StartsWith("💡"));
            return f;
        }

        // 시험이 어디서 끝나든 이 스레드의 창을 모두 닫고 UI 스레드를 끝낸다
        sealed class CloseAll : IDisposable
        {
            /// <summary>
            /// Holds the ServerUi whose thread owns the forms to be closed.
            /// </summary>
            readonly ServerUi _ui;
            public CloseAll(ServerUi ui) { _ui = ui; }
            public void Dispose()
            {
                // Forms that need no Invoke belong to the thread the code runs on; ToArray takes a
                // snapshot because Close removes forms from OpenForms. Errors are swallowed so
                // that cleanup never hides the test's own failure.
                try { _ui.Do(() => { foreach (var w in Application.OpenForms.Cast<Form>().Where(w => !w.InvokeRequired).ToArray()) w.Close(); }); } catch { }
            }
        }

        static DataGridView Grid(MainForm f) => F<DataGridView>(f, "dgvPrinters");
        /// <summary>
        /// The private dictionary of saved configs, keyed by IP address.
        /// </summary>
        static Dictionary<string, PrinterConfig> Configs(MainForm f) => F<Dictionary<string, PrinterConfig>>(f, "_printerConfigs");
        /// <summary>
        /// Empty cells come back as null through the null-conditional operator, not as an empty
        /// string.
        /// </summary>
        static string Cell(MainForm f, int row, string col) => Grid(f).Rows[row].Cells[col].Value?.ToString();
        static bool Click(Form f, string text)
        {
            // The first button whose text starts with the given prefix; when none matches, nothing
            // is clicked and false is returned, which OnModal handlers pass on as "not handled".
            var b = f.Controls.OfType<Button>().FirstOrDefault(x => x.Text.StartsWith(text));
            b?.PerformClick();
            return b != null;
        }

        // IP 끝자리로 한 대 추가(표에 그 주소 줄이 "찾는 중"을 벗어날 때까지)
        static void AddByIp(ServerUi ui, MainForm f, string suffix)
        {
            ui.Do(() =>
            {
                // The prefix is set on every call, so the suffix always forms a 127.42.0.x
                // address.
                F<TextBox>(f, "txtNetworkPrefix").Text = "127.42.0";
                F<TextBox>(f, "txtIpSuffix").Text = suffix;
                F<Button>(f, "btnAddPrinter").PerformClick();
            });
            // The add button is disabled while the address is looked up, so its re-enabling marks
            // the end of the lookup.
            ui.WaitFor(() => F<Button>(f, "btnAddPrinter").Enabled);
        }

        // 줄을 골라 설정 창에 불러오고 모델 자동 맞춤이 끝날 때까지
        static void Select(ServerUi ui, MainForm f, int row)
        {
            ui.Do(() => { Grid(f).ClearSelection(); Grid(f).Rows[row].Selected = true; });
            // Index 0 of the model combo is not a model, so an index above zero means a real model
            // has been matched.
            ui.WaitFor(() => F<ComboBox>(f, "cboModel").SelectedIndex > 0);
        }

        // 인쇄 시스템 대역에 예전 큐 하나(드라이버 등록 → 포트 → 큐)
        static void OldQueue(string name, string driver, string ip)
        {
            // A GUID folder under adv-drivers keeps each planted INF separate when OldQueue is
            // called more than once.
            string dir = Path.Combine(State, "adv-drivers", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string inf = Path.Combine(dir, "old.inf");
            // A minimal printer INF that declares only the given driver name, enough for pnputil
            // and AddDriver to accept it.
            File.WriteAllText(inf, "[Version]\r\nSignature=\"$Windows NT$\"\r\nClass=Printer\r\n"
                + "[Manufacturer]\r\n\"PAI\"=PAI,NTamd64\r\n[PAI.NTamd64]\r\n\"" + driver + "\" = PAI_INST, PAI_HWID\r\n");
            // pnputil must register the INF and exit with code 0 within 30 s before the driver is
            // added by name.
            Assert.Equal(0, ExternalCommand.Run(new ProcessStartInfo("pnputil.exe", PnpUtilArgs.AddDriver(inf)), 30000).ExitCode);
            var pm = new PrinterManager();
            // The order is driver, then port, then queue, since the queue refers to both; the port
            // is named "OLD_" plus the IP.
            pm.AddDriver(driver, inf);
            pm.CreateTcpIpPort(ip, "OLD_" + ip, true);
            pm.AddPrinter(name, driver, "OLD_" + ip);
        }

        [Fact]
        public void Load_ChecksServer_ListsMakers_FirstRunGuide_HandAndPrintersFolder()
        {
            // Reflection reads the private static GUIDE_SHOWN_FILE path, so deleting that file
            // forces the first-run guide; the finally block removes the file only when it was
            // absent before.
            string guideFile = (string)typeof(MainForm).GetField("GUIDE_SHOWN_FILE", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            bool hadGuideFile = File.Exists(guideFile);
            if (hadGuideFile) File.Delete(guideFile);
            string opened = Path.Combine(State, "printsys", "opened.log");
            // The number of launch lines already present, so a new line from this test can be
            // detected.
            int openedBefore = File.Exists(opened) ? File.ReadAllLines(opened).Length : 0;
            try
            {
                using (var ui = new ServerUi()) using (new CloseAll(ui))
                {
                    // 첫 실행: 안내 창 → '다시 보지 않기'를 켜고 시작
                    ui.OnModal = g =>
                    {
                        // Only the first-run guide is handled: "don't show again" is ticked and
                        // the start button is pressed; every other dialog returns false.
                        if (g.Text != "처음 사용하시나요?") return false;
                        g.Controls.OfType<CheckBox>().Single().Checked = true;
                        return Click(g, "시작하기");
                    };
                    var f = Open(ui);
                    Assert.True(ui.SawText("처음 사용하시나요?"));
                    // Ticking the box is what creates the marker file that suppresses the guide on
                    // the next open.
                    Assert.True(File.Exists(guideFile));
                    ui.Do(() =>
                    {
                        // The server status text is built from the URL a fresh DrvApiClient
                        // reports.
                        Assert.Equal("서버: " + new PrinterAutoInstaller.Api.DrvApiClient().ServerUrl + " 연결됨", F<ToolStripStatusLabel>(f, "tsslServer").Text);
                        var makers = F<ComboBox>(f, "cboManufacturer").Items.Cast<object>().Select(x => x.ToString()).ToList();
                        Assert.Equal("-- 제조사 선택 --", makers[0]);
                        Assert.Contains("EPSON", makers);
                        Assert.Contains("Sindoh", makers);
                        Assert.Equal("127.42.0", F<TextBox>(f, "txtNetworkPrefix").Text);
                        // 빈 목록: 쪼마 선생이 [네트워크 스캔]을 짚는다
                        Assert.Same(F<Button>(f, "btnNetworkScan"), f.Guide.Target);
                        Assert.Equal("먼저 프린터를 찾으세요", f.Guide.Bubble);
                        // The devices-and-printers button is expected to launch control.exe with
                        // "printers", which the print system writes to opened.log.
                        F<Button>(f, "btnDevicesAndPrinters").PerformClick();
                        f.Close();
                    });
                    // [장치 및 프린터] → control.exe printers
                    ui.WaitFor(() => File.Exists(opened) && File.ReadAllLines(opened).Length > openedBefore);
                    // Only the newest log line is checked, for the " printers " argument.
                    Assert.Contains(" printers ", File.ReadAllLines(opened).Last());

                    // 두 번째 실행부터는 안내 창이 없다
                    int seen = ui.Seen.Count;
                    // The second open runs with the marker file present, so no guide text may
                    // appear among the texts seen after the saved count.
                    var again = Open(ui);
                    ui.Do(() => again.Close());
                    Assert.DoesNotContain(ui.Seen.Skip(seen), s => s.StartsWith("처음 사용하시나요?"));
                }
            }
            finally
            {
                if (!hadGuideFile && File.Exists(guideFile)) File.Delete(guideFile);
            }
        }

        [Fact]
        public void NetworkScan_CancelsThenFindsStandIns_AndHandMovesToInstall()
        {
            using (var ui = new ServerUi()) using (new CloseAll(ui))
            {
                var f = Open(ui);
                // The first click starts a scan and turns the button into a cancel button; the
                // second click cancels it.
                var scan = F<Button>(f, "btnNetworkScan");
                // 누르면 "스캔 취소"로 바뀌고, 다시 누르면 멈춘다
                ui.Do(() => { scan.PerformClick(); Assert.Equal("스캔 취소", scan.Text); scan.PerformClick(); });
                // _scanCts is cleared when a scan ends, whether it was cancelled or completed.
                ui.WaitFor(() => F<object>(f, "_scanCts") == null);
                ui.Do(() =>
                {
                    // The cancelled scan leaves an empty grid and restores the button text; the
                    // third click starts a scan that runs to the end.
                    Assert.Equal("스캔 취소됨", F<Label>(f, "lblScanProgress").Text);
                    Assert.Equal("네트워크 스캔", scan.Text);
                    Assert.Equal(0, Grid(f).Rows.Count);
                    scan.PerformClick();
                });
                // 스캔 중에도 창은 곧바로 답한다(UI 스레드가 막히면 다시 누름도 스캔이 끝난 뒤에야 닿는다)
                for (var sw = Stopwatch.StartNew(); ui.Call(() => F<object>(f, "_scanCts") != null); sw.Restart())
                    Assert.True(sw.ElapsedMilliseconds < 1000, $"스캔 중 창이 {sw.ElapsedMilliseconds}ms 동안 답하지 않음");
                // Up to 60 s for the full scan of the test addresses.
                ui.WaitFor(() => F<Label>(f, "lblScanProgress").Text.StartsWith("스캔 완료"), 60000);
                ui.WaitFor(() => !F<Label>(f, "lblScanProgress").Visible);   // 3초 뒤 진행 표시를 거둔다
                ui.Do(() =>
                {
                    var rows = Enumerable.Range(0, Grid(f).Rows.Count).Select(i => Cell(f, i, "colIP") + "|" + Cell(f, i, "colManufacturer") + "|" + Cell(f, i, "colModel") + "|" + Cell(f, i, "colSelect"));
                    // Scan results may arrive in any order, so rows are sorted before comparing;
                    // every found printer comes back ticked.
                    Assert.Equal(new[] { "127.42.0.11|EPSON|WF-C5890|True", "127.42.0.12|Sindoh|D330|True", "127.42.0.13|Kyocera|ECOSYS P2040dn|True" }, rows.OrderBy(x => x));
                    Assert.Equal("검색된 프린터 (3대)", F<Label>(f, "lblPrinterListTitle").Text);
                    // 고른 프린터가 다 모델을 알면 손가락이 [설치]로 옮겨 간다
                    Assert.Same(F<Button>(f, "btnInstall"), f.Guide.Target);
                    Assert.Equal("설정이 끝났으면 누르세요", f.Guide.Bubble);
                    f.Close();
                });
            }
        }

        [Fact]
        public void AddByIp_AutoMatchesModel_ScanChoicePerMaker_SavesDriverOptions()
        {
            using (var ui = new ServerUi()) using (new CloseAll(ui))
            {
                var f = Open(ui);
                // 처음 추가한 프린터: 모델 목록을 서버에서 받아 오는 사이 "찾는 중" 줄이 빠져 행 번호가 바뀌어도 그 모델을 맞춘다
                AddByIp(ui, f, "12");
                // The FTP scan panel appearing shows the first row's model was matched, even
                // though the searching row moved while the model list loaded.
                ui.WaitFor(() => F<Panel>(f, "pnlFtpScanType").Visible);
                Assert.Equal("D330", ui.Call(() => ((ModelInfo)F<ComboBox>(f, "cboModel").SelectedItem).Name));
                AddByIp(ui, f, "11");
                // Adding the same address twice is refused with a message, so the grid still has
                // two rows.
                AddByIp(ui, f, "11");
                Assert.True(ui.SawText("이미 추가된 프린터입니다: 127.42.0.11"));
                Assert.Equal(2, ui.Call(() => Grid(f).Rows.Count));

                // EPSON: 모델·종류를 스스로 맞추고, 서버가 둘 다 주므로 EPSON Scan 2 / NAPS2 를 고르게 한다
                Select(ui, f, 1);
                // For the .11 printer both scan programs are offered, so the panel with the two
                // choices appears.
                ui.WaitFor(() => F<Panel>(f, "pnlEpsonScanType").Visible);
                ui.Do(() =>
                {
                    Assert.Equal("WF-C5890", ((ModelInfo)F<ComboBox>(f, "cboModel").SelectedItem).Name);
                    Assert.Equal("컬러 잉크젯", F<TextBox>(f, "txtDeviceType").Text);
                    // The native option is checked by default, and changing the radio button
                    // updates the saved ScanType straight away, before any save.
                    Assert.True(F<RadioButton>(f, "rbScanEpsonNative").Checked);
                    Assert.Equal("epson", Configs(f)["127.42.0.11"].ScanType);
                    F<RadioButton>(f, "rbScanEpsonNaps2").Checked = true;
                    Assert.Equal("naps2", Configs(f)["127.42.0.11"].ScanType);
                    Assert.Equal("스캔 프로그램 (NAPS2)", F<CheckBox>(f, "chkInstallScan").Text);
                });

                // 신도: FTP 스캔 — 연동 프로그램 / 쓰던 앱
                Select(ui, f, 0);
                ui.WaitFor(() => F<Panel>(f, "pnlFtpScanType").Visible);
                ui.Do(() =>
                {
                    Assert.False(F<Panel>(f, "pnlEpsonScanType").Visible);
                    // The existing-app choice is stored in ScanProgram, and the scan checkbox
                    // label names the program that goes with it.
                    F<RadioButton>(f, "rbScanExisting").Checked = true;
                    Assert.Equal("existing", Configs(f)["127.42.0.12"].ScanProgram);
                    Assert.Equal("스캔 프로그램 (Simple Scanner)", F<CheckBox>(f, "chkInstallScan").Text);

                    // 드라이버 옵션: 컬러 레이저는 컬러·흑백, 컬러를 '단면+양면'으로 하면 기본 프린터 고르기가 둘로 나뉜다
                    Assert.True(F<CheckBox>(f, "chkInstallColor").Checked && F<CheckBox>(f, "chkInstallBW").Checked);
                    F<CheckBox>(f, "chkInstallFax").Checked = false;
                    // Index 3 is "single+duplex" and index 1 of the black-and-white list is
                    // "duplex-long", as the saved tuple below confirms.
                    F<ComboBox>(f, "cboColorDuplex").SelectedIndex = 3;
                    F<ComboBox>(f, "cboBWDuplex").SelectedIndex = 1;
                    var def = F<ComboBox>(f, "cboDefaultPrinter");
                    // With color set to single+duplex, the color default splits into separate
                    // one-sided and duplex entries.
                    Assert.Equal(new[] { "지정 안 함", "컬러 드라이버 (단면)", "컬러 드라이버 (양면)", "흑백 드라이버" }, def.Items.Cast<object>().Select(x => x.ToString()));
                    def.SelectedItem = "컬러 드라이버 (양면)";
                    F<TextBox>(f, "txtPrinterName").Text = "회의실 D330";
                    F<Button>(f, "btnSaveConfig").PerformClick();
                    Assert.Equal("완료", Cell(f, 0, "colConfigStatus"));
                    // The label names the printer plus the chosen queue kind.
                    Assert.Equal("기본 프린터: 회의실 D330 (컬러·양면)", F<Label>(f, "lblDefaultInfo").Text);
                    var c = Configs(f)["127.42.0.12"];
                    Assert.Equal(("회의실 D330", false, "single+duplex", "duplex-long", "color-duplex"), (c.PrinterName, c.InstallFax, c.ColorDuplex, c.BWDuplex, c.DefaultPrinter));
                    // Reset clears only the form fields; the saved config stays, as reselecting
                    // the row shows.
                    F<Button>(f, "btnResetConfig").PerformClick();
                    Assert.Equal("", F<TextBox>(f, "txtPrinterName").Text);
                });
                // 다시 고르면 저장한 값이 돌아온다
                Select(ui, f, 0);
                ui.Do(() =>
                {
                    Assert.Equal("회의실 D330", F<TextBox>(f, "txtPrinterName").Text);
                    Assert.False(F<CheckBox>(f, "chkInstallFax").Checked);
                    Assert.Equal(3, F<ComboBox>(f, "cboColorDuplex").SelectedIndex);
                    Assert.Equal("컬러 드라이버 (양면)", F<ComboBox>(f, "cboDefaultPrinter").SelectedItem);
                    f.Close();
                });
            }
        }

        [Fact]
        public void ManualAdd_WithTypingFilterAndDeviceType_ThenChangeIp()
        {
            using (var ui = new ServerUi()) using (new CloseAll(ui))
            {
                var f = Open(ui);
                var model = F<ComboBox>(f, "cboModel");
                ui.Do(() =>
                {
                    // Manual override enables the maker combo and shows the device-type combo, so
                    // a printer can be added without a lookup.
                    F<CheckBox>(f, "chkManualOverride").Checked = true;
                    Assert.True(F<ComboBox>(f, "cboManufacturer").Enabled && F<ComboBox>(f, "cboDeviceType").Visible);
                    F<TextBox>(f, "txtIpAddr").Text = "127.42.0.21";
                    F<ComboBox>(f, "cboManufacturer").SelectedItem = "EPSON";
                });
                // More than two items means the maker's model list has arrived.
                ui.WaitFor(() => model.Items.Count > 2);
                ui.Do(() =>
                {
                    // 모델 칸에 치면 그 글자가 든 모델만 남는다
                    model.Text = "l62";
                    // After Text is set from code, the TextUpdate handler is called directly; it
                    // filters the list and drops it down.
                    Invoke(f, "cboModel_TextUpdate", model, EventArgs.Empty);
                    Assert.True(model.DroppedDown);
                    model.DroppedDown = false;
                    // "l62" keeps only L6290, so the match ignores case.
                    Assert.Equal(new[] { "L6290" }, model.Items.OfType<ModelInfo>().Select(m => m.Name));
                    // Index 1 is the first model after the entry at index 0, which is not a model.
                    model.SelectedIndex = 1;
                    Assert.Equal("컬러 잉크젯", F<ComboBox>(f, "cboDeviceType").SelectedItem);
                    Assert.True(F<CheckBox>(f, "chkInstallColor").Checked);
                    Assert.False(F<CheckBox>(f, "chkInstallBW").Checked);
                    // 종류를 바꾸면 드라이버 옵션이 따라간다
                    F<ComboBox>(f, "cboDeviceType").SelectedItem = "흑백 레이저";
                    // Changing the device type resets the driver options: black-and-white laser
                    // turns color off and black-and-white on.
                    Assert.False(F<CheckBox>(f, "chkInstallColor").Checked);
                    Assert.True(F<CheckBox>(f, "chkInstallBW").Checked);
                    F<Button>(f, "btnSaveConfig").PerformClick();
                    // Manually added rows show "수동 추가" as their status and take the chosen device
                    // type in the type column.
                    Assert.Equal("127.42.0.21|EPSON|L6290|흑백 레이저|수동 추가|완료",
                        string.Join("|", new[] { "colIP", "colManufacturer", "colModel", "colType", "colStatus", "colConfigStatus" }.Select(c => Cell(f, 0, c))));
                    Assert.True(F<CheckBox>(f, "chkManualOverride").Checked);   // 다음 IP 를 바로 칠 수 있게
                });

                // IP 바꾸기: 틀린 형식은 막고, 맞으면 줄과 설정의 주소가 함께 바뀐다
                Select(ui, f, 0);
                ui.Do(() =>
                {
                    F<CheckBox>(f, "chkManualOverride").Checked = true;
                    // An octet of 300 fails the format check, so the save is refused and the row
                    // keeps .21.
                    F<TextBox>(f, "txtIpAddr").Text = "127.42.0.300";
                    F<Button>(f, "btnSaveConfig").PerformClick();
                    Assert.Equal("127.42.0.21", Cell(f, 0, "colIP"));
                    F<TextBox>(f, "txtIpAddr").Text = "127.42.0.22";
                    F<Button>(f, "btnSaveConfig").PerformClick();
                    Assert.Equal("127.42.0.22", Cell(f, 0, "colIP"));
                    // The config moves to the new key instead of being copied, so only one key is
                    // left and its IP matches.
                    Assert.Equal(new[] { "127.42.0.22" }, Configs(f).Keys);
                    Assert.Equal("127.42.0.22", Configs(f)["127.42.0.22"].IP);
                    f.Close();
                });
                Assert.True(ui.SawText("올바른 IP 주소 형식을 입력하세요."));
            }
        }

        [Fact]
        public void Install_OffersCleanupOfOldQueueAtSameAddress_AndCleansIt()
        {
            // The older queue at .12 is planted before the form opens, so the install finds it at
            // the same address.
            OldQueue("예전 D330 컬러", "PAI Old D330", "127.42.0.12");
            var pm = new PrinterManager();
            using (var ui = new ServerUi()) using (new CloseAll(ui))
            {
                var f = Open(ui);
                AddByIp(ui, f, "12");
                Select(ui, f, 0);
                ui.WaitFor(() => F<CheckBox>(f, "chkInstallScan").Visible);
                string asked = null;
                ui.OnModal = g =>
                {
                    // The cleanup dialog's labels are captured for the assertion below, and the
                    // clean-and-install button is pressed.
                    if (g is StaleCleanupDialog)
                    {
                        asked = string.Join("\n", g.Controls.OfType<Label>().Select(l => l.Text));
                        return Click(g, "정리하고 설치");
                    }
                    if (g.Text.StartsWith("설치 완료")) { g.DialogResult = DialogResult.No; return true; }   // 시험 인쇄·폴더 열기는 다른 시험 몫
                    return false;
                };
                ui.Do(() =>
                {
                    F<CheckBox>(f, "chkInstallScan").Checked = false;
                    F<Button>(f, "btnSaveConfig").PerformClick();
                    F<Button>(f, "btnInstall").PerformClick();
                });
                // The progress form appears only after the cleanup dialog has been answered.
                ui.WaitFor(() => Application.OpenForms.OfType<InstallProgressForm>().Any(), 60000);
                Assert.Contains("(같은 주소의 예전 설치)", asked);   // 앞 시험이 남긴 큐가 있으면 다섯 줄 뒤로 밀린다
                // 예전 큐도, 이제 아무도 안 쓰는 그 드라이버도 지워졌다
                Assert.False(pm.PrinterExists("예전 D330 컬러"));
                // The old driver's version lookup returns null once no queue uses that driver, so
                // the driver was removed too.
                Assert.Null(pm.GetRegisteredDriverVersion("PAI Old D330"));

                var progress = ui.Call(() => Application.OpenForms.OfType<InstallProgressForm>().Single());
                // The install is allowed to finish before the forms are closed.
                ui.WaitFor(() => F<Button>(progress, "btnClose").Enabled, 60000);
                ui.Do(() => { progress.Close(); f.Close(); });
            }
        }

        [Fact]
        public void ListManagement_ShareByCode_ClearAndLoadBackByCode()
        {
            // A random five-digit code lets runs share under different codes.
            string code = "M" + ServerFormsTests.Digits(5);
            using (var ui = new ServerUi()) using (new CloseAll(ui))
            {
                var f = Open(ui);
                AddByIp(ui, f, "11");
                AddByIp(ui, f, "12");
                var grid = Grid(f);
                // The select-column values as a comma-separated list, such as "False,True".
                Func<string> ticks = () => string.Join(",", grid.Rows.Cast<DataGridViewRow>().Select(r => r.Cells["colSelect"].Value));
                // Row index -1 means a click on the column header of column 0.
                var header = new DataGridViewCellMouseEventArgs(0, -1, 0, 0, new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0));
                ui.Do(() =>
                {
                    // 칸 누르기: 한 줄 빼기 → 머리칸: 하나라도 빠졌으면 모두 선택, 다 골라져 있으면 모두 해제
                    Invoke(f, "dgvPrinters_CellClick", grid, new DataGridViewCellEventArgs(0, 0));
                    Assert.Equal("False,True", ticks());
                    Assert.StartsWith("선택된 프린터: 1개", F<Label>(f, "lblSelectedInfo").Text);
                    // With any row unticked, a header click ticks all; with all ticked, it unticks
                    // all; the third click leaves both ticked so the upload includes both
                    // printers.
                    Invoke(f, "dgvPrinters_ColumnHeaderMouseClick", grid, header);
                    Assert.Equal("True,True", ticks());
                    Invoke(f, "dgvPrinters_ColumnHeaderMouseClick", grid, header);
                    Assert.Equal("False,False", ticks());
                    Invoke(f, "dgvPrinters_ColumnHeaderMouseClick", grid, header);
                });

                ui.OnModal = g =>
                {
                    switch (g.Text)
                    {
                        // Upload takes the temporary-share path and download takes the enter-code
                        // path; both code dialogs receive the same code.
                        case "설정 공유 방식 선택": return Click(g, "임시 공유");
                        case "설정 다운로드 방식 선택": return Click(g, "코드 입력");
                        case "설정 코드 지정":
                        case "설정 코드 입력":
                            g.Controls.OfType<TextBox>().Single().Text = code;
                            return Click(g, "확인");
                        default: return false;
                    }
                };
                // Printer names captured before upload, to compare after download in the same
                // order.
                var names = ui.Call(() => Configs(f).Values.Select(c => c.PrinterName).ToList());
                ui.Do(() => F<Button>(f, "btnUploadConfig").PerformClick());
                // Upload is finished when its button is enabled again and the completion message
                // has been seen.
                ui.WaitFor(() => F<Button>(f, "btnUploadConfig").Enabled && ui.SawText("설정 업로드 완료"));
                Assert.True(ui.SawText("설정 코드: " + code));

                // 지우기: 고른 줄 하나 → 비우기(예)
                ui.Do(() =>
                {
                    grid.ClearSelection();
                    grid.Rows[0].Selected = true;
                    // Row 0 (.11) is selected, so deleting it leaves .12 as the only row.
                    F<Button>(f, "btnDeleteSelected").PerformClick();
                    Assert.Equal("127.42.0.12", Cell(f, 0, "colIP"));
                    Assert.Equal("검색된 프린터 (1대)", F<Label>(f, "lblPrinterListTitle").Text);
                    // Clear All empties both the grid and the config dictionary; the dialog answer
                    // is left to ServerUi's handling.
                    F<Button>(f, "btnClearAll").PerformClick();
                    Assert.Equal(0, grid.Rows.Count);
                    Assert.Empty(Configs(f));
                });

                // 코드로 불러오기 → 두 대가 '설정 완료'로 돌아온다
                ui.Do(() => F<Button>(f, "btnDownloadConfig").PerformClick());
                // The download brings both printers back from the code, marked as shared and
                // finished.
                ui.WaitFor(() => F<Button>(f, "btnDownloadConfig").Enabled && ui.SawText("설정 다운로드 완료"));
                ui.Do(() =>
                {
                    Assert.Equal(new[] { "127.42.0.11|WF-C5890|설정 공유|완료", "127.42.0.12|D330|설정 공유|완료" },
                        Enumerable.Range(0, grid.Rows.Count).Select(i => Cell(f, i, "colIP") + "|" + Cell(f, i, "colModel") + "|" + Cell(f, i, "colStatus") + "|" + Cell(f, i, "colConfigStatus")));
                    Assert.Equal(names, Configs(f).Values.Select(c => c.PrinterName));
                    f.Close();
                });
            }
        }

        [Fact]
        public void Dialogs_AreDisposedWhenClosed_SoLaterCollectionRaisesNothing()
        {
            var errors = new List<object>();
            // Records unhandled exceptions from any thread, including the finalizer thread, until
            // the handler is removed in finally.
            UnhandledExceptionEventHandler record = (s, e) => { lock (errors) errors.Add(e.ExceptionObject); };
            AppDomain.CurrentDomain.UnhandledException += record;
            try
            {
                var shown = new List<Form>();
                using (var ui = new ServerUi()) using (new CloseAll(ui))
                {
                    var f = Open(ui);
                    AddByIp(ui, f, "11");
                    // 안내 창, 올리기·내려받기 방식(서버 저장 → 회사 설정 저장, 임시 공유 → 코드 지정, 회사 정보로 검색, 코드 입력) — 모두 그냥 닫는다
                    string pick = null;
                    // Every dialog is recorded; the method-choice dialogs click the current pick,
                    // and every other dialog returns false.
                    ui.OnModal = g => { shown.Add(g); return g.Text.EndsWith("방식 선택") && Click(g, pick); };
                    ui.Do(() =>
                    {
                        // The private ShowGuidePopup is called directly to open the first-run
                        // guide.
                        Invoke(f, "ShowGuidePopup");
                        // pick changes before each click, so two uploads and two downloads each go
                        // down a different path.
                        foreach (var p in new[] { "서버 저장", "임시 공유" }) { pick = p; F<Button>(f, "btnUploadConfig").PerformClick(); }
                        foreach (var p in new[] { "회사 정보로 검색", "코드 입력" }) { pick = p; F<Button>(f, "btnDownloadConfig").PerformClick(); }
                        // The expected order pairs each method-choice dialog with the follow-up
                        // dialog its pick opens.
                        Assert.Equal(new[] { "처음 사용하시나요?", "설정 공유 방식 선택", "회사 설정 저장", "설정 공유 방식 선택", "설정 코드 지정",
                            "설정 다운로드 방식 선택", "회사 설정 검색", "설정 다운로드 방식 선택", "설정 코드 입력" }, shown.Select(d => d.Text));
                        // Every dialog must already be disposed once it closes.
                        Assert.All(shown, d => Assert.True(d.IsDisposed, d.Text + " 창이 닫힌 뒤 치워지지 않음"));
                        f.Close();
                    });
                }
                // 치우지 않은 창은 나중에 종료자 스레드가 치우다 처리 못한 오류로 프로그램을 끝낸다
                shown.Clear();
                // Two rounds of collection and finalization give finalizers of any undisposed
                // dialog the chance to run and raise.
                for (int i = 0; i < 2; i++) { GC.Collect(); GC.WaitForPendingFinalizers(); }
                Assert.Empty(errors);
            }
            finally { AppDomain.CurrentDomain.UnhandledException -= record; }
        }

        [Fact]
        public void TrayCheckShortcut_ReportsBinsMediaAndSizesOfInstalledQueues()
        {
            // 이 PC 에 깔린 큐가 이것 하나뿐인 인쇄 시스템(대역 상태를 따로 둔다)
            string state = State;
            // PAI_STATE points at a fresh sub-folder so the print system holds only the queue
            // planted next; it is restored in finally.
            Environment.SetEnvironmentVariable("PAI_STATE", Path.Combine(state, "adv-tray-" + Guid.NewGuid().ToString("N").Substring(0, 6)));
            try
            {
                OldQueue("용지함 점검 큐", "PAI Tray Laser", "127.42.0.11");
                using (var ui = new ServerUi()) using (new CloseAll(ui))
                {
                    var f = Open(ui);
                    ui.Do(() =>
                    {
                        // Ctrl+Shift+T goes through the private ProcessCmdKey, which must return
                        // true to show the key was handled.
                        var args = new object[] { new Message(), Keys.Control | Keys.Shift | Keys.T };
                        Assert.True((bool)typeof(MainForm).GetMethod("ProcessCmdKey", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(f, args));
                    });
                    // Up to 60 s for the tray check to finish, and exactly one result must have
                    // been sent.
                    ui.WaitFor(() => ui.SawText("용지함 점검을 마쳤습니다"), 60000);
                    Assert.True(ui.SawText("결과 1건을 서버로 보냈습니다."));
                    ui.Do(() => f.Close());
                }
            }
            finally { Environment.SetEnvironmentVariable("PAI_STATE", state); }

            // 서버 대역이 받아 둔 보고
            var report = File.ReadLines(Path.Combine(state, "server", "errors.jsonl")).Select(Newtonsoft.Json.Linq.JObject.Parse)
                .Last(j => (string)j["ErrorCode"] == TrayCheck.Code);
            // The newest report carrying TrayCheck.Code is read from the original root's server
            // log, taken from the saved state path.
            Assert.Equal(("127.42.0.11", "PAI Tray Laser"), ((string)report["PrinterIp"], (string)report["Model"]));
            // The counts must be positive with no leading zero, so a report of zero bins, media
            // types or sizes fails the match.
            Assert.Matches("드라이버 용지함 [1-9][0-9]*개, 2단 있음 · 큐 용지함 점검 큐", (string)report["ErrorMessage"]);
            Assert.Matches("② 종이 종류 [1-9][0-9]*개 · 용지 크기 [1-9][0-9]*개", (string)report["LogTail"]);
        }
    }
}
