/*
 * Drives the start wizard through its real buttons and private fields on the shared UI thread that
 * ServerUi owns. Each test builds a WizardForm with Scan, selects cards with Choose, and polls
 * panel visibility or label text with WaitFor. Modal dialogs are answered through ui.OnModal,
 * which must be set before the click that raises them. The "Server" collection runs these tests
 * one at a time. One test stops and restarts the server with shell scripts, and another writes an
 * install record through DrvApiClient before scanning.
 */
#pragma warning disable xUnit1031 // 폼·클라이언트는 .Result 로 기다리는 쪽이라 시험도 그렇게 부른다
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using PrinterAutoInstaller.Api;
using PrinterAutoInstaller.Forms;
using PrinterAutoInstaller.Installer;
using PrinterAutoInstaller.Models;
using PrinterAutoInstaller.Utils;
using Xunit;
using static PrinterAutoInstaller.Tests.ServerUi;

namespace PrinterAutoInstaller.Tests
{
    // 시작 창(WizardForm)의 일을 그 단추와 손잡이로 돌린다 — 대역 프린터(127.42.0.11~14)·서버·인쇄 시스템 상대.
    [Collection("Server")]
    public class WizardTests
    {
        const string Sindoh = "127.42.0.12", Kyocera = "127.42.0.13";

        // 시작 → [간편 설치 시작] → 고르기 화면
        static WizardForm Scan(ServerUi ui)
        {
            // The form is created and shown inside Call so its handle belongs to the UI thread;
            // every later read or click also goes through ui.
            var w = ui.Call(() => { var f = new WizardForm(); f.Show(); return f; });
            ui.Do(() => F<Button>(w, "_btnStart").PerformClick());
            // Allows 60 s instead of WaitFor's 20 s default; on timeout WaitFor throws with the
            // titles of every modal seen so far.
            ui.WaitFor(() => F<Panel>(w, "_pnlSelect").Visible, 60000);
            return w;
        }

        // 고른 것을 다 풀고(모두 해제) 이 주소의 카드만 누른다. 기록 없는 프린터는 확인 창이 뜬다(OnModal).
        static void Choose(ServerUi ui, WizardForm w, params string[] ips) => ui.Do(() =>
        {
            // The toggle button is clicked only when at least one card is selected, so here it is
            // used to clear the selection before the wanted cards are toggled.
            if (F<Dictionary<string, bool>>(w, "_selected").Values.Any(v => v)) F<Button>(w, "_btnToggleAll").PerformClick();
            // ToggleCard is private and is reached by reflection. A dialog raised here runs its
            // own message loop, which keeps the 100 ms sweep timer firing, so OnModal answers it
            // before Do returns.
            foreach (var ip in ips) Invoke(w, "ToggleCard", ip);
        });

        /// <summary>
        /// Returns false for any other form, so Sweep falls back to DialogResult.Yes; for the
        /// unmanaged-printer dialog it ticks the confirmation, clicks select and returns true so
        /// Sweep leaves that form alone.
        /// </summary>
        static bool ConfirmUnmanaged(Form f)
        {
            if (!(f is UnmanagedPrinterDialog d)) return false;
            d.Confirm.Checked = true;
            d.BtnSelect.PerformClick();
            return true;
        }

        static string Text(ServerUi ui, WizardForm w, string label) => ui.Call(() => F<Label>(w, label).Text);

        /// <summary>
        /// Recursive walk yielding every descendant, each parent before its children, so card
        /// captions nested inside panels can be matched.
        /// </summary>
        static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));

        static void ServerStandIn(string script)
        {
            // Resolves four directories above the test assembly's folder; the script path is built
            // from there.
            string root = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(WizardTests).Assembly.Location), "../../../.."));
            var p = Process.Start(new ProcessStartInfo("bash", Path.Combine(root, "stubs/server", script)) { UseShellExecute = false });
            // After 30 s the wait gives up; if bash is still running, reading ExitCode then throws
            // InvalidOperationException.
            p.WaitForExit(30000);
            Assert.Equal(0, p.ExitCode);
        }

        [Fact]
        public void Scan_ConfirmsUnmanaged_NoDriverModelIsNotReady_AndOpensAdvanced()
        {
            using (var ui = new ServerUi())
            {
                var w = Scan(ui);
                // 대역 셋(11~13)이 보이고 631 만 연 .14 는 없다; Mono 에서 USB 는 없다.
                Assert.Equal(new[] { "127.42.0.11", Sindoh, Kyocera }, ui.Call(() => F<List<PrinterInfo>>(w, "_found").Select(p => p.Key).OrderBy(x => x)));
                Assert.Equal("프린터를 3대 찾았습니다", Text(ui, w, "_lblSelTitle"));

                // Kyocera 는 설치 기록이 없어 흐리고 안 골라져 있다: 확인 창에서 [고르지 않기] → 그대로, 확인하고 고르면 골라진다.
                Assert.False(ui.Call(() => F<Dictionary<string, bool>>(w, "_selected")[Kyocera]));
                // Collects the title of each modal answered in both rounds below.
                var asked = new List<string>();
                // First throws if the dialog has no button with that text; the true result stops
                // Sweep from also setting DialogResult.
                ui.OnModal = f => { asked.Add(f.Text); f.Controls.OfType<Button>().First(b => b.Text == "고르지 않기").PerformClick(); return true; };
                Choose(ui, w, Kyocera);
                Assert.False(ui.Call(() => F<Dictionary<string, bool>>(w, "_selected")[Kyocera]));
                ui.OnModal = f => { asked.Add(f.Text); return ConfirmUnmanaged(f); };
                Choose(ui, w, Kyocera);
                // Two equal entries show the dialog appeared on each of the two clicks.
                Assert.Equal(new[] { "설치 기록 없는 프린터", "설치 기록 없는 프린터" }, asked);
                Assert.True(ui.Call(() => F<Dictionary<string, bool>>(w, "_selected")[Kyocera]));
                Assert.Contains(ui.Call(() => All(F<Panel>(w, "_pnlCards")).Select(c => c.Text).ToList()), t => t == "기록 없음 · 확인함  ·  " + Kyocera);
                Assert.Equal("선택한 1대 설치 시작", ui.Call(() => F<Button>(w, "_btnInstall").Text));

                // 서버에 드라이버가 없는 모델만 고르면 설치하지 않고 '준비 중' 안내 → [처음으로]
                ui.Do(() => F<Button>(w, "_btnInstall").PerformClick());
                ui.WaitFor(() => F<Panel>(w, "_pnlNotFound").Visible);
                Assert.Equal("이 프린터는 아직 준비가 되어 있지 않습니다", Text(ui, w, "_lblNfTitle"));
                Assert.Contains("Kyocera ECOSYS P2040dn", Text(ui, w, "_lblNfBoxBody"));
                ui.Do(() => F<Button>(w, "_btnNfAction").PerformClick());
                Assert.True(ui.Call(() => F<Panel>(w, "_pnlStart").Visible));

                // 상세 설정(MainForm)을 열면 마법사는 숨고, MainForm 이 서버에 붙는다; 닫으면 마법사도 닫힌다.
                ui.Do(() => F<Panel>(w, "_pnlStart").Controls.OfType<Button>().First(b => b.Text.StartsWith("상세 설정")).PerformClick());
                // Single throws unless exactly one MainForm is open.
                var main = ui.Call(() => Application.OpenForms.OfType<MainForm>().Single());
                Assert.False(ui.Call(() => w.Visible));
                ui.WaitFor(() => F<ToolStripStatusLabel>(main, "tsslServer").Text.EndsWith("연결됨"));
                ui.Do(() => main.Close());
                // Closing MainForm must also dispose the hidden wizard, otherwise this wait times
                // out after 20 s.
                ui.WaitFor(() => w.IsDisposed);
            }
        }

        [Fact]
        public void InstallFailsWhileServerIsDown_RetryInstalls_AndTestPrintIsConfirmedByPageCounter()
        {
            using (var ui = new ServerUi())
            {
                var w = Scan(ui);
                // Set before Choose because Kyocera has no install record and raises the
                // confirmation dialog.
                ui.OnModal = ConfirmUnmanaged;
                Choose(ui, w, Sindoh, Kyocera);
                // 드라이버 없는 Kyocera 는 건너뛴다고 알린다 — 그 알림이 떠 있는 사이에 서버가 멈춘다.
                ui.OnModal = f =>
                {
                    // Returning false lets Sweep close the skip notice with Yes, so the install
                    // then continues against a stopped server.
                    if (f.Text == "일부 프린터 건너뜀") ServerStandIn("down.sh");
                    return false;
                };
                // The finally runs up.sh even if the wait times out, so later tests in the
                // collection find the server running.
                try
                {
                    ui.Do(() => F<Button>(w, "_btnInstall").PerformClick());
                    // Requires the form to be enabled again as well as the done panel being
                    // visible.
                    ui.WaitFor(() => F<Panel>(w, "_pnlDone").Visible && w.Enabled, 120000);
                }
                finally { ServerStandIn("up.sh"); }
                Assert.True(ui.SawText("일부 프린터 건너뜀"));
                Assert.Equal("프린터를 설치하지 못했습니다", Text(ui, w, "_lblDoneTitle"));
                Assert.Matches("^✗  .+  —  설치하지 못함\n", Text(ui, w, "_lblDoneBody"));

                // [다시 시도] 는 같은 설정으로 다시 설치한다 → 완료 → [시험 인쇄 해 보기]: 프린터의 인쇄 매수가 늘어난 것으로 확인
                Assert.Equal("다시 시도", ui.Call(() => F<Button>(w, "_btnDoneMain").Text));
                ui.Do(() => F<Button>(w, "_btnDoneMain").PerformClick());
                ui.WaitFor(() => w.Enabled && Text(ui, w, "_lblDoneTitle") == "설치가 끝났습니다", 120000);
                Assert.Contains("프린터를 이제 쓸 수 있습니다", Text(ui, w, "_lblDoneBody"));
                ui.Do(() => F<Button>(w, "_btnDoneMain").PerformClick());
                // Waits up to 90 s until the note no longer shows the sending text, then expects
                // the page-counter confirmation.
                ui.WaitFor(() => !Text(ui, w, "_lblDoneNote").StartsWith("시험 인쇄를 보내고"), 90000);
                Assert.Equal("✓ 프린터에서 실제로 인쇄된 것을 확인했습니다.", Text(ui, w, "_lblDoneNote"));
                ui.Do(() => w.Close());
            }
        }

        [Fact]
        public void SecondRunReusesTheLastInstallsNameAndPurposeRows()
        {
            // 지난번 설치(상세 화면에서 이름을 짓고 용도 프린터를 붙인 것)가 서버의 설치 기록에 있다.
            var last = new PrinterConfig
            {
                IP = Sindoh, Manufacturer = "Sindoh", Model = "D330", SerialNumber = "SD33000112", MacAddress = "001599420012",
                PrinterName = "2층 프린터", InstallColor = true, InstallBW = true,
                Purposes = new List<PurposePrinter> { PurposePrinter.QuickAdd("양식지", "laser_color") },
            };
            // The install record is written with .Result before the scan, so the wizard finds it
            // when it loads the cards.
            Assert.True(new DrvApiClient().SendInstallLog(last, "laser", true).Result);
            using (var ui = new ServerUi())
            {
                var w = Scan(ui);
                Assert.True(ui.Call(() => F<Dictionary<string, bool>>(w, "_selected")[Sindoh]));
                Assert.Contains(ui.Call(() => All(F<Panel>(w, "_pnlCards")).Select(c => c.Text).ToList()), t => t == "지난번 그대로  ·  " + Sindoh);
                Choose(ui, w, Sindoh);
                ui.Do(() => F<Button>(w, "_btnInstall").PerformClick());
                ui.WaitFor(() => F<Panel>(w, "_pnlDone").Visible && w.Enabled, 120000);
                Assert.Equal("설치가 끝났습니다", Text(ui, w, "_lblDoneTitle"));
                Assert.StartsWith("2층 프린터 프린터를 이제 쓸 수 있습니다.", Text(ui, w, "_lblDoneBody"));
                ui.Do(() => w.Close());
            }
            // Runs after the form is closed; the expected name is PrinterName, an underscore, then
            // the purpose name.
            Assert.True(new PrinterManager().PrinterExists("2층 프린터_양식지"));
        }

        [Fact]
        public void PreviewModesDrawEveryScreenToPng()
        {
            // A fresh folder under PAI_STATE, or the temp path when that is unset, keeps file
            // counts from mixing with earlier runs.
            string dir = Path.Combine(Environment.GetEnvironmentVariable("PAI_STATE") ?? Path.GetTempPath(), "preview-" + Guid.NewGuid().ToString("N"));
            using (var ui = new ServerUi())
            {
                ui.Do(() => WizardForm.RenderPreviews(Path.Combine(dir, "ui")));
                ui.Do(() => WizardForm.RenderHandPreviews(Path.Combine(dir, "hand")));
            }
            var shots = Directory.GetFiles(Path.Combine(dir, "ui"), "*.png").Select(Path.GetFileName).ToList();
            var hands = Directory.GetFiles(Path.Combine(dir, "hand"), "*.png").Select(Path.GetFileName).ToList();
            // Counts only .png files directly in each folder.
            Assert.Equal(23, shots.Count);
            Assert.Contains("3d_기록없음_확인창.png", shots);
            Assert.Equal(14, hands.Count);   // 마법사 네 화면 × 100·125·150% + 상세 설정 두 단계
            Assert.Contains("상세설정_Install_100.png", hands);
            // 빈 그림이 아니다: 위 띠(어두운 머리)와 본문 바탕이 그려져 있다.
            using (var start = new Bitmap(Path.Combine(dir, "ui", "1_시작.png")))
            {
                Assert.Equal(new Size(640, 580), start.Size);
                // Pixel (5,5) must carry the header colour and (5,200) the window colour, which
                // rules out a blank image.
                Assert.Equal(UiTheme.Header.ToArgb(), start.GetPixel(5, 5).ToArgb());
                Assert.Equal(UiTheme.Window.ToArgb(), start.GetPixel(5, 200).ToArgb());
            }
        }
    }
}
