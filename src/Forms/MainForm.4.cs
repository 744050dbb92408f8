/*
 * Handles the main form's install flow, the settings-panel reset, the first-run guide with its
 * pointing hand, the status bar, and sharing printer settings through a short code or a server
 * record. Installing starts from the checked grid rows and looks each one up by IP in
 * _printerConfigs. It then checks the server for drivers, refreshes each network printer's MAC
 * fingerprint over SNMP, settles which printer is the default, and offers to clean up stale
 * queues. Finally it passes the list to InstallProgressForm and keeps this form disabled until
 * that window closes. Guide hints and upload use the same grid-plus-dictionary lookup, and
 * downloads feed results into ApplyDownloadedPrinters.
 */
using PrinterAutoInstaller.Api;
using PrinterAutoInstaller.Models;
using PrinterAutoInstaller.Network;
using PrinterAutoInstaller.Installer;
using PrinterAutoInstaller.Utils;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PrinterAutoInstaller.Forms
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Runs a series of checks, each of which can stop the install with a message and an early
        /// return. The awaits yield to the UI thread, so dialogs and other events can run between
        /// steps.
        /// </summary>
        private async void btnInstall_Click(object sender, EventArgs e)
        {
            // 설치 시작
            if (!CheckPurposeRowsBefore("선택한 프린터 드라이버 설치")) return;

            List<PrinterConfig> selectedConfigs = new List<PrinterConfig>();
            List<string> unconfiguredModels = new List<string>();

            foreach (DataGridViewRow row in dgvPrinters.Rows)
            {
                // The select cell can hold null before it has been ticked, and casting null to
                // bool would throw, so the null test must come first.
                if (row.Cells["colSelect"].Value != null && (bool)row.Cells["colSelect"].Value)
                {
                    string ip = row.Cells["colIP"].Value?.ToString();
                    string configStatus = row.Cells["colConfigStatus"].Value?.ToString();

                    // Only a status cell reading exactly "완료" passes. Every other checked row is
                    // gathered for the warning, even if a config exists for its IP.
                    if (configStatus != "완료")
                    {
                        string model = row.Cells["colModel"].Value?.ToString() ?? "알 수 없음";
                        unconfiguredModels.Add($"{model} ({ip ?? "알 수 없음"})");
                        continue;
                    }

                    // A completed row whose IP has no entry in _printerConfigs is skipped without
                    // a message, so selectedConfigs can be shorter than the number of checked
                    // rows.
                    if (ip != null && _printerConfigs.ContainsKey(ip))
                    {
                        selectedConfigs.Add(_printerConfigs[ip]);
                    }
                }
            }

            // One unconfigured row blocks the whole install, including the rows that are ready.
            if (unconfiguredModels.Count > 0)
            {
                string modelList = string.Join("\n  - ", unconfiguredModels);
                MessageBox.Show(
                    $"아래 프린터는 설정이 완료되지 않았습니다.\n" +
                    $"설치 전에 먼저 설정을 완료해주세요.\n\n  - {modelList}",
                    "미설정 프린터 있음", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Reached when nothing is checked, or when every checked, completed row was missing
            // from _printerConfigs.
            if (selectedConfigs.Count == 0)
            {
                MessageBox.Show("설치할 프린터를 선택하세요.", "알림", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // 드라이버 존재 여부 + MAC 핑거프린트 확인
            btnInstall.Enabled = false;
            // The install button was disabled just above so a second click cannot start another
            // check while the awaits below let the UI run.
            SetStatus("서버에서 드라이버 등록 여부 확인 중...");

            var validConfigs = new List<PrinterConfig>();
            var notFoundConfigs = new List<PrinterConfig>();
            // One SNMP client is created here and shared by every fingerprint read in the loop.
            var fingerprintSnmp = new SnmpClient("public", 2000);

            foreach (var cfg in selectedConfigs)
            {
                try
                {
                    // Any exception from the lookup, whether the model is not registered or the
                    // request failed, puts the config on the not-found list. On success the driver
                    // info is stored on the shared config object.
                    cfg.DriverInfo = await _apiClient.GetDriverInfo(cfg.Manufacturer, cfg.Model);
                    validConfigs.Add(cfg);
                }
                catch (Exception ex)
                {
                    Logger.Instance.Warning($"드라이버 존재 확인 실패 [{cfg.Manufacturer} {cfg.Model}]: {ex.Message}");
                    notFoundConfigs.Add(cfg);
                }

                // 설치 직전 MAC 핑거프린트를 새로 읽어 갱신
                var target = cfg;
                // USB configs are skipped. Network configs are read again even if their driver
                // lookup failed. A failed read keeps the existing MacAddress.
                if (!target.IsUsb)
                {
                    try
                    {
                        // Task.Run keeps the SNMP read off the UI thread so the form stays
                        // responsive while it waits.
                        target.MacAddress = await Task.Run(
                            () => fingerprintSnmp.ReadMacFingerprint(target.IP));
                    }
                    catch { }
                }
            }

            // Every exception inside the loop is caught, so the button is always re-enabled before
            // any of the dialogs below appear.
            btnInstall.Enabled = true;

            if (notFoundConfigs.Count > 0)
            {
                // 단건 선택 시 — 즉시 알림
                if (selectedConfigs.Count == 1)
                {
                    var nf = notFoundConfigs[0];
                    MessageBox.Show(
                        $"[{nf.Manufacturer} {nf.Model}] 드라이버가 서버에 등록되어 있지 않습니다.\n\n" +
                        $"설치를 진행할 수 없습니다.\n\n" +
                        $"드라이버 등록을 원하시면 관리자에게 아래 정보를 전달해주세요.\n" +
                        $"  • 제조사: {nf.Manufacturer}\n" +
                        $"  • 모델명: {nf.Model}\n" +
                        $"  • IP 주소: {nf.IP}",
                        "드라이버 미등록 모델 — 설치 불가",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    SetStatus("드라이버 미등록 모델 — 설치 취소됨");
                    return;
                }

                // 복수 선택 시 — 제외 후 계속 여부 확인
                string notFoundList = string.Join("\n  • ",
                    notFoundConfigs.Select(c => $"{c.Manufacturer} {c.Model}  ({c.IP})"));

                // With several printers selected and none found, there is nothing left to install.
                if (validConfigs.Count == 0)
                {
                    MessageBox.Show(
                        $"선택한 프린터 {notFoundConfigs.Count}대 모두 서버에 드라이버가 등록되어 있지 않습니다.\n\n" +
                        $"  • {notFoundList}\n\n" +
                        "관리자에게 드라이버 등록을 요청해주세요.",
                        "드라이버 미등록 — 설치 불가",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    SetStatus("설치 가능한 드라이버 없음 — 설치 취소됨");
                    return;
                }

                // Yes continues with only the printers whose drivers were found. No cancels
                // everything.
                var continueResult = MessageBox.Show(
                    $"아래 {notFoundConfigs.Count}대 프린터는 서버에 드라이버가 등록되어 있지 않아 제외됩니다.\n\n" +
                    $"  • {notFoundList}\n\n" +
                    $"나머지 {validConfigs.Count}대 프린터 설치를 계속 진행하시겠습니까?",
                    "일부 모델 제외됨",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning);

                if (continueResult == DialogResult.No)
                {
                    SetStatus("설치 취소됨");
                    return;
                }

                // From here on, installation, default-printer handling and cleanup see only the
                // printers with drivers.
                selectedConfigs = validConfigs;
            }

            // Windows는 활성화된 프린터 중 정확히 하나만 기본 프린터가 될 수 있음
            // 두 대 이상 지정되어 있으면 한 대만 남기고 나머지는 "none"으로 정리
            var defaultPrinterCandidates = selectedConfigs
                .Where(c => !string.IsNullOrEmpty(c.DefaultPrinter) && c.DefaultPrinter != "none")
                .ToList();
            // Candidates follow grid row order. For example, if rows A, B and C all name a default
            // driver, A is kept and B and C become "none". These objects are the entries stored in
            // _printerConfigs, so the change remains after the install.
            if (defaultPrinterCandidates.Count > 1)
            {
                var keeper = defaultPrinterCandidates[0];
                var cleared = defaultPrinterCandidates.Skip(1).ToList();
                var dlgResult = MessageBox.Show(
                    $"기본 프린터가 {defaultPrinterCandidates.Count}대에 지정되어 있습니다.\n" +
                    $"Windows 기본 프린터는 한 대만 지정할 수 있습니다.\n\n" +
                    $"  • 기본으로 설정: {keeper.PrinterName} ({keeper.IP})\n" +
                    $"  • 지정 해제: {string.Join(", ", cleared.Select(c => c.DisplayAddress))}\n\n" +
                    $"이대로 설치를 진행하시겠습니까?",
                    "기본 프린터 중복 지정",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                // Choosing No leaves every DefaultPrinter value unchanged.
                if (dlgResult == DialogResult.No)
                {
                    SetStatus("설치 취소됨 — 기본 프린터를 한 대만 지정해 주세요");
                    return;
                }
                foreach (var c in cleared)
                {
                    c.DefaultPrinter = "none";
                }
                Logger.Instance.Info($"기본 프린터 중복 정리: {keeper.DisplayAddress} 유지, 해제 → {string.Join(", ", cleared.Select(c => c.DisplayAddress))}");
            }

            // 설치 전 cleanup — 기존 설치 정리
            try
            {
                // Any failure in this block is logged, and the install goes on without cleanup.
                var cleanupPm = new PrinterManager();
                // The installed list is read once here and passed to every FindStaleEntriesFor
                // call, so the system is not enumerated once per config.
                var installed = cleanupPm.ListInstalledPrinters(); // 1회만 enumerate
                var stale = new List<PrinterManager.InstalledPrinterEntry>();
                foreach (var pc in selectedConfigs)
                {
                    foreach (var ent in PrinterManager.FindStaleEntriesFor(pc, null, installed))
                    {
                        // 같은 큐 이름이 dedup (여러 PrinterConfig가 같은 후보 잡을 수 있음)
                        if (!stale.Any(x => x.Name.Equals(ent.Name, StringComparison.OrdinalIgnoreCase)))
                        {
                            // Names are compared case-insensitively, so a queue matched by two
                            // configs is listed and cleaned only once.
                            stale.Add(ent);
                        }
                    }
                }
                if (stale.Count > 0)
                {
                    Logger.Instance.Info($"기존 설치 정리 후보 {stale.Count}개: " +
                        string.Join(", ", stale.Select(x => x.Name)));

                    // The dialog receives the cleanup call as a callback over the combined list. A
                    // false result is logged as the user choosing to leave the old queues in
                    // place.
                    if (!StaleCleanupDialog.AskCleanupAndRun(this, stale,
                        p => cleanupPm.CleanupStaleEntries(stale, p)))
                    {
                        Logger.Instance.Info("기존 설치 정리: 사용자가 그대로 두기 선택");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Warning($"기존 설치 정리 확인 실패 (설치는 계속): {ex.Message}");
            }

            // The form may have been closed during the awaits or dialogs above, and a disposed
            // form cannot own the progress window.
            if (IsDisposed || Disposing)
            {
                Logger.Instance.Info("설치 취소: 준비하는 동안 창이 닫혔습니다");
                return;
            }

            InstallProgressForm progressForm = new InstallProgressForm(_apiClient, selectedConfigs, false);
            progressForm.Show(this);
            // The main form stays disabled until the FormClosed handler below runs. The guide hand
            // is dismissed so it does not point at a control the user cannot click.
            Enabled = false;
            _hand.Dismiss();

            progressForm.FormClosed += (s, args) =>
            {
                Enabled = true;
                BringToFront();
            };
        }

        /// <summary>
        /// Clears the current selection and the settings panel. The finally block resets _isSaving
        /// even if a step throws, so the flag cannot stay set.
        /// </summary>
        private void btnResetConfig_Click(object sender, EventArgs e)
        {
            _isSaving = true;
            try
            {
                // -1 marks that no row is selected.
                _selectedRowIndex = -1;
                dgvPrinters.ClearSelection();
                ClearSettingsPanel();
                SetStatus("설정 패널 초기화됨");
            }
            finally
            {
                _isSaving = false;
            }
        }

        /// <summary>
        /// Resets every settings control to its starting value. _isLoadingSettings stays true
        /// throughout and is cleared in finally.
        /// </summary>
        private void ClearSettingsPanel()
        {
            _isLoadingSettings = true;
            try
            {
                txtIpAddr.Text = "";
                txtDeviceType.Text = "";
                txtPrinterName.Text = "";

                chkManualOverride.Checked = false;
                ApplyManualOverrideState(false);

                // Setting SelectedIndex to 0 on an empty ComboBox would throw, so the manufacturer
                // list is reset only when it has items.
                if (cboManufacturer.Items.Count > 0)
                {
                    cboManufacturer.SelectedIndex = 0;
                }
                // The model list is reduced to the placeholder entry alone.
                cboModel.Items.Clear();
                cboModel.Items.Add("-- 모델 선택 --");
                cboModel.SelectedIndex = 0;

                // All three driver types start checked.
                chkInstallColor.Checked = true;
                chkInstallBW.Checked = true;
                chkInstallFax.Checked = true;
                ResetPurposesScreen();
                chkInstallScan.Visible = false;
                chkInstallScan.Checked = false;
                pnlEpsonScanType.Visible = false;
                // The Tag on the Epson scan panel is set back to false along with its visibility.
                pnlEpsonScanType.Tag = false;

                // The duplex combos are reset only when they have items, for the same reason as
                // the manufacturer list.
                if (cboColorDuplex.Items.Count > 0) cboColorDuplex.SelectedIndex = 0;
                if (cboBWDuplex.Items.Count > 0) cboBWDuplex.SelectedIndex = 0;

                cboDefaultPrinter.Items.Clear();
                cboDefaultPrinter.Items.AddRange(new object[] { "지정 안 함", "컬러 드라이버", "흑백 드라이버", "팩스 드라이버" });
                // Index 2 is the black-and-white entry in the array just added. Reordering that
                // array would change the default.
                cboDefaultPrinter.SelectedIndex = 2;  // 흑백 드라이버 기본
            }
            finally
            {
                _isLoadingSettings = false;
            }
        }

        /// <summary>
        /// Adds the "상태: " prefix. UpdateGuideHint writes tsslStatus directly without it.
        /// </summary>
        private void SetStatus(string message)
        {
            tsslStatus.Text = "상태: " + message;
        }

        /// <summary>
        /// Builds the three-step guide dialog in code. The box's checked state is read after
        /// ShowDialog returns, however the dialog was closed, and before the using block disposes
        /// it.
        /// </summary>
        private void ShowGuidePopup()
        {
            Form guideForm = new Form
            {
                Text = "처음 사용하시나요?",
                Width = 420,
                Height = 300,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterParent,
                MaximizeBox = false,
                MinimizeBox = false,
                Font = new Font("맑은 고딕", 9.5f)
            };

            Label lblTitle = new Label
            {
                Text = "solrilio 프린터 자동 설치 프로그램",
                Location = new Point(20, 18),
                Size = new Size(370, 22),
                Font = new Font("맑은 고딕", 11f, FontStyle.Bold),
                ForeColor = UiTheme.Accent
            };

            Label lblGuide = new Label
            {
                Text = "▶  1단계: [네트워크 스캔] 버튼 클릭\r\n\r\n" +
                       "        → 네트워크에 연결된 프린터를 자동으로 찾습니다.\r\n\r\n" +
                       "▶  2단계: 프린터 선택 및 설정 확인\r\n\r\n" +
                       "        → 목록에서 설치할 프린터를 체크하세요.\r\n\r\n" +
                       "▶  3단계: [드라이버 설치] 버튼 클릭\r\n\r\n" +
                       "        → 선택한 프린터의 드라이버를 자동 설치합니다.",
                Location = new Point(20, 50),
                Size = new Size(370, 170),
                ForeColor = UiTheme.Text
            };

            CheckBox chkDontShow = new CheckBox
            {
                Text = "다시 보지 않기",
                Location = new Point(20, 225),
                Size = new Size(130, 22),
                ForeColor = UiTheme.TextFaint
            };

            Button btnStart = new Button
            {
                Text = "시작하기 ▶",
                Location = new Point(290, 220),
                Size = new Size(100, 30),
                BackColor = UiTheme.Accent,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                DialogResult = DialogResult.OK
            };
            // Removing the flat border leaves just the accent fill.
            btnStart.FlatAppearance.BorderSize = 0;

            guideForm.Controls.AddRange(new Control[] { lblTitle, lblGuide, chkDontShow, btnStart });
            guideForm.AcceptButton = btnStart;
            using (guideForm)
            {
                guideForm.ShowDialog(this);

                if (chkDontShow.Checked)
                {
                    try
                    {
                        // Creates the folder first so the write has somewhere to go. Any
                        // file-system error is swallowed so closing the guide never shows an
                        // error.
                        Directory.CreateDirectory(Path.GetDirectoryName(GUIDE_SHOWN_FILE));
                        File.WriteAllText(GUIDE_SHOWN_FILE, "1");
                    }
                    catch { }
                }
            }
        }

        internal HandGuide Guide { get { return _hand; } }

        internal enum GuideStep { None, Scan, Install }

        /// <summary>
        /// A pure function of the three counts. For example, (0, x, y) gives Scan, (5, 0, 0) gives
        /// None, (5, 3, 2) gives None, and (5, 3, 3) gives Install. A configured count equal to or
        /// above the checked count gives Install.
        /// </summary>
        internal static GuideStep NextGuideStep(int printerCount, int checkedCount, int configuredCount)
        {
            if (printerCount == 0)
            {
                return GuideStep.Scan;
            }
            if (checkedCount == 0)
            {
                return GuideStep.None;
            }
            if (configuredCount < checkedCount)
            {
                return GuideStep.None;
            }
            return GuideStep.Install;
        }

        /// <summary>
        /// Returns null for None, so PointHand then passes a null bubble text.
        /// </summary>
        internal static string GuideBubbleFor(GuideStep s)
        {
            switch (s)
            {
                case GuideStep.Scan: return "먼저 프린터를 찾으세요";
                case GuideStep.Install: return "설정이 끝났으면 누르세요";
                default: return null;
            }
        }

        /// <summary>
        /// While _scanCts is set, the hand is hidden and the status bar carries the scan progress.
        /// Otherwise the hand follows the stored _guideStep. For None, both the target button and
        /// the text are null.
        /// </summary>
        private void PointHand()
        {
            if (_hand == null || IsDisposed) return;
            if (_scanCts != null)
            {
                _hand.Hide();   // 스캔 중은 진행메시지만
                return;
            }
            _hand.PointAt(GuideButtonFor(_guideStep), GuideBubbleFor(_guideStep));
        }

        /// <summary>
        /// Maps a step to the button the hand points at. None maps to null.
        /// </summary>
        internal Button GuideButtonFor(GuideStep s)
        {
            switch (s)
            {
                case GuideStep.Install: return btnInstall;
                case GuideStep.Scan: return btnNetworkScan;
                default: return null;
            }
        }

        /// <summary>
        /// Here "configured" means the config names a manufacturer and model other than the
        /// placeholders. This comes from the config object, not from the colConfigStatus cell that
        /// btnInstall_Click checks.
        /// </summary>
        private void UpdateGuideHint()
        {
            string hint;
            int selectedCount = 0;
            int configuredSelectedCount = 0;

            // An empty printer list skips the grid scan, so both counts stay 0 and NextGuideStep
            // returns Scan.
            if (_printerList.Count == 0)
            {
                hint = "💡 시작하려면 [네트워크 스캔] 버튼을 클릭하세요";
            }
            else
            {
                int purposeCount = 0;
                foreach (DataGridViewRow row in dgvPrinters.Rows)
                {
                    if (row.Cells["colSelect"].Value != null && (bool)row.Cells["colSelect"].Value)
                    {
                        selectedCount++;
                        string ip = row.Cells["colIP"].Value?.ToString();
                        if (ip != null && _printerConfigs.ContainsKey(ip))
                        {
                            var cfg = _printerConfigs[ip];
                            // Purpose queues are summed for every checked row that has a config,
                            // whether or not it counts as configured.
                            purposeCount += CountPurposeQueues(cfg);
                            if (cfg.Manufacturer != "알 수 없음"
                                && !string.IsNullOrEmpty(cfg.Model)
                                && cfg.Model != "수동 선택 필요")
                            {
                                configuredSelectedCount++;
                            }
                        }
                    }
                }

                if (selectedCount == 0)
                {
                    hint = "💡 설치할 프린터를 체크박스로 선택하세요";
                }
                else if (configuredSelectedCount < selectedCount)
                {
                    hint = "💡 미설정 프린터가 있습니다. 목록에서 프린터를 클릭하여 설정을 확인하세요";
                }
                else
                {
                    // For example, 2 checked printers with 3 purpose queues gives "[2대 + 용도별 3대]".
                    // With no purpose queues only the printer count is shown.
                    hint = purposeCount > 0
                        ? $"💡 설정 완료! [{selectedCount}대 + 용도별 {purposeCount}대] [선택한 프린터 드라이버 설치] 버튼을 클릭하세요"
                        : $"💡 설정 완료! [{selectedCount}대] [선택한 프린터 드라이버 설치] 버튼을 클릭하세요";
                }
            }
            // Overwrites any earlier SetStatus text and leaves out the "상태: " prefix.
            tsslStatus.Text = hint;

            // The hand's target uses the same counts as the hint text, so the two always agree.
            _guideStep = NextGuideStep(_printerList.Count, selectedCount, configuredSelectedCount);
            PointHand();
        }

        // 현재 시간 표시
        private void timerStatus_Tick(object sender, EventArgs e)
        {
            // Shows the time of the latest tick, not when anything last changed.
            tsslTime.Text = $"마지막: {DateTime.Now:HH:mm:ss}";
        }

        private void btnDevicesAndPrinters_Click(object sender, EventArgs e)
        {
            try
            {
                PrinterManager.OpenPrintersFolder();
            }
            catch (Exception ex)
            {
                // Failure is only logged. The user sees no message.
                Logger.Instance.Error("장치 및 프린터 열기 실패", ex);
            }
        }

        private void btnClose_Click(object sender, EventArgs e) { Close(); }

        /// <summary>
        /// Shares the checked, configured printers either as a temporary code or as a permanent
        /// company record.
        /// </summary>
        private async void btnUploadConfig_Click(object sender, EventArgs e)
        {
            // 현재 선택된 프린터의 이름 저장
            string selIP = GetSelectedIP();
            // Copies the name in the text box into the selected config first, so the upload
            // includes an edit not yet saved. An empty box leaves the stored name as it is.
            if (selIP != null && _printerConfigs.ContainsKey(selIP) && !string.IsNullOrEmpty(txtPrinterName.Text))
            {
                _printerConfigs[selIP].PrinterName = txtPrinterName.Text;
            }

            // 선택 다이얼로그 (코드 업로드 / 서버 저장)
            string choice = ShowChoiceDialog("설정 공유 방식 선택",
                "임시 공유 (코드)", "2시간 후 자동 삭제\n코드로 공유",
                "서버 저장 (회사 정보)", "영구 저장\n회사 정보로 검색 가능");

            // A null choice means the dialog was dismissed without picking an option.
            if (choice == null) return;

            // Checked rows without manufacturer and model are left out without a message. Only
            // when none remain is the upload refused.
            var configs = CollectConfiguredPrinters();
            if (configs.Count == 0)
            {
                MessageBox.Show("설정이 완료된 프린터가 없습니다.\n프린터를 추가하고 설정을 저장한 후 업로드하세요.",
                    "업로드 불가", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // "두 번째 버튼": 회사 정보로 영구 저장
            if (choice == "second")
            {
                // The save form receives the same collected list and handles the server save
                // itself.
                using (var saveForm = new ConfigSaveForm(_apiClient, configs))
                {
                    if (saveForm.ShowDialog(this) == DialogResult.OK)
                    {
                        SetStatus($"회사 설정 서버 저장 완료 ({configs.Count}대)");
                    }
                }
                return;
            }

            // "첫 번째 버튼": 코드로 임시 공유
            string UploadCode = ShowInputDialog("설정 코드 지정",
                "원하는 코드를 입력하세요 (2~6자리 영문+숫자)\n비워두면 자동 생성됩니다:");

            if (UploadCode == null) return;

            // Input is trimmed and upper-cased, so " ab12 " becomes "AB12". An empty result is
            // allowed and is sent as null below.
            UploadCode = UploadCode.Trim().ToUpper();
            // A non-empty code must be 2 to 6 letters or digits. "A" and "ABC-1" are both
            // rejected.
            if (UploadCode.Length > 0 && (UploadCode.Length < 2 || UploadCode.Length > 6
                || !System.Text.RegularExpressions.Regex.IsMatch(UploadCode, @"^[A-Z0-9]+$")))
            {
                MessageBox.Show("코드는 2~6자리 영문+숫자만 가능합니다.", "입력 오류",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            btnUploadConfig.Enabled = false;
            SetStatus($"설정 업로드 중... ({configs.Count}대)");

            try
            {
                // A null code leaves the code for the server response to supply.
                var response = await _apiClient.UploadConfig(configs,
                    string.IsNullOrEmpty(UploadCode) ? null : UploadCode);

                if (response != null && response.Success)
                {
                    // A clipboard failure is ignored. The code is still shown in the message
                    // below.
                    try { Clipboard.SetText(response.Code); } catch { }
                    MessageBox.Show(
                        $"설정 코드: {response.Code}\n" +
                        $"(클립보드에 복사됨)\n\n" +
                        $"프린터 {response.PrinterCount}대 설정이 업로드되었습니다.\n" +
                        $"다른 PC에서 이 코드를 입력하면 동일한 설정으로 설치할 수 있습니다.\n\n" +
                        $"2시간 후 자동 삭제됩니다.",
                        "설정 업로드 완료", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    SetStatus($"설정 업로드 완료: 코드 {response.Code} ({response.PrinterCount}대)");
                }
                else
                {
                    // Covers both a null response and one reporting failure. The server's message
                    // is used when it has one.
                    string err = response?.Message ?? "서버 응답 오류";
                    MessageBox.Show($"설정 업로드 실패: {err}", "오류",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                    SetStatus("설정 업로드 실패");
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("설정 업로드 오류", ex);
                MessageBox.Show($"설정 업로드 중 오류가 발생했습니다.\n{ex.Message}", "오류",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                SetStatus("설정 업로드 오류");
            }
            finally
            {
                // Re-enabled on every path after the button was disabled, including exceptions.
                btnUploadConfig.Enabled = true;
            }
        }

        /// <summary>
        /// Loads shared settings either by code or by a company search. Both paths finish in
        /// ApplyDownloadedPrinters and refresh the guide.
        /// </summary>
        private async void btnDownloadConfig_Click(object sender, EventArgs e)
        {
            // 선택 다이얼로그
            string choice = ShowChoiceDialog("설정 다운로드 방식 선택",
                "코드 입력", "임시 공유 코드로\n다운로드",
                "회사 정보로 검색", "회사명/사업자번호/전화번호\n로 검색 후 다운로드");

            if (choice == null) return;

            if (choice == "second")
            {
                using (var searchForm = new ConfigSearchForm(_apiClient))
                {
                    // Applies only when the search form returns OK and provides a printer list.
                    if (searchForm.ShowDialog(this) == DialogResult.OK && searchForm.SelectedPrinters != null)
                    {
                        ApplyDownloadedPrinters(searchForm.SelectedPrinters);
                        SetStatus($"설정 다운로드 완료: {searchForm.SelectedCompanyName} ({searchForm.SelectedPrinters.Count}대)");
                        UpdateGuideHint();
                    }
                }
                return;
            }

            string code = ShowInputDialog("설정 코드 입력", "업로드 시 지정한 설정 코드를 입력하세요:");
            // Cancel or empty input ends without a message.
            if (string.IsNullOrEmpty(code)) return;

            code = code.Trim().ToUpper();
            // Only the length is checked here, unlike upload, which also limits the characters. "
            // ab1 " becomes "AB1" and passes.
            if (code.Length < 2 || code.Length > 6)
            {
                MessageBox.Show("2~6자리 코드를 입력하세요.", "입력 오류",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            btnDownloadConfig.Enabled = false;
            SetStatus($"설정 다운로드 중... (코드: {code})");

            try
            {
                var response = await _apiClient.DownloadConfig(code);

                // A null response or a failure flag is shown as a warning. The server's message is
                // used when present.
                if (response == null || !response.Success)
                {
                    string err = response?.Message ?? "설정 코드를 찾을 수 없거나 만료되었습니다.";
                    MessageBox.Show(err, "다운로드 실패", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    SetStatus("설정 다운로드 실패");
                    return;
                }

                // A successful response with no printers is still treated as a failure, so nothing
                // is applied.
                if (response.Printers == null || response.Printers.Count == 0)
                {
                    MessageBox.Show("설정 데이터에 프린터 정보가 없습니다.", "오류",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    SetStatus("설정 다운로드 실패: 빈 데이터");
                    return;
                }

                // The guide refresh follows so the hint and the hand reflect the newly applied
                // printers.
                ApplyDownloadedPrinters(response.Printers);

                SetStatus($"설정 다운로드 완료: {response.Printers.Count}대 (코드: {code})");
                UpdateGuideHint();
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("설정 다운로드 오류", ex);
                MessageBox.Show($"설정 다운로드 중 오류가 발생했습니다.\n{ex.Message}", "오류",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                SetStatus("설정 다운로드 오류");
            }
            finally
            {
                // Re-enabled on every path after the button was disabled.
                btnDownloadConfig.Enabled = true;
            }
        }

        /// <summary>
        /// Color only gives "inkjet_color", black-and-white only gives "laser_bw", and both or
        /// neither give "laser_color".
        /// </summary>
        private string GuessTypeFromConfig(SharedPrinterConfig shared)
        {
            if (shared.InstallColor && !shared.InstallBW) return "inkjet_color";
            if (!shared.InstallColor && shared.InstallBW) return "laser_bw";
            return "laser_color";
        }

        /// <summary>
        /// Returns the stored config objects themselves, in grid order, for checked rows whose IP
        /// has a config with a real manufacturer and model. Neither may be empty or a placeholder.
        /// </summary>
        private List<PrinterConfig> CollectConfiguredPrinters()
        {
            var result = new List<PrinterConfig>();
            foreach (DataGridViewRow row in dgvPrinters.Rows)
            {
                if (row.Cells["colSelect"].Value != null && (bool)row.Cells["colSelect"].Value)
                {
                    string ip = row.Cells["colIP"].Value?.ToString();
                    if (ip != null && _printerConfigs.ContainsKey(ip))
                    {
                        var cfg = _printerConfigs[ip];
                        if (!string.IsNullOrEmpty(cfg.Manufacturer) && cfg.Manufacturer != "알 수 없음"
                            && !string.IsNullOrEmpty(cfg.Model) && cfg.Model != "수동 선택 필요")
                        {
                            result.Add(cfg);
                        }
                    }
                }
            }
            return result;
        }
    }
}
