/*
 * A dialog for finding a shared printer configuration by search text, deleting one, or choosing
 * one to return to the caller. An optional management code (an 11-digit number starting with 010)
 * is checked on the server first; while it stays checked, it is passed along with every search.
 * Search results are kept in _results in the same order as the grid rows, so the selected row's
 * index finds its record for delete and apply. Applying stores the record's printers and company
 * name in the public properties, then closes with DialogResult.OK. Both text boxes reformat
 * themselves as the user types.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using PrinterAutoInstaller.Api;
using PrinterAutoInstaller.Models;
using PrinterAutoInstaller.Utils;

namespace PrinterAutoInstaller.Forms
{
    public partial class ConfigSearchForm : Form
    {
        private readonly DrvApiClient _apiClient;
        /// <summary>
        /// Filled only by a successful search. Row i of dgvResults was added from element i, and
        /// delete removes the same index from both.
        /// </summary>
        private List<ConfigSearchResult> _results;
        /// <summary>
        /// Digits of the last management code the server confirmed, or null. Any edit to
        /// txtMgmtCode or a failed check resets it.
        /// </summary>
        private string _activeMgmtCode;
        /// <summary>
        /// Shared re-entry guard for both TextChanged handlers. Setting Text inside a handler
        /// raises TextChanged again at once, and this flag makes that nested call return without
        /// doing anything.
        /// </summary>
        private bool _isFormatting = false;

        public List<SharedPrinterConfig> SelectedPrinters { get; private set; }
        public string SelectedCompanyName { get; private set; }

        public ConfigSearchForm(DrvApiClient apiClient)
        {
            InitializeComponent();
            _apiClient = apiClient;

            // 엔터키 이벤트
            txtMgmtCode.TextChanged += txtMgmtCode_TextChanged;
            // Enter acts as a click on the matching button. SuppressKeyPress stops the key from
            // also reaching the text box.
            txtMgmtCode.KeyDown += (s, ev) => { if (ev.KeyCode == Keys.Return) { ev.SuppressKeyPress = true; btnMgmtSearch.PerformClick(); } };
            txtSearch.KeyDown += (s, ev) => { if (ev.KeyCode == Keys.Return) { ev.SuppressKeyPress = true; btnSearch.PerformClick(); } };
            txtSearch.TextChanged += txtSearch_TextChanged;
        }

        private void txtSearch_TextChanged(object sender, EventArgs e)
        {
            if (_isFormatting) return;
            _isFormatting = true;
            
            string text = txtSearch.Text;
            // Both strings are needed to spot pure digit input. For "010-12" the digits are
            // "01012" and the cleaned text is also "01012". For "ABC12" the digits are "12" but
            // the cleaned text is "ABC12", so no formatting is tried.
            string currentDigits = new string(text.Where(char.IsDigit).ToArray());
            string cleanText = text.Replace("-", "").Replace(" ", "");

            // 숫자만 입력된 경우에만 자동 포맷팅 시도
            if (currentDigits.Length > 0 && currentDigits.Length == cleanText.Length)
            {
                string format;
                
                // 1. 휴대폰 (010으로 시작, 11자리 이하)
                if (currentDigits.StartsWith("010") && currentDigits.Length <= 11)
                {
                    format = FormatHelper.FormatMobilePhone(currentDigits);
                }
                // 2. 서울 (02) - 02는 무조건 교정
                else if (currentDigits.StartsWith("02"))
                {
                    format = FormatHelper.FormatPhoneInput(currentDigits);
                }
                // 3. 사업자번호 (0으로 시작하지 않는 10자리)
                else if (currentDigits.Length == 10 && !currentDigits.StartsWith("0"))
                {
                    format = FormatHelper.FormatBizNumber(currentDigits);
                }
                // 4. 지역번호 및 기타 유선 (0으로 시작, 9~11자리)
                else if (currentDigits.StartsWith("0") && currentDigits.Length >= 9 && currentDigits.Length <= 11)
                {
                    format = FormatHelper.FormatPhoneInput(currentDigits);
                }
                else
                {
                    format = text; // 포맷 조건이 안 맞으면 입력된 그대로 출력
                }

                // The text is rewritten only when the result differs. Replacing Text moves the
                // caret to the start, so the next line puts it back at the end.
                if (format != text)
                {
                    txtSearch.Text = format;
                    txtSearch.SelectionStart = format.Length;
                }
            }
            _isFormatting = false;
        }

        private void txtMgmtCode_TextChanged(object sender, EventArgs e)
        {
            if (_isFormatting) return;
            _isFormatting = true;
            
            // 숫자만 추출
            string currentDigits = new string(txtMgmtCode.Text.Where(char.IsDigit).ToArray());
            
            // Digits past the 11th are dropped before formatting. The box's MaxLength of 13 leaves
            // room for the 11 digits plus two hyphens.
            if (currentDigits.Length > 11) currentDigits = currentDigits.Substring(0, 11);

            string formatted = FormatHelper.FormatMobilePhone(currentDigits);
            
            // This assignment runs even when nothing changes. Its nested TextChanged call stops at
            // the guard.
            txtMgmtCode.Text = formatted;
            txtMgmtCode.SelectionStart = formatted.Length;
            
            _isFormatting = false;

            // Editing the code in any way cancels a previous check. A search then runs without a
            // management code until the code is confirmed again.
            _activeMgmtCode = null;
            lblMgmtStatus.Text = "";
            lblMgmtStatus.ForeColor = UiTheme.TextFaint;
        }

        private async void btnMgmtSearch_Click(object sender, EventArgs e)
        {
            string digits = new string(txtMgmtCode.Text.Where(char.IsDigit).ToArray());
            // The check runs on digits only, so "010-1234-5678" and "01012345678" both pass.
            // Anything other than 11 digits starting with 010 is rejected before any server call.
            if (digits.Length != 11 || !digits.StartsWith("010"))
            {
                lblMgmtStatus.Text = "";
                MessageBox.Show("올바른 휴대폰 번호를 입력하세요.\n예: 010-1234-5678",
                    "입력 오류", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                txtMgmtCode.Focus();
                return;
            }

            // The button stays disabled while the request is in flight and is re-enabled in
            // finally on every path.
            btnMgmtSearch.Enabled = false;
            lblMgmtStatus.Text = "확인 중...";
            lblMgmtStatus.ForeColor = UiTheme.TextFaint;

            try
            {
                var result = await _apiClient.VerifyMgmtCode(digits);
                if (result != null && result.Success)
                {
                    // The bare digits are stored, not the hyphenated text, and they are what
                    // SearchConfig receives.
                    _activeMgmtCode = digits;
                    string name = result.CompanyName ?? "";
                    lblMgmtStatus.Text = !string.IsNullOrEmpty(name) ? $"{name} (확인됨)" : "확인됨";
                    lblMgmtStatus.ForeColor = UiTheme.Ok;
                    txtSearch.Focus();
                }
                else
                {
                    _activeMgmtCode = null;
                    lblMgmtStatus.Text = "실패";
                    lblMgmtStatus.ForeColor = UiTheme.Danger;
                    MessageBox.Show(result?.Message ?? "관리 코드 확인 실패", "확인 실패",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            catch (Exception ex)
            {
                _activeMgmtCode = null;
                lblMgmtStatus.Text = "오류";
                lblMgmtStatus.ForeColor = UiTheme.Danger;
                Logger.Instance.Error("관리 코드 확인 오류", ex);
                MessageBox.Show($"서버 연결 오류: {ex.Message}", "오류", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                btnMgmtSearch.Enabled = true;
            }
        }

        private async void btnSearch_Click(object sender, EventArgs e)
        {
            string query = txtSearch.Text.Trim();
            // A query must have at least 2 characters after trimming. A formatted query still
            // contains its hyphens, because txtSearch holds the formatted text.
            if (query.Length < 2)
            {
                MessageBox.Show("검색어를 2자 이상 입력하세요.\n(상호, 사업자번호, 전화번호)",
                    "입력 오류", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                txtSearch.Focus();
                return;
            }

            btnSearch.Enabled = false;
            // Old rows are cleared and Apply is disabled before the request, so a failed or empty
            // search leaves the grid empty.
            dgvResults.Rows.Clear();
            btnApply.Enabled = false;

            try
            {
                // _activeMgmtCode is null unless a management code was confirmed since the last
                // edit to that box.
                var response = await _apiClient.SearchConfig(query, _activeMgmtCode);

                if (response != null && response.Success && response.Results != null)
                {
                    _results = response.Results;

                    foreach (var result in _results)
                    {
                        dgvResults.Rows.Add(
                            result.CompanyName,
                            FormatBizNumber(result.BizNumber),
                            FormatPhone(result.Phone),
                            $"{result.PrinterCount}대",
                            FormatDate(result.UpdatedAt)
                        );
                    }

                    // An empty result list counts as a success: the grid stays empty and an
                    // information message is shown.
                    if (_results.Count == 0)
                    {
                        MessageBox.Show("검색 결과가 없습니다.", "알림", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                }
                else
                {
                    MessageBox.Show(response?.Message ?? "검색 실패", "오류",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("설정 검색 오류", ex);
                MessageBox.Show($"검색 중 오류가 발생했습니다.\n{ex.Message}", "오류",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                btnSearch.Enabled = true;
            }
        }

        private void dgvResults_SelectionChanged(object sender, EventArgs e)
        {
            // With MultiSelect off, there is at most one selected row. Apply and Delete are
            // enabled together whenever there is one.
            bool hasSelection = dgvResults.SelectedRows.Count > 0;
            btnApply.Enabled = hasSelection;
            btnDelete.Enabled = hasSelection;
        }

        private async void btnDelete_Click(object sender, EventArgs e)
        {
            if (dgvResults.SelectedRows.Count == 0 || _results == null) return;

            int idx = dgvResults.SelectedRows[0].Index;
            // The index is checked against _results before use, so a grid row with no matching
            // record is ignored.
            if (idx < 0 || idx >= _results.Count) return;

            var target = _results[idx];
            var confirm = MessageBox.Show(
                $"'{target.CompanyName}' ({FormatBizNumber(target.BizNumber)}) 설정을 삭제하시겠습니까?\n\n삭제하면 복구할 수 없습니다.",
                "삭제 확인",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning);

            if (confirm != DialogResult.Yes) return;

            btnDelete.Enabled = false;

            try
            {
                // The delete request is keyed by business number, or by company name when the
                // business number is null or empty.
                string key = !string.IsNullOrEmpty(target.BizNumber) ? target.BizNumber : target.CompanyName;
                var response = await _apiClient.DeleteConfig(key);

                if (response != null && response.Success)
                {
                    // The record and its grid row are removed at the same index, which keeps the
                    // two lists aligned.
                    _results.RemoveAt(idx);
                    dgvResults.Rows.RemoveAt(idx);
                    MessageBox.Show($"'{target.CompanyName}' 설정이 삭제되었습니다.",
                        "삭제 완료", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    MessageBox.Show(response?.Message ?? "삭제 실패", "오류",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("설정 삭제 오류", ex);
                MessageBox.Show($"삭제 중 오류가 발생했습니다.\n{ex.Message}", "오류",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // After a delete, the button is enabled again only if a row is still selected.
                btnDelete.Enabled = dgvResults.SelectedRows.Count > 0;
            }
        }

        private void dgvResults_CellDoubleClick(object sender, DataGridViewCellEventArgs e)
        {
            // A double-click on the column header gives RowIndex -1 and is ignored. Any data cell
            // applies that row.
            if (e.RowIndex >= 0)
            {
                ApplySelectedResult();
            }
        }

        private void btnApply_Click(object sender, EventArgs e)
        {
            ApplySelectedResult();
        }

        /// <summary>
        /// Shared by the Apply button and a row double-click. With no valid selection it does
        /// nothing and the dialog stays open.
        /// </summary>
        private void ApplySelectedResult()
        {
            if (dgvResults.SelectedRows.Count == 0 || _results == null) return;

            int index = dgvResults.SelectedRows[0].Index;
            if (index >= 0 && index < _results.Count)
            {
                SelectedPrinters = _results[index].Printers;
                SelectedCompanyName = _results[index].CompanyName;
                // The caller reads SelectedPrinters and SelectedCompanyName only after
                // DialogResult.OK. Closing with the Close button leaves them unset and gives
                // Cancel.
                DialogResult = DialogResult.OK;
                Close();
            }
        }

        /// <summary>사업자번호 포맷: XXX-XX-XXXXX</summary>
        private string FormatBizNumber(string biz) => Utils.FormatHelper.FormatBizNumber(biz);

        /// <summary>날짜 포맷: ISO → 읽기 쉬운 형식</summary>
        private string FormatDate(string isoDate)
        {
            // Parsing uses the current culture. A value that can't be parsed is shown as received,
            // and null is shown as an empty string.
            if (DateTime.TryParse(isoDate, out var dt))
                return dt.ToString("yyyy-MM-dd");
            return isoDate ?? "";
        }

        /// <summary>전화번호 포맷: XXX-XXXX-XXXX 또는 XX-XXX-XXXX</summary>
        private string FormatPhone(string phone) => Utils.FormatHelper.FormatPhoneDisplay(phone);

    }
}
