/*
 * UI tests that open the configuration save, search and label forms through ServerUi, fill named
 * controls, click buttons and answer modal dialogs through an OnModal callback. Each test then
 * checks both what the forms showed and what the server holds afterwards. The class also supplies
 * the Digits and Printers helpers and the management code that ServerApiTests uses, and it shares
 * the Server collection with those tests so the two never run at the same time.
 */
#pragma warning disable xUnit1031 // 폼·클라이언트는 .Result 로 기다리는 쪽이라 시험도 그렇게 부른다
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Windows.Forms;
using PrinterAutoInstaller.Api;
using PrinterAutoInstaller.Forms;
using PrinterAutoInstaller.Models;
using Xunit;
using static PrinterAutoInstaller.Tests.ServerUi;

namespace PrinterAutoInstaller.Tests
{
    // 회사 설정 저장·라벨·검색·삭제를 폼의 컨트롤로 돌린다(제조사 서버 대역 상대).
    [Collection("Server")]
    public class ServerFormsTests
    {
        internal const string MgmtCode = "01012345678";   // 대역 서버에 심어 둔 관리 코드
        private static readonly Random Rng = new Random();
        /// <summary>
        /// Returns n random decimal digits as a string, leading zeros allowed; random names and
        /// numbers keep runs apart because the server keeps records between runs.
        /// </summary>
        internal static string Digits(int n) => string.Concat(Enumerable.Range(0, n).Select(_ => Rng.Next(10)));

        /// <summary>
        /// Builds one config per address: an address ending in .11 gets the first maker and model,
        /// any other gets the second; the name is model plus last octet, and each config carries
        /// one quick-added purpose whose suffix later tests expect to come back.
        /// </summary>
        internal static List<PrinterConfig> Printers(params string[] ips) => ips.Select(ip => new PrinterConfig
        {
            IP = ip, Manufacturer = ip.EndsWith(".11") ? "EPSON" : "Sindoh", Model = ip.EndsWith(".11") ? "WF-C5890" : "D330",
            PrinterName = (ip.EndsWith(".11") ? "WF-C5890_" : "D330_") + ip.Split('.').Last(),
            Purposes = new List<PurposePrinter> { PurposePrinter.QuickAdd("라벨", "laser_color") }
        }).ToList();

        // 저장 창: 입력 → 저장 버튼 → (중복이면 onDup 이 고름) → 저장 완료 → 라벨 창(onLabels 가 봄)
        private static void Save(ServerUi ui, List<PrinterConfig> cfgs, string code, string company, string biz, string phone,
                                 Func<Form, bool> onDialog)
        {
            // Each save uses a fresh client and form, and OnModal is set before any click so the
            // first dialog is already covered.
            var api = new DrvApiClient();
            var form = ui.Call(() => { var f = new ConfigSaveForm(api, cfgs); f.Show(); return f; });
            ui.OnModal = onDialog;
            // A null code skips verification and saves without a management code.
            if (code != null)
            {
                ui.Do(() => { F<TextBox>(form, "txtMgmtCode").Text = code; F<Button>(form, "btnVerifyCode").PerformClick(); });
                // The status must read confirmed before the save is clicked, otherwise the save
                // could run ahead of the check.
                ui.WaitFor(() => F<Label>(form, "lblMgmtStatus").Text == "확인됨");
            }
            ui.Do(() =>
            {
                F<TextBox>(form, "txtCompanyName").Text = company;
                F<TextBox>(form, "txtBizNumber").Text = biz;
                F<TextBox>(form, "txtPhone").Text = phone;
                F<Button>(form, "btnSave").PerformClick();
            });
            // 저장 단추는 일이 끝나면(저장·취소·실패) 다시 켜진다.
            ui.WaitFor(() => form.DialogResult == DialogResult.OK || F<Button>(form, "btnSave").Enabled);
        }

        [Fact]
        public void SaveWithMgmtCode_ShowsLabelSheet_AndReplacesTheDuplicate()
        {
            // biz is ten digits starting with 5.
            string company = "시험상사" + Digits(6), biz = "5" + Digits(9);
            var api = new DrvApiClient();
            using (var ui = new ServerUi())
            {
                // 틀린 관리 코드는 거절된다.
                var probe = ui.Call(() => { var f = new ConfigSaveForm(api, Printers("127.42.0.11")); f.Show(); return f; });
                ui.Do(() => { F<TextBox>(probe, "txtMgmtCode").Text = "01000000000"; F<Button>(probe, "btnVerifyCode").PerformClick(); });
                // A wrong code must show the failure message and set the status label to failure.
                ui.WaitFor(() => ui.SawText("확인 실패"));
                Assert.Equal("실패", ui.Call(() => F<Label>(probe, "lblMgmtStatus").Text));
                ui.Do(() => probe.Close());

                // 저장 → 라벨 창: 줄마다 /i/<토큰> 주소, 복사 단추가 클립보드에 넣는다.
                List<string> urls = null; string title = null, clip = null;
                // The callback handles only the label sheet and returns false for any other
                // dialog.
                Save(ui, Printers("127.42.0.11", "127.42.0.12"), MgmtCode, company, biz, "02-555-" + Digits(4), f =>
                {
                    if (!(f is LabelResultForm lf)) return false;
                    var grid = F<DataGridView>(lf, "gridLabels");
                    // Column 3 holds each row's URL.
                    urls = grid.Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells[3].Value).ToList();
                    // Clicks the copy cell in row 1, so the clipboard must hold the second URL and
                    // the title must show the copied state.
                    Invoke(lf, "gridLabels_CellContentClick", grid, new DataGridViewCellEventArgs(F<DataGridViewButtonColumn>(lf, "colCopy").Index, 1));
                    title = lf.Text;
                    clip = Clipboard.GetText();
                    lf.Close();
                    return true;
                });
                Assert.True(ui.SawText("저장 완료"));
                Assert.Equal(2, urls.Count);
                // Each URL is the server root, /i/ and a six-character lower-case alphanumeric
                // token.
                Assert.All(urls, u => Assert.Matches("^" + api.ServerRootUrl + "/i/[a-z0-9]{6}$", u));
                Assert.Contains("복사됨", title);
                Assert.Equal(urls[1], clip);
                // Fetching the first URL must return a page that contains the company name.
                using (var http = new HttpClient())
                    Assert.Contains(company, http.GetStringAsync(urls[0]).Result);

                // 같은 회사를 다시 저장 → 중복 검색이 찾고, '교체'를 고르면 기존 것이 바뀐다.
                bool dupShown = false;
                // Saving the same company and business number again must raise the duplicate
                // dialog; choosing replace makes the server keep only the new single-printer set.
                Save(ui, Printers("127.42.0.12"), MgmtCode, company, biz, "", f =>
                {
                    if (f.Text == "중복 설정 발견")
                    {
                        dupShown = true;
                        f.Controls.OfType<Button>().First(b => b.Text.StartsWith("교체")).PerformClick();
                        return true;
                    }
                    if (f is LabelResultForm) { f.Close(); return true; }
                    return false;
                });
                Assert.True(dupShown);
            }
            // After the replacement, a search with the management code finds one record holding
            // only the .12 printer.
            var found = api.SearchConfig(company, MgmtCode).Result.Results;
            Assert.Single(found);
            Assert.Equal(1, found[0].PrinterCount);
            Assert.Equal("127.42.0.12", found[0].Printers[0].IP);
        }

        [Fact]
        public void SearchByCompanyBizNumberOrPhone_LoadsAndDeletes()
        {
            // The phone is stored with dashes, while the later search uses digits only.
            string company = "검색상사" + Digits(6), biz = "6" + Digits(9), phone = "031-7" + Digits(2) + "-" + Digits(4);
            var api = new DrvApiClient();
            // The record is saved directly through the API, so this test exercises only the search
            // form.
            Assert.True(api.SaveConfig(company, biz, phone, Printers("127.42.0.11", "127.42.0.12"), null).Result.Success);

            using (var ui = new ServerUi())
            {
                ConfigSearchForm form = null;
                // Each search opens a new form, types the query, waits for the search button to be
                // enabled again and returns the row count; the form stays open for the caller to
                // use or close.
                Func<string, int> search = q =>
                {
                    form = ui.Call(() => { var f = new ConfigSearchForm(api); f.Show(); return f; });
                    ui.Do(() => { F<TextBox>(form, "txtSearch").Text = q; F<Button>(form, "btnSearch").PerformClick(); });
                    ui.WaitFor(() => F<Button>(form, "btnSearch").Enabled);
                    return ui.Call(() => F<DataGridView>(form, "dgvResults").Rows.Count);
                };
                // 전화번호는 숫자만 맞으면 찾는다(저장: 031-7xx-xxxx, 검색: 숫자만).
                Assert.Equal(1, search(new string(phone.Where(char.IsDigit).ToArray())));
                ui.Do(() => form.Close());
                Assert.Equal(1, search(biz));
                ui.Do(() => form.Close());
                Assert.Equal(1, search(company));

                // 불러오기: 고른 줄의 프린터가 돌아온다.
                ui.Do(() => { F<DataGridView>(form, "dgvResults").Rows[0].Selected = true; F<Button>(form, "btnApply").PerformClick(); });
                // Apply must end with OK and expose the company name and the printers, purposes
                // included.
                Assert.Equal(DialogResult.OK, form.DialogResult);
                Assert.Equal(company, form.SelectedCompanyName);
                var loaded = form.SelectedPrinters.Select(p => p.ToPrinterConfig()).ToList();
                Assert.Equal(new[] { "127.42.0.11", "127.42.0.12" }, loaded.Select(c => c.IP));
                Assert.Equal("라벨", loaded[0].Purposes.Single().Suffix);

                // 삭제: 확인(예) → 삭제 완료, 서버에서도 사라진다.
                search(company);
                ui.Do(() => { F<DataGridView>(form, "dgvResults").Rows[0].Selected = true; F<Button>(form, "btnDelete").PerformClick(); });
                ui.WaitFor(() => ui.SawText("삭제 완료"));
                // The deleted row leaves the grid, and the later server search without a
                // management code finds nothing.
                Assert.Equal(0, ui.Call(() => F<DataGridView>(form, "dgvResults").Rows.Count));
                ui.Do(() => form.Close());
            }
            Assert.Empty(api.SearchConfig(company, null).Result.Results);
        }

        [Fact]
        public void DuplicateFoundByPhoneDigits_AsksWhichNameAndCancelLeavesItAlone()
        {
            // 다른 이름·사업자번호 없이, 같은 전화(숫자만 같음)로 저장하면 중복으로 잡고 이름을 묻는다.
            string company = "전화상사" + Digits(6), digits = "0319" + Digits(6);
            var api = new DrvApiClient();
            // The ten digits are saved as groups of three, three and four, while the new save
            // passes them bare, so only a digit comparison can link the two.
            Assert.True(api.SaveConfig(company, "", digits.Substring(0, 3) + "-" + digits.Substring(3, 3) + "-" + digits.Substring(6),
                Printers("127.42.0.11"), null).Result.Success);
            var asked = new List<string>();
            using (var ui = new ServerUi())
            {
                // The new save uses a different name, no business number and no management code.
                Save(ui, Printers("127.42.0.12"), null, company + "지점", "", digits, f =>
                {
                    asked.Add(f.Text);
                    // Replace is chosen first and the company-name choice is then cancelled; the
                    // dialog order and the untouched .11 record show that cancelling there
                    // abandons the replacement.
                    if (f.Text == "중복 설정 발견") { f.Controls.OfType<Button>().First(b => b.Text.StartsWith("교체")).PerformClick(); return true; }
                    if (f.Text == "회사명 선택") { f.Controls.OfType<Button>().First(b => b.Text == "취소").PerformClick(); return true; }
                    return false;
                });
            }
            Assert.Equal(new[] { "중복 설정 발견", "회사명 선택" }, asked);
            var still = api.SearchConfig(company, null).Result.Results;
            Assert.Equal("127.42.0.11", still.Single().Printers.Single().IP);
        }

        [Fact]
        public void LabelSheetPrintPreviewDrawsEveryLabel()
        {
            // Two labels with fixed tokens; this test makes no server calls.
            var labels = new List<LabelInfo>
            {
                new LabelInfo { Code = "A1", Token = "abc123", IP = "127.42.0.11", Manufacturer = "EPSON", Model = "WF-C5890" },
                new LabelInfo { Code = "A2", Token = "def456", IP = "127.42.0.12", Manufacturer = "Sindoh", Model = "D330" },
            };
            using (var ui = new ServerUi())
            {
                int drawn = -1;
                // The preview is modal, so its progress is watched from a timer started inside the
                // callback.
                ui.OnModal = f =>
                {
                    if (!(f is PrintPreviewDialog pv)) return false;
                    // 미리보기가 쪽을 다 그리면(라벨 줄 커서가 끝까지 가면) 닫는다
                    var t = new Timer { Interval = 200 };
                    int ticks = 0;
                    t.Tick += (s, e) =>
                    {
                        var lf = Application.OpenForms.OfType<LabelResultForm>().First();
                        // _printRowIndex advances as labels are drawn; reaching the label count
                        // means every label made it onto the preview pages.
                        drawn = F<int>(lf, "_printRowIndex");
                        // After 100 ticks of 200 ms, about 20 seconds, the preview is closed
                        // anyway so the test cannot hang; drawn then holds a partial count and the
                        // assertion fails.
                        if (drawn == labels.Count || ++ticks > 100) { t.Stop(); pv.Close(); }
                    };
                    t.Start();
                    return true;
                };
                var form = ui.Call(() => { var lf = new LabelResultForm("라벨상사", labels, "http://127.0.0.1:5080"); lf.Show(); return lf; });
                ui.Do(() => F<Button>(form, "btnPrint").PerformClick());
                // drawn is read after the print click returns, so it holds the value from the last
                // timer tick.
                Assert.Equal(labels.Count, drawn);
                ui.Do(() => form.Close());
            }
        }
    }
}
