using System.Drawing;
using System.Windows.Forms;

namespace PrinterAutoInstaller.Forms
{
    partial class ConfigSearchForm
    {
        private System.ComponentModel.IContainer components = null;

        private Label lblMgmtCode;
        private TextBox txtMgmtCode;
        private Button btnMgmtSearch;
        private Label lblMgmtStatus;
        private Label lblSearch;
        private TextBox txtSearch;
        private Button btnSearch;
        private DataGridView dgvResults;
        private DataGridViewTextBoxColumn colCompanyName;
        private DataGridViewTextBoxColumn colBizNumber;
        private DataGridViewTextBoxColumn colPhone;
        private DataGridViewTextBoxColumn colPrinterCount;
        private DataGridViewTextBoxColumn colUpdatedAt;
        private Button btnDelete;
        private Button btnApply;
        private Button btnClose;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.lblMgmtCode = new Label();
            this.txtMgmtCode = new TextBox();
            this.btnMgmtSearch = new Button();
            this.lblMgmtStatus = new Label();
            this.lblSearch = new Label();
            this.txtSearch = new TextBox();
            this.btnSearch = new Button();
            this.dgvResults = new DataGridView();
            this.colCompanyName = new DataGridViewTextBoxColumn();
            this.colBizNumber = new DataGridViewTextBoxColumn();
            this.colPhone = new DataGridViewTextBoxColumn();
            this.colPrinterCount = new DataGridViewTextBoxColumn();
            this.colUpdatedAt = new DataGridViewTextBoxColumn();
            this.btnDelete = new Button();
            this.btnApply = new Button();
            this.btnClose = new Button();
            ((System.ComponentModel.ISupportInitialize)(this.dgvResults)).BeginInit();
            this.SuspendLayout();

            // lblMgmtCode
            this.lblMgmtCode.Text = "관리 코드 (휴대폰 번호)";
            this.lblMgmtCode.Location = new Point(15, 15);
            this.lblMgmtCode.Size = new Size(200, 20);
            this.lblMgmtCode.Font = new Font("맑은 고딕", 9.5F);

            // txtMgmtCode
            this.txtMgmtCode.Location = new Point(15, 38);
            this.txtMgmtCode.Size = new Size(180, 25);
            this.txtMgmtCode.Font = new Font("맑은 고딕", 10F);
            this.txtMgmtCode.MaxLength = 13;

            // btnMgmtSearch
            this.btnMgmtSearch.Text = "확인";
            this.btnMgmtSearch.Location = new Point(203, 36);
            this.btnMgmtSearch.Size = new Size(60, 29);
            PrinterAutoInstaller.Utils.UiTheme.StylePrimary(this.btnMgmtSearch);
            this.btnMgmtSearch.Font = new Font("맑은 고딕", 9.5F, FontStyle.Bold);
            this.btnMgmtSearch.Click += new System.EventHandler(this.btnMgmtSearch_Click);

            // lblMgmtStatus
            this.lblMgmtStatus.Text = "";
            this.lblMgmtStatus.Location = new Point(270, 42);
            this.lblMgmtStatus.Size = new Size(265, 18);
            this.lblMgmtStatus.Font = new Font("맑은 고딕", 8.5F);
            this.lblMgmtStatus.ForeColor = PrinterAutoInstaller.Utils.UiTheme.TextFaint;

            // lblSearch
            this.lblSearch.Text = "검색어 (상호 / 사업자번호 / 전화번호)";
            this.lblSearch.Location = new Point(15, 72);
            this.lblSearch.Size = new Size(300, 20);
            this.lblSearch.Font = new Font("맑은 고딕", 9.5F);

            // txtSearch
            this.txtSearch.Location = new Point(15, 95);
            this.txtSearch.Size = new Size(430, 25);
            this.txtSearch.Font = new Font("맑은 고딕", 10F);

            // btnSearch
            this.btnSearch.Text = "검색";
            this.btnSearch.Location = new Point(455, 93);
            this.btnSearch.Size = new Size(80, 29);
            PrinterAutoInstaller.Utils.UiTheme.StylePrimary(this.btnSearch);
            this.btnSearch.Font = new Font("맑은 고딕", 9.5F, FontStyle.Bold);
            this.btnSearch.Click += new System.EventHandler(this.btnSearch_Click);

            // dgvResults
            this.dgvResults.Location = new Point(15, 130);
            this.dgvResults.Size = new Size(520, 140);
            this.dgvResults.AllowUserToAddRows = false;
            this.dgvResults.AllowUserToDeleteRows = false;
            this.dgvResults.ReadOnly = true;
            this.dgvResults.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            this.dgvResults.MultiSelect = false;
            this.dgvResults.RowHeadersVisible = false;
            this.dgvResults.BackgroundColor = PrinterAutoInstaller.Utils.UiTheme.Surface;
            this.dgvResults.BorderStyle = BorderStyle.FixedSingle;
            this.dgvResults.Font = new Font("맑은 고딕", 9F);
            this.dgvResults.GridColor = PrinterAutoInstaller.Utils.UiTheme.Border;
            this.dgvResults.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
            this.dgvResults.DefaultCellStyle.SelectionBackColor = PrinterAutoInstaller.Utils.UiTheme.AccentSoft;
            this.dgvResults.DefaultCellStyle.SelectionForeColor = PrinterAutoInstaller.Utils.UiTheme.Text;
            this.dgvResults.ColumnHeadersDefaultCellStyle.Font = new Font("맑은 고딕", 9F, FontStyle.Bold);
            this.dgvResults.ColumnHeadersDefaultCellStyle.BackColor = PrinterAutoInstaller.Utils.UiTheme.SurfaceAlt;
            this.dgvResults.ColumnHeadersDefaultCellStyle.ForeColor = PrinterAutoInstaller.Utils.UiTheme.TextSub;
            this.dgvResults.ColumnHeadersDefaultCellStyle.SelectionBackColor = PrinterAutoInstaller.Utils.UiTheme.SurfaceAlt;
            this.dgvResults.EnableHeadersVisualStyles = false;
            this.dgvResults.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells;
            this.dgvResults.SelectionChanged += new System.EventHandler(this.dgvResults_SelectionChanged);
            this.dgvResults.CellDoubleClick += new DataGridViewCellEventHandler(this.dgvResults_CellDoubleClick);

            // 컬럼 설정
            this.colCompanyName.HeaderText = "회사명";
            this.colCompanyName.Name = "colCompanyName";
            this.colCompanyName.Width = 140;

            this.colBizNumber.HeaderText = "사업자번호";
            this.colBizNumber.Name = "colBizNumber";
            this.colBizNumber.Width = 110;

            this.colPhone.HeaderText = "전화번호";
            this.colPhone.Name = "colPhone";
            this.colPhone.Width = 120;

            this.colPrinterCount.HeaderText = "프린터";
            this.colPrinterCount.Name = "colPrinterCount";
            this.colPrinterCount.Width = 60;
            this.colPrinterCount.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;

            this.colUpdatedAt.HeaderText = "최종수정";
            this.colUpdatedAt.Name = "colUpdatedAt";
            this.colUpdatedAt.Width = 85;

            this.dgvResults.Columns.AddRange(new DataGridViewColumn[] {
                this.colCompanyName, this.colBizNumber, this.colPhone, this.colPrinterCount, this.colUpdatedAt
            });

            // btnDelete
            this.btnDelete.Text = "삭제";
            this.btnDelete.Location = new Point(15, 280);
            this.btnDelete.Size = new Size(80, 35);
            PrinterAutoInstaller.Utils.UiTheme.StyleDangerGhost(this.btnDelete);
            this.btnDelete.Font = new Font("맑은 고딕", 10F, FontStyle.Bold);
            this.btnDelete.Enabled = false;
            this.btnDelete.Click += new System.EventHandler(this.btnDelete_Click);

            // btnApply
            this.btnApply.Text = "선택한 설정 적용";
            this.btnApply.Location = new Point(265, 280);
            this.btnApply.Size = new Size(140, 35);
            PrinterAutoInstaller.Utils.UiTheme.StylePrimary(this.btnApply);
            this.btnApply.Font = new Font("맑은 고딕", 10F, FontStyle.Bold);
            this.btnApply.Enabled = false;
            this.btnApply.Click += new System.EventHandler(this.btnApply_Click);

            // btnClose
            this.btnClose.Text = "닫기";
            this.btnClose.Location = new Point(415, 280);
            this.btnClose.Size = new Size(120, 35);
            PrinterAutoInstaller.Utils.UiTheme.StyleSecondary(this.btnClose);
            this.btnClose.Font = new Font("맑은 고딕", 10F);
            this.btnClose.DialogResult = DialogResult.Cancel;

            // ConfigSearchForm
            this.Text = "회사 설정 검색";
            this.ClientSize = new Size(550, 325);
            this.BackColor = PrinterAutoInstaller.Utils.UiTheme.Window;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.StartPosition = FormStartPosition.CenterParent;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Font = new Font("맑은 고딕", 9.5F);
            this.CancelButton = this.btnClose;

            this.Controls.Add(this.lblMgmtCode);
            this.Controls.Add(this.txtMgmtCode);
            this.Controls.Add(this.btnMgmtSearch);
            this.Controls.Add(this.lblMgmtStatus);
            this.Controls.Add(this.lblSearch);
            this.Controls.Add(this.txtSearch);
            this.Controls.Add(this.btnSearch);
            this.Controls.Add(this.dgvResults);
            this.Controls.Add(this.btnDelete);
            this.Controls.Add(this.btnApply);
            this.Controls.Add(this.btnClose);

            ((System.ComponentModel.ISupportInitialize)(this.dgvResults)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
