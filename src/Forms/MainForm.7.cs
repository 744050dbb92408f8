/*
 * Keeps the purpose-printer rows (up to four on screen) in step with their list of models, and
 * redraws the install preview beneath them. Control events write straight into the model.
 * ShowPurposeRows and ApplyRowLocks write model values back into the controls under the
 * _purposeUiBusy flag, so those writes are not echoed back as edits. Edits end in
 * RefreshPurposePreview, which rebuilds the preview text and calls LayoutPurposePanel. That method
 * places the panel, shifts the controls below it through LayoutBelowOptions and, when the panel's
 * height has changed, resizes the window with FitWindowHeight.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using PrinterAutoInstaller.Models;
using PrinterAutoInstaller.Utils;
using PrinterAutoInstaller.Installer;

namespace PrinterAutoInstaller.Forms
{
    public partial class MainForm : Form
    {
        // ========== 컨트롤 전용 ==========
        private static readonly string GUIDE_SHOWN_FILE = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "PrinterAutoInstaller", "guide_shown.dat");

        // 콤보 인덱스 ↔ 값 매핑
        private static readonly string[] TrayOrder  = { "auto","tray1","tray2","tray3","tray4","rear","manual" };
        /// <summary>
        /// Each position in these arrays equals a combo box index, so TrayOrder[i] is the value
        /// shown at tray index i; the order must match the combo items.
        /// </summary>
        private static readonly string[] MediaOrder = { "plain","thick","label","envelope","glossy" };
        private static readonly string[] PaperOrder = { "keep","a4","a3","b4","b5","a5","letter","envelope","postcard" };

        // ====================================================================
        // 용도 행 UI — 모든 입력은 모델을 직접 바꾼다(폼→모델 이벤트)
        // ====================================================================
        private void OnRowSuffixChanged(int i)
        {
            // The busy flag is set while code fills controls from the model, so those writes are
            // not stored back; the index check skips hidden slots past the end of the list.
            if (_purposeUiBusy || i >= _purposeRows.Count) return;
            // Text is stored untrimmed on each keystroke. Errors are redrawn only once some row
            // has been left, since only touched rows ever show them.
            _purposeRows[i].Suffix = _rowSuffix[i].Text;
            if (_touchedRows.Count > 0) ShowPurposeErrors();
            RefreshPurposePreview();
        }

        private void OnRowSuffixLeave(int i)
        {
            if (_purposeUiBusy || i >= _purposeRows.Count) return;
            var p = _purposeRows[i];
            // Trimming happens on leave, e.g. " 2F " becomes "2F". The box is rewritten only if
            // trimming changed it, and under the busy flag.
            var s = (_rowSuffix[i].Text ?? "").Trim();
            if (s != _rowSuffix[i].Text)
            {
                _purposeUiBusy = true;
                try { _rowSuffix[i].Text = s; }
                finally { _purposeUiBusy = false; }
            }
            p.Suffix = s;
            _touchedRows.Add(p);
            ApplyRowLocks();
            ShowPurposeErrors();
            RefreshPurposePreview();
        }

        // 표시→모델: 콤보 인덱스를 매핑으로 값에 옮긴다
        private void OnRowComboChanged(int i)
        {
            if (_purposeUiBusy || i >= _purposeRows.Count) return;
            var p = _purposeRows[i];
            // Math.Max maps -1 (no selection) to index 0, e.g. tray "auto". Colour index 0 means
            // colour; duplex index 1 means long-edge, and anything else means single.
            p.Tray     = TrayOrder[Math.Max(0, _rowTray[i].SelectedIndex)];
            p.Media    = MediaOrder[Math.Max(0, _rowMedia[i].SelectedIndex)];
            p.PaperSize= PaperOrder[Math.Max(0, _rowPaper[i].SelectedIndex)];
            p.Color    = _rowColor[i].SelectedIndex == 0;
            p.Duplex   = _rowDuplex[i].SelectedIndex == 1 ? "duplex-long" : "single";
            RefreshPurposePreview();
        }

        private void ShowPurposeRows()
        {
            _purposeUiBusy = true;
            try
            {
                for (int i = 0; i < 4; i++)
                {
                    bool on = i < _purposeRows.Count;
                    foreach (var c in new Control[] { _rowSuffix[i], _rowTray[i], _rowMedia[i],
                        _rowPaper[i], _rowColor[i], _rowDuplex[i], _rowRemove[i] })
                        c.Visible = on;
                    if (!on) { _rowError[i].Visible = false; continue; }
                    // 입력을 모델에서 읽는다 — 모델→표시의 한 방향, 매핑 하나
                    var r = _purposeRows[i];
                    // Colour and duplex combos are not set here; ApplyRowLocks, called right
                    // after, sets them together with the locks.
                    _rowSuffix[i].Text = r.Suffix ?? "";
                    _rowTray[i].SelectedIndex  = TrayIndex(r.Tray);
                    _rowMedia[i].SelectedIndex = MediaIndex(r.Media);
                    _rowPaper[i].SelectedIndex = PaperIndex(r.PaperSize);
                }
            }
            finally { _purposeUiBusy = false; }
            ApplyRowLocks();
            ShowPurposeErrors();
            RefreshPurposePreview();
        }

        /// <summary>라벨(표시 이름 보기) 행은 필수 선택이 옵션에서 파생돼 직접 고치지 못하게 잠근다
        /// (흑백 전용이면 컬러도 잠금). 모델에도 파생 값을 맞춰 미리보기·검증과 일치시킨다.</summary>
        private void ApplyRowLocks()
        {
            if (_rowColor == null) return;
            // On a laser_bw device every row becomes black and white. A label row also takes
            // colour from the colour checkbox (never on laser_bw), single-sided and A4, so on
            // laser_bw it ends up Color false, "single", "a4".
            bool bw = _purposeDeviceType == "laser_bw";
            _purposeUiBusy = true;
            try
            {
                int n = Math.Min(_purposeRows.Count, 4);
                for (int i = 0; i < n; i++)
                {
                    var p = _purposeRows[i];
                    bool label = _labelRows.Contains(p);
                    if (bw) p.Color = false;
                    if (label) { p.Color = !bw && chkInstallColor.Checked; p.Duplex = "single"; p.PaperSize = "a4"; }
                    _rowSuffix[i].ReadOnly = label;
                    _rowPaper[i].SelectedIndex = PaperIndex(p.PaperSize);
                    _rowPaper[i].Enabled = !label;                // 라벨은 A4 고정
                    _rowColor[i].SelectedIndex = p.Color ? 0 : 1;
                    _rowColor[i].Enabled = !(bw || label);
                    _rowDuplex[i].SelectedIndex = (p.Duplex == "duplex-long") ? 1 : 0;
                    _rowDuplex[i].Enabled = !label;
                }
            }
            finally { _purposeUiBusy = false; }
        }

        /// <summary>현재 행에 대한 검증 결과를 화면에 반영하고, 검증 결과 배열을 돌려준다.</summary>
        private string[] ShowPurposeErrors()
        {
            // Errors are computed for all rows but shown only for rows in _touchedRows, i.e. rows
            // whose suffix box was left at least once.
            var errors = ValidatePurposeRows(_purposeRows, _labelRows);
            int n = Math.Min(_purposeRows.Count, 4);
            for (int i = 0; i < 4; i++)
            {
                bool show = i < n && errors[i] != null && _touchedRows.Contains(_purposeRows[i]);
                _rowError[i].Text = show ? errors[i] : "";
                _rowError[i].Visible = show;
                _rowSuffix[i].BackColor = show ? UiTheme.DangerSoft
                    : (_rowSuffix[i].ReadOnly ? SystemColors.Control : SystemColors.Window);
            }
            return errors;
        }

        /// <summary>행 수에 따라 용도 패널과 미리보기 카드의 위치·높이를 맞춘다.</summary>
        private void LayoutPurposePanel()
        {
            if (_rowSuffix == null) return;
            int n = Math.Min(_purposeRows.Count, 4);
            bool hasRows = n > 0;
            foreach (var l in new[] { lblHdrSuffix, lblHdrTray, lblHdrMedia, lblHdrPaper, lblHdrColor, lblHdrDuplex })
                l.Visible = hasRows;                                // 행이 없으면 머리글을 숨긴다
            lblPurposeEmpty.Visible = !hasRows;
            // E.g. with three rows the content below starts at RowTop + 2 * RowPitch + 27; with
            // none, it starts under the empty-list label.
            int afterRows = hasRows ? RowTop + (n - 1) * RowPitch + 27 : lblPurposeEmpty.Bottom;

            // "설치될 프린터"는 이름 + 설명 두 컬럼. 패널 높이는 두 라벨 중 큰 실제 높이에 맞춘다
            int linesH = Math.Max(lblPreviewNames.GetPreferredSize(Size.Empty).Height,
                                  lblPreviewDesc.GetPreferredSize(Size.Empty).Height);
            pnlPurposePreview.Top = afterRows + 10;
            lblPreviewNames.Height = linesH;
            lblPreviewDesc.Height = linesH;
            pnlPurposePreview.Height = lblPreviewNames.Top + linesH + 8;
            lblTrayNote.Top = pnlPurposePreview.Bottom + 6;
            pnlPurposes.Height = lblTrayNote.Bottom + 10;
            pnlPurposes.Visible = chkPurposes.Checked;
            LayoutBelowOptions();

            // 용도 패널이 차지하는 높이가 바뀌었을 때만 창 높이를 다시 맞춘다
            int extra = chkPurposes.Checked ? pnlPurposes.Height + 8 : 0;
            // Resizing only when the panel's height changed keeps typing from resizing the window.
            // Before the handle exists, or while the form is hidden, nothing is recorded, so the
            // first visible layout still fits.
            if (extra != _lastPurposeExtra && IsHandleCreated && Visible)
            {
                _lastPurposeExtra = extra;
                FitWindowHeight(Screen.FromControl(this).WorkingArea);   // 지금 머문 모니터 — 작업 영역을 안 넘도록
            }
        }

        /// <summary>용도 패널을 켜면 창을 그만큼 키우고, 끄면 원래 크기로 되돌린다.
        /// 모니터를 넘지 않게 창 위치를 옮긴다.</summary>
        private void FitWindowHeight(Rectangle workArea)
        {
            if (WindowState != FormWindowState.Normal) return;       // 최대화·최소화 중엔 건드리지 않는다
            // chrome is the title bar and border height, added so that desired is a full window
            // height.
            int chrome = Height - ClientSize.Height;
            int extra = chkPurposes.Checked ? pnlPurposes.Height + 8 : 0;
            var desired = DesignClientHeight + extra + chrome;
            // 창의 "최소" 높이를 DesignMinHeight(작업 영역 이하)로 맞춘다 — 그 아래로는 줄어들지 않는다
            var minH = Math.Min(DesignMinHeight, workArea.Height);
            if (MinimumSize.Height != minH) MinimumSize = new Size(MinimumSize.Width, minH);
            // E.g. a 900px work area turns a desired 1100 into 900, while anything below minH is
            // raised to minH.
            var h = Math.Max(minH, Math.Min(desired, workArea.Height));
            if (Height != h) Height = h;
            if (Bottom > workArea.Bottom)                            // 창 아래가 작업 영역을 넘으면
                Top = Math.Max(workArea.Top, workArea.Bottom - Height);   // 위로 올린다
        }

        private void LayoutBelowOptions()
        {
            // 스크롤 보정 적용 — AutoScrollPosition은 음수라 + 로.
            int sy = pnlMain.AutoScrollPosition.Y;
            // x is the logical top of the install bar, pushed down by the open panel plus 8px. sy
            // is added only to child positions; the rail height is a difference and needs none.
            int x = PurposesTop;
            if (chkPurposes.Checked) { pnlPurposes.Top = PurposesTop + sy; x += pnlPurposes.Height + 8; }
            pnlInstallBar.Top = x + sy;
            badge3.Top = x + 21 + sy;
            pnlRail2.Height = x + 8 - Rail2Top;
        }

        private void RefreshPurposePreview()
        {
            if (_rowSuffix == null || _purposeUiBusy) return;   // 로드/행 갱신 중의 입력 이벤트는 건너뜀
            // Connection and port come from the config saved for the selected IP, defaulting to
            // "network". Everything else is read from the live controls, and purposes are included
            // only while that checkbox is on.
            var baseName = PrinterConfig.SanitizePrinterName(txtPrinterName.Text ?? "") ?? "";
            if (baseName.Length == 0) baseName = "(프린터 이름)";
            var ip = GetSelectedIP();
            PrinterConfig cfg = null;
            if (ip != null) _printerConfigs.TryGetValue(ip, out cfg);
            var lines = BuildInstallPreviewLines(new PrinterConfig
            {
                PrinterName = baseName,
                Connection = cfg?.Connection ?? "network", PortName = cfg?.PortName,
                InstallColor = chkInstallColor.Checked, InstallBW = chkInstallBW.Checked,
                InstallFax = chkInstallFax.Checked && chkInstallFax.Enabled,
                ColorDuplex = IndexToDuplex(cboColorDuplex.SelectedIndex),
                BWDuplex = IndexToDuplex(cboBWDuplex.SelectedIndex),
                DefaultPrinter = ParseDefaultPrinterSelection(cboDefaultPrinter.SelectedItem?.ToString()),
                ColorTray = TrayOrder[Math.Max(0, cboColorTray.SelectedIndex)], BwTray = TrayOrder[Math.Max(0, cboBwTray.SelectedIndex)],
                InstallLabel = false,
                Purposes = chkPurposes.Checked ? _purposeRows : new List<PurposePrinter>()
            }, _purposeDeviceType, _labelRows);
            if (lines.Count == 0) lines.Add("(설치할 프린터 없음)\t컬러·흑백·팩스 드라이버 중 하나 이상을 골라 주세요");
            // 이름 컬럼 / 설명 컬럼 — 각 줄은 탭으로 나뉜다
            var names = lines.Select(l => l.Split('\t')[0]).ToList();
            // Lines are "name\tdescription"; a line without a tab gets an empty description, so
            // both columns keep the same line count.
            var descs = lines.Select(l => { var p = l.Split('\t'); return p.Length > 1 ? p[1] : ""; }).ToList();
            lblPreviewNames.Text = string.Join("\n", names);
            lblPreviewDesc.Text = string.Join("\n", descs);
            // 이름 컬럼 폭은 가장 긴 이름에 맞춘다(120~470)
            int w = names.Select(s => TextRenderer.MeasureText(s, lblPreviewNames.Font).Width).DefaultIfEmpty(0).Max() + 6;
            // E.g. a widest name of 80px gives 86, which is raised to 120; 600px gives 606, which
            // is cut to 470.
            w = Math.Max(120, Math.Min(470, w));
            lblPreviewNames.Width = w;
            lblPreviewDesc.Left = lblPreviewNames.Left + w + 14;
            lblPreviewDesc.Width = pnlPurposePreview.Width - lblPreviewDesc.Left - 10;
            // Layout runs last because it measures the preferred heights of the new texts.
            LayoutPurposePanel();
        }
    }
}
