/*
 * Manages the printer-setup window. The user types an IP prefix and final octet, a detector is
 * queried, and each printer found becomes a grid row, while per-printer settings live in
 * _printerConfigs keyed by that row's IP cell value. A search first adds a temporary grid row that
 * a background tick loop animates until detection finishes; the row is then either removed in
 * favour of the real printer row or left marked as failed. Scan-option controls write their choice
 * back into the selected printer's config, which GetSelectedIP finds through _selectedRowIndex, so
 * that index must track the grid after rows are added or removed. On load, the window title is
 * set, the network prefix is detected, the server is checked and the manufacturer list is loaded,
 * in that order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using PrinterAutoInstaller.Api;
using PrinterAutoInstaller.Models;
using PrinterAutoInstaller.Network;
using PrinterAutoInstaller.Utils;

namespace PrinterAutoInstaller.Forms
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Created in the constructor; used on load for the connection test and the manufacturer
        /// list.
        /// </summary>
        private readonly DrvApiClient _apiClient;
        private readonly NetworkScanner _scanner;
        /// <summary>
        /// Queried once per IP search in btnAddPrinter_Click; a thrown exception there is treated
        /// as a failed search.
        /// </summary>
        private readonly PrinterDetector _detector;
        /// <summary>
        /// Filled by LoadManufacturers; stays null if that call throws before assignment.
        /// </summary>
        private List<string> _manufacturers;
        private System.Threading.CancellationTokenSource _scanCts;  // 현재 진행 중인 전체 검색 취소용
        private int _scanSession;  // 검색 세션 세대. 종료/재시작 후 늦게 오는 진행률·표시 갱신 방지
        private bool _isSaving;    // 저장 처리 중 → 재진입 방지
        private readonly HandGuide _hand;   // 쪼마 선생 — 멈춘 단계를 손가락으로 짚어 줌
        private bool _isLoadingSettings;  // 설정 복원 중
        private bool _modelFilterBusy;    // 모델 콤보 텍스트 필터링 중(재진입·닫힘 방지)
        private GuideStep _guideStep;     // 쪼마 선생 화살표가 짚는 단계

        /// <summary>
        /// Row Tag values for temporary grid rows; IsSearchingRow accepts either one, so rows
        /// carrying them are never real printers.
        /// </summary>
        private const string SearchingTag = "찾는 중";
        private const string SearchFailedTag = "찾기 실패";
        private bool _trayChecking;       // 트레이 가져오기 진행 중 → 추가 요청 무시

        private System.ComponentModel.IContainer components;
        private Panel pnlMain;
        private Label lblNetworkPrefix;
        private TextBox txtNetworkPrefix;
        private Label lblDot;
        private TextBox txtIpSuffix;
        private Button btnAddPrinter;
        private Button btnNetworkScan;
        private Button btnDevicesAndPrinters;
        private Button btnUploadConfig;
        private Button btnDownloadConfig;
        private Label lblNetworkInfo;
        private Panel pnlPrinterList;
        private Label lblPrinterListTitle;
        private DataGridView dgvPrinters;
        private DataGridViewCheckBoxColumn colSelect;
        private DataGridViewTextBoxColumn colIP;
        private DataGridViewTextBoxColumn colManufacturer;
        private DataGridViewTextBoxColumn colModel;
        private DataGridViewTextBoxColumn colType;
        private DataGridViewTextBoxColumn colStatus;
        private DataGridViewTextBoxColumn colConfigStatus;
        private Panel pnlPrinterInfo;
        private Label lblPrinterInfoTitle;
        private CheckBox chkManualOverride;
        private Label lblIpAddr;
        private TextBox txtIpAddr;
        private Label lblManufacturer;
        private ComboBox cboManufacturer;
        private Label lblModel;
        private ComboBox cboModel;
        private Label lblDeviceType;
        private TextBox txtDeviceType;
        private ComboBox cboDeviceType;
        private Label lblPrinterName;
        private TextBox txtPrinterName;
        private Button btnSaveConfig;
        private Button btnResetConfig;
        private Panel pnlDriverOptions;
        private Label lblDriverOptionsTitle;
        private CheckBox chkInstallColor;
        private CheckBox chkInstallBW;
        private CheckBox chkInstallFax;
        private CheckBox chkInstallScan;
        private Panel pnlEpsonScanType;
        private RadioButton rbScanEpsonNative;
        private RadioButton rbScanEpsonNaps2;
        private Panel pnlFtpScanType;
        private RadioButton rbScanMelvato;
        private RadioButton rbScanExisting;
        private Label lblDefaultPrinter;
        private ComboBox cboDefaultPrinter;
        private Panel pnlColorDuplex;
        private Label lblColorDuplex;
        private ComboBox cboColorDuplex;
        private Panel pnlBWDuplex;
        private Label lblBWDuplex;
        private ComboBox cboBWDuplex;
        private Label lblColorTray;
        private ComboBox cboColorTray;
        private Label lblBwTray;
        private ComboBox cboBwTray;
        private CheckBox chkPurposes;
        private Panel pnlPurposes;
        private Label lblPurposesTitle;
        private Label lblPurposesSub;
        private Label lblQuickAdd;
        private Button btnAddForm;
        private Button btnAddThick;
        private Button btnAddLabel;
        private Button btnAddA3;
        private Button btnAddB4;
        private Button btnAddCustom;
        private Label lblPurposeNotice;
        private Label lblHdrSuffix;
        private Label lblHdrTray;
        private Label lblHdrMedia;
        private Label lblHdrPaper;
        private Label lblHdrColor;
        private Label lblHdrDuplex;
        private Label lblPurposeEmpty;
        private Panel pnlPurposePreview;
        private Label lblPreviewTitle;
        private Label lblPreviewNames;
        private Label lblPreviewDesc;
        private Label lblTrayNote;
        private Label badge3;
        private Panel pnlRail2;
        private Panel pnlInstallBar;
        private Label lblSelectedInfo;
        private Label lblDefaultInfo;
        private Label lblPurposeInfo;
        private Button btnInstall;
        private Button btnClose;
        private StatusStrip statusStrip;
        private ToolStripStatusLabel tsslStatus;
        private ToolStripStatusLabel tsslServer;
        private ToolStripStatusLabel tsslTime;
        private System.Windows.Forms.Timer timerStatus;
        private ProgressBar pbScanProgress;
        private Label lblScanProgress;
        private ContextMenuStrip ctxMenuPrinter;
        private ToolStripMenuItem ctxMenuDelete;
        private Button btnDeleteSelected;
        private Button btnClearAll;
        private ToolStripMenuItem ctxMenuDeleteAll;

        // === 목적별 설치 — 표로 옮긴다(프린터 1대 = 1줄) ============================
        public const int MaxPurposeRows = 4;   // 목적별 프린터 최대 줄 수
        private const int RowTop = 90;          // 첫 줄 y 좌표
        private const int RowPitch = 32;         // 줄 간격
        private const int ColSuffixX = 12;       // 구분 칸 x
        private const int ColTrayX = 136;        // 트레이 칸 x
        private const int ColMediaX = 226;       // 용지종류 칸 x
        private const int ColPaperX = 324;       // 용지 칸 x
        private const int ColColorX = 394;       // 색상 칸 x
        private const int ColDuplexX = 454;      // 양면 칸 x
        private const int ColRemoveX = 514;      // 제거 버튼 x
        private const int ColErrorX = 564;        // 오류 힌트 칸 x — 메시지가 옆 칸을 밀지 않게 칸을 따로 둔다
        private const int ColTrayW = 84;
        private const int ColMediaW = 92;
        private const int ColPaperW = 64;
        private const int ColColorW = 54;
        private const int ColDuplexW = 54;
        private const int ColErrorW = 240;        // 메시지(“{트레이}에 프린터가 없어요…”)가 들어갈 폭
        private const int PurposesTop = 556;
        private const int Rail2Top = 308;
        private const int DesignClientHeight = 738;
        private const int DesignMinHeight = 754;

        private string _purposeDeviceType;     // 지금 아래에 표시 중인 프린터의 종류
        private bool _purposeUiBusy;           // 표 안의 칸 채우기·빠른 추가 중 → 변경 이벤트 무시

        // 줄별 컨트롤. 배열 크기 = 슬롯 수.
        private TextBox[] _rowSuffix;
        private ComboBox[] _rowTray;
        private ComboBox[] _rowMedia;
        private ComboBox[] _rowPaper;
        private ComboBox[] _rowColor;
        private ComboBox[] _rowDuplex;
        private Button[] _rowRemove;
        private Label[] _rowError;

        private int _lastPurposeExtra;         // 마지막으로 잰 목적 별도 표시 높이(창 높이 계산용)

        /// <summary>
        /// Duplicate detection in btnAddPrinter_Click checks Key values here, not grid rows, so
        /// temporary rows never count as added printers.
        /// </summary>
        private readonly List<PrinterInfo> _printerList = new List<PrinterInfo>();
        /// <summary>
        /// Keyed by the string in the grid's colIP cell; scan handlers write only when the key
        /// already exists, so a selected row without a config is left alone.
        /// </summary>
        private readonly Dictionary<string, PrinterConfig> _printerConfigs = new Dictionary<string, PrinterConfig>();
        private Dictionary<string, List<ModelInfo>> _modelsCache = new Dictionary<string, List<ModelInfo>>();
        /// <summary>
        /// -1 means nothing is selected; GetSelectedIP returns null for it and for any index at or
        /// past the grid's row count.
        /// </summary>
        private int _selectedRowIndex = -1;
        /// <summary>
        /// Set once on load; txtNetworkPrefix_TextChanged compares the typed prefix with it to
        /// label the prefix as detected or user-set.
        /// </summary>
        private string _detectedPrefix = "";
        private string _localIpCache = "";
        private readonly ToolTip _purposeInfoTip = new ToolTip();  // ⓘ 안내 말풍선 컨트롤(재사용)

        // 모델 콤보 필터링용 원본 목록
        private List<ModelInfo> _allModelInfos = new List<ModelInfo>();

        // 목적별 설치에서 지정된 프린터들 — 슬롯별 칸은 _row* 배열에.
        private readonly List<PurposePrinter> _purposeRows = new List<PurposePrinter>();
        // 사용자가 한 번이라도 만진(트레이/용지/용지종류/색상/양면) 줄
        private readonly HashSet<PurposePrinter> _touchedRows = new HashSet<PurposePrinter>();
        // 라벨 목적으로 지정된 줄
        private readonly HashSet<PrinterAutoInstaller.Models.PurposePrinter> _labelRows = new HashSet<PrinterAutoInstaller.Models.PurposePrinter>();

        public MainForm()
        {
            // The designer controls must exist before the handler wiring and purpose-row creation
            // below touch them.
            InitializeComponent();
            _apiClient = new DrvApiClient();
            _scanner = new NetworkScanner();
            _detector = new PrinterDetector();

            // 스캔 프로그램 관련 이벤트
            chkInstallScan.CheckedChanged += chkInstallScan_CheckedChanged;
            // Each radio pair shares one handler, and the handlers ignore the sender that became
            // unchecked, so one switch runs the body once.
            rbScanEpsonNative.CheckedChanged += rbEpsonScanType_CheckedChanged;
            rbScanEpsonNaps2.CheckedChanged += rbEpsonScanType_CheckedChanged;
            rbScanMelvato.CheckedChanged += rbFtpScanType_CheckedChanged;
            rbScanExisting.CheckedChanged += rbFtpScanType_CheckedChanged;

            // IP 컬럼: 내부 키(USB: 로 시작하는 값)는 화면에 그대로 찍지 않는다.
            // 키는 그대로 두고 표시만 바꾼다.
            dgvPrinters.CellFormatting += dgvPrinters_CellFormatting;

            // 목적별 줄 컨트롤을 미리 만들어 둔다.
            CreatePurposeRows();

            // The header band is added to Controls after the designer controls are created.
            ApplyV2Theme();

            _hand = new HandGuide(this);
        }

        // IP 표기 변환 — 우리가 합성한 USB 임시 키만 "USB" 로 보여 준다. 셀 값은 그대로.
        private void dgvPrinters_CellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            // IP 컬럼만 처리
            if (e.ColumnIndex < 0 || dgvPrinters.Columns[e.ColumnIndex].Name != "colIP") return;
            // Non-string values, such as an empty cell, give null here and are displayed
            // unchanged.
            string ip = e.Value as string;
            if (ip != null && ip.StartsWith("USB:", StringComparison.OrdinalIgnoreCase))
            {
                // Only the displayed text changes; the cell Value keeps the synthetic key, so
                // GetSelectedIP and the _printerConfigs lookups still see the full key.
                // FormattingApplied stops the grid from formatting the value further.
                e.Value = "USB";
                e.FormattingApplied = true;
            }
        }

        // === UI v2: solrilio 테마 + 헤더 띠 ===
        private void ApplyV2Theme()
        {
            // solrilio 헤더 띠 — 버전 표시 포함.
            Panel header = PrinterAutoInstaller.Utils.UiTheme.CreateHeaderBand(
                "solrilio 프린터 자동 설치  " + AppVersionText, 1);
            this.Controls.Add(header);
        }

        // exe 자신의 버전을 "v1.7.7" 형태로 돌려준다(제목·헤더에 붙인다).
        // 버전을 못 읽으면 빈 문자열 — 표시가 빠질 뿐 기능에는 영향이 없다.
        private static string AppVersionText
        {
            get
            {
                System.Version v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                return v == null ? "" : string.Format("v{0}.{1}.{2}", v.Major, v.Minor, v.Build);
            }
        }

        // 스캔 프로그램 체크에 맞춰, 해당하는 스캔 방식 선택 줄만 보이거나 숨긴다.
        private void chkInstallScan_CheckedChanged(object sender, EventArgs e)
        {
            // The panel's Tag holds a bool saying whether that option row applies to the current
            // printer; a missing or false Tag leaves the panel's visibility untouched.
            if (pnlEpsonScanType.Tag is bool epsonApplies && epsonApplies)
                pnlEpsonScanType.Visible = chkInstallScan.Checked;
            if (pnlFtpScanType.Tag is bool ftpApplies && ftpApplies)
                pnlFtpScanType.Visible = chkInstallScan.Checked;

            string ip = GetSelectedIP();
            if (ip != null && _printerConfigs.ContainsKey(ip))
            {
                // The value stored also depends on the checkbox being visible, so a hidden
                // checkbox records false even when it is checked.
                _printerConfigs[ip].InstallScan = chkInstallScan.Visible && chkInstallScan.Checked;
            }
        }

        // 스캔 종류·프로그램에 따른 체크박스 문구
        private static string GetScanLabel(string scanType, string scanProgram)
        {
            // A null or unrecognised scanType falls through to the default label.
            switch (scanType)
            {
                case "epson":
                    return "스캔 프로그램 (EPSON Scan 2)";
                case "canon":
                    return "스캔 프로그램 (정품 ScanGear)";
                case "naps2":
                    return "스캔 프로그램 (NAPS2)";
                case "ftp":
                    // Any program value other than "existing", including null, gives the second
                    // label.
                    return scanProgram == "existing"
                        ? "스캔 프로그램 (Simple Scanner)"
                        : "스캔 프로그램 (solrilio)";
                default:
                    return "스캔 프로그램 (FTP)";
            }
        }

        // 이벤트를 일으키지 않고 라디오 두 개의 체크 상태를 바꾼다.
        private static void SetRadioPairSilent(RadioButton first, RadioButton second, EventHandler handler, bool firstChecked, bool secondChecked)
        {
            // Both handlers are detached before Checked is set, so neither fires while the state
            // changes; reattaching afterwards restores normal behaviour.
            first.CheckedChanged -= handler;
            second.CheckedChanged -= handler;
            first.Checked = firstChecked;
            second.Checked = secondChecked;
            first.CheckedChanged += handler;
            second.CheckedChanged += handler;
        }

        private void rbFtpScanType_CheckedChanged(object sender, EventArgs e)
        {
            RadioButton rb = sender as RadioButton;
            // Checking one radio unchecks its partner and raises two events; skipping the
            // unchecked sender keeps the config from being written twice. A null sender, as in a
            // direct call, still runs the body.
            if (rb != null && !rb.Checked) return;

            // When neither radio is checked, the value falls back to "melvato".
            string scanProgram = rbScanExisting.Checked ? "existing" : "melvato";
            chkInstallScan.Text = GetScanLabel("ftp", scanProgram);

            string ip = GetSelectedIP();
            if (ip != null && _printerConfigs.ContainsKey(ip))
            {
                _printerConfigs[ip].ScanProgram = scanProgram;
            }
        }

        private void rbEpsonScanType_CheckedChanged(object sender, EventArgs e)
        {
            RadioButton rb = sender as RadioButton;
            if (rb != null && !rb.Checked) return;

            string ip = GetSelectedIP();
            // The manufacturer is matched as a case-insensitive substring; an empty manufacturer
            // or a missing config gives the non-matching native type.
            bool isCanon = ip != null && _printerConfigs.ContainsKey(ip)
                && !string.IsNullOrEmpty(_printerConfigs[ip].Manufacturer)
                && _printerConfigs[ip].Manufacturer.IndexOf("Canon", StringComparison.OrdinalIgnoreCase) >= 0;
            string nativeType = isCanon ? "canon" : "epson";
            // The second radio overrides the brand choice, so the stored type depends on the
            // manufacturer only while the first radio is checked.
            string scanType = rbScanEpsonNaps2.Checked ? "naps2" : nativeType;
            chkInstallScan.Text = GetScanLabel(scanType, null);

            if (ip != null && _printerConfigs.ContainsKey(ip))
            {
                _printerConfigs[ip].ScanType = scanType;
            }
        }

        private string GetSelectedIP()
        {
            if (_selectedRowIndex < 0 || _selectedRowIndex >= dgvPrinters.Rows.Count) return null;
            // An empty cell gives null through the null-conditional operator. Temporary searching
            // rows also carry an IP, so they can return a key that has no config.
            return dgvPrinters.Rows[_selectedRowIndex].Cells["colIP"].Value?.ToString();
        }

        // 기본 프린터는 1대만 — keepIp 를 뺀 나머지 설정의 기본 프린터 지정을 해제한다.
        private void ClearOtherDefaultPrinters(string keepIp)
        {
            // Only the keys that were changed are collected here, for the log line and the count
            // in the status message.
            List<string> cleared = new List<string>();
            foreach (var pair in _printerConfigs)
            {
                // The kept printer and null configs are skipped, so only other printers lose their
                // default flag.
                if (pair.Key == keepIp || pair.Value == null) continue;
                // Configs that are already unset are skipped, so the count below reflects real
                // changes only.
                if (string.IsNullOrEmpty(pair.Value.DefaultPrinter) || pair.Value.DefaultPrinter == "none") continue;
                pair.Value.DefaultPrinter = "none";
                cleared.Add(pair.Key);
            }

            // When no other printer held the default, nothing is logged and the status bar is left
            // as it was.
            if (cleared.Count > 0)
            {
                Logger.Instance.Info("기본 프린터 단일화: " + keepIp + " 유지, 해제 → " + string.Join(", ", cleared));
                SetStatus("기본 프린터는 1대만 지정할 수 있어 " + keepIp + "로 설정했습니다 "
                    + string.Format("(이전 지정 {0}대 해제)", cleared.Count));
            }
        }

        // 기본 프린터 콤보 문구 → 설정 값
        private static string ParseDefaultPrinterSelection(string selected)
        {
            // The colour word is checked before the mono word and the fax word, and the duplex
            // word then picks the variant; for example, text with "컬러" and "양면" gives
            // "color-duplex", "흑백" alone gives "bw", and text matching none of them gives "none".
            if (string.IsNullOrEmpty(selected)) return "none";
            if (selected.Contains("컬러")) return selected.Contains("양면") ? "color-duplex" : "color";
            if (selected.Contains("흑백")) return selected.Contains("양면") ? "bw-duplex" : "bw";
            if (selected.Contains("팩스")) return "fax";
            return "none";
        }

        /// <summary>
        /// As an async void event handler, an exception from CheckServerConnection is not caught
        /// here, whereas LoadManufacturers catches and logs its own errors.
        /// </summary>
        private async void MainForm_Load(object sender, EventArgs e)
        {
            // 창 제목에 버전을 붙인다. 버전이 없으면 예전 제목 그대로.
            if (AppVersionText != "") this.Text = this.Text + " " + AppVersionText;

            // 작업 영역을 넘지 않도록 창 높이 조정
            FitWindowHeight(Screen.FromControl(this).WorkingArea);

            // Both values are cached for txtNetworkPrefix_TextChanged, which rebuilds the network
            // info label from them on every edit.
            _detectedPrefix = NetworkHelper.GetCurrentNetworkPrefix();
            _localIpCache = NetworkHelper.GetLocalIPAddress();

            // 네트워크 프리픽스를 텍스트박스에 표시 (예: "192.168.1")
            txtNetworkPrefix.Text = _detectedPrefix;

            cboModel.DropDownStyle = ComboBoxStyle.DropDown;   // 콤보박스에 직접 입력 가능하도록(타이핑 필터링 + 직접 입력 폴백)
            cboModel.TextUpdate += cboModel_TextUpdate;         // TextUpdate = 타이핑할 때만 발생, Text= 로 바꿀 때는 발생 안 함

            // The two awaits run one after the other, so the server status appears before the
            // manufacturer list is requested.
            await CheckServerConnection();
            await LoadManufacturers();

            // 첫 실행 시에만 사용 안내 팝업 표시
            if (!System.IO.File.Exists(GUIDE_SHOWN_FILE))
            {
                ShowGuidePopup();
            }
            UpdateGuideHint();

            // Focus goes to the last-octet box so the user can type and press Enter, which
            // txtIpSuffix_KeyDown turns into a search.
            ActiveControl = txtIpSuffix;
            txtIpSuffix.Focus();
        }

        private async Task CheckServerConnection()
        {
            tsslServer.Text = "서버: 연결 확인 중...";
            bool connected = await _apiClient.TestConnection();

            if (connected)
            {
                tsslServer.Text = "서버: " + _apiClient.ServerUrl + " 연결됨";
                tsslServer.ForeColor = PrinterAutoInstaller.Utils.UiTheme.Ok;
            }
            else
            {
                tsslServer.Text = "서버: 연결 실패";
                tsslServer.ForeColor = PrinterAutoInstaller.Utils.UiTheme.Danger;
            }
        }

        private async Task LoadManufacturers()
        {
            try
            {
                // If this throws, the combo keeps whatever items it had before.
                _manufacturers = await _apiClient.GetManufacturers();
                cboManufacturer.Items.Clear();
                // A placeholder takes index 0, so real manufacturers start at index 1 and
                // SelectedIndex 0 means nothing has been chosen.
                cboManufacturer.Items.Add("-- 제조사 선택 --");
                foreach (var m in _manufacturers)
                {
                    cboManufacturer.Items.Add(m);
                }
                cboManufacturer.SelectedIndex = 0;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("제조사 목록 로드 실패", ex);
            }
        }

        private void txtIpSuffix_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Enter)
            {
                // SuppressKeyPress keeps the Enter key out of the text box, and PerformClick runs
                // the same path as a mouse click, including its validation.
                e.SuppressKeyPress = true;
                btnAddPrinter.PerformClick();
            }
        }

        // 네트워크 프리픽스(앞 3자리) 입력값 검증 — "192.168.1" 형식
        // 형식이 어긋나면 프린터 검색 전에 막는다
        private bool TryGetNetworkPrefix(out string prefix)
        {
            // A null Text is treated as empty, which then fails the three-part check.
            prefix = (txtNetworkPrefix.Text ?? "").Trim();
            string[] parts = prefix.Split('.');
            bool ok = parts.Length == 3;
            if (ok)
            {
                foreach (string octet in parts)
                {
                    int v;
                    // Examples: "192.168.1" passes; "192.168" fails the part count; "192.168.256"
                    // fails the range check; an empty part such as "192..1" fails parsing.
                    if (!int.TryParse(octet, out v) || v < 0 || v > 255 || octet.Length == 0)
                    {
                        ok = false;
                        break;
                    }
                }
            }
            // On failure, the field is focused with its text selected for retyping, and false
            // tells the caller to stop.
            if (!ok)
            {
                MessageBox.Show("IP 앞자리를 \"192.168.0\" 형식으로 입력하세요.\n(마침표로 구분된 3자리, 각 0~255)",
                    "입력 오류", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                txtNetworkPrefix.Focus();
                txtNetworkPrefix.SelectAll();
                return false;
            }
            return true;
        }

        private void txtNetworkPrefix_TextChanged(object sender, EventArgs e)
        {
            // Runs on every edit, so the label always shows the typed prefix together with the
            // cached local IP.
            string current = (txtNetworkPrefix.Text ?? "").Trim();
            string suffix = current == _detectedPrefix ? "(자동 감지됨)" : "(직접 지정)";
            lblNetworkInfo.Text = "현재 네트워크: " + current + ".0/24 " + suffix + "  |  내 IP: " + _localIpCache;
        }

        // 프린터 검색 (IP 직접 입력)
        private async void btnAddPrinter_Click(object sender, EventArgs e)
        {
            // 네트워크 프리픽스 검증 및 확정 — 이후 IP 검색에 사용
            string prefix;
            if (!TryGetNetworkPrefix(out prefix)) return;

            string suffix = txtIpSuffix.Text.Trim();
            int num;
            // Only 1 to 254 pass, so 0, 255, empty text and non-numbers all stop here with the
            // suffix box refocused.
            if (string.IsNullOrEmpty(suffix) || !int.TryParse(suffix, out num) || num < 1 || num > 254)
            {
                MessageBox.Show("IP 끝자리를 1~254 사이의 숫자로 입력하세요.",
                    "입력 오류", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                txtIpSuffix.Focus();
                return;
            }

            string ip = prefix + "." + suffix;

            // 이미 추가된 IP인지 확인
            if (_printerList.Any(p => p.Key == ip))
            {
                MessageBox.Show("이미 추가된 프린터입니다: " + ip,
                    "알림", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // 검색이 도는 동안 표에 IP 와 "찾는 중…" 줄을 보여 준다.
            SetStatus("프린터 검색 중: " + ip + "...");
            // The original caption is saved so the finally block can restore it on both success
            // and failure.
            string addText = btnAddPrinter.Text;
            btnAddPrinter.Enabled = false;
            btnAddPrinter.Text = "찾는 중…";

            DataGridViewRow searchingRow = AddSearchingRow(ip);
            // Each search gets its own token source; the ticking task is discarded and handles its
            // own cancellation and errors.
            var ticking = new System.Threading.CancellationTokenSource();
            _ = TickSearchingRow(searchingRow, ip, ticking.Token);

            try
            {
                PrinterInfo printer = await _detector.DetectPrinter(ip);
                // Cancelling first stops the ticker from writing to the temporary row while it is
                // being replaced.
                ticking.Cancel();
                // The real row is added before the temporary row is removed, and
                // RemoveSearchingRow then recomputes the selected index.
                AddPrinterToList(printer);
                RemoveSearchingRow(searchingRow);
                SetStatus("프린터 추가됨: " + ip + " (" + printer.Manufacturer + " " + printer.Model + ")");
            }
            catch (Exception ex)
            {
                ticking.Cancel();
                // The row stays in the grid so the failure remains visible after the message box
                // closes.
                MarkSearchingRowFailed(searchingRow, ip);
                MessageBox.Show("프린터 검색 실패: " + ex.Message,
                    "오류", MessageBoxButtons.OK, MessageBoxIcon.Error);
                SetStatus("프린터 검색 실패");
            }
            finally
            {
                // The finally block runs on both paths, so the button is always re-enabled and the
                // suffix box is cleared for the next entry.
                btnAddPrinter.Text = addText;
                btnAddPrinter.Enabled = true;
                txtIpSuffix.Clear();
                txtIpSuffix.Focus();
            }
        }

        // "찾는 중" 또는 "찾기 실패" 표시용 임시 줄인지
        private static bool IsSearchingRow(DataGridViewRow row)
        {
            // The null-conditional operator handles a null row, and real printer rows carry other
            // tags, so they return false.
            string tag = row?.Tag as string;
            return tag == SearchingTag || tag == SearchFailedTag;
        }

        // 검색이 끝날 때까지 보여 줄 임시 줄을 추가한다(선택 불가, 흐린 기울임꼴).
        private DataGridViewRow AddSearchingRow(string ip)
        {
            int index = dgvPrinters.Rows.Add(false, ip, "", "찾는 중…", "", "", "");
            DataGridViewRow row = dgvPrinters.Rows[index];
            row.Tag = SearchingTag;
            // The selection checkbox is made read-only so a temporary row cannot be ticked for
            // installation.
            row.Cells["colSelect"].ReadOnly = true;
            row.DefaultCellStyle.ForeColor = PrinterAutoInstaller.Utils.UiTheme.TextSub;
            // An italic copy of the grid font marks the row as temporary; MarkSearchingRowFailed
            // later switches it back to the plain grid font.
            row.DefaultCellStyle.Font = new Font(dgvPrinters.Font, FontStyle.Italic);
            return row;
        }

        // 0.5초마다 점과 경과 시간을 갱신한다. 취소되거나 줄이 사라지면 멈춘다.
        private async Task TickSearchingRow(DataGridViewRow row, string ip, System.Threading.CancellationToken token)
        {
            DateTime started = DateTime.Now;
            string[] dots = { "·", "· ·", "· · ·" };
            int tick = 0;
            try
            {
                while (!token.IsCancellationRequested)
                {
                    // Cancelling the token makes Delay throw OperationCanceledException, which is
                    // caught below and ends the loop quietly.
                    await Task.Delay(500, token);
                    // The loop stops once the row has been removed from the grid (its DataGridView
                    // becomes null) or the form has been disposed.
                    if (row.DataGridView == null || this.IsDisposed) return;

                    int seconds = (int)(DateTime.Now - started).TotalSeconds;
                    // Ticks come about every 0.5 s, and the seconds are truncated: 0.5 s shows the
                    // first dot pattern with 0 s, 1.0 s the second with 1 s, 1.5 s the third with
                    // 1 s, and 2.0 s starts over at the first with 2 s.
                    row.Cells["colModel"].Value = string.Format("찾는 중 {0}  {1}초", dots[tick++ % dots.Length], seconds);
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // Any other error is logged at debug level and ends the animation without
                // affecting the search.
                Logger.Instance.Debug("찾는 중 표시 중단 [" + ip + "]: " + ex.Message);
            }
        }

        private void RemoveSearchingRow(DataGridViewRow row)
        {
            if (row == null || row.DataGridView == null) return;
            // Removing a row shifts the indices of the rows below it, so the stored index is
            // recomputed from the grid's selection, or set to -1 when nothing is selected.
            dgvPrinters.Rows.Remove(row);
            _selectedRowIndex = dgvPrinters.SelectedRows.Count > 0 ? dgvPrinters.SelectedRows[0].Index : -1;
        }

        // 검색 실패 — 줄을 남겨 두고 실패로 표시한다.
        private void MarkSearchingRowFailed(DataGridViewRow row, string ip)
        {
            if (row == null || row.DataGridView == null) return;
            // Switching to the failed tag keeps IsSearchingRow treating the row as temporary
            // rather than as a real printer.
            row.Tag = SearchFailedTag;
            row.Cells["colModel"].Value = "응답 없음 — 전원과 IP 를 확인하세요";
            row.Cells["colStatus"].Value = "실패";
            row.DefaultCellStyle.ForeColor = PrinterAutoInstaller.Utils.UiTheme.Danger;
            // The italic style is replaced by the plain grid font, while the danger colour set
            // above stays.
            row.DefaultCellStyle.Font = dgvPrinters.Font;
        }
    }
}
