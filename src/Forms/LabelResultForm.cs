/*
 * Shows the printer labels generated for one company in a dialog, and lets the user copy or print
 * their install URLs. Each URL is the server root plus "/i/" plus the label's token, or its code
 * if there is no token. The constructor cleans up its inputs and fills the grid once. The per-row
 * copy buttons and the copy-all button both go through CopyToClipboard, which retries. The print
 * button opens a preview whose PrintPage handler splits the labels across pages, using
 * _printRowIndex to remember where it stopped. Rows are added in _labels order, and the click
 * handler looks up a label by its row index.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Windows.Forms;
using PrinterAutoInstaller.Models;
using PrinterAutoInstaller.Utils;

namespace PrinterAutoInstaller.Forms
{
    public class LabelResultForm : Form
    {
        private readonly string _companyName;
        private readonly List<LabelInfo> _labels;
        private readonly string _serverRootUrl;
        /// <summary>
        /// Index of the next label to draw. It persists between PrintPage calls so each page
        /// continues from where the previous page stopped.
        /// </summary>
        private int _printRowIndex;

        public LabelResultForm(string companyName, List<LabelInfo> labels, string serverRootUrl)
        {
            InitializeComponent();

            _companyName = companyName ?? "";
            _labels = labels ?? new List<LabelInfo>();
            // Trailing slashes are trimmed so the "/i/" join in BuildUrl never produces a double
            // slash, e.g. "root/" becomes "root" and then "root/i/ABC".
            _serverRootUrl = (serverRootUrl ?? "").TrimEnd('/');

            lblCompany.Text = $"회사: {_companyName}  ·  생성된 라벨 {_labels.Count}건";

            PopulateGrid();
        }

        private string BuildUrl(LabelInfo lbl)
        {
            if (lbl == null) return "";
            // If both Token and Code are empty or null, the URL ends in a bare "/i/".
            var target = !string.IsNullOrEmpty(lbl.Token) ? lbl.Token : (lbl.Code ?? "");
            return _serverRootUrl + "/i/" + target;
        }

        /// <summary>
        /// Joins manufacturer and model without repeating the manufacturer when the model already
        /// starts with it, ignoring case. For example, "HP" with "hp LaserJet" gives "hp LaserJet",
        /// while "HP" with "LaserJet" gives "HP LaserJet". If either part is blank, the other is
        /// returned trimmed.
        /// </summary>
        private static string FormatPrinterName(string manufacturer, string model)
        {
            var m = (manufacturer ?? "").Trim();
            var md = (model ?? "").Trim();

            if (string.IsNullOrEmpty(m))
                return md;

            if (string.IsNullOrEmpty(md))
                return m;

            var ml = m.ToLowerInvariant();
            var mdl = md.ToLowerInvariant();

            if (mdl == ml) return md;
            // The trailing space in the check matters: "HP" with "HPX100" still gives "HP HPX100",
            // because the model must start with the manufacturer followed by a word break.
            if (mdl.StartsWith(ml + " ")) return md;

            return m + " " + md;
        }

        private void PopulateGrid()
        {
            gridLabels.Rows.Clear();
            foreach (var lbl in _labels)
            {
                var pname = FormatPrinterName(lbl.Manufacturer, lbl.Model);
                // An explicit PrinterName replaces the composed manufacturer/model name.
                if (!string.IsNullOrEmpty(lbl.PrinterName)) pname = lbl.PrinterName;

                gridLabels.Rows.Add(
                    lbl.Code,
                    pname,
                    lbl.IP ?? "",
                    BuildUrl(lbl),
                    "복사"
                );
            }
        }

        private void gridLabels_CellContentClick(object sender, DataGridViewCellEventArgs e)
        {
            // Header-row and header-column clicks report an index of -1.
            if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
            if (e.ColumnIndex != colCopy.Index) return;
            if (e.RowIndex >= _labels.Count) return;

            var lbl = _labels[e.RowIndex];
            var url = BuildUrl(lbl);
            if (CopyToClipboard(url))
            {
                Logger.Instance.Info($"라벨 URL 복사: {lbl.Code}");
                ShowToast("복사됨: " + lbl.Code);
            }
        }

        private void btnCopyAll_Click(object sender, EventArgs e)
        {
            if (_labels.Count == 0) return;

            var sb = new System.Text.StringBuilder();
            foreach (var lbl in _labels)
            {
                // This text uses the composed manufacturer/model name only; PrinterName is not
                // consulted here, unlike in the grid.
                var fullName = FormatPrinterName(lbl.Manufacturer, lbl.Model);
                sb.AppendLine($"[{lbl.Code}] {fullName}  {lbl.IP}");
                sb.AppendLine(BuildUrl(lbl));
                sb.AppendLine();
            }

            // TrimEnd removes the blank line appended after the last label.
            if (CopyToClipboard(sb.ToString().TrimEnd()))
            {
                Logger.Instance.Info($"라벨 {_labels.Count}건 URL 전체 복사");
                MessageBox.Show($"라벨 {_labels.Count}건의 URL이 클립보드에 복사되었습니다.","복사 완료",MessageBoxButtons.OK,MessageBoxIcon.Information);
            }
        }

        private void btnPrint_Click(object sender, EventArgs e)
        {
            if (_labels.Count == 0) return;

            try
            {
                var pd = new PrintDocument();
                pd.DocumentName = "프린터 라벨 - " + _companyName;
                pd.DefaultPageSettings.Margins = new Margins(60, 60, 60, 60);

                // Resetting the index here means every print run, whether the preview render or
                // printing from the preview, starts again at the first label with the title
                // header.
                pd.BeginPrint += (s, pe) => { _printRowIndex = 0; };
                pd.PrintPage += Pd_PrintPage;

                using (var preview = new PrintPreviewDialog())
                {
                    preview.Document = pd;
                    preview.Width = 900;
                    preview.Height = 700;
                    preview.StartPosition = FormStartPosition.CenterParent;
                    preview.ShowDialog(this);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("라벨 인쇄 오류", ex);
                MessageBox.Show("인쇄 중 오류가 발생했습니다.\n" + ex.Message,"오류",MessageBoxButtons.OK,MessageBoxIcon.Error);
            }
        }

        private void Pd_PrintPage(object sender, PrintPageEventArgs e)
        {
            var g = e.Graphics;
            var titleFont = new Font("맑은 고딕", 14, FontStyle.Bold);
            var subFont = new Font("맑은 고딕", 10, FontStyle.Bold);
            var codeFont = new Font("Consolas", 16, FontStyle.Bold);
            var urlFont = new Font("맑은 고딕", 10);
            var monoFont = new Font("Consolas", 10);
            var accentBrush = new SolidBrush(Color.FromArgb(46, 139, 87));
            var headerBrush = new SolidBrush(Color.FromArgb(41, 128, 185));
            var blackBrush = Brushes.Black;
            var grayBrush = new SolidBrush(Color.FromArgb(100, 100, 100));
            var pen = new Pen(Color.FromArgb(200, 200, 200));

            float x = e.MarginBounds.Left;
            float y = e.MarginBounds.Top;
            float printWidth = e.MarginBounds.Width;

            // The title block is drawn only on the page that starts at label zero, which is the
            // first page.
            if (_printRowIndex == 0)
            {
                g.DrawString("프린터 라벨 목록 - " + _companyName, titleFont, accentBrush, x, y);
                y += 30;
                g.DrawString($"총 {_labels.Count}건  ·  출력일 {DateTime.Now:yyyy-MM-dd HH:mm}", urlFont, grayBrush, x, y);
                y += 28;
                g.DrawLine(pen, x, y, x + printWidth, y);
                y += 10;
            }

            // Rows start only while y is above this line. Each row uses 28 + 22 + 12 = 62 units,
            // so the last row can end up to 22 units past MarginBounds.Bottom.
            float bottom = e.MarginBounds.Bottom - 40;
            while (_printRowIndex < _labels.Count && y < bottom)
            {
                var lbl = _labels[_printRowIndex];
                // Unlike FormatPrinterName, this simply joins the two parts with a space. A null
                // part concatenates as empty and the Trim drops the leftover space.
                var printerModel = (lbl.Manufacturer + " " + lbl.Model).Trim();
                if (!string.IsNullOrEmpty(lbl.PrinterName)) printerModel = lbl.PrinterName;

                g.DrawString(lbl.Code, codeFont, headerBrush, x, y);
                g.DrawString(printerModel + (string.IsNullOrEmpty(lbl.IP) ? "" : "  (" + lbl.IP + ")"),subFont, blackBrush,x + 130, y + 4);
                y += 28;
                g.DrawString(BuildUrl(lbl), monoFont, grayBrush, x + 130, y);
                y += 22;
                g.DrawLine(pen, x, y, x + printWidth, y);
                y += 12;

                _printRowIndex++;
            }

            // Setting HasMorePages to true makes the print system call PrintPage again, continuing
            // from _printRowIndex.
            e.HasMorePages = _printRowIndex < _labels.Count;

            titleFont.Dispose(); subFont.Dispose(); codeFont.Dispose(); urlFont.Dispose(); monoFont.Dispose();
            accentBrush.Dispose(); headerBrush.Dispose(); grayBrush.Dispose(); pen.Dispose();
        }

        private bool CopyToClipboard(string text)
        {
            // The clipboard can be briefly held by another process, so SetText is tried up to 3
            // times with an 80 ms sleep after each failure. That means up to 240 ms of waiting on
            // the UI thread before the warning appears.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                try
                {
                    Clipboard.SetText(text ?? "");
                    return true;
                }
                catch
                {
                    System.Threading.Thread.Sleep(80);
                }
            }

            MessageBox.Show("클립보드 복사에 실패했습니다.", "오류", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        private void ShowToast(string message)
        {
            // The "toast" is shown in the form's title bar, and a one-shot timer restores the
            // plain title after 1.5 seconds.
            this.Text = "프린터 라벨  ·  " + message;
            var t = new System.Windows.Forms.Timer { Interval = 1500 };
            t.Tick += (s, ev) => { this.Text = "프린터 라벨"; t.Stop(); t.Dispose(); };
            t.Start();
        }

        #region Designer

        private System.ComponentModel.IContainer components = null;
        private Label lblTitle;
        private Label lblSubtitle;
        private Label lblCompany;
        private DataGridView gridLabels;
        private DataGridViewTextBoxColumn colCode;
        private DataGridViewTextBoxColumn colPrinter;
        private DataGridViewTextBoxColumn colIp;
        private DataGridViewTextBoxColumn colUrl;
        private DataGridViewButtonColumn colCopy;
        private Label lblHint;
        private Button btnCopyAll;
        private Button btnPrint;
        private Button btnClose;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null)) components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// colCopy uses its column Text for every button, so the "복사" value PopulateGrid puts in
        /// each row is not what is displayed. btnClose returns DialogResult.OK and is both the
        /// Accept and Cancel button, so Enter and Esc both close the dialog.
        /// </summary>
        private void InitializeComponent()
        {
            this.lblTitle = new Label();
            this.lblSubtitle = new Label();
            this.lblCompany = new Label();
            this.gridLabels = new DataGridView();
            this.colCode = new DataGridViewTextBoxColumn();
            this.colPrinter = new DataGridViewTextBoxColumn();
            this.colIp = new DataGridViewTextBoxColumn();
            this.colUrl = new DataGridViewTextBoxColumn();
            this.colCopy = new DataGridViewButtonColumn();
            this.btnCopyAll = new Button();
            this.btnPrint = new Button();
            this.btnClose = new Button();
            this.lblHint = new Label();
            ((System.ComponentModel.ISupportInitialize)(this.gridLabels)).BeginInit();
            this.SuspendLayout();

            // lblTitle
            this.lblTitle.Text = "프린터 라벨 생성 완료";
            this.lblTitle.Location = new Point(20, 15);
            this.lblTitle.Size = new Size(720, 26);
            this.lblTitle.Font = new Font("맑은 고딕", 13F, FontStyle.Bold);
            this.lblTitle.ForeColor = UiTheme.Accent;

            // lblSubtitle
            this.lblSubtitle.Text = "아래 라벨을 프린터에 부착하세요. 사용자는 라벨의 URL에 접속해 드라이버를 자동 설치할 수 있습니다.";
            this.lblSubtitle.Location = new Point(20, 44);
            this.lblSubtitle.Size = new Size(720, 20);
            this.lblSubtitle.Font = new Font("맑은 고딕", 9F);
            this.lblSubtitle.ForeColor = UiTheme.TextSub;

            // lblCompany
            this.lblCompany.Text = "";
            this.lblCompany.Location = new Point(20, 68);
            this.lblCompany.Size = new Size(720, 22);
            this.lblCompany.Font = new Font("맑은 고딕", 10F, FontStyle.Bold);
            this.lblCompany.ForeColor = UiTheme.Header;

            // gridLabels
            this.gridLabels.Location = new Point(20, 98);
            this.gridLabels.Size = new Size(720, 320);
            this.gridLabels.Font = new Font("맑은 고딕", 9F);
            this.gridLabels.AllowUserToAddRows = false;
            this.gridLabels.AllowUserToDeleteRows = false;
            this.gridLabels.AllowUserToResizeRows = false;
            this.gridLabels.ReadOnly = true;
            this.gridLabels.RowHeadersVisible = false;
            this.gridLabels.MultiSelect = false;
            this.gridLabels.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            this.gridLabels.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;

            // Modern grid styling
            this.gridLabels.BackgroundColor = UiTheme.Surface;
            this.gridLabels.BorderStyle = BorderStyle.FixedSingle;
            this.gridLabels.GridColor = UiTheme.Border;
            this.gridLabels.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
            this.gridLabels.DefaultCellStyle.SelectionBackColor = UiTheme.AccentSoft;
            this.gridLabels.DefaultCellStyle.SelectionForeColor = UiTheme.Text;
            this.gridLabels.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            this.gridLabels.ColumnHeadersHeight = 32;
            this.gridLabels.EnableHeadersVisualStyles = false;
            this.gridLabels.ColumnHeadersDefaultCellStyle.BackColor = UiTheme.SurfaceAlt;
            this.gridLabels.ColumnHeadersDefaultCellStyle.ForeColor = UiTheme.TextSub;
            this.gridLabels.ColumnHeadersDefaultCellStyle.SelectionBackColor = UiTheme.SurfaceAlt;
            this.gridLabels.ColumnHeadersDefaultCellStyle.Font = new Font("맑은 고딕", 9F, FontStyle.Bold);
            this.gridLabels.RowTemplate.Height = 28;
            this.gridLabels.CellContentClick += gridLabels_CellContentClick;

            // columns
            this.colCode.HeaderText = "라벨 코드";
            this.colCode.Name = "colCode";
            this.colCode.Width = 90;
            this.colCode.DefaultCellStyle.Font = new Font("Consolas", 10F, FontStyle.Bold);
            this.colCode.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            this.colCode.DefaultCellStyle.ForeColor = UiTheme.Accent;

            this.colPrinter.HeaderText = "프린터";
            this.colPrinter.Name = "colPrinter";
            this.colPrinter.Width = 220;

            this.colIp.HeaderText = "IP";
            this.colIp.Name = "colIp";
            this.colIp.Width = 110;
            this.colIp.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;

            this.colUrl.HeaderText = "설치 URL";
            this.colUrl.Name = "colUrl";
            this.colUrl.Width = 210;
            this.colUrl.DefaultCellStyle.Font = new Font("Consolas", 8.5F);

            this.colCopy.HeaderText = "";
            this.colCopy.Name = "colCopy";
            this.colCopy.Width = 70;
            this.colCopy.Text = "복사";
            this.colCopy.UseColumnTextForButtonValue = true;
            this.colCopy.FlatStyle = FlatStyle.Flat;
            this.colCopy.DefaultCellStyle.BackColor = UiTheme.Header;
            this.colCopy.DefaultCellStyle.ForeColor = Color.White;
            this.colCopy.DefaultCellStyle.SelectionBackColor = UiTheme.Header;
            this.colCopy.DefaultCellStyle.SelectionForeColor = Color.White;

            this.gridLabels.Columns.Add(this.colCode);
            this.gridLabels.Columns.Add(this.colPrinter);
            this.gridLabels.Columns.Add(this.colIp);
            this.gridLabels.Columns.Add(this.colUrl);
            this.gridLabels.Columns.Add(this.colCopy);

            // lblHint
            this.lblHint.Text = "※ '복사' 버튼을 누르면 해당 라벨의 설치 URL이 클립보드에 복사됩니다. '전체 복사'로 모든 URL을 한 번에 복사할 수 있습니다.";
            this.lblHint.Location = new Point(20, 425);
            this.lblHint.Size = new Size(720, 18);
            this.lblHint.Font = new Font("맑은 고딕", 8.5F);
            this.lblHint.ForeColor = UiTheme.TextFaint;

            // btnCopyAll
            this.btnCopyAll.Text = "전체 복사";
            this.btnCopyAll.Location = new Point(380, 455);
            this.btnCopyAll.Size = new Size(110, 35);
            UiTheme.StyleSecondary(this.btnCopyAll);
            this.btnCopyAll.Font = new Font("맑은 고딕", 10F, FontStyle.Bold);
            this.btnCopyAll.Click += btnCopyAll_Click;

            // btnPrint
            this.btnPrint.Text = "인쇄";
            this.btnPrint.Location = new Point(500, 455);
            this.btnPrint.Size = new Size(110, 35);
            UiTheme.StylePrimary(this.btnPrint);
            this.btnPrint.Font = new Font("맑은 고딕", 10F, FontStyle.Bold);
            this.btnPrint.Click += btnPrint_Click;

            // btnClose
            this.btnClose.Text = "닫기";
            this.btnClose.Location = new Point(620, 455);
            this.btnClose.Size = new Size(110, 35);
            UiTheme.StyleSecondary(this.btnClose);
            this.btnClose.Font = new Font("맑은 고딕", 10F);
            this.btnClose.DialogResult = DialogResult.OK;

            // form
            this.Text = "프린터 라벨";
            this.ClientSize = new Size(760, 505);
            this.BackColor = UiTheme.Window;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.StartPosition = FormStartPosition.CenterParent;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Font = new Font("맑은 고딕", 9.5F);
            this.AcceptButton = this.btnClose;
            this.CancelButton = this.btnClose;

            this.Controls.Add(this.lblTitle);
            this.Controls.Add(this.lblSubtitle);
            this.Controls.Add(this.lblCompany);
            this.Controls.Add(this.gridLabels);
            this.Controls.Add(this.lblHint);
            this.Controls.Add(this.btnCopyAll);
            this.Controls.Add(this.btnPrint);
            this.Controls.Add(this.btnClose);

            ((System.ComponentModel.ISupportInitialize)(this.gridLabels)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
