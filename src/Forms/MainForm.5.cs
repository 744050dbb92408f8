/*
 * Applies downloaded shared printer settings to the main window's printer grid, builds two small
 * modal dialogs (a two-button choice and a short text input), and maps duplex and type strings to
 * and from the values used by the UI controls. It also sets the install checkboxes and the
 * default-printer combo from a printer type, and runs a tray check on a hidden key combination.
 * The code shares the form's state: _printerList, _printerConfigs and the dgvPrinters rows are
 * cleared together and filled per IP, _isLoadingSettings is raised while checkboxes are set in
 * code, and _trayChecking keeps tray checks from overlapping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using PrinterAutoInstaller.Api;
using PrinterAutoInstaller.Installer;
using PrinterAutoInstaller.Models;
using PrinterAutoInstaller.Utils;

namespace PrinterAutoInstaller.Forms
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Asks for confirmation only when the list already holds printers. Answering No returns
        /// with nothing changed, while Yes clears the printer list, the configs, the grid rows and
        /// the selected row index together so they stay in step.
        /// </summary>
        private void ApplyDownloadedPrinters(List<SharedPrinterConfig> printers)
        {
            if (_printerList.Count > 0)
            {
                var result = MessageBox.Show(
                    $"현재 {_printerList.Count}대의 프린터가 목록에 있습니다.\n" +
                    $"기존 목록을 비우고 다운로드한 설정({printers.Count}대)을 적용하시겠습니까?",
                    "기존 목록 확인",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question);

                if (result != DialogResult.Yes)
                {
                    return;
                }

                _printerList.Clear();
                _printerConfigs.Clear();
                dgvPrinters.Rows.Clear();
                _selectedRowIndex = -1;
            }

            // Entries whose IP is already listed are skipped, so if the download repeats an IP
            // only its first entry is added.
            foreach (var shared in printers)
            {
                var printerInfo = new PrinterInfo
                {
                    IP = shared.IP,
                    Manufacturer = shared.Manufacturer,
                    Model = shared.Model,
                    Type = GuessTypeFromConfig(shared),
                    Status = "설정 공유",
                    IsConfigured = true
                };

                if (_printerList.Any(p => p.IP == shared.IP))
                {
                    continue;
                }

                AddPrinterToList(printerInfo);

                // The stored config is replaced only when an entry under this IP already exists
                // after AddPrinterToList. It is built with the "bw" argument, and the name box is
                // updated only if the grid's selected row shows this same IP.
                if (_printerConfigs.ContainsKey(shared.IP))
                {
                    _printerConfigs[shared.IP] = shared.ToPrinterConfig("bw");

                    if (dgvPrinters.SelectedRows.Count > 0)
                    {
                        var selectedIP = dgvPrinters.SelectedRows[0].Cells["colIP"].Value?.ToString();
                        if (selectedIP == shared.IP)
                        {
                            txtPrinterName.Text = shared.PrinterName;
                        }
                    }
                }

                // The last grid row is taken to be the one just added, and its status,
                // manufacturer and model cells are overwritten with the shared values.
                var lastRowIndex = dgvPrinters.Rows.Count - 1;
                if (lastRowIndex >= 0)
                {
                    var row = dgvPrinters.Rows[lastRowIndex];
                    row.Cells["colConfigStatus"].Value = "완료";
                    UiTheme.StyleConfigStatusCell(row.Cells["colConfigStatus"], true);
                    row.Cells["colManufacturer"].Value = shared.Manufacturer;

                    var displayModel = shared.Model;
                    // Drops a leading "manufacturer plus space" from the model, ignoring case. For
                    // example, Manufacturer "HP" and Model "hp LaserJet M404" display as "LaserJet
                    // M404". A model equal to just "HP" has no trailing space, so it stays
                    // unchanged.
                    if (!string.IsNullOrEmpty(displayModel) && !string.IsNullOrEmpty(shared.Manufacturer))
                    {
                        string manufacturer = shared.Manufacturer + " ";
                        if (displayModel.StartsWith(manufacturer, StringComparison.OrdinalIgnoreCase))
                        {
                            displayModel = displayModel.Substring(shared.Manufacturer.Length + 1).Trim();
                        }
                    }
                    row.Cells["colModel"].Value = displayModel;
                }
            }

            // Refreshes the header and selection info, then reloads the editor from the config of
            // whichever row is now selected, if that row has a config.
            UpdatePrinterListHeader();
            UpdateSelectedInfo();

            if (dgvPrinters.SelectedRows.Count > 0)
            {
                var currentIP = dgvPrinters.SelectedRows[0].Cells["colIP"].Value?.ToString();
                if (!string.IsNullOrEmpty(currentIP) && _printerConfigs.ContainsKey(currentIP))
                {
                    LoadPrinterSettings(currentIP);
                }
            }
            // The count shown is the size of the downloaded list, so it includes entries skipped
            // as duplicate IPs.
            MessageBox.Show(
                $"{printers.Count}대 프린터 설정이 적용되었습니다.\n" +
                "\"선택한 프린터 드라이버 설치\" 버튼을 눌러주세요.",
                "설정 다운로드 완료",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }

        /// <summary>
        /// Returns "first" or "second" depending on the button clicked, or null if the dialog is
        /// closed any other way. The buttons sit side by side at x 20 and x 210, each with its
        /// description label below at RowTop.
        /// </summary>
        private string ShowChoiceDialog(string title, string option1Text, string option1Desc, string option2Text, string option2Desc)
        {
            string result = null;
            var form = new Form
            {
                Text = title,
                ClientSize = new System.Drawing.Size(400, 155),
                FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterParent,
                MaximizeBox = false,
                MinimizeBox = false,
                Font = new System.Drawing.Font("맑은 고딕", 9.5f)
            };

            var btn1 = new Button
            {
                Text = option1Text,
                Location = new System.Drawing.Point(20, 15),
                Size = new System.Drawing.Size(170, 70),
                FlatStyle = FlatStyle.Flat,
                BackColor = UiTheme.Header,
                ForeColor = System.Drawing.Color.White,
                Cursor = Cursors.Hand,
                Font = new System.Drawing.Font("맑은 고딕", 10f, System.Drawing.FontStyle.Bold)
            };
            btn1.FlatAppearance.BorderSize = 0;

            var lbl1 = new Label
            {
                Text = option1Desc,
                Location = new System.Drawing.Point(20, RowTop),
                Size = new System.Drawing.Size(170, 50),
                TextAlign = System.Drawing.ContentAlignment.TopCenter,
                ForeColor = UiTheme.TextSub,
                Font = new System.Drawing.Font("맑은 고딕", 8f)
            };

            var btn2 = new Button
            {
                Text = option2Text,
                Location = new System.Drawing.Point(210, 15),
                Size = new System.Drawing.Size(170, 70),
                FlatStyle = FlatStyle.Flat,
                BackColor = UiTheme.Accent,
                ForeColor = System.Drawing.Color.White,
                Cursor = Cursors.Hand,
                Font = new System.Drawing.Font("맑은 고딕", 10f, System.Drawing.FontStyle.Bold)
            };
            btn2.FlatAppearance.BorderSize = 0;

            var lbl2 = new Label
            {
                Text = option2Desc,
                Location = new System.Drawing.Point(210, RowTop),
                Size = new System.Drawing.Size(170, 50),
                TextAlign = System.Drawing.ContentAlignment.TopCenter,
                ForeColor = UiTheme.TextSub,
                Font = new System.Drawing.Font("맑은 고딕", 8f)
            };

            // The click handlers store the choice in the captured local variable before closing,
            // and ShowChoiceDialog reads that variable after ShowDialog returns.
            btn1.Click += (s, ev) => { result = "first"; form.Close(); };
            btn2.Click += (s, ev) => { result = "second"; form.Close(); };

            form.Controls.AddRange(new Control[] { btn1, lbl1, btn2, lbl2 });
            // The using block disposes the dialog and its controls once the modal loop ends.
            // result has already been set by then.
            using (form) form.ShowDialog(this);
            return result;
        }
        private string ShowInputDialog(string title, string prompt)
        {
            // 줄 수에 따라 라벨/입력칸/버튼 위치를 모두 조정한다 (겹침 방지).
            int lineCount = prompt.Split('\n').Length;
            // Gives the prompt label one row height per line, with at least one row. For example,
            // a three-line prompt gets three times the single-row height, and the text box, the
            // buttons and the form height all shift down by the extra two rows. prompt must not be
            // null, because Split is called on it.
            int labelH = Math.Max(RowPitch - 12, lineCount * (RowPitch - 12));
            int boxTop = RowTop - 75 + labelH + 8;
            int btnTop = boxTop + RowPitch + 8;
            int formH = btnTop + 75;

            var form = new Form
            {
                Width = 380,
                Height = formH,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                Text = title,
                StartPosition = FormStartPosition.CenterParent,
                MaximizeBox = false,
                MinimizeBox = false,
                Font = new System.Drawing.Font("맑은 고딕", 9.5f)
            };

            var lbl = new Label { Left = 20, Top = 15, Width = 330, Height = labelH, Text = prompt };
            // Input is limited to six characters and is forced to upper case, so the returned text
            // is upper case and may be empty if OK is pressed with nothing typed.
            var txt = new TextBox
            {
                Left = 20, Top = boxTop, Width = 330,
                MaxLength = 6,
                CharacterCasing = CharacterCasing.Upper,
                Font = new System.Drawing.Font("맑은 고딕", 14f, System.Drawing.FontStyle.Bold),
                TextAlign = HorizontalAlignment.Center
            };

            // Each button's DialogResult closes the form with that result. AcceptButton and
            // CancelButton map Enter and Escape to them.
            var btnOk = new Button
            {
                Text = "확인", Left = 140, Top = btnTop, Width = RowTop, Height = RowPitch,
                DialogResult = DialogResult.OK,
                BackColor = UiTheme.Accent, ForeColor = System.Drawing.Color.White,
                FlatStyle = FlatStyle.Flat
            };
            btnOk.FlatAppearance.BorderSize = 0;

            var btnCancel = new Button
            {
                Text = "취소", Left = ColErrorW, Top = btnTop, Width = RowTop, Height = RowPitch,
                DialogResult = DialogResult.Cancel,
                FlatStyle = FlatStyle.Flat
            };

            form.Controls.AddRange(new Control[] { lbl, txt, btnOk, btnCancel });
            form.AcceptButton = btnOk;
            form.CancelButton = btnCancel;

            using (form)
            {
                // Cancel, Escape or closing the window all return null. Only OK returns the typed
                // text.
                if (form.ShowDialog(this) != DialogResult.OK)
                {
                    return null;
                }

                return txt.Text;
            }
        }

        /// <summary>
        /// Turns a duplex setting into a list index. Any unrecognised string, including null, maps
        /// to 0, so it comes back from IndexToDuplex as "single".
        /// </summary>
        private int DuplexToIndex(string duplex)
        {
            switch (duplex)
            {
                case "duplex-long": return 1;
                case "duplex-short": return 2;
                case "single+duplex": return 3;
                default: return 0;
            }
        }

        /// <summary>
        /// This is the inverse of DuplexToIndex. An index of 0, a negative index or an index above
        /// 3 all yield "single".
        /// </summary>
        private string IndexToDuplex(int index)
        {
            switch (index)
            {
                case 1: return "duplex-long";
                case 2: return "duplex-short";
                case 3: return "single+duplex";
                default: return "single";
            }
        }

        private string ExtractModelNumber(string modelStr)
        {
            return PrinterAutoInstaller.Utils.ModelMatcher.ExtractModelNumber(modelStr);
        }

        private static string TrimTrailingLetters(string core)
        {
            return PrinterAutoInstaller.Utils.ModelMatcher.TrimTrailingLetters(core);
        }

        /// <summary>
        /// Maps the three display labels to type keys. Any other label falls back to "laser_color".
        /// </summary>
        private string DisplayTypeToType(string displayType)
        {
            switch (displayType)
            {
                case "흑백 레이저": return "laser_bw";
                case "컬러 레이저": return "laser_color";
                case "컬러 잉크젯": return "inkjet_color";
                default: return "laser_color";
            }
        }

        /// <summary>
        /// _isLoadingSettings stays true while the device type and checkboxes are set in code. It
        /// is cleared before the default-printer combo is rebuilt. The "laser_color" case and the
        /// default case set the same three checkboxes.
        /// </summary>
        private void ApplyDriverOptionsToUI(string type)
        {
            _isLoadingSettings = true;
            SetPurposeDeviceType(type);

            switch (type)
            {
                case "inkjet":
                case "inkjet_color":
                    chkInstallColor.Checked = true;
                    chkInstallBW.Checked = false;
                    chkInstallFax.Checked = false;
                    break;
                case "laser_bw":
                    chkInstallColor.Checked = false;
                    chkInstallBW.Checked = true;
                    chkInstallFax.Checked = false;
                    break;
                case "laser_color":
                    chkInstallColor.Checked = true;
                    chkInstallBW.Checked = true;
                    chkInstallFax.Checked = true;
                    break;
                default:
                    chkInstallColor.Checked = true;
                    chkInstallBW.Checked = true;
                    chkInstallFax.Checked = true;
                    break;
            }

            _isLoadingSettings = false;
            UpdateDefaultPrinterCombo();
        }

        /// <summary>
        /// Delegates to the config's own type defaults. The type argument is passed through
        /// unchanged.
        /// </summary>
        private void ApplyDriverOptionsByType(PrinterConfig config, string type)
        {
            config.ApplyTypeDefaults(type);
        }

        private bool IsMFP(PrinterConfig config)
        {
            return PrinterConfig.IsMfpModel(config.Manufacturer, config.Model);
        }

        /// <summary>
        /// Does nothing when the combo is empty. Otherwise it tries each label of the priority list
        /// in order and selects the first one present in the combo.
        /// </summary>
        private void SetDefaultPrinterCombo(string defaultPrinter)
        {
            if (cboDefaultPrinter.Items.Count == 0)
            {
                return;
            }

            string[] priorityList;
            switch (defaultPrinter)
            {
                case "color":
                    priorityList = new[] { "컬러 드라이버", "컬러 드라이버 (단면)" };
                    break;
                // For a duplex preference, the duplex-specific entry is tried first and the plain
                // entry is tried second. For example, "color-duplex" on a combo without a duplex
                // colour entry selects the plain colour driver.
                case "color-duplex":
                    priorityList = new[] { "컬러 드라이버 (양면)", "컬러 드라이버" };
                    break;
                case "bw":
                    priorityList = new[] { "흑백 드라이버", "흑백 드라이버 (단면)" };
                    break;
                case "bw-duplex":
                    priorityList = new[] { "흑백 드라이버 (양면)", "흑백 드라이버" };
                    break;
                case "fax":
                    priorityList = new[] { "팩스 드라이버" };
                    break;
                default:
                    priorityList = new[] { "지정 안 함" };
                    break;
            }

            int selectIndex = -1;
            foreach (var target in priorityList)
            {
                selectIndex = cboDefaultPrinter.Items.IndexOf(target);
                if (selectIndex >= 0)
                {
                    break;
                }
            }

            if (selectIndex >= 0)
            {
                cboDefaultPrinter.SelectedIndex = selectIndex;
                return;
            }

            // When none of the priority labels is present, the second item is selected if there is
            // one, otherwise the first item.
            if (cboDefaultPrinter.Items.Count > 1)
            {
                cboDefaultPrinter.SelectedIndex = 1;
                return;
            }

            cboDefaultPrinter.SelectedIndex = 0;
        }
        /// <summary>
        /// Only the exact Ctrl+Shift+T combination triggers the check. Returning true marks the key
        /// as handled, and every other key goes to the base handling.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // 숨김 기능: Ctrl+Shift+T — 용지함 점검을 실행한다
            if (keyData == (Keys.T | Keys.Shift | Keys.Control))
            {
                RunTrayCheck();
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// As an async void handler, RunTrayCheck catches its own exceptions. _trayChecking makes a
        /// second key press during a running check return at once.
        /// </summary>
        private async void RunTrayCheck()
        {
            if (_trayChecking) return;
            _trayChecking = true;
            string before = tsslStatus.Text;
            var oldCursor = this.Cursor;
            try
            {
                this.Cursor = Cursors.WaitCursor;
                tsslStatus.Text = "용지함 점검을 시작합니다 (읽기만 합니다)...";
                // Progress may be reported from another thread, so updates are posted to the UI
                // thread with BeginInvoke. Exceptions from posting are swallowed so they cannot
                // end the check.
                Action<string> onProgress = s =>
                {
                    try { this.BeginInvoke(new Action(() => tsslStatus.Text = s)); }
                    catch { }
                };

                string msg = await PrinterAutoInstaller.Installer.TrayCheck.RunAsync(
                    _apiClient, true, onProgress);

                // The cursor is restored before the message box so it does not spin while the
                // result is shown. The status text set here lasts only until the finally block
                // puts back the earlier text.
                this.Cursor = oldCursor;
                tsslStatus.Text = "용지함 점검을 마쳤습니다";
                MessageBox.Show(this, msg, "용지함 점검",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("용지함 점검 실패", ex);
                this.Cursor = oldCursor;
                MessageBox.Show(this, "용지함 점검을 마치지 못했습니다. 프로그램을 다시 켠 뒤 한 번 더 눌러 주세요.\n(" + ex.Message + ")",
                    "용지함 점검", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                // The finally block restores the cursor and status text and clears the flag on
                // success and on failure alike, so a failed check does not block later runs.
                this.Cursor = oldCursor;
                tsslStatus.Text = before;
                _trayChecking = false;
            }
        }
        
        /// <summary>
        /// Disposes the designer components container when disposing is requested, then lets the
        /// base form release the rest.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
