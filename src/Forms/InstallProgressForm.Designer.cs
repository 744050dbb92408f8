using System;
using System.Drawing;
using System.Windows.Forms;
using PrinterAutoInstaller.Utils;

namespace PrinterAutoInstaller.Forms
{
    partial class InstallProgressForm
    {
        private System.ComponentModel.IContainer components = null;

        private Panel pnlOverallCard;
        private Label lblOverallInfo;
        private ProgressBar pbOverall;

        private Panel pnlCurrentCard;
        private Label lblCurrentWorkTitle;
        private Panel pnlSteps;
        private Label[] lblSteps;
        private Label lblStepProgress;
        private ProgressBar pbStep;

        private Panel pnlLogCard;
        private Label lblLogTitle;
        private RichTextBox txtLog;

        private Panel pnlPromoCard;
        private PictureBox picPromo;
        private Label lblPromoInfo;

        private Button btnBackground;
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
            this.pnlOverallCard = new Panel();
            this.lblOverallInfo = new Label();
            this.pbOverall = new ProgressBar();
            this.pnlCurrentCard = new Panel();
            this.lblCurrentWorkTitle = new Label();
            this.pnlSteps = new Panel();
            this.lblStepProgress = new Label();
            this.pbStep = new ProgressBar();
            this.lblSteps = new Label[10];
            this.pnlLogCard = new Panel();
            this.lblLogTitle = new Label();
            this.txtLog = new RichTextBox();
            this.pnlPromoCard = new Panel();
            this.picPromo = new PictureBox();
            this.lblPromoInfo = new Label();
            this.btnBackground = new Button();
            this.btnClose = new Button();
            this.pnlOverallCard.SuspendLayout();
            this.pnlCurrentCard.SuspendLayout();
            this.pnlLogCard.SuspendLayout();
            this.pnlPromoCard.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.picPromo)).BeginInit();
            this.SuspendLayout();

            int currentTop = 78;
            this.pnlOverallCard.Location = new Point(12, 8);
            this.pnlOverallCard.Size = new Size(560, 62);
            this.pnlOverallCard.BackColor = UiTheme.Surface;
            this.pnlOverallCard.BorderStyle = BorderStyle.FixedSingle;

            this.lblOverallInfo.Text = "준비 중...";
            this.lblOverallInfo.Location = new Point(12, 8);
            this.lblOverallInfo.Size = new Size(534, 18);
            this.lblOverallInfo.Font = new Font("맑은 고딕", 9f, FontStyle.Bold);
            this.lblOverallInfo.ForeColor = UiTheme.Text;

            this.pbOverall.Location = new Point(12, 32);
            this.pbOverall.Size = new Size(534, 16);
            this.pbOverall.Style = ProgressBarStyle.Continuous;

            this.pnlOverallCard.Controls.AddRange(new Control[] { this.lblOverallInfo, this.pbOverall });

            this.pnlCurrentCard.Location = new Point(12, currentTop);
            this.pnlCurrentCard.Size = new Size(560, 268);
            this.pnlCurrentCard.BackColor = UiTheme.Surface;
            this.pnlCurrentCard.BorderStyle = BorderStyle.FixedSingle;

            this.lblCurrentWorkTitle.Text = "현재 작업";
            this.lblCurrentWorkTitle.Location = new Point(12, 8);
            this.lblCurrentWorkTitle.Size = new Size(534, 18);
            this.lblCurrentWorkTitle.Font = new Font("맑은 고딕", 9f, FontStyle.Bold);
            this.lblCurrentWorkTitle.ForeColor = UiTheme.Text;

            this.pnlSteps.Location = new Point(12, 30);
            this.pnlSteps.Size = new Size(534, 198);
            this.pnlSteps.AutoScroll = true;

            string[] stepNames = new string[] {
                "1. API 연결",
                "2. 드라이버 정보 조회",
                "3. 드라이버 다운로드",
                "4. 드라이버 압축 해제",
                "5. 드라이버 설치",
                "6. 프린터 포트 생성",
                "7. 프린터 추가",
                "8. 기본 설정 적용",
                "9. 스캔 프로그램 설치",
                "10. 완료"
            };

            for (int i = 0; i < 10; i++)
            {
                this.lblSteps[i] = new Label();
                this.lblSteps[i].Text = $"  ○  {stepNames[i]}";
                this.lblSteps[i].Location = new Point(4, 2 + (i * 19));
                this.lblSteps[i].Size = new Size(520, 18);
                this.lblSteps[i].Font = new Font("맑은 고딕", 9f);
                this.lblSteps[i].ForeColor = UiTheme.TextFaint;
                this.pnlSteps.Controls.Add(this.lblSteps[i]);
            }

            this.lblStepProgress.Text = "현재 단계 진행률:";
            this.lblStepProgress.Location = new Point(12, 236);
            this.lblStepProgress.Size = new Size(110, 18);
            this.lblStepProgress.ForeColor = UiTheme.TextSub;

            this.pbStep.Location = new Point(128, 238);
            this.pbStep.Size = new Size(418, 14);
            this.pbStep.Style = ProgressBarStyle.Continuous;

            this.pnlCurrentCard.Controls.AddRange(new Control[] {
                this.lblCurrentWorkTitle, this.pnlSteps, this.lblStepProgress, this.pbStep
            });

            this.pnlLogCard.Location = new Point(12, currentTop + 276);
            this.pnlLogCard.Size = new Size(560, 152);
            this.pnlLogCard.BackColor = UiTheme.Surface;
            this.pnlLogCard.BorderStyle = BorderStyle.FixedSingle;

            this.lblLogTitle.Text = "설치 로그";
            this.lblLogTitle.Location = new Point(12, 8);
            this.lblLogTitle.Size = new Size(200, 18);
            this.lblLogTitle.Font = new Font("맑은 고딕", 9f, FontStyle.Bold);
            this.lblLogTitle.ForeColor = UiTheme.Text;

            this.txtLog.Location = new Point(12, 30);
            this.txtLog.Size = new Size(534, 110);
            this.txtLog.BackColor = UiTheme.ConsoleBack;
            this.txtLog.ForeColor = UiTheme.ConsoleText;
            this.txtLog.Font = new Font("Consolas", 9f);
            this.txtLog.ReadOnly = true;
            this.txtLog.BorderStyle = BorderStyle.None;
            this.txtLog.ScrollBars = RichTextBoxScrollBars.Vertical;
            this.txtLog.WordWrap = false;

            this.pnlLogCard.Controls.AddRange(new Control[] { this.lblLogTitle, this.txtLog });

            this.pnlPromoCard.Location = new Point(584, 8);
            this.pnlPromoCard.Size = new Size(310, 498);
            this.pnlPromoCard.BackColor = UiTheme.Surface;
            this.pnlPromoCard.BorderStyle = BorderStyle.FixedSingle;

            this.picPromo.Location = new Point(5, 5);
            this.picPromo.Size = new Size(298, 468);
            this.picPromo.SizeMode = PictureBoxSizeMode.Zoom;
            this.picPromo.BackColor = UiTheme.SurfaceAlt;

            this.lblPromoInfo.Text = "";
            this.lblPromoInfo.Location = new Point(5, 477);
            this.lblPromoInfo.Size = new Size(298, 16);
            this.lblPromoInfo.TextAlign = ContentAlignment.MiddleCenter;
            this.lblPromoInfo.ForeColor = UiTheme.TextFaint;
            this.lblPromoInfo.Font = new Font("맑은 고딕", 8f);

            this.pnlPromoCard.Controls.AddRange(new Control[] { this.picPromo, this.lblPromoInfo });

            this.btnBackground.Text = "백그라운드 실행";
            this.btnBackground.Location = new Point(322, 514);
            this.btnBackground.Size = new Size(120, 32);
            UiTheme.StyleSecondary(this.btnBackground);
            this.btnBackground.Click += new System.EventHandler(this.btnBackground_Click);

            this.btnClose.Text = "닫기";
            this.btnClose.Location = new Point(452, 514);
            this.btnClose.Size = new Size(120, 32);
            UiTheme.StylePrimary(this.btnClose);
            this.btnClose.Enabled = false;
            this.btnClose.Click += new System.EventHandler(this.btnClose_Click);

            this.AutoScaleDimensions = new SizeF(7F, 15F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(906, 556);
            this.BackColor = UiTheme.Window;
            this.Controls.AddRange(new Control[] {
                this.pnlOverallCard, this.pnlCurrentCard, this.pnlLogCard, this.pnlPromoCard,
                this.btnBackground, this.btnClose
            });
            this.Font = new Font("맑은 고딕", 9f, FontStyle.Regular, GraphicsUnit.Point, 129);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = true;
            this.Name = "InstallProgressForm";
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "프린터 드라이버 설치 진행 중";
            this.Load += new System.EventHandler(this.InstallProgressForm_Load);
            this.FormClosing += new FormClosingEventHandler(this.InstallProgressForm_FormClosing);

            this.pnlOverallCard.ResumeLayout(false);
            this.pnlCurrentCard.ResumeLayout(false);
            this.pnlLogCard.ResumeLayout(false);
            this.pnlPromoCard.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.picPromo)).EndInit();
            this.ResumeLayout(false);
        }
    }
}
