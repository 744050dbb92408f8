/*
 * Collects a company name, an optional business number, a phone number and an optional mgmt code,
 * then saves the printer configurations passed to the constructor to the server through
 * DrvApiClient and requests printer labels for them. Three TextChanged handlers reformat each
 * field as it is typed, and all three share one reentrancy flag. A non-empty mgmt code must be
 * checked with the verify button before saving, and any later edit to that field clears the
 * verified state. Saving first searches for existing entries that match the name, business number
 * or phone, and lets the user replace them, merge with them or cancel. It then calls SaveConfig
 * and, on success, CreateAndShowLabels, after which the form closes with DialogResult.OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using PrinterAutoInstaller.Api;
using PrinterAutoInstaller.Models;
using PrinterAutoInstaller.Utils;

namespace PrinterAutoInstaller.Forms
{
    /// <summary>
    /// Modal dialog that owns the whole save flow: input formatting, mgmt code verification, the
    /// duplicate search, the replace or merge choice, the save request and label creation.
    /// </summary>
    public class ConfigSaveForm : Form
    {
        /// <summary>
        /// Client used for every server call here: verify, search, delete, save and label batch
        /// creation. Its ServerRootUrl is also passed on to the label result form.
        /// </summary>
        private readonly DrvApiClient _apiClient;
        /// <summary>
        /// Printer configurations to be saved, kept as the list reference passed by the caller. It
        /// is the base list for both the plain save and the merged save, and its Count is shown in
        /// the info label.
        /// </summary>
        private readonly List<PrinterConfig> _configs;

        /// <summary>
        /// Wires the formatting handlers and a Return-key chain that goes company name, then
        /// business number, then phone, then save. Return in the mgmt code box triggers
        /// verification instead.
        /// </summary>
        public ConfigSaveForm(DrvApiClient apiClient, List<PrinterConfig> configs)
        {
            InitializeComponent();
            _apiClient = apiClient;
            _configs = configs;
            // The info text shows the printer count. It is restored to this same text each time
            // the save flow stops early, fails or is cancelled.
            lblInfo.Text = $"프린터 {configs.Count}대 설정을 서버에 영구 저장합니다.";

            txtBizNumber.TextChanged += txtBizNumber_TextChanged;
            txtPhone.TextChanged += txtPhone_TextChanged;
            txtMgmtCode.TextChanged += txtMgmtCode_TextChanged;
            txtMgmtCode.KeyDown += txtMgmtCode_KeyDown;
            // Setting SuppressKeyPress stops the Return key press from reaching the text box, and
            // focus moves to the next field instead.
            txtCompanyName.KeyDown += (s, ev) => { if (ev.KeyCode == Keys.Return) { ev.SuppressKeyPress = true; txtBizNumber.Focus(); } };
            txtBizNumber.KeyDown += (s, ev) => { if (ev.KeyCode == Keys.Return) { ev.SuppressKeyPress = true; txtPhone.Focus(); } };
            // Return in the last field calls PerformClick, so the save runs through the same
            // handler and the same validation as a mouse click.
            txtPhone.KeyDown += (s, ev) => { if (ev.KeyCode == Keys.Return) { ev.SuppressKeyPress = true; btnSave.PerformClick(); } };
        }

        private void txtMgmtCode_KeyDown(object sender, KeyEventArgs e)
        {
            // PerformClick routes Return through btnVerifyCode_Click, so the same format check and
            // the same button disabling apply.
            if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; btnVerifyCode.PerformClick(); }
        }

        /// <summary>
        /// Shared by all three TextChanged handlers. Assigning Text inside a handler raises
        /// TextChanged again, and this flag makes that nested call return at once. Because the flag
        /// is shared, a nested event from one field would also be ignored by the others while it is
        /// set.
        /// </summary>
        private bool _isFormatting;

        /// <summary>
        /// Keeps only digits, caps them at 10 and inserts dashes after the 3rd and 5th digits. For
        /// example, 1234 becomes 123-4, and 1234567890 becomes 123-45-67890. The result fits the
        /// box's MaxLength of 12.
        /// </summary>
        private void txtBizNumber_TextChanged(object sender, EventArgs e)
        {
            if (_isFormatting) return;
            _isFormatting = true;
            // Any non-digit is dropped here, including dashes the user types, so the dashes always
            // come from the formatting below.
            string raw = new string(txtBizNumber.Text.Where(char.IsDigit).ToArray());
            if (raw.Length > 10) raw = raw.Substring(0, 10);
            string formatted = "";
            if (raw.Length <= 3) formatted = raw;
            else if (raw.Length <= 5) formatted = raw.Substring(0, 3) + "-" + raw.Substring(3);
            else formatted = raw.Substring(0, 3) + "-" + raw.Substring(3, 2) + "-" + raw.Substring(5);
            txtBizNumber.Text = formatted;
            // Reassigning Text resets the caret, so it is put back at the end. An edit in the
            // middle of the text therefore leaves the caret at the end.
            txtBizNumber.SelectionStart = formatted.Length;
            _isFormatting = false;
        }

        /// <summary>
        /// Same digit-only pass as the business number, capped at 11 digits. The dash layout is
        /// left to FormatHelper.FormatPhoneInput.
        /// </summary>
        private void txtPhone_TextChanged(object sender, EventArgs e)
        {
            if (_isFormatting) return;
            _isFormatting = true;
            string raw = new string(txtPhone.Text.Where(char.IsDigit).ToArray());
            if (raw.Length > 11) raw = raw.Substring(0, 11);
            string formatted = FormatHelper.FormatPhoneInput(raw);
            txtPhone.Text = formatted;
            txtPhone.SelectionStart = formatted.Length;
            _isFormatting = false;
        }

        /// <summary>
        /// Formats the mgmt code like a mobile number, capped at 11 digits, which fits MaxLength 13
        /// with two dashes. It also drops any earlier verification, so the code sent on save is
        /// always the exact digits that passed verification.
        /// </summary>
        private void txtMgmtCode_TextChanged(object sender, EventArgs e)
        {
            if (_isFormatting) return;
            _isFormatting = true;
            string raw = new string(txtMgmtCode.Text.Where(char.IsDigit).ToArray());
            if (raw.Length > 11) raw = raw.Substring(0, 11);
            string formatted = FormatHelper.FormatMobilePhone(raw);
            txtMgmtCode.Text = formatted;
            txtMgmtCode.SelectionStart = formatted.Length;
            _isFormatting = false;
            // Runs only on the outer, non-nested call, because the nested call returned at the
            // guard above. A code that was verified and then edited therefore has to be verified
            // again before saving.
            _mgmtCodeVerified = false;
            _verifiedMgmtCode = null;
            lblMgmtStatus.Text = "";
            lblMgmtStatus.ForeColor = UiTheme.TextFaint;
        }

        /// <summary>
        /// True only after the server accepted the current mgmt code. btnSave_Click and
        /// CheckDuplicateCompany read it to decide whether to send _verifiedMgmtCode.
        /// </summary>
        private bool _mgmtCodeVerified;
        /// <summary>
        /// Digits-only form of the code that passed verification, and null whenever
        /// _mgmtCodeVerified is false.
        /// </summary>
        private string _verifiedMgmtCode;

        /// <summary>
        /// Checks the format locally before calling the server. The digits must number exactly 11
        /// and start with 010, so 010-1234-5678 passes as 01012345678. The button is disabled
        /// during the request, and the finally block always re-enables it.
        /// </summary>
        private async void btnVerifyCode_Click(object sender, EventArgs e)
        {
            string input = txtMgmtCode.Text.Trim();
            string digits = new string(input.Where(char.IsDigit).ToArray());
            // A failed format check returns before any server call and leaves the verification
            // fields unchanged. Any prior verification was already cleared by the TextChanged
            // handler when the text changed.
            if (digits.Length != 11 || !digits.StartsWith("010"))
            {
                lblMgmtStatus.Text = "형식 오류";
                lblMgmtStatus.ForeColor = UiTheme.Danger;
                MessageBox.Show("올바른 휴대폰 번호를 입력하세요.\n예: 010-1234-5678", "입력 오류", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                txtMgmtCode.Focus();
                return;
            }

            btnVerifyCode.Enabled = false;
            lblMgmtStatus.Text = "확인중...";
            lblMgmtStatus.ForeColor = UiTheme.TextFaint;
            try
            {
                // Only the digits are sent, never the dashed display text.
                var resp = await _apiClient.VerifyMgmtCode(digits);
                // A null response is treated the same as Success being false, and the server's
                // Message is shown when there is one.
                if (resp != null && resp.Success)
                {
                    _mgmtCodeVerified = true;
                    _verifiedMgmtCode = digits;
                    lblMgmtStatus.Text = "확인됨";
                    lblMgmtStatus.ForeColor = UiTheme.Ok;
                    // 확인 즉시 관리 코드 영역을 떠나 다음 입력(업체명)으로 이동
                    txtCompanyName.Focus();
                }
                else
                {
                    _mgmtCodeVerified = false;
                    _verifiedMgmtCode = null;
                    lblMgmtStatus.Text = "실패";
                    lblMgmtStatus.ForeColor = UiTheme.Danger;
                    MessageBox.Show(resp?.Message ?? "관리 코드 확인 실패", "확인 실패", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            catch (Exception ex)
            {
                // A network or server exception clears verification just like a rejected code, so
                // a save cannot go ahead on a stale verified flag.
                _mgmtCodeVerified = false;
                _verifiedMgmtCode = null;
                lblMgmtStatus.Text = "오류";
                lblMgmtStatus.ForeColor = UiTheme.Danger;
                Logger.Instance.Error("관리 코드 검증 오류", ex);
                MessageBox.Show("서버 연결 오류: " + ex.Message, "오류", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally { btnVerifyCode.Enabled = true; }
        }

        /// <summary>
        /// Validates the input, then runs the duplicate search, the optional name choice, the
        /// replace or merge step, the save and the label creation. The save button stays disabled
        /// from the first await until the finally block, including on every early return inside the
        /// try.
        /// </summary>
        private async void btnSave_Click(object sender, EventArgs e)
        {
            string companyName = txtCompanyName.Text.Trim();
            // Only dashes are removed here. Any other non-digit stays in the string and is
            // rejected by the 10-digit check below.
            string bizNumber = txtBizNumber.Text.Trim().Replace("-", "");
            string phone = txtPhone.Text.Trim();
            // Only the digit count is used, to tell an empty mgmt code field from a filled one.
            string mgmtCodeDigits = new string(txtMgmtCode.Text.Where(char.IsDigit).ToArray());

            if (string.IsNullOrEmpty(companyName))
            {
                MessageBox.Show("회사 상호를 입력하세요.", "입력 오류", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                txtCompanyName.Focus();
                return;
            }

            // An empty business number is allowed. A non-empty one must be exactly 10 digits, so
            // 123-45-6789 (9 digits) is rejected.
            if (!string.IsNullOrEmpty(bizNumber) && (bizNumber.Length != 10 || !bizNumber.All(char.IsDigit)))
            {
                MessageBox.Show("사업자번호는 10자리 숫자여야 합니다.\n예: 123-45-67890 또는 1234567890\n입력하지 않으려면 비워두세요.", "입력 오류", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                txtBizNumber.Focus();
                return;
            }

            // 관리 코드 검증
            if (mgmtCodeDigits.Length > 0 && !_mgmtCodeVerified)
            {
                MessageBox.Show("관리 코드를 입력하셨다면 '확인' 버튼을 눌러 검증해주세요.\n사용하지 않으려면 관리 코드를 비워두세요.", "관리 코드 미확인", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                btnVerifyCode.Focus();
                return;
            }

            btnSave.Enabled = false;
            lblInfo.Text = "중복 확인 중...";

            try
            {
                // ── 1) 중복 검사: 회사명/사업자번호/전화번호 중 하나라도 맞으면 잡음 ──
                var dupList = await CheckDuplicateCompany(companyName, bizNumber, phone);
                // Starts as the same list reference as _configs. It is only replaced by a new
                // merged list when the add choice is taken.
                List<PrinterConfig> configsToSave = _configs;

                // An empty or null result skips every duplicate step. A failed search also lands
                // here, because CheckDuplicateCompany logs its error and returns whatever it found
                // before the failure.
                if (dupList != null && dupList.Count > 0)
                {
                    string choice = ShowDuplicateDialog(companyName, dupList);
                    // The duplicate dialog returns cancel when it is closed without a button, so
                    // closing the window counts as cancel.
                    if (choice == "cancel")
                    {
                        lblInfo.Text = $"프린터 {_configs.Count}대 설정을 서버에 영구 저장합니다.";
                        return;
                    }

                    // 회사명이 입력값과 다른 기존 항목 확인
                    var mismatchedName = dupList.FirstOrDefault(d =>
                        !string.IsNullOrEmpty(d.CompanyName) &&
                        !string.Equals(d.CompanyName.Trim(), companyName.Trim(), StringComparison.OrdinalIgnoreCase));
                    // Only the first duplicate whose name differs after trimming and ignoring case
                    // is asked about. Any further differing names are not offered.
                    if (mismatchedName != null)
                    {
                        string nameChoice = AskCompanyNameChoice(mismatchedName.CompanyName, companyName);
                        if (nameChoice == "cancel")
                        {
                            lblInfo.Text = $"프린터 {_configs.Count}대 설정을 서버에 영구 저장합니다.";
                            return;
                        }
                        // Choosing existing replaces companyName for the rest of this save,
                        // including the SaveConfig call, the success message and the labels.
                        if (nameChoice == "existing")
                        {
                            Logger.Instance.Info($"회사명 유지 선택: '{companyName}' → '{mismatchedName.CompanyName}'");
                            companyName = mismatchedName.CompanyName;
                        }
                        else
                        {
                            Logger.Instance.Info($"회사명 변경 선택: '{mismatchedName.CompanyName}' → '{companyName}'");
                        }
                    }

                    // Replace deletes each duplicate and then saves only the new configurations.
                    if (choice == "replace")
                    {
                        // 교체: 기존 삭제 + 새로 저장
                        lblInfo.Text = "기존 설정 삭제 중...";
                        foreach (var dup in dupList)
                        {
                            // Delete is keyed by business number when the entry has one and by
                            // company name otherwise. This follows the same precedence as DupKey.
                            string deleteKey = !string.IsNullOrEmpty(dup.BizNumber) ? dup.BizNumber : dup.CompanyName;
                            try
                            {
                                // A failed delete is logged as a warning and the loop goes on. The
                                // save below still runs.
                                await _apiClient.DeleteConfig(deleteKey);
                                Logger.Instance.Info($"중복 설정 삭제: {dup.CompanyName} (key={deleteKey})");
                            }
                            catch (Exception delEx)
                            {
                                Logger.Instance.Warning($"중복 설정 삭제 실패: {deleteKey} - {delEx.Message}");
                            }
                        }
                    }
                    else if (choice == "add")
                    {
                        // 추가: IP가 겹치는 기기 중 모델과 설정이 완전히 같으면 건너뛰고, 다르면 경고 다이얼로그
                        var conflicts = new List<string>();
                        // Compares every old printer with the new printer at the same IP. An entry
                        // with the same model name (ignoring case) and the same four install flags
                        // is skipped silently. A same-model entry whose flags differ is listed as
                        // a settings change, and a different model is listed with both names.
                        foreach (var dup in dupList)
                        {
                            if (dup.Printers == null) continue;
                            foreach (var oldP in dup.Printers)
                            {
                                // IPs are compared with ==, so the match is exact, and the first
                                // new printer with that IP is used.
                                var newP = configsToSave.FirstOrDefault(c => c.IP == oldP.IP);
                                if (newP != null)
                                {
                                    string oldModel = FormatPrinterName(oldP.Manufacturer, oldP.Model);
                                    string newModel = FormatPrinterName(newP.Manufacturer, newP.Model);
                                    bool modelSame = string.Equals(oldModel, newModel, StringComparison.OrdinalIgnoreCase);
                                    bool settingsSame = oldP.InstallColor == newP.InstallColor && oldP.InstallBW == newP.InstallBW &&
                                                        oldP.InstallFax == newP.InstallFax && oldP.InstallScan == newP.InstallScan;
                                    if (!(modelSame && settingsSame)) // 완전히 같은 기기는 조용히, 다른 기기만 알림
                                    {
                                        if (modelSame)
                                            conflicts.Add($"  · {oldP.IP}  {oldModel} (설정만 변경)");
                                        else
                                            conflicts.Add($"  · {oldP.IP}  기존: {oldModel}  →  새: {newModel}");
                                    }
                                }
                            }
                        }
                        // The warning appears only when at least one overlapping IP is not an
                        // exact match. Answering anything other than Yes stops the save with
                        // nothing deleted.
                        if (conflicts.Count > 0)
                        {
                            var dlgResult = MessageBox.Show(
                                $"다음 {conflicts.Count}대는 IP가 같아 새 설정으로 교체됩니다:\n\n" + string.Join(Environment.NewLine, conflicts) + "\n\n계속 진행하시겠습니까?",
                                "IP 중복 안내",
                                MessageBoxButtons.YesNo,
                                MessageBoxIcon.Warning);
                            if (dlgResult != DialogResult.Yes)
                            {
                                lblInfo.Text = $"프린터 {_configs.Count}대 설정을 서버에 영구 저장합니다.";
                                return;
                            }
                        }

                        // 추가: 기존 설정을 병합하여 저장 (기존 삭제 → 새로 저장)
                        var merged = new List<PrinterConfig>(_configs);
                        foreach (var dup in dupList)
                        {
                            if (dup.Printers == null) continue;
                            foreach (var oldP in dup.Printers)
                            {
                                // Checking against merged, not _configs, also keeps two duplicates
                                // that share an IP from both adding it. The first duplicate in the
                                // list wins.
                                if (!merged.Any(c => c.IP == oldP.IP))
                                {
                                    merged.Add(oldP.ToPrinterConfig("none"));
                                }
                            }
                        }

                        lblInfo.Text = "기존 설정 병합 중...";
                        // 기존 중복 항목 삭제
                        foreach (var dup in dupList)
                        {
                            // The old entries are deleted after their printers are copied into
                            // merged, using the same key rule and the same log-and-continue
                            // handling as replace.
                            string deleteKey = !string.IsNullOrEmpty(dup.BizNumber) ? dup.BizNumber : dup.CompanyName;
                            try
                            {
                                await _apiClient.DeleteConfig(deleteKey);
                                Logger.Instance.Info($"병합을 위한 기존 설정 삭제: {dup.CompanyName} (key={deleteKey})");
                            }
                            catch (Exception delEx)
                            {
                                Logger.Instance.Warning($"기존 설정 삭제 실패: {deleteKey} - {delEx.Message}");
                            }
                        }
                        configsToSave = merged;
                        Logger.Instance.Info($"병합 결과: 기존 프린터 + 신규 프린터 = {configsToSave.Count}대");
                    }
                }

                // ── 2) 저장 ──
                lblInfo.Text = "저장 중...";

                // The mgmt code goes along only while it is verified, and that can only be the
                // digits that passed verification.
                var response = await _apiClient.SaveConfig(companyName, bizNumber, phone, configsToSave, _mgmtCodeVerified ? _verifiedMgmtCode : null);
                if (response != null && response.Success)
                {
                    // The success message uses the server's IsUpdate and PrinterCount, not the
                    // local list size.
                    string updateText = response.IsUpdate ? " (기존 설정 업데이트)" : " (신규 등록)";

                    // 저장 성공 안내
                    MessageBox.Show(
                        $"회사: {companyName}\n" +
                        $"사업자번호: {FormatBizNumber(bizNumber)}\n" +
                        $"프린터 {response.PrinterCount}대 설정이 저장되었습니다.{updateText}\n\n" +
                        $"다른 PC에서 회사명/사업자번호/전화번호로\n검색하여 설정을 불러올 수 있습니다.\n\n" +
                        $"이어서 프린터 라벨을 생성합니다.",
                        "저장 완료", MessageBoxButtons.OK, MessageBoxIcon.Information);

                    // 프린터 라벨 생성 (저장된 설정 기준)
                    await CreateAndShowLabels(companyName, bizNumber, configsToSave);

                    // Setting DialogResult to OK before Close tells the caller the save succeeded.
                    // The cancel button returns Cancel instead.
                    DialogResult = DialogResult.OK;
                    Close();
                }
                else
                {
                    // A null response and a response with Success false both end here, and the
                    // form stays open so the user can retry.
                    string errMsg = response?.Message ?? "서버 응답 오류";
                    MessageBox.Show($"저장 실패: {errMsg}", "오류", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    lblInfo.Text = $"프린터 {_configs.Count}대 설정을 서버에 영구 저장합니다.";
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("설정 저장 오류", ex);
                MessageBox.Show($"저장 중 오류가 발생했습니다.\n{ex.Message}", "오류", MessageBoxButtons.OK, MessageBoxIcon.Error);
                lblInfo.Text = $"프린터 {_configs.Count}대 설정을 서버에 영구 저장합니다.";
            }
            finally
            {
                btnSave.Enabled = true;
            }
        }

        /// <summary>저장된 설정으로 DRV 서버에 프린터 라벨 생성 요청 후 결과 다이얼로그 표시</summary>
        private async Task CreateAndShowLabels(string companyName, string bizNumber, List<PrinterConfig> configs)
        {
            // Runs only after a successful save. Every failure here is shown as a warning that
            // says the save itself is done, and nothing is thrown back to btnSave_Click.
            try
            {
                // The label batch is identified by the business number when one was entered, and
                // by the company name otherwise.
                string identifier = !string.IsNullOrEmpty(bizNumber) ? bizNumber : companyName;
                var batchResp = await _apiClient.CreateLabelsBatch(identifier, companyName, configs);
                // A success with a null or empty label list is treated as a failure, so
                // LabelResultForm is never opened with nothing to show.
                if (batchResp == null || !batchResp.Success || batchResp.Labels == null || batchResp.Labels.Count == 0)
                {
                    string msg = batchResp?.Message ?? "라벨 생성에 실패했습니다.";
                    Logger.Instance.Warning($"라벨 생성 실패: {msg}");
                    MessageBox.Show($"설정 저장은 완료되었지만 프린터 라벨 생성에 실패했습니다.\n관리자 페이지에서 라벨을 수동으로 생성할 수 있습니다.\n\n{msg}",
                        "라벨 생성 실패", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // The result form is shown modally and disposed here, so btnSave_Click does not
                // close this form until the user closes the label form.
                using (var labelForm = new LabelResultForm(companyName, batchResp.Labels, _apiClient.ServerRootUrl))
                {
                    labelForm.ShowDialog(this);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("라벨 생성 중 오류", ex);
                MessageBox.Show($"설정 저장은 완료되었지만 프린터 라벨 생성 중 오류가 발생했습니다.\n관리자 페이지에서 라벨을 수동으로 생성할 수 있습니다.\n\n{ex.Message}",
                    "라벨 생성 오류", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        #region 중복 검사

        /// <summary>입력된 회사명/사업자번호/전화번호 중 하나라도 매칭되는 기존 설정 목록</summary>
        private async Task<List<ConfigSearchResult>> CheckDuplicateCompany(string companyName, string bizNumber, string phone)
        {
            // key = "bizNumber or companyName" 로 동일 항목 중복 방지
            var found = new Dictionary<string, ConfigSearchResult>();
            // The verified mgmt code is passed with every search, or null when none is verified.
            string mgmt = _mgmtCodeVerified ? _verifiedMgmtCode : null;

            // The three searches run one after another inside one try. An exception stops the
            // remaining searches, but the matches already found are still returned.
            try
            {
                // 1) 회사명으로 검색
                if (!string.IsNullOrEmpty(companyName))
                {
                    // The server search can return partial matches, so each result is kept only if
                    // its trimmed, lower-cased name equals the input. For example, a search for
                    // Abc can return Abc Trading, which is then dropped.
                    var r = await _apiClient.SearchConfig(companyName, mgmt);
                    if (r?.Success == true && r.Results != null)
                    {
                        string q = companyName.Trim().ToLowerInvariant();
                        foreach (var item in r.Results)
                        {
                            // 회사명 완전일치 비교 (서버 LIKE는 부분매치도 잡아오므로 여기서 필터)
                            if (item.CompanyName != null && item.CompanyName.Trim().ToLowerInvariant() == q)
                            {
                                // The dictionary key stops an entry found by more than one search
                                // from appearing twice. The first search to find it keeps its
                                // item.
                                string key = DupKey(item);
                                if (!found.ContainsKey(key)) found[key] = item;
                            }
                        }
                    }
                }

                // 2) 사업자번호로 검색
                if (!string.IsNullOrEmpty(bizNumber) && bizNumber.Length == 10)
                {
                    var r = await _apiClient.SearchConfig(bizNumber, mgmt);
                    if (r?.Success == true && r.Results != null)
                    {
                        foreach (var item in r.Results)
                        {
                            // Exact string match on the stored business number. Stored numbers
                            // that contain dashes would not match the dash-free input.
                            if (!string.IsNullOrEmpty(item.BizNumber) && item.BizNumber == bizNumber)
                            {
                                string key = DupKey(item);
                                if (!found.ContainsKey(key)) found[key] = item;
                            }
                        }
                    }
                }

                // 3) 전화번호로 검색 (숫자만, 최소 9자리)
                string phoneDigits = new string((phone ?? "").Where(char.IsDigit).ToArray());
                // Phone matching uses digits only on both sides, so 02-123-4567 and 021234567
                // match. Inputs under 9 digits are not searched at all.
                if (phoneDigits.Length >= 9)
                {
                    var r = await _apiClient.SearchConfig(phoneDigits, mgmt);
                    if (r?.Success == true && r.Results != null)
                    {
                        foreach (var item in r.Results)
                        {
                            string itemPhoneDigits = new string((item.Phone ?? "").Where(char.IsDigit).ToArray());
                            if (!string.IsNullOrEmpty(itemPhoneDigits) && itemPhoneDigits == phoneDigits)
                            {
                                string key = DupKey(item);
                                if (!found.ContainsKey(key)) found[key] = item;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Warning($"중복 검사 실패 (무시하고 계속 진행): {ex.Message}");
            }

            // The list follows insertion order: name matches first, then business number, then
            // phone.
            return found.Values.ToList();
        }

        /// <summary>
        /// Builds the dedup key for a search result. The prefixes keep a business number and a
        /// company name with the same text from colliding, so 1234567890 becomes B:1234567890.
        /// </summary>
        private static string DupKey(ConfigSearchResult r)
        {
            if (!string.IsNullOrEmpty(r.BizNumber)) return "B:" + r.BizNumber;
            return "N:" + r.CompanyName;
        }

        /// <summary>기종 표시명</summary>
        private static string FormatPrinterName(string manufacturer, string model)
        {
            // Kept as a local wrapper so the duplicate list and the IP conflict check build model
            // names the same way.
            return FormatHelper.FormatPrinterName(manufacturer, model);
        }

        /// <summary>회사명이 기존 항목과 다른 경우 어느 이름을 유지할지 확인하는 다이얼로그</summary>
        private string AskCompanyNameChoice(string existingName, string newName)
        {
            string result = "cancel";
            using (var dlg = new Form())
            {
                dlg.Text = "회사명 선택";
                dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
                dlg.MaximizeBox = false;
                dlg.MinimizeBox = false;
                dlg.ShowInTaskbar = false;
                dlg.StartPosition = FormStartPosition.CenterParent;
                // Fixed size. The buttons sit at x 55, 203 and 351, and the 80-wide cancel button
                // ends at 431, inside the 480 width.
                dlg.ClientSize = new Size(480, 210);

                int pad = 15;
                int textLeft = 55;
                int textWidth = 410;

                var pic = new PictureBox
                {
                    Image = SystemIcons.Question.ToBitmap(),
                    SizeMode = PictureBoxSizeMode.AutoSize,
                    Location = new Point(pad, pad)
                };
                dlg.Controls.Add(pic);

                var lblMsg = new Label
                {
                    Text = "회사명이 기존 항목과 다릅니다.\n어느 이름으로 저장할까요?",
                    Location = new Point(textLeft, pad),
                    AutoSize = false,
                    Size = new Size(textWidth, 38),
                    Font = new Font("맑은 고딕", 9.5f, FontStyle.Bold)
                };
                dlg.Controls.Add(lblMsg);

                var lblDetail = new Label
                {
                    Text = "  기존: " + existingName + "\n  신규: " + newName,
                    Location = new Point(textLeft, pad + 42),
                    AutoSize = false,
                    Size = new Size(textWidth, 50),
                    Font = new Font("맑은 고딕", 9f)
                };
                dlg.Controls.Add(lblDetail);

                int btnY = 140;
                int btnW = 140;
                int btnH = 40;
                int gap = 8;

                var btnExisting = new Button
                {
                    Text = "기존 유지\n(" + existingName + ")",
                    Size = new Size(btnW, btnH),
                    Location = new Point(textLeft, btnY),
                    BackColor = UiTheme.Accent,
                    ForeColor = Color.White,
                    FlatStyle = FlatStyle.Flat,
                    Font = new Font("맑은 고딕", 8.5f)
                };
                // Each button stores its choice in the captured local variable before closing, and
                // ShowDialog returning makes the value readable below.
                btnExisting.Click += (s, ev) => { result = "existing"; dlg.Close(); };
                dlg.Controls.Add(btnExisting);

                var btnNew = new Button
                {
                    Text = "신규로 변경\n(" + newName + ")",
                    Size = new Size(btnW, btnH),
                    Location = new Point(textLeft + btnW + gap, btnY),
                    BackColor = UiTheme.Header,
                    ForeColor = Color.White,
                    FlatStyle = FlatStyle.Flat,
                    Font = new Font("맑은 고딕", 8.5f)
                };
                btnNew.Click += (s, ev) => { result = "new"; dlg.Close(); };
                dlg.Controls.Add(btnNew);

                var btnCancel = new Button
                {
                    Text = "취소",
                    Size = new Size(80, btnH),
                    Location = new Point(textLeft + (btnW + gap) * 2, btnY),
                    Font = new Font("맑은 고딕", 8.5f)
                };
                btnCancel.Click += (s, ev) => { result = "cancel"; dlg.Close(); };
                dlg.Controls.Add(btnCancel);

                // Shown modally over this form, so btnSave_Click waits here until a choice is
                // made.
                dlg.ShowDialog(this);
            }
            return result;
        }

        /// <summary>중복 발견 시 사용자 선택 다이얼로그. "replace" / "add" / "cancel"</summary>
        private string ShowDuplicateDialog(string companyName, List<ConfigSearchResult> duplicates)
        {
            string result = "cancel";
            using (var dlg = new Form())
            {
                dlg.Text = "중복 설정 발견";
                dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
                dlg.MaximizeBox = false;
                dlg.MinimizeBox = false;
                dlg.ShowInTaskbar = false;
                dlg.StartPosition = FormStartPosition.CenterParent;

                int pad = 15;
                int textLeft = 55;
                int textWidth = 390;

                // ── 아이콘 (Warning) ──
                var pic = new PictureBox
                {
                    Image = SystemIcons.Warning.ToBitmap(),
                    SizeMode = PictureBoxSizeMode.AutoSize,
                    Location = new Point(pad, pad)
                };
                dlg.Controls.Add(pic);

                // ── 메시지 라벨 ──
                var lblMsg = new Label
                {
                    Text = $"회사명/사업자번호/전화번호 중 일치하는 설정이 {duplicates.Count}건 있습니다.",
                    Location = new Point(textLeft, pad),
                    AutoSize = false,
                    Size = new Size(textWidth, 20),
                    Font = new Font("맑은 고딕", 9f, FontStyle.Bold)
                };
                dlg.Controls.Add(lblMsg);

                // ── 중복 리스트 ──
                var txtDetail = new TextBox
                {
                    Multiline = true,
                    ReadOnly = true,
                    ScrollBars = ScrollBars.Vertical,
                    Location = new Point(textLeft, 42),
                    Size = new Size(textWidth, 150),
                    BackColor = Color.White,
                    Font = new Font("맑은 고딕", 9f)
                };

                var lines = new List<string>();
                for (int i = 0; i < duplicates.Count; i++)
                {
                    var d = duplicates[i];
                    string biz = !string.IsNullOrEmpty(d.BizNumber) ? FormatBizNumber(d.BizNumber) : "(없음)";
                    string ph = !string.IsNullOrEmpty(d.Phone) ? d.Phone : "(없음)";
                    // Only the first 10 characters of UpdatedAt are shown. Shorter values are kept
                    // whole, and an empty value shows a dash.
                    string updated = !string.IsNullOrEmpty(d.UpdatedAt) ? d.UpdatedAt.Substring(0, Math.Min(10, d.UpdatedAt.Length)) : "-";
                    string dupCompanyName = !string.IsNullOrEmpty(d.CompanyName) ? d.CompanyName : "(없음)";

                    lines.Add($"[{i + 1}] 회사명: {dupCompanyName}");
                    lines.Add($"     사업자번호: {biz}  /  전화: {ph}");
                    lines.Add($"     프린터 {d.PrinterCount}대  /  최종수정: {updated}");

                    // 해당 업체에 등록된 프린터 리스트(IP + 기종)
                    if (d.Printers != null && d.Printers.Count > 0)
                    {
                        for (int p = 0; p < d.Printers.Count; p++)
                        {
                            var prt = d.Printers[p];
                            string model = FormatPrinterName(prt.Manufacturer, prt.Model);
                            if (string.IsNullOrEmpty(model)) model = "(모델 미상)";
                            // The last printer of each entry gets the closing tree mark and all
                            // the others get the branch mark, so each entry's list reads as one
                            // tree.
                            string branch = p == d.Printers.Count - 1 ? "└" : "├";
                            lines.Add($"     {branch} {prt.IP}  {model}");
                        }
                    }

                    // A blank line goes between entries but not after the last one.
                    if (i < duplicates.Count - 1) lines.Add("");
                }

                txtDetail.Text = string.Join(Environment.NewLine, lines);
                dlg.Controls.Add(txtDetail);

                // ── 버튼 영역 ──
                var lblQuestion = new Label
                {
                    Text = "어떻게 하시겠습니까?",
                    Location = new Point(textLeft, 205),
                    AutoSize = true,
                    Font = new Font("맑은 고딕", 9f)
                };
                dlg.Controls.Add(lblQuestion);

                int btnY = 230;
                int btnW = 120;
                int btnH = 40;
                int gap = 10;

                var btnReplace = new Button
                {
                    Text = "교체\n(기존 삭제+저장)",
                    Size = new Size(btnW, btnH),
                    Location = new Point(textLeft, btnY),
                    BackColor = UiTheme.Danger,
                    ForeColor = Color.White,
                    FlatStyle = FlatStyle.Flat,
                    Font = new Font("맑은 고딕", 8.5f)
                };
                btnReplace.Click += (s, ev) => { result = "replace"; dlg.Close(); };
                dlg.Controls.Add(btnReplace);

                var btnAdd = new Button
                {
                    Text = "추가\n(기존 유지 + 추가)",
                    Size = new Size(btnW, btnH),
                    Location = new Point(textLeft + btnW + gap, btnY),
                    BackColor = UiTheme.Header,
                    ForeColor = Color.White,
                    FlatStyle = FlatStyle.Flat,
                    Font = new Font("맑은 고딕", 8.5f)
                };
                btnAdd.Click += (s, ev) => { result = "add"; dlg.Close(); };
                dlg.Controls.Add(btnAdd);

                var btnCancel = new Button
                {
                    Text = "취소",
                    Size = new Size(btnW, btnH),
                    Location = new Point(textLeft + (btnW + gap) * 2, btnY),
                    FlatStyle = FlatStyle.Flat,
                    Font = new Font("맑은 고딕", 9f)
                };
                btnCancel.Click += (s, ev) => { result = "cancel"; dlg.Close(); };
                dlg.Controls.Add(btnCancel);

                // The size comes from the layout values: 55 + 390 + 15 gives a width of 460, and
                // 230 + 40 + 15 gives a height of 285. Moving the buttons or widening the text box
                // means updating these values.
                dlg.ClientSize = new Size(textLeft + textWidth + pad, btnY + btnH + pad);
                dlg.ShowDialog(this);
            }
            return result;
        }

        /// <summary>
        /// Display formatting only. The value saved and searched stays dash-free.
        /// </summary>
        private string FormatBizNumber(string biz)
        {
            return FormatHelper.FormatBizNumber(biz);
        }

        #endregion

        protected override void Dispose(bool disposing)
        {
            // The component container is disposed only when one exists, and the base class then
            // disposes the controls.
            if (disposing && components != null) components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the fixed layout from top to bottom: mgmt code row, company name, business
        /// number, phone, info line, then the save and cancel buttons. The MaxLength values leave
        /// room for the dashes the formatters insert, and the cancel button is set as CancelButton
        /// so Escape closes the form with DialogResult.Cancel.
        /// </summary>
        private void InitializeComponent()
        {
            this.lblTitle = new System.Windows.Forms.Label();
            this.lblMgmtCode = new System.Windows.Forms.Label();
            this.txtMgmtCode = new System.Windows.Forms.TextBox();
            this.btnVerifyCode = new System.Windows.Forms.Button();
            this.lblMgmtStatus = new System.Windows.Forms.Label();
            this.lblCompanyName = new System.Windows.Forms.Label();
            this.txtCompanyName = new System.Windows.Forms.TextBox();
            this.lblBizNumber = new System.Windows.Forms.Label();
            this.txtBizNumber = new System.Windows.Forms.TextBox();
            this.lblPhone = new System.Windows.Forms.Label();
            this.txtPhone = new System.Windows.Forms.TextBox();
            this.lblInfo = new System.Windows.Forms.Label();
            this.btnSave = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();

            // lblTitle
            this.lblTitle.Text = "회사 설정 저장 (서버 영구 저장)";
            this.lblTitle.Location = new System.Drawing.Point(15, 15);
            this.lblTitle.Size = new System.Drawing.Size(370, 22);
            this.lblTitle.Font = new System.Drawing.Font("맑은 고딕", 11F, System.Drawing.FontStyle.Bold);
            this.lblTitle.ForeColor = PrinterAutoInstaller.Utils.UiTheme.Accent;

            // 관리 코드 라벨
            this.lblMgmtCode.Text = "관리 코드 (선택, 휴대폰 번호)";
            this.lblMgmtCode.Location = new System.Drawing.Point(20, 50);
            this.lblMgmtCode.Size = new System.Drawing.Size(250, 20);
            this.lblMgmtCode.Font = new System.Drawing.Font("맑은 고딕", 9.5F);

            // 관리 코드 입력
            this.txtMgmtCode.Location = new System.Drawing.Point(20, 72);
            this.txtMgmtCode.Size = new System.Drawing.Size(220, 25);
            this.txtMgmtCode.Font = new System.Drawing.Font("맑은 고딕", 10F);
            this.txtMgmtCode.MaxLength = 13;

            // 확인 버튼
            this.btnVerifyCode.Text = "확인";
            this.btnVerifyCode.Location = new System.Drawing.Point(248, 71);
            this.btnVerifyCode.Size = new System.Drawing.Size(55, 27);
            UiTheme.StylePrimary(this.btnVerifyCode);
            this.btnVerifyCode.Font = new System.Drawing.Font("맑은 고딕", 9F, System.Drawing.FontStyle.Bold);
            this.btnVerifyCode.Click += new System.EventHandler(this.btnVerifyCode_Click);

            // 확인 상태 라벨
            this.lblMgmtStatus.Text = "";
            this.lblMgmtStatus.Location = new System.Drawing.Point(310, 76);
            this.lblMgmtStatus.Size = new System.Drawing.Size(60, 18);
            this.lblMgmtStatus.Font = new System.Drawing.Font("맑은 고딕", 8.5F, System.Drawing.FontStyle.Bold);
            this.lblMgmtStatus.ForeColor = PrinterAutoInstaller.Utils.UiTheme.TextFaint;

            // 회사명 라벨
            this.lblCompanyName.Text = "회사 상호 *";
            this.lblCompanyName.Location = new System.Drawing.Point(20, 105);
            this.lblCompanyName.Size = new System.Drawing.Size(100, 20);
            this.lblCompanyName.Font = new System.Drawing.Font("맑은 고딕", 9.5F);

            // 회사명 입력
            this.txtCompanyName.Location = new System.Drawing.Point(20, 127);
            this.txtCompanyName.Size = new System.Drawing.Size(350, 25);
            this.txtCompanyName.Font = new System.Drawing.Font("맑은 고딕", 10F);
            this.txtCompanyName.MaxLength = 50;

            // 사업자번호 라벨
            this.lblBizNumber.Text = "사업자번호 (선택, 10자리)";
            this.lblBizNumber.Location = new System.Drawing.Point(20, 160);
            this.lblBizNumber.Size = new System.Drawing.Size(200, 20);
            this.lblBizNumber.Font = new System.Drawing.Font("맑은 고딕", 9.5F);

            // 사업자번호 입력
            this.txtBizNumber.Location = new System.Drawing.Point(20, 182);
            this.txtBizNumber.Size = new System.Drawing.Size(350, 25);
            this.txtBizNumber.Font = new System.Drawing.Font("맑은 고딕", 10F);
            this.txtBizNumber.MaxLength = 12;

            // 전화번호 라벨
            this.lblPhone.Text = "전화번호 (선택, 회사 또는 휴대폰)";
            this.lblPhone.Location = new System.Drawing.Point(20, 215);
            this.lblPhone.Size = new System.Drawing.Size(250, 20);
            this.lblPhone.Font = new System.Drawing.Font("맑은 고딕", 9.5F);

            // 전화번호 입력
            this.txtPhone.Location = new System.Drawing.Point(20, 237);
            this.txtPhone.Size = new System.Drawing.Size(350, 25);
            this.txtPhone.Font = new System.Drawing.Font("맑은 고딕", 10F);
            this.txtPhone.MaxLength = 20;

            // 정보 라벨
            this.lblInfo.Text = "";
            this.lblInfo.Location = new System.Drawing.Point(20, 275);
            this.lblInfo.Size = new System.Drawing.Size(350, 20);
            this.lblInfo.Font = new System.Drawing.Font("맑은 고딕", 8.5F);
            this.lblInfo.ForeColor = PrinterAutoInstaller.Utils.UiTheme.TextSub;

            // 저장 버튼
            this.btnSave.Text = "저장";
            this.btnSave.Location = new System.Drawing.Point(160, 305);
            this.btnSave.Size = new System.Drawing.Size(100, 35);
            UiTheme.StylePrimary(this.btnSave);
            this.btnSave.Font = new System.Drawing.Font("맑은 고딕", 10F, System.Drawing.FontStyle.Bold);
            this.btnSave.Click += new System.EventHandler(this.btnSave_Click);

            // 취소 버튼
            this.btnCancel.Text = "취소";
            this.btnCancel.Location = new System.Drawing.Point(270, 305);
            this.btnCancel.Size = new System.Drawing.Size(100, 35);
            UiTheme.StyleSecondary(this.btnCancel);
            this.btnCancel.Font = new System.Drawing.Font("맑은 고딕", 10F);
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;

            // Form
            this.Text = "회사 설정 저장";
            this.ClientSize = new System.Drawing.Size(390, 355);
            this.BackColor = PrinterAutoInstaller.Utils.UiTheme.Window;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Font = new System.Drawing.Font("맑은 고딕", 9.5F);
            this.CancelButton = this.btnCancel;

            this.Controls.Add(this.lblTitle);
            this.Controls.Add(this.lblMgmtCode);
            this.Controls.Add(this.txtMgmtCode);
            this.Controls.Add(this.btnVerifyCode);
            this.Controls.Add(this.lblMgmtStatus);
            this.Controls.Add(this.lblCompanyName);
            this.Controls.Add(this.txtCompanyName);
            this.Controls.Add(this.lblBizNumber);
            this.Controls.Add(this.txtBizNumber);
            this.Controls.Add(this.lblPhone);
            this.Controls.Add(this.txtPhone);
            this.Controls.Add(this.lblInfo);
            this.Controls.Add(this.btnSave);
            this.Controls.Add(this.btnCancel);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        /// <summary>
        /// Disposed in Dispose when it is not null.
        /// </summary>
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Label lblTitle;
        private System.Windows.Forms.Label lblMgmtCode;
        /// <summary>
        /// Holds the dashed mobile number. Its TextChanged handler clears verification, and its
        /// verify button sets it.
        /// </summary>
        private System.Windows.Forms.TextBox txtMgmtCode;
        private System.Windows.Forms.Button btnVerifyCode;
        private System.Windows.Forms.Label lblMgmtStatus;
        private System.Windows.Forms.Label lblCompanyName;
        private System.Windows.Forms.TextBox txtCompanyName;
        private System.Windows.Forms.Label lblBizNumber;
        private System.Windows.Forms.TextBox txtBizNumber;
        private System.Windows.Forms.Label lblPhone;
        private System.Windows.Forms.TextBox txtPhone;
        /// <summary>
        /// Shows the printer count while idle and the current step, such as the duplicate check,
        /// delete, merge or save, while btnSave_Click runs.
        /// </summary>
        private System.Windows.Forms.Label lblInfo;
        private System.Windows.Forms.Button btnSave;
        private System.Windows.Forms.Button btnCancel;
    }
}
