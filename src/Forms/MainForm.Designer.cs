namespace PrinterAutoInstaller.Forms {
    public partial class MainForm : System.Windows.Forms.Form {
        private void InitializeComponent() {
            this.components = new System.ComponentModel.Container();
            this.pnlMain = new System.Windows.Forms.Panel();
            this.lblNetworkPrefix = new System.Windows.Forms.Label();
            this.txtNetworkPrefix = new System.Windows.Forms.TextBox();
            this.lblDot = new System.Windows.Forms.Label();
            this.txtIpSuffix = new System.Windows.Forms.TextBox();
            this.btnAddPrinter = new System.Windows.Forms.Button();
            this.btnNetworkScan = new System.Windows.Forms.Button();
            this.btnDevicesAndPrinters = new System.Windows.Forms.Button();
            this.btnUploadConfig = new System.Windows.Forms.Button();
            this.btnDownloadConfig = new System.Windows.Forms.Button();
            this.lblNetworkInfo = new System.Windows.Forms.Label();
            this.pnlPrinterList = new System.Windows.Forms.Panel();
            this.lblPrinterListTitle = new System.Windows.Forms.Label();
            this.dgvPrinters = new System.Windows.Forms.DataGridView();
            this.btnDeleteSelected = new System.Windows.Forms.Button();
            this.btnClearAll = new System.Windows.Forms.Button();
            this.colSelect = new System.Windows.Forms.DataGridViewCheckBoxColumn();
            this.colIP = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colManufacturer = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colModel = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colType = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colStatus = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colConfigStatus = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.pnlPrinterInfo = new System.Windows.Forms.Panel();
            this.lblPrinterInfoTitle = new System.Windows.Forms.Label();
            this.chkManualOverride = new System.Windows.Forms.CheckBox();
            this.lblIpAddr = new System.Windows.Forms.Label();
            this.txtIpAddr = new System.Windows.Forms.TextBox();
            this.lblManufacturer = new System.Windows.Forms.Label();
            this.cboManufacturer = new System.Windows.Forms.ComboBox();
            this.lblModel = new System.Windows.Forms.Label();
            this.cboModel = new System.Windows.Forms.ComboBox();
            this.lblDeviceType = new System.Windows.Forms.Label();
            this.txtDeviceType = new System.Windows.Forms.TextBox();
            this.cboDeviceType = new System.Windows.Forms.ComboBox();
            this.lblPrinterName = new System.Windows.Forms.Label();
            this.txtPrinterName = new System.Windows.Forms.TextBox();
            this.btnSaveConfig = new System.Windows.Forms.Button();
            this.btnResetConfig = new System.Windows.Forms.Button();
            this.pnlDriverOptions = new System.Windows.Forms.Panel();
            this.lblDriverOptionsTitle = new System.Windows.Forms.Label();
            this.chkInstallColor = new System.Windows.Forms.CheckBox();
            this.chkInstallBW = new System.Windows.Forms.CheckBox();
            this.chkInstallFax = new System.Windows.Forms.CheckBox();
            this.lblDefaultPrinter = new System.Windows.Forms.Label();
            this.cboDefaultPrinter = new System.Windows.Forms.ComboBox();
            this.pnlColorDuplex = new System.Windows.Forms.Panel();
            this.lblColorDuplex = new System.Windows.Forms.Label();
            this.cboColorDuplex = new System.Windows.Forms.ComboBox();
            this.pnlBWDuplex = new System.Windows.Forms.Panel();
            this.lblBWDuplex = new System.Windows.Forms.Label();
            this.cboBWDuplex = new System.Windows.Forms.ComboBox();
            this.pnlInstallBar = new System.Windows.Forms.Panel();
            this.lblSelectedInfo = new System.Windows.Forms.Label();
            this.lblDefaultInfo = new System.Windows.Forms.Label();
            this.btnInstall = new System.Windows.Forms.Button();
            this.btnClose = new System.Windows.Forms.Button();
            this.statusStrip = new System.Windows.Forms.StatusStrip();
            this.tsslStatus = new System.Windows.Forms.ToolStripStatusLabel();
            this.tsslServer = new System.Windows.Forms.ToolStripStatusLabel();
            this.tsslTime = new System.Windows.Forms.ToolStripStatusLabel();
            this.pbScanProgress = new System.Windows.Forms.ProgressBar();
            this.lblScanProgress = new System.Windows.Forms.Label();
            this.timerStatus = new System.Windows.Forms.Timer(this.components);

            this.pnlMain.SuspendLayout();
            this.pnlPrinterList.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dgvPrinters)).BeginInit();
            this.pnlPrinterInfo.SuspendLayout();
            this.pnlDriverOptions.SuspendLayout();
            this.pnlInstallBar.SuspendLayout();
            this.statusStrip.SuspendLayout();
            this.SuspendLayout();

            // ---- 1단계 섹션 헤더 (설계안 y=12, 번호 배지 + 제목 + 부제) ----
            System.Windows.Forms.Label lblStep1 =
                Utils.UiTheme.CreateStepBadge("1");
            lblStep1.Location = new System.Drawing.Point(16, 6);

            System.Windows.Forms.Label lblStep1Title = new System.Windows.Forms.Label();
            lblStep1Title.Text = "프린터 검색";
            lblStep1Title.Location = new System.Drawing.Point(48, 9);
            lblStep1Title.Size = new System.Drawing.Size(RowTop, 20);
            lblStep1Title.Font = new System.Drawing.Font("맑은 고딕", 9.5f, System.Drawing.FontStyle.Bold);
            lblStep1Title.ForeColor = Utils.UiTheme.Text;

            System.Windows.Forms.Label lblStep1Sub = new System.Windows.Forms.Label();
            lblStep1Sub.Text = "IP 직접 입력 또는 네트워크 자동 스캔";
            lblStep1Sub.Location = new System.Drawing.Point(140, ColSuffixX);
            lblStep1Sub.Size = new System.Drawing.Size(320, 16);
            lblStep1Sub.Font = new System.Drawing.Font("맑은 고딕", 8.5f);
            lblStep1Sub.ForeColor = Utils.UiTheme.TextFaint;

            // ---- IP 검색 행 (설계안 y=38) ----
            // ★ 입력칸·버튼 색은 UiTheme.Style* 로 통일 (표 137 / §5-2).
            this.lblNetworkPrefix.Text = "프린터 IP";
            this.lblNetworkPrefix.Location = new System.Drawing.Point(48, 41);
            this.lblNetworkPrefix.Size = new System.Drawing.Size(58, 20);
            this.lblNetworkPrefix.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.lblNetworkPrefix.Font = new System.Drawing.Font("맑은 고딕", 9F, System.Drawing.FontStyle.Bold);
            this.lblNetworkPrefix.ForeColor = Utils.UiTheme.TextSub;
            this.txtNetworkPrefix.Location = new System.Drawing.Point(110, 38);
            this.txtNetworkPrefix.Size = new System.Drawing.Size(120, 23);
            this.txtNetworkPrefix.MaxLength = 11;
            this.txtNetworkPrefix.TextChanged += new System.EventHandler(this.txtNetworkPrefix_TextChanged);
            // 점(.)은 IP 입력칸보다 크게·굵게 표시
            this.lblDot.Text = ".";
            this.lblDot.Location = new System.Drawing.Point(232, 39);
            this.lblDot.Size = new System.Drawing.Size(10, 20);
            this.lblDot.Font = new System.Drawing.Font("맑은 고딕", 12F, System.Drawing.FontStyle.Bold);
            this.lblDot.ForeColor = Utils.UiTheme.TextSub;
            this.txtIpSuffix.Location = new System.Drawing.Point(244, 38);
            this.txtIpSuffix.Size = new System.Drawing.Size(50, 23);
            this.txtIpSuffix.MaxLength = 3;
            this.txtIpSuffix.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.txtIpSuffix.KeyDown += new System.Windows.Forms.KeyEventHandler(this.txtIpSuffix_KeyDown);
            // 한 번에 하나씩 검색된 프린터를 목록에 추가하는 버튼 (설계 표 136)
            btnAddPrinter.Text = "＋ 프린터 추가";
            btnAddPrinter.Location = new System.Drawing.Point(304, 36);
            btnAddPrinter.Size = new System.Drawing.Size(108, 28);
            Utils.UiTheme.StylePrimary(btnAddPrinter);
            btnAddPrinter.Click += new System.EventHandler(this.btnAddPrinter_Click);
            this.btnNetworkScan.Text = "네트워크 스캔";
            this.btnNetworkScan.Location = new System.Drawing.Point(420, 36);
            this.btnNetworkScan.Size = new System.Drawing.Size(108, 28);
            Utils.UiTheme.StyleSecondary(this.btnNetworkScan);
            this.btnNetworkScan.Click += new System.EventHandler(this.btnNetworkScan_Click);
            // '장치 및 프린터'·설정 업로드/다운로드는 자주 쓰지 않는 부수 기능 → 조용한 테두리 버튼
            btnDevicesAndPrinters.Text = "장치 및 프린터";
            btnDevicesAndPrinters.Location = new System.Drawing.Point(540, 36);
            btnDevicesAndPrinters.Size = new System.Drawing.Size(96, 28);
            Utils.UiTheme.StyleQuiet(btnDevicesAndPrinters);
            btnDevicesAndPrinters.Click += new System.EventHandler(this.btnDevicesAndPrinters_Click);
            btnUploadConfig.Text = "설정 업로드 ▲";
            btnUploadConfig.Location = new System.Drawing.Point(642, 36);
            btnUploadConfig.Size = new System.Drawing.Size(98, 28);
            Utils.UiTheme.StyleQuiet(btnUploadConfig);
            btnUploadConfig.Click += new System.EventHandler(this.btnUploadConfig_Click);
            btnDownloadConfig.Text = "설정 다운로드 ▼";
            btnDownloadConfig.Location = new System.Drawing.Point(746, 36);
            btnDownloadConfig.Size = new System.Drawing.Size(118, 28);
            Utils.UiTheme.StyleQuiet(btnDownloadConfig);
            btnDownloadConfig.Click += new System.EventHandler(this.btnDownloadConfig_Click);

            // ---- 현재 네트워크 (설계안 y=68) ----
            this.lblNetworkInfo.Text = "현재 네트워크: 감지 중...";
            this.lblNetworkInfo.Location = new System.Drawing.Point(48, 70);
            this.lblNetworkInfo.Size = new System.Drawing.Size(600, 16);
            this.lblNetworkInfo.ForeColor = Utils.UiTheme.TextFaint;
            this.lblNetworkInfo.Font = new System.Drawing.Font("맑은 고딕", 8.5F);

            // ---- 검색된 프린터 (설계안 x=48,y=96,w=816,h=180) ----
            this.pnlPrinterList.Location = new System.Drawing.Point(48, RowTop);
            this.pnlPrinterList.Size = new System.Drawing.Size(816, 180);
            this.pnlPrinterList.BackColor = Utils.UiTheme.Surface;
            this.pnlPrinterList.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;

            this.lblPrinterListTitle.Text = "검색된 프린터 (0대)";
            this.lblPrinterListTitle.Location = new System.Drawing.Point(ColSuffixX, 8);
            this.lblPrinterListTitle.Size = new System.Drawing.Size(230, 18);
            this.lblPrinterListTitle.Font = new System.Drawing.Font("맑은 고딕", 9F, System.Drawing.FontStyle.Bold);
            this.lblPrinterListTitle.ForeColor = Utils.UiTheme.Text;

            // 스캔 진행 바 (검색 중에만 표시)
            this.pbScanProgress.Location = new System.Drawing.Point(250, 8);
            this.pbScanProgress.Size = new System.Drawing.Size(190, 16);
            this.pbScanProgress.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
            this.pbScanProgress.Visible = false;

            this.lblScanProgress.Text = "";
            this.lblScanProgress.Location = new System.Drawing.Point(446, 8);
            this.lblScanProgress.Size = new System.Drawing.Size(144, 16);
            this.lblScanProgress.Font = new System.Drawing.Font("맑은 고딕", 8.5F);
            this.lblScanProgress.ForeColor = Utils.UiTheme.Accent;
            this.lblScanProgress.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.lblScanProgress.Visible = false;

            // ★ 목록에서 프린터를 지우는 버튼 — 엉뚱한 IP가 끼어들었을 때 한 대만 뽑아낼 수 있도록 (표 136)
            this.btnDeleteSelected.Text = "선택 삭제";
            this.btnDeleteSelected.Location = new System.Drawing.Point(596, 4);
            this.btnDeleteSelected.Size = new System.Drawing.Size(RowTop, 25);
            Utils.UiTheme.StyleDangerGhost(this.btnDeleteSelected);
            this.btnDeleteSelected.Click += new System.EventHandler(this.ctxMenuDelete_Click);
            this.btnClearAll.Text = "목록 지우기";
            this.btnClearAll.Location = new System.Drawing.Point(694, 4);
            this.btnClearAll.Size = new System.Drawing.Size(104, 25);
            Utils.UiTheme.StyleQuiet(this.btnClearAll);
            this.btnClearAll.Click += new System.EventHandler(this.ctxMenuDeleteAll_Click);

            System.Windows.Forms.Panel pnlListHeaderLine = new System.Windows.Forms.Panel();
            pnlListHeaderLine.Location = new System.Drawing.Point(0, RowPitch);
            pnlListHeaderLine.Size = new System.Drawing.Size(814, 1);
            pnlListHeaderLine.BackColor = Utils.UiTheme.Border;

            // ---- 검색 결과 DataGridView (행 헤더 없음, 한 행만 선택) ----
            this.dgvPrinters.Location = new System.Drawing.Point(0, 33);
            this.dgvPrinters.Size = new System.Drawing.Size(814, 145);
            this.dgvPrinters.AllowUserToAddRows = false;
            this.dgvPrinters.AllowUserToDeleteRows = false;
            this.dgvPrinters.AllowUserToResizeRows = false;
            this.dgvPrinters.RowHeadersVisible = false;   // 선택 화살표·빈 첫열 제거 → 체크 열이 맨 처음에
            this.dgvPrinters.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            this.dgvPrinters.MultiSelect = false;   // ★ 한 행만 하늘색 (여러 개 동시 선택 방지)

            this.dgvPrinters.BackgroundColor = Utils.UiTheme.Surface;
            this.dgvPrinters.BorderStyle = System.Windows.Forms.BorderStyle.None;
            // 열 구분선 없이 행 구분선만
            this.dgvPrinters.GridColor = Utils.UiTheme.Border;
            this.dgvPrinters.CellBorderStyle = System.Windows.Forms.DataGridViewCellBorderStyle.SingleHorizontal;
            this.dgvPrinters.DefaultCellStyle.Font = new System.Drawing.Font("맑은 고딕", 9F);
            this.dgvPrinters.DefaultCellStyle.SelectionBackColor = Utils.UiTheme.AccentSoft;
            this.dgvPrinters.DefaultCellStyle.SelectionForeColor = Utils.UiTheme.Text;
            this.dgvPrinters.AlternatingRowsDefaultCellStyle.BackColor = Utils.UiTheme.Surface;
            this.dgvPrinters.ColumnHeadersDefaultCellStyle.BackColor = Utils.UiTheme.SurfaceAlt;
            this.dgvPrinters.ColumnHeadersDefaultCellStyle.ForeColor = Utils.UiTheme.TextSub;
            this.dgvPrinters.ColumnHeadersDefaultCellStyle.SelectionBackColor = Utils.UiTheme.SurfaceAlt;
            this.dgvPrinters.ColumnHeadersDefaultCellStyle.Font = new System.Drawing.Font("맑은 고딕", 9F, System.Drawing.FontStyle.Bold);
            this.dgvPrinters.EnableHeadersVisualStyles = false;
            this.dgvPrinters.CellClick += new System.Windows.Forms.DataGridViewCellEventHandler(this.dgvPrinters_CellClick);
            this.dgvPrinters.SelectionChanged += new System.EventHandler(this.dgvPrinters_SelectionChanged);
            this.dgvPrinters.KeyDown += new System.Windows.Forms.KeyEventHandler(this.dgvPrinters_KeyDown);
            // ★ 열 머리글을 누르면 그 열 기준으로 정렬
            this.dgvPrinters.ColumnHeaderMouseClick += new System.Windows.Forms.DataGridViewCellMouseEventHandler(this.dgvPrinters_ColumnHeaderMouseClick);

            // ---- 검색 목록 단축 메뉴 (우클릭 '선택한 프린터 삭제') ----
            this.ctxMenuPrinter = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.ctxMenuDelete = new System.Windows.Forms.ToolStripMenuItem();
            this.ctxMenuDeleteAll = new System.Windows.Forms.ToolStripMenuItem();
            this.ctxMenuDelete.Text = "선택한 프린터 삭제 (Delete)";
            this.ctxMenuDelete.Click += new System.EventHandler(this.ctxMenuDelete_Click);
            this.ctxMenuDeleteAll.Text = "전체 목록 비우기";
            this.ctxMenuDeleteAll.Click += new System.EventHandler(this.ctxMenuDeleteAll_Click);
            this.ctxMenuPrinter.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
                this.ctxMenuDelete, this.ctxMenuDeleteAll });
            this.dgvPrinters.ContextMenuStrip = this.ctxMenuPrinter;

            // 열 정의 — 설계안 표 136: 선택·IP·제조사·모델명·타입·상태(소형!)·설정. 상세 컬럼(OS/버전/TCP/PPM)은 미표시
            this.colSelect.HeaderText = "선택"; this.colSelect.Width = 45; this.colSelect.Name = "colSelect";
            this.colIP.HeaderText = "IP 주소"; this.colIP.Width = 125; this.colIP.Name = "colIP"; this.colIP.ReadOnly = true;
            this.colManufacturer.HeaderText = "제조사"; this.colManufacturer.Width = 100; this.colManufacturer.Name = "colManufacturer"; this.colManufacturer.ReadOnly = true;
            // 모델명만 남는 폭 전부
            this.colModel.HeaderText = "모델명"; this.colModel.MinimumWidth = 150; this.colModel.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill; this.colModel.Name = "colModel"; this.colModel.ReadOnly = true;
            this.colType.HeaderText = "타입"; this.colType.Width = 105; this.colType.Name = "colType"; this.colType.ReadOnly = true;
            this.colStatus.HeaderText = "상태"; this.colStatus.Width = 75; this.colStatus.Name = "colStatus"; this.colStatus.ReadOnly = true;
            this.colConfigStatus.HeaderText = "설정상태"; this.colConfigStatus.Width = 80; this.colConfigStatus.Name = "colConfigStatus"; this.colConfigStatus.ReadOnly = true;
            this.dgvPrinters.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
                this.colSelect, this.colIP, this.colManufacturer, this.colModel, this.colType, this.colStatus, this.colConfigStatus
            });

            this.pnlPrinterList.Controls.AddRange(new System.Windows.Forms.Control[] {
                this.lblPrinterListTitle, this.pbScanProgress, this.lblScanProgress, this.btnDeleteSelected, this.btnClearAll, pnlListHeaderLine, this.dgvPrinters
            });

            // ---- 2단계 섹션 헤더 (설계안 y=284) ----
            System.Windows.Forms.Label lblStep2 = Utils.UiTheme.CreateStepBadge("2");
            lblStep2.Location = new System.Drawing.Point(16, 280);

            System.Windows.Forms.Label lblStep2Title = new System.Windows.Forms.Label();
            lblStep2Title.Text = "드라이버 설정";
            lblStep2Title.Location = new System.Drawing.Point(48, 283);
            lblStep2Title.Size = new System.Drawing.Size(100, 20);
            lblStep2Title.Font = new System.Drawing.Font("맑은 고딕", 9.5F, System.Drawing.FontStyle.Bold);
            lblStep2Title.ForeColor = Utils.UiTheme.Text;

            System.Windows.Forms.Label lblStep2Sub = new System.Windows.Forms.Label();
            lblStep2Sub.Text = "선택한 프린터의 정보 확인 후 설치 옵션 지정";
            lblStep2Sub.Location = new System.Drawing.Point(150, 286);
            lblStep2Sub.Size = new System.Drawing.Size(340, 16);
            lblStep2Sub.Font = new System.Drawing.Font("맑은 고딕", 8.5F);
            lblStep2Sub.ForeColor = Utils.UiTheme.TextFaint;

            // ---- 프린터 정보 패널 (설계안 x=48,y=304,w=356,h=210) ----
            //   '설정 저장' 은 이 패널의 주 동작이라 파랑 정본 버튼, '리셋' 은 되돌리기라 회색 정본 버튼.
            this.pnlPrinterInfo.Location = new System.Drawing.Point(48, Rail2Top);
            this.pnlPrinterInfo.Size = new System.Drawing.Size(356, ColErrorW);
            this.pnlPrinterInfo.BackColor = Utils.UiTheme.Surface;
            this.pnlPrinterInfo.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;

            this.lblPrinterInfoTitle.Text = "프린터 정보";
            this.lblPrinterInfoTitle.Location = new System.Drawing.Point(ColSuffixX, 9);
            this.lblPrinterInfoTitle.Size = new System.Drawing.Size(120, 18);
            this.lblPrinterInfoTitle.Font = new System.Drawing.Font("맑은 고딕", 9F, System.Drawing.FontStyle.Bold);
            this.lblPrinterInfoTitle.ForeColor = Utils.UiTheme.Text;

            // "수동 변경" 체크박스
            this.chkManualOverride.Text = "수동 변경";
            this.chkManualOverride.Location = new System.Drawing.Point(252, 7);
            this.chkManualOverride.Size = new System.Drawing.Size(ColMediaW, 20);
            this.chkManualOverride.Font = new System.Drawing.Font("맑은 고딕", 8F);
            this.chkManualOverride.ForeColor = Utils.UiTheme.TextFaint;
            this.chkManualOverride.CheckedChanged += new System.EventHandler(this.chkManualOverride_CheckedChanged);

            // IP 주소 (설계안 y=40). 라벨은 76폭 오른쪽 정렬.
            this.lblIpAddr.Text = "IP 주소";
            this.lblIpAddr.Location = new System.Drawing.Point(ColSuffixX, 40);
            this.lblIpAddr.Size = new System.Drawing.Size(76, 20);
            this.lblIpAddr.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.lblIpAddr.ForeColor = Utils.UiTheme.TextSub;
            this.txtIpAddr.Location = new System.Drawing.Point(96, 38);
            this.txtIpAddr.Size = new System.Drawing.Size(246, 23);
            this.txtIpAddr.ReadOnly = true;  // IP는 수정 불허

            // 제조사 (설계안 y=70)
            this.lblManufacturer.Text = "제조사";
            this.lblManufacturer.Location = new System.Drawing.Point(ColSuffixX, 70);
            this.lblManufacturer.Size = new System.Drawing.Size(76, 20);
            this.lblManufacturer.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.lblManufacturer.ForeColor = Utils.UiTheme.TextSub;
            this.cboManufacturer.Location = new System.Drawing.Point(96, 68);
            this.cboManufacturer.Size = new System.Drawing.Size(246, 23);
            this.cboManufacturer.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cboManufacturer.Enabled = false;
            this.cboManufacturer.SelectedIndexChanged += new System.EventHandler(this.cboManufacturer_SelectedIndexChanged);

            // 모델명 (설계안 y=100)
            this.lblModel.Text = "모델명";
            this.lblModel.Location = new System.Drawing.Point(ColSuffixX, 100);
            this.lblModel.Size = new System.Drawing.Size(76, 20);
            this.lblModel.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.lblModel.ForeColor = Utils.UiTheme.TextSub;
            this.cboModel.Location = new System.Drawing.Point(96, 98);
            this.cboModel.Size = new System.Drawing.Size(246, 23);
            this.cboModel.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cboModel.Enabled = false;
            this.cboModel.SelectedIndexChanged += new System.EventHandler(this.cboModel_SelectedIndexChanged);

            // 장비 타입 (설계안 y=130)
            this.lblDeviceType.Text = "장비 타입";
            this.lblDeviceType.Location = new System.Drawing.Point(ColSuffixX, 130);
            this.lblDeviceType.Size = new System.Drawing.Size(76, 20);
            this.lblDeviceType.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.lblDeviceType.ForeColor = Utils.UiTheme.TextSub;
            this.txtDeviceType.Location = new System.Drawing.Point(96, 128);
            this.txtDeviceType.Size = new System.Drawing.Size(246, 23);
            this.txtDeviceType.ReadOnly = true;
            this.cboDeviceType.Location = new System.Drawing.Point(96, 128);
            this.cboDeviceType.Size = new System.Drawing.Size(246, 23);
            this.cboDeviceType.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cboDeviceType.Items.AddRange(new object[] { "컬러 잉크젯", "컬러 레이저", "흑백 레이저" });
            this.cboDeviceType.Visible = false;
            this.cboDeviceType.SelectedIndexChanged += new System.EventHandler(this.cboDeviceType_SelectedIndexChanged);

            // 프린터 이름 (설계안 y=160)
            this.lblPrinterName.Text = "프린터 이름";
            this.lblPrinterName.Location = new System.Drawing.Point(ColSuffixX, 160);
            this.lblPrinterName.Size = new System.Drawing.Size(76, 20);
            this.lblPrinterName.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.lblPrinterName.ForeColor = Utils.UiTheme.TextSub;
            this.txtPrinterName.Location = new System.Drawing.Point(96, 158);
            this.txtPrinterName.Size = new System.Drawing.Size(246, 23);

            this.btnResetConfig.Text = "리셋";
            this.btnResetConfig.Location = new System.Drawing.Point(172, 196);
            this.btnResetConfig.Size = new System.Drawing.Size(70, 30);
            Utils.UiTheme.StyleQuiet(this.btnResetConfig);
            this.btnResetConfig.Click += new System.EventHandler(this.btnResetConfig_Click);
            this.btnSaveConfig.Text = "설정 저장";
            this.btnSaveConfig.Location = new System.Drawing.Point(250, 196);
            this.btnSaveConfig.Size = new System.Drawing.Size(ColMediaW, 30);
            Utils.UiTheme.StylePrimary(this.btnSaveConfig);
            this.btnSaveConfig.Click += new System.EventHandler(this.btnSaveConfig_Click);

            this.pnlPrinterInfo.Controls.AddRange(new System.Windows.Forms.Control[] {
                this.lblPrinterInfoTitle, this.chkManualOverride, this.lblIpAddr, this.txtIpAddr,
                this.lblManufacturer, this.cboManufacturer, this.lblModel, this.cboModel,
                this.lblDeviceType, this.txtDeviceType, this.cboDeviceType,
                this.lblPrinterName, this.txtPrinterName, this.btnSaveConfig, this.btnResetConfig
            });

            // ---- 드라이버 설치 옵션 패널 (설계안 x=416,y=304,w=448,h=210) ----
            this.pnlDriverOptions.Location = new System.Drawing.Point(416, Rail2Top);
            this.pnlDriverOptions.Size = new System.Drawing.Size(448, ColErrorW);
            this.pnlDriverOptions.BackColor = Utils.UiTheme.Surface;
            this.pnlDriverOptions.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;

            this.lblDriverOptionsTitle.Text = "드라이버 설치 옵션";
            this.lblDriverOptionsTitle.Location = new System.Drawing.Point(ColSuffixX, 9);
            this.lblDriverOptionsTitle.Size = new System.Drawing.Size(150, 18);
            this.lblDriverOptionsTitle.Font = new System.Drawing.Font("맑은 고딕", 9F, System.Drawing.FontStyle.Bold);
            this.lblDriverOptionsTitle.ForeColor = Utils.UiTheme.Text;

            // 컬러/흑백/팩스 체크 (설계안 y=36/62/88)
            this.chkInstallColor.Text = "컬러 드라이버";
            this.chkInstallColor.Location = new System.Drawing.Point(14, 36);
            this.chkInstallColor.Size = new System.Drawing.Size(130, 22);
            this.chkInstallColor.Checked = true;
            this.chkInstallColor.ForeColor = Utils.UiTheme.Text;
            this.chkInstallColor.CheckedChanged += new System.EventHandler(this.chkDriver_CheckedChanged);

            this.chkInstallBW.Text = "흑백 드라이버";
            this.chkInstallBW.Location = new System.Drawing.Point(14, 62);
            this.chkInstallBW.Size = new System.Drawing.Size(130, 22);
            this.chkInstallBW.Checked = true;
            this.chkInstallBW.ForeColor = Utils.UiTheme.Text;
            this.chkInstallBW.CheckedChanged += new System.EventHandler(this.chkDriver_CheckedChanged);

            this.chkInstallFax.Text = "팩스 드라이버";
            this.chkInstallFax.Location = new System.Drawing.Point(14, 88);
            this.chkInstallFax.Size = new System.Drawing.Size(130, 22);
            this.chkInstallFax.Checked = true;
            this.chkInstallFax.ForeColor = Utils.UiTheme.Text;
            this.chkInstallFax.CheckedChanged += new System.EventHandler(this.chkDriver_CheckedChanged);

            // 기본 프린터 (설계안 y=38)
            this.lblDefaultPrinter.Text = "기본 프린터";
            this.lblDefaultPrinter.Location = new System.Drawing.Point(168, 38);
            this.lblDefaultPrinter.Size = new System.Drawing.Size(76, 20);
            this.lblDefaultPrinter.ForeColor = Utils.UiTheme.TextSub;
            this.cboDefaultPrinter.Location = new System.Drawing.Point(250, 36);
            this.cboDefaultPrinter.Size = new System.Drawing.Size(140, 23);
            this.cboDefaultPrinter.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cboDefaultPrinter.Items.AddRange(new object[] { "지정 안 함", "컬러 드라이버", "흑백 드라이버", "팩스 드라이버" });
            this.cboDefaultPrinter.SelectedIndex = 2;  // 기본값: 흑백

            // ---- 스캔 프로그램 설치 체크 ----
            chkInstallScan = new System.Windows.Forms.CheckBox();
            chkInstallScan.Text = "스캔 프로그램 (NAPS2)";
            chkInstallScan.Location = new System.Drawing.Point(168, 62);
            chkInstallScan.Size = new System.Drawing.Size(230, 22);
            chkInstallScan.Checked = true;      // 기본 체크
            chkInstallScan.Visible = false;     // 프린터별로 'solrilio 스캔' / 'Simple Scanner' 라디오를 따로 사용 (표 211)
            chkInstallScan.ForeColor = Utils.UiTheme.Accent;

            // EPSON 기종: 스캔 방식 선택 (설계안 w=270) — 선택 라디오 한 줄로
            pnlEpsonScanType = new System.Windows.Forms.Panel();
            pnlEpsonScanType.Location = new System.Drawing.Point(168, 88);
            pnlEpsonScanType.Size = new System.Drawing.Size(270, 22);
            pnlEpsonScanType.Visible = false;
            rbScanEpsonNative = new System.Windows.Forms.RadioButton();
            rbScanEpsonNative.Text = "EPSON Scan 2";
            rbScanEpsonNative.Location = new System.Drawing.Point(0, 0);
            rbScanEpsonNative.Size = new System.Drawing.Size(115, 22);
            rbScanEpsonNative.Checked = true;     // 기본: EPSON Scan 2
            rbScanEpsonNative.ForeColor = Utils.UiTheme.TextSub;
            rbScanEpsonNaps2 = new System.Windows.Forms.RadioButton();
            rbScanEpsonNaps2.Text = "NAPS2 (자동 IP)";
            rbScanEpsonNaps2.Location = new System.Drawing.Point(120, 0);
            rbScanEpsonNaps2.Size = new System.Drawing.Size(130, 22);
            rbScanEpsonNaps2.ForeColor = Utils.UiTheme.TextSub;
            pnlEpsonScanType.Controls.AddRange(new System.Windows.Forms.Control[] { rbScanEpsonNative, rbScanEpsonNaps2 });

            // FTP 스캔 기종: 스캔 방식 선택 — solrilio/Simple Scanner 한 줄
            pnlFtpScanType = new System.Windows.Forms.Panel();
            pnlFtpScanType.Location = new System.Drawing.Point(168, 88);
            pnlFtpScanType.Size = new System.Drawing.Size(270, 22);
            pnlFtpScanType.Visible = false;
            rbScanMelvato = new System.Windows.Forms.RadioButton();
            rbScanMelvato.Text = "solrilio 스캔";
            rbScanMelvato.Location = new System.Drawing.Point(0, 0);
            rbScanMelvato.Size = new System.Drawing.Size(110, 22);
            rbScanMelvato.Checked = true;     // 기본: solrilio 스캔
            rbScanMelvato.ForeColor = Utils.UiTheme.TextSub;
            rbScanExisting = new System.Windows.Forms.RadioButton();
            rbScanExisting.Text = "Simple Scanner";
            rbScanExisting.Location = new System.Drawing.Point(115, 0);
            rbScanExisting.Size = new System.Drawing.Size(130, 22);
            rbScanExisting.ForeColor = Utils.UiTheme.TextSub;
            pnlFtpScanType.Controls.AddRange(new System.Windows.Forms.Control[] { rbScanMelvato, rbScanExisting });

            // 컬러 양면/단면 (설계안 식별바형 행 h=42, border-left 권장색 — 표 211)
            pnlColorDuplex.Location = new System.Drawing.Point(ColSuffixX, 116);
            pnlColorDuplex.Size = new System.Drawing.Size(424, 42);
            pnlColorDuplex.BackColor = Utils.UiTheme.SurfaceAlt;
            pnlColorDuplex.Visible = true;

            System.Windows.Forms.Panel pnlColorBar = new System.Windows.Forms.Panel();
            pnlColorBar.BackColor = Utils.UiTheme.Accent;
            pnlColorBar.Location = new System.Drawing.Point(0, 0);
            pnlColorBar.Size = new System.Drawing.Size(4, 42);
            this.lblColorDuplex.Text = "컬러 양면/단면";
            this.lblColorDuplex.Location = new System.Drawing.Point(ColSuffixX, 11);
            this.lblColorDuplex.Size = new System.Drawing.Size(ColMediaW, 20);
            this.lblColorDuplex.ForeColor = Utils.UiTheme.TextSub;
            this.cboColorDuplex.Location = new System.Drawing.Point(104, 9);
            this.cboColorDuplex.Size = new System.Drawing.Size(140, 23);
            this.cboColorDuplex.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cboColorDuplex.Items.AddRange(new object[] {
                "단면 인쇄", "양면 인쇄 (긴 쪽)", "양면 인쇄 (짧은 쪽)", "단면+양면 각각 설치" });
            this.cboColorDuplex.SelectedIndex = 0;
            this.cboColorDuplex.SelectedIndexChanged += new System.EventHandler(this.cboDuplex_SelectedIndexChanged);
            // 평소 용지함 (컬러)
            lblColorTray = new System.Windows.Forms.Label();
            lblColorTray.Text = "평소 용지함";
            lblColorTray.Location = new System.Drawing.Point(250, 11);
            lblColorTray.Size = new System.Drawing.Size(72, 20);
            lblColorTray.ForeColor = Utils.UiTheme.TextSub;
            cboColorTray = new System.Windows.Forms.ComboBox();
            cboColorTray.Location = new System.Drawing.Point(322, 9);
            cboColorTray.Size = new System.Drawing.Size(ColMediaW, 23);
            cboColorTray.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            pnlColorDuplex.Controls.AddRange(new System.Windows.Forms.Control[] { pnlColorBar, this.lblColorDuplex, this.cboColorDuplex, lblColorTray, cboColorTray });

            // 흑백 양면/단면
            pnlBWDuplex.Location = new System.Drawing.Point(ColSuffixX, 164);
            pnlBWDuplex.Size = new System.Drawing.Size(424, 42);
            pnlBWDuplex.BackColor = Utils.UiTheme.SurfaceAlt;

            System.Windows.Forms.Panel pnlBWBar = new System.Windows.Forms.Panel();
            pnlBWBar.BackColor = Utils.UiTheme.TextFaint;
            pnlBWBar.Location = new System.Drawing.Point(0, 0);
            pnlBWBar.Size = new System.Drawing.Size(4, 42);
            this.lblBWDuplex.Text = "흑백 양면/단면";
            this.lblBWDuplex.Location = new System.Drawing.Point(ColSuffixX, 11);
            this.lblBWDuplex.Size = new System.Drawing.Size(ColMediaW, 20);
            this.lblBWDuplex.ForeColor = Utils.UiTheme.TextSub;
            this.cboBWDuplex.Location = new System.Drawing.Point(104, 9);
            this.cboBWDuplex.Size = new System.Drawing.Size(140, 23);
            this.cboBWDuplex.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cboBWDuplex.Items.AddRange(new object[] {
                "단면 인쇄", "양면 인쇄 (긴 쪽)", "양면 인쇄 (짧은 쪽)", "단면+양면 각각 설치" });
            this.cboBWDuplex.SelectedIndex = 0;
            this.cboBWDuplex.SelectedIndexChanged += new System.EventHandler(this.cboDuplex_SelectedIndexChanged);
            // 평소 용지함 (흑백)
            lblBwTray = new System.Windows.Forms.Label();
            lblBwTray.Text = "평소 용지함";
            lblBwTray.Location = new System.Drawing.Point(250, 11);
            lblBwTray.Size = new System.Drawing.Size(72, 20);
            lblBwTray.ForeColor = Utils.UiTheme.TextSub;
            cboBwTray = new System.Windows.Forms.ComboBox();
            cboBwTray.Location = new System.Drawing.Point(322, 9);
            cboBwTray.Size = new System.Drawing.Size(ColMediaW, 23);
            cboBwTray.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            pnlBWDuplex.Controls.AddRange(new System.Windows.Forms.Control[] { pnlBWBar, this.lblBWDuplex, this.cboBWDuplex, lblBwTray, cboBwTray });

            // 용도별 프린터 추가 체크 (설계안 우하단 y=222)
            chkPurposes = new System.Windows.Forms.CheckBox();
            chkPurposes.Text = "용도별 프린터 추가 (양식지·두꺼운 용지·A3·라벨 등)";
            chkPurposes.Location = new System.Drawing.Point(14, 212);
            chkPurposes.Size = new System.Drawing.Size(424, 22);
            chkPurposes.Checked = false;            // 기본 체크 없음
            chkPurposes.ForeColor = Utils.UiTheme.TextSub;
            pnlDriverOptions.Controls.AddRange(new System.Windows.Forms.Control[] { this.lblDriverOptionsTitle,
                this.chkInstallColor, this.chkInstallBW, this.chkInstallFax, chkInstallScan,
                pnlEpsonScanType, pnlFtpScanType,
                this.lblDefaultPrinter, this.cboDefaultPrinter, pnlColorDuplex, pnlBWDuplex, chkPurposes });

            // ---- 용도별 프린터 행 패널 (chkPurposes 체크 시 표시) ----
            pnlPurposes = new System.Windows.Forms.Panel();
            pnlPurposes.Location = new System.Drawing.Point(48, PurposesTop);
            pnlPurposes.Size = new System.Drawing.Size(816, 200);
            pnlPurposes.BackColor = Utils.UiTheme.Surface;
            pnlPurposes.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            pnlPurposes.Visible = false;

            lblPurposesTitle = new System.Windows.Forms.Label();
            lblPurposesTitle.Text = "용도별 프린터";
            lblPurposesTitle.Location = new System.Drawing.Point(ColSuffixX, 9);
            lblPurposesTitle.Size = new System.Drawing.Size(100, 18);
            lblPurposesTitle.Font = new System.Drawing.Font("맑은 고딕", 9F, System.Drawing.FontStyle.Bold);
            lblPurposesTitle.ForeColor = Utils.UiTheme.Text;

            lblPurposesSub = new System.Windows.Forms.Label();
            lblPurposesSub.Text = "같은 기계를 이름만 다르게 하나 더 깝니다 — 용지함·종이·크기만 다른 프린터 (4개까지)";
            lblPurposesSub.Location = new System.Drawing.Point(114, 11);
            lblPurposesSub.Size = new System.Drawing.Size(560, 16);
            lblPurposesSub.Font = new System.Drawing.Font("맑은 고딕", 8.5F);
            lblPurposesSub.ForeColor = Utils.UiTheme.TextFaint;

            lblQuickAdd = new System.Windows.Forms.Label();
            lblQuickAdd.Text = "빠른 추가";
            lblQuickAdd.Location = new System.Drawing.Point(ColSuffixX, 40);
            lblQuickAdd.Size = new System.Drawing.Size(62, 20);
            lblQuickAdd.ForeColor = Utils.UiTheme.TextSub;

            btnAddForm = new System.Windows.Forms.Button();
            btnAddForm.Text = "+ 양식지";
            btnAddForm.Location = new System.Drawing.Point(76, 36);
            btnAddForm.Size = new System.Drawing.Size(76, 26);
            Utils.UiTheme.StyleSecondary(btnAddForm);

            btnAddThick = new System.Windows.Forms.Button();
            btnAddThick.Text = "+ 두꺼운 용지";
            btnAddThick.Location = new System.Drawing.Point(158, 36);
            btnAddThick.Size = new System.Drawing.Size(104, 26);
            Utils.UiTheme.StyleSecondary(btnAddThick);

            btnAddLabel = new System.Windows.Forms.Button();
            btnAddLabel.Text = "+ 라벨 (A4)";
            btnAddLabel.Location = new System.Drawing.Point(268, 36);
            btnAddLabel.Size = new System.Drawing.Size(96, 26);
            Utils.UiTheme.StyleSecondary(btnAddLabel);

            btnAddA3 = new System.Windows.Forms.Button();
            btnAddA3.Text = "+ A3";
            btnAddA3.Location = new System.Drawing.Point(370, 36);
            btnAddA3.Size = new System.Drawing.Size(48, 26);
            Utils.UiTheme.StyleSecondary(btnAddA3);

            btnAddB4 = new System.Windows.Forms.Button();
            btnAddB4.Text = "+ B4";
            btnAddB4.Location = new System.Drawing.Point(424, 36);
            btnAddB4.Size = new System.Drawing.Size(48, 26);
            Utils.UiTheme.StyleSecondary(btnAddB4);

            btnAddCustom = new System.Windows.Forms.Button();
            btnAddCustom.Text = "+ 직접 추가";
            btnAddCustom.Location = new System.Drawing.Point(478, 36);
            btnAddCustom.Size = new System.Drawing.Size(ColMediaW, 26);
            // 조용한 테두리 버튼 — 자주 쓰지 않는 부수 기능 (표 213)
            Utils.UiTheme.StyleQuiet(btnAddCustom);

            // 빠른 추가 결과 안내
            lblPurposeNotice = new System.Windows.Forms.Label();
            lblPurposeNotice.Text = "";
            lblPurposeNotice.Location = new System.Drawing.Point(576, 34);
            lblPurposeNotice.Size = new System.Drawing.Size(228, 30);
            lblPurposeNotice.Font = new System.Drawing.Font("맑은 고딕", 8.5F);
            lblPurposeNotice.ForeColor = Utils.UiTheme.Accent;
            lblPurposeNotice.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;

            // 열 머리글: 이름 뒤에 붙일 말 | 용지함 | 용지 종류 | 크기 | 색 | 면
            lblHdrSuffix = new System.Windows.Forms.Label();
            lblHdrSuffix.Text = "이름 뒤에 붙일 말";
            lblHdrSuffix.Location = new System.Drawing.Point(ColSuffixX, 70);
            lblHdrSuffix.Size = new System.Drawing.Size(118, 16);

            lblHdrTray = new System.Windows.Forms.Label();
            lblHdrTray.Text = "용지함";
            lblHdrTray.Location = new System.Drawing.Point(ColTrayX, 70);
            lblHdrTray.Size = new System.Drawing.Size(ColTrayW, 16);

            lblHdrMedia = new System.Windows.Forms.Label();
            lblHdrMedia.Text = "용지 종류";
            lblHdrMedia.Location = new System.Drawing.Point(ColMediaX, 70);
            lblHdrMedia.Size = new System.Drawing.Size(ColMediaW, 16);

            lblHdrPaper = new System.Windows.Forms.Label();
            lblHdrPaper.Text = "크기";
            lblHdrPaper.Location = new System.Drawing.Point(ColPaperX, 70);
            lblHdrPaper.Size = new System.Drawing.Size(ColPaperW, 16);

            lblHdrColor = new System.Windows.Forms.Label();
            lblHdrColor.Text = "색";
            lblHdrColor.Location = new System.Drawing.Point(ColColorX, 70);
            lblHdrColor.Size = new System.Drawing.Size(54, 16);

            lblHdrDuplex = new System.Windows.Forms.Label();
            lblHdrDuplex.Text = "면";
            lblHdrDuplex.Location = new System.Drawing.Point(ColDuplexX, 70);
            lblHdrDuplex.Size = new System.Drawing.Size(54, 16);

            // 열 머리글은 굵게·보조색
            foreach (System.Windows.Forms.Label lblHdr in new System.Windows.Forms.Label[] { lblHdrSuffix, lblHdrTray, lblHdrMedia, lblHdrPaper, lblHdrColor, lblHdrDuplex }) {
                lblHdr.Font = new System.Drawing.Font("맑은 고딕", 8.5F, System.Drawing.FontStyle.Bold);
                lblHdr.ForeColor = Utils.UiTheme.TextSub;
            }

            // 빈 상태 안내
            lblPurposeEmpty = new System.Windows.Forms.Label();
            lblPurposeEmpty.Text = "아직 넣은 용도별 프린터가 없습니다. 위 「빠른 추가」 단추를 눌러 주세요.";
            lblPurposeEmpty.Location = new System.Drawing.Point(ColSuffixX, 72);
            lblPurposeEmpty.Size = new System.Drawing.Size(600, 18);
            lblPurposeEmpty.ForeColor = Utils.UiTheme.TextFaint;

            // 미리보기 패널
            pnlPurposePreview = new System.Windows.Forms.Panel();
            pnlPurposePreview.Location = new System.Drawing.Point(ColSuffixX, 100);
            pnlPurposePreview.Size = new System.Drawing.Size(792, 60);
            pnlPurposePreview.BackColor = Utils.UiTheme.SurfaceAlt;

            lblPreviewTitle = new System.Windows.Forms.Label();
            lblPreviewTitle.Text = "설치하면 이 프린터들이 생깁니다";
            lblPreviewTitle.Location = new System.Drawing.Point(10, 6);
            lblPreviewTitle.Size = new System.Drawing.Size(300, 16);
            lblPreviewTitle.Font = new System.Drawing.Font("맑은 고딕", 8.5F, System.Drawing.FontStyle.Bold);
            lblPreviewTitle.ForeColor = Utils.UiTheme.TextSub;

            lblPreviewNames = new System.Windows.Forms.Label();
            lblPreviewNames.Location = new System.Drawing.Point(10, 26);
            lblPreviewNames.Size = new System.Drawing.Size(300, 18);
            lblPreviewNames.ForeColor = Utils.UiTheme.Text;
            lblPreviewNames.AutoEllipsis = true;

            lblPreviewDesc = new System.Windows.Forms.Label();
            lblPreviewDesc.Location = new System.Drawing.Point(320, 26);
            lblPreviewDesc.Size = new System.Drawing.Size(462, 18);
            lblPreviewDesc.ForeColor = Utils.UiTheme.TextSub;

            pnlPurposePreview.Controls.AddRange(new System.Windows.Forms.Control[] { lblPreviewTitle, lblPreviewNames, lblPreviewDesc });

            lblTrayNote = new System.Windows.Forms.Label();
            lblTrayNote.Text = "※ 용지함·종이·크기 이름은 드라이버를 깐 뒤 그 기계의 실제 이름에 맞춥니다. 없는 용지함·크기면 드라이버 기본 그대로 둡니다.";
            lblTrayNote.Location = new System.Drawing.Point(ColSuffixX, 166);
            lblTrayNote.Size = new System.Drawing.Size(792, 16);
            lblTrayNote.Font = new System.Drawing.Font("맑은 고딕", 8.5F);
            lblTrayNote.ForeColor = Utils.UiTheme.TextFaint;

            pnlPurposes.Controls.AddRange(new System.Windows.Forms.Control[] {
                lblPurposesTitle, lblPurposesSub, lblQuickAdd,
                btnAddForm, btnAddThick, btnAddLabel, btnAddA3, btnAddB4, btnAddCustom, lblPurposeNotice,
                lblHdrSuffix, lblHdrTray, lblHdrMedia, lblHdrPaper, lblHdrColor, lblHdrDuplex,
                lblPurposeEmpty, pnlPurposePreview, lblTrayNote
            });

            // ---- 설치 안내 바 ----
            badge3 = Utils.UiTheme.CreateStepBadge("3");
            badge3.Location = new System.Drawing.Point(16, 577);
            this.pnlInstallBar.Location = new System.Drawing.Point(48, PurposesTop);
            this.pnlInstallBar.Size = new System.Drawing.Size(816, 70);
            this.pnlInstallBar.BackColor = Utils.UiTheme.Surface;
            this.pnlInstallBar.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;

            // lblPurposeInfo 는 보조 색(Accent)으로 시각 구분
            this.lblSelectedInfo.Text = "선택된 프린터: 0개 (설정완료: 0개, 미설정: 0개)";
            this.lblSelectedInfo.Location = new System.Drawing.Point(14, 11);
            this.lblSelectedInfo.Size = new System.Drawing.Size(430, 21);
            this.lblSelectedInfo.AutoEllipsis = true;
            this.lblSelectedInfo.Font = new System.Drawing.Font("맑은 고딕", 9.5F);
            this.lblSelectedInfo.ForeColor = Utils.UiTheme.TextSub;

            this.lblDefaultInfo.Text = "";
            this.lblDefaultInfo.Location = new System.Drawing.Point(14, 38);
            this.lblDefaultInfo.Size = new System.Drawing.Size(430, 21);
            this.lblDefaultInfo.AutoEllipsis = true;
            this.lblDefaultInfo.Font = new System.Drawing.Font("맑은 고딕", 9.5F);
            this.lblDefaultInfo.ForeColor = Utils.UiTheme.TextSub;

            lblPurposeInfo = new System.Windows.Forms.Label();
            lblPurposeInfo.Text = "";
            lblPurposeInfo.Location = new System.Drawing.Point(14, 46);
            lblPurposeInfo.Size = new System.Drawing.Size(440, 20);
            lblPurposeInfo.AutoEllipsis = true;
            lblPurposeInfo.Font = new System.Drawing.Font("맑은 고딕", 9.5F);
            lblPurposeInfo.ForeColor = Utils.UiTheme.Accent;
            lblPurposeInfo.Visible = false;

            // 닫기·설치
            this.btnClose.Text = "닫기";
            this.btnClose.Location = new System.Drawing.Point(460, 13);
            this.btnClose.Size = new System.Drawing.Size(80, 44);
            Utils.UiTheme.StyleSecondary(this.btnClose);
            this.btnClose.Click += new System.EventHandler(this.btnClose_Click);
            this.btnInstall.Text = "선택한 프린터 드라이버 설치";
            this.btnInstall.Location = new System.Drawing.Point(552, 13);
            this.btnInstall.Size = new System.Drawing.Size(248, 44);
            Utils.UiTheme.StylePrimary(this.btnInstall);
            this.btnInstall.Font = new System.Drawing.Font("맑은 고딕", 9.5F, System.Drawing.FontStyle.Bold);
            this.btnInstall.Click += new System.EventHandler(this.btnInstall_Click);

            this.pnlInstallBar.Controls.AddRange(new System.Windows.Forms.Control[] { this.lblSelectedInfo, this.lblDefaultInfo, lblPurposeInfo, this.btnClose, this.btnInstall });

            // ---- 1단계 배지 세로 연결선 ----
            System.Windows.Forms.Panel pnlRailSpine = new System.Windows.Forms.Panel();
            pnlRailSpine.Location = new System.Drawing.Point(27, 34);
            pnlRailSpine.Size = new System.Drawing.Size(2, 242);
            pnlRailSpine.BackColor = Utils.UiTheme.Border;

            // ---- 2단계 배지 세로 연결선 ----
            pnlRail2 = new System.Windows.Forms.Panel();
            pnlRail2.Location = new System.Drawing.Point(27, Rail2Top);
            pnlRail2.Size = new System.Drawing.Size(2, 256);
            pnlRail2.BackColor = Utils.UiTheme.Border;

            // ---- 상태 표시줄 ----
            this.statusStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
                this.tsslStatus, this.tsslServer, this.tsslTime
            });
            this.statusStrip.BackColor = Utils.UiTheme.Surface;
            this.tsslStatus.Text = "상태: 준비됨";
            this.tsslStatus.Spring = true;
            this.tsslStatus.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.tsslStatus.ForeColor = Utils.UiTheme.TextSub;
            this.tsslServer.Text = "서버: 확인 중...";
            this.tsslServer.BorderSides = System.Windows.Forms.ToolStripStatusLabelBorderSides.Left;
            this.tsslServer.ForeColor = Utils.UiTheme.TextSub;
            this.tsslTime.Text = "";
            this.tsslTime.BorderSides = System.Windows.Forms.ToolStripStatusLabelBorderSides.Left;
            this.tsslTime.Size = new System.Drawing.Size(130, 17);
            this.tsslTime.ForeColor = Utils.UiTheme.TextFaint;

            // ---- 타이머 ----
            this.timerStatus.Interval = 1000;
            this.timerStatus.Tick += new System.EventHandler(this.timerStatus_Tick);
            this.timerStatus.Enabled = true;

            // ---- MainForm ----
            this.pnlMain.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pnlMain.AutoScroll = true;
            this.pnlMain.BackColor = Utils.UiTheme.Window;

            this.pnlMain.Controls.AddRange(new System.Windows.Forms.Control[] {
                lblStep1, lblStep1Title, lblStep1Sub,
                this.lblNetworkPrefix, this.txtNetworkPrefix, this.lblDot, this.txtIpSuffix,
                this.btnAddPrinter, this.btnNetworkScan, btnDevicesAndPrinters, btnUploadConfig, btnDownloadConfig,
                this.lblNetworkInfo,
                this.pnlPrinterList,
                lblStep2, lblStep2Title, lblStep2Sub,
                this.pnlPrinterInfo, this.pnlDriverOptions,
                this.pnlPurposes,
                badge3,
                this.pnlInstallBar,
                pnlRailSpine, pnlRail2
            });
            // Designer order: spine+rail must not sit on top of section chrome.
            pnlRailSpine.SendToBack();
            pnlRail2.SendToBack();

            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(884, DesignClientHeight);
            this.Controls.Add(this.pnlMain);
            this.Controls.Add(this.statusStrip);
            this.BackColor = Utils.UiTheme.Window;
            this.Font = new System.Drawing.Font("맑은 고딕", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(129)));
            this.MinimumSize = new System.Drawing.Size(900, DesignMinHeight);
            this.Name = "MainForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "solrilio 프린터 자동 설치 프로그램";
            this.Load += new System.EventHandler(this.MainForm_Load);

            this.pnlMain.ResumeLayout(false);
            this.pnlPrinterList.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.dgvPrinters)).EndInit();
            this.pnlPrinterInfo.ResumeLayout(false);
            this.pnlPrinterInfo.PerformLayout();
            this.pnlDriverOptions.ResumeLayout(false);
            this.pnlDriverOptions.PerformLayout();
            this.pnlInstallBar.ResumeLayout(false);
            this.statusStrip.ResumeLayout(false);
            this.statusStrip.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
