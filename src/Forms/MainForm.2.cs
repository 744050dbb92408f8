using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using PrinterAutoInstaller.Models;
using PrinterAutoInstaller.Network;
using PrinterAutoInstaller.Utils;

namespace PrinterAutoInstaller.Forms
{
    /// <summary>
    /// 네트워크 프린터 스캔 및 자동 설치 메인 폼
    /// </summary>
    public partial class MainForm : Form
    {
        /// <summary>
        /// 스캔 버튼 클릭 이벤트 핸들러
        /// </summary>
        private async void btnNetworkScan_Click(object sender, EventArgs e)
        {
            // 스캔 진행 중이면 → 버튼은 "스캔 취소" 역할. 기존 토큰이 있으면 재스캔 대신 취소한다.
            if (_scanCts != null)
            {
                // The scan still running ends through its OperationCanceledException path, and its
                // finally clears _scanCts and restores the button. The texts set here are only the
                // immediate feedback.
                _scanCts.Cancel();
                btnNetworkScan.Text = "네트워크 스캔";
                pbScanProgress.Visible = false;
                lblScanProgress.Visible = false;
                SetStatus("스캔 취소됨");
                return;
            }

            if (!TryGetNetworkPrefix(out string subnet))
            {
                // 안내 팝업은 TryGetNetworkPrefix 안에서 이미 띄웠다 — 여기서 또 띄우면 같은 오류창이 겹친다.
                return;
            }

            // 스캔 시작 — 버튼은 진행 중엔 "스캔 취소"로 바꿔 둔다 (취소하려면 이 버튼을 다시 눌러야 한다)
            btnNetworkScan.Text = "스캔 취소";
            UiTheme.StyleDangerSolid(btnNetworkScan);
            btnAddPrinter.Enabled = false;
            _hand.Hide();        // 스캔 중엔 가리키지 않고 사용자에게 넘긴다

            // 세대번호 — 이번 진행표시의 주인. 3초 뒤 숨김을 실행할 때 그동안 새 스캔이 시작됐으면
            // (세대번호가 바뀜) 진행 중인 스캔의 진행표시를 지우지 않는다.
            int scanSession = ++_scanSession;

            pbScanProgress.Value = 0;
            pbScanProgress.Visible = true;
            lblScanProgress.Text = "스캔 준비 중...";
            lblScanProgress.Visible = true;

            // Keep a non-null _scanCts for the whole scan, because the check at the top of this
            // handler treats non-null as "scan in progress".
            _scanCts = new CancellationTokenSource();

            // 진행 이벤트 핸들러
            EventHandler<ScanProgressEventArgs> progressHandler = (s, args) =>
            {
                // Progress is drawn only when the event arrives off the UI thread. An event raised
                // on the UI thread itself updates nothing.
                if (InvokeRequired)
                {
                    BeginInvoke(new Action(() =>
                    {
                        // ✅ 100% 초과 방지
                        int percent = args.Total > 0 ? (args.Current * 100) / args.Total : 0;
                        // The value is clamped because Current can run past Total. For example,
                        // 300 of 254 gives 118, which is shown as 100; Value above Maximum would
                        // throw.
                        pbScanProgress.Value = Math.Min(percent, 100);
                        lblScanProgress.Text = $"스캔 중: {args.Current}/{args.Total} (발견: {args.FoundCount}대)";
                        SetStatus($"스캔 중: {args.CurrentIP} ({args.Current}/{args.Total}) - 발견: {args.FoundCount}대");
                    }));
                }
            };
            // This handler is attached for each scan and detached in finally. Otherwise every
            // later scan would update the display once more for each earlier scan.
            _scanner.ScanProgress += progressHandler;

            try
            {
                // 로컬 네트워크 스캔 (★ CancellationToken을 넘겨서 버튼을 다시 누르면 지금 하는 스캔을 즉시 끊을 수 있게 한다)
                List<PrinterInfo> printers = await _scanner.ScanNetwork(txtNetworkPrefix.Text, 1, 254, _scanCts.Token);

                // 발견된 프린터를 리스트에 추가
                foreach (PrinterInfo printer in printers)
                {
                    // 중복 체크
                    if (!_printerList.Any(p => p.Key == printer.Key))
                    {
                        AddPrinterToList(printer);
                    }
                }

                // ★ USB 로 연결된 프린터도 한 번에 찾는다 — 여기에도 들어와야 '검색된 프린터' 표에 보인다.
                int usbCount = 0;
                try
                {
                    lblScanProgress.Text = "USB 로 연결된 프린터 확인 중...";
                    // Detection runs on the thread pool so the form keeps responding. Any failure
                    // is only logged, and the network results already added are kept.
                    foreach (PrinterInfo u in await Task.Run(() => UsbPrinterDetector.Detect()))
                    {
                        // USB entries go through the same Key check as network entries, so a
                        // device already listed is neither added again nor counted in usbCount.
                        if (!_printerList.Any(p => p.Key == u.Key))
                        {
                            AddPrinterToList(u);
                            usbCount++;
                        }
                    }
                }
                catch (Exception uex)
                {
                    Logger.Instance.Warning("상세 설정: USB 프린터 확인 실패 (네트워크 결과만 씀) — " + uex.Message);
                }

                // This is set to 100 even when the last progress event reported less, so a
                // finished scan always reads as complete.
                pbScanProgress.Value = 100;
                string usbSuffix = usbCount > 0 ? $" + USB {usbCount}대" : string.Empty;
                lblScanProgress.Text = $"스캔 완료: {printers.Count}대 발견{usbSuffix}";
                SetStatus($"네트워크 스캔 완료: {printers.Count}대 발견{usbSuffix}");
                UpdateGuideHint();
            }
            catch (OperationCanceledException)
            {
                SetStatus("스캔이 취소되었습니다");
                lblScanProgress.Text = "스캔 취소됨";
            }
            catch (Exception ex)
            {
                MessageBox.Show($"네트워크 스캔 오류: {ex.Message}", "오류",
                    MessageBoxButtons.OK, MessageBoxIcon.Hand);
                SetStatus("스캔 오류");
                lblScanProgress.Text = "스캔 오류";
            }
            finally
            {
                // Detaching in finally also covers the cancel and error paths.
                _scanner.ScanProgress -= progressHandler;
                _scanCts = null;
                btnNetworkScan.Text = "네트워크 스캔";
                UiTheme.StyleSecondary(btnNetworkScan);
                btnAddPrinter.Enabled = true;
                PointHand();     // 스캔이 끝났으니 손가락 안내를 다시 켠다

                // 3초 뒤 진행표시를 숨긴다. 그동안 새 스캔(세대번호가 바뀜)이 시작됐으면 지우지 않는다.
                await Task.Delay(3000);
                // The delay runs after the buttons are already reset, so a new scan can start
                // during these 3 seconds. Only the run whose session number is still current may
                // hide the progress bar, so a later scan's progress display stays visible.
                if (scanSession == _scanSession)
                {
                    pbScanProgress.Visible = false;
                    lblScanProgress.Visible = false;
                }
            }
        }

        /// <summary>
        /// 프린터 정보를 리스트에 추가
        /// </summary>
        private void AddPrinterToList(PrinterInfo info)
        {
            // ★ 프린터가 실제 보고한 모델명(SNMP)이 없으면 모델명을 그대로 쓴다.
            if (string.IsNullOrEmpty(info.SnmpModel))
            {
                // Filled before the driver question below, so answering Yes overwrites both Model
                // and SnmpModel together.
                info.SnmpModel = info.Model;
            }

            // ★ PX-M887F 는 동일 기능 모델인 WF-C5890 드라이버로 설치할지 사용자에게 직접 결정하게 한다.
            if (!string.IsNullOrEmpty(info.Model)
                && (info.Model.IndexOf("PX-M887F", StringComparison.OrdinalIgnoreCase) >= 0
                    || info.Model.IndexOf("PX887F", StringComparison.OrdinalIgnoreCase) >= 0))
            {
                DialogResult asD = MessageBox.Show(
                    "검색된 프린터: EPSON " + info.Model + " (" + info.IP + ")\n\n" +
                    "동일 기능 모델인 WF-C5890 드라이버로 설치하시겠습니까?\n\n" +
                    "  [예]     WF-C5890 드라이버로 설치\n" +
                    "  [아니오] PX-M887F 그대로 유지",
                    "한국어 드라이버 미지원 — 드라이버 전환 안내",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (asD == DialogResult.Yes)
                {
                    // Changing Model here happens before the config is built, so the name and
                    // driver options below follow the replacement model.
                    info.Model = "WF-C5890";
                    info.SnmpModel = "WF-C5890";
                }
            }

            _printerList.Add(info);

            PrinterConfig config = new PrinterConfig
            {
                IP = info.IP,
                Manufacturer = info.Manufacturer,
                Model = info.Model,
                SerialNumber = info.SerialNumber,
                ReportedModel = info.SnmpModel,
                Connection = info.Connection,
                PortName = info.PortName,
                UsbOrdinal = info.UsbOrdinal
            };
            config.PrinterName = (info.Manufacturer != "알 수 없음")
                ? config.GeneratePrinterName()
                : (info.IsUsb ? "Printer_USB" + (info.UsbOrdinal > 0 ? info.UsbOrdinal.ToString() : "") : "Printer_" + info.IP.Split('.').Last());
            // Type options come first and USB defaults after, so the USB defaults win where both
            // set the same value.
            ApplyDriverOptionsByType(config, info.Type);
            // ★ USB 프린터는 기본값이 다르다
            if (config.IsUsb) config.ApplyUsbDefaults();
            // Keyed by info.Key, the same value the grid stores in colIP. Later lookups by that
            // cell depend on the two matching.
            _printerConfigs[info.Key] = config;

            // USB 인데 포트를 아직 못 찾았으면(프린터가 꺼져 있는 등) 설치하지 않는다 — 체크박스도 막아 둔다.
            bool usbNoPort = info.IsUsb && info.PortName == null;
            // Unknown makers and USB devices with no port start unchecked. Only the no-port case
            // is also locked below.
            bool canCheck = info.Manufacturer != "알 수 없음" && !usbNoPort;

            // The cell order must match the grid's column order.
            int rowIndex = dgvPrinters.Rows.Add(
                canCheck,
                info.Key,
                info.Manufacturer ?? "알 수 없음",
                info.Model ?? "수동 선택 필요",
                info.DisplayType,
                info.Status,
                info.ConfigStatusText
            );

            // 미설정 셀은 전용 스타일로 강조한다.
            DataGridViewRow addedRow = dgvPrinters.Rows[rowIndex];
            if (!info.IsConfigured)
                UiTheme.StyleConfigStatusCell(addedRow.Cells["colConfigStatus"], false);

            if (usbNoPort)
            {
                DataGridViewCheckBoxCell chk = (DataGridViewCheckBoxCell)addedRow.Cells["colSelect"];
                // ReadOnly stops direct edits. CellClick and the header toggle set the value in
                // code and do not check this flag.
                chk.ReadOnly = true;
                addedRow.DefaultCellStyle.ForeColor = UiTheme.TextFaint;
            }

            // 제목·선택 정보 패널 갱신
            UpdatePrinterListHeader();
            UpdateSelectedInfo();
        }

        private void UpdatePrinterListHeader()
        {
            lblPrinterListTitle.Text = $"검색된 프린터 ({_printerList.Count}대)";
        }

        // 기본 프린터 선택지의 내부 값 → 사람에게 보이는 말(화면에는 영어 속성 이름이 나오지 않게)
        private static string DefaultPrinterLabel(string value)
        {
            switch (value)
            {
                case "color":       return "컬러";
                case "color-duplex":return "컬러·양면";
                case "bw":          return "흑백";
                case "bw-duplex":   return "흑백·양면";
                case "fax":         return "팩스";
                default:            return value;
            }
        }

        // 프린터 하나에 함께 설치될 용도별 프린터 수 — 이름이 있는 용도 + (라벨 설치가 켜져 있고 목록에 라벨이 없으면) 라벨 1대
        internal static int CountPurposeQueues(PrinterConfig cfg)
        {
            if (cfg == null) return 0;
            // Purposes with a blank or whitespace Suffix are not counted, matching the rows
            // PurposeRowsOf builds.
            int count = cfg.Purposes == null ? 0
                : cfg.Purposes.Count(p => p != null && !string.IsNullOrWhiteSpace(p.Suffix));
            // The label check trims and ignores case, so " 라벨 " counts as already present. With
            // purposes {"A","라벨"} and InstallLabel set, the count is 2, not 3.
            bool hasLabel = cfg.Purposes != null
                && cfg.Purposes.Any(p => p != null && string.Equals((p.Suffix ?? "").Trim(), "라벨", StringComparison.OrdinalIgnoreCase));
            if (cfg.InstallLabel && !hasLabel) count++;
            return count;
        }

        // 실제로 설치될 용도별 행 — 이름이 있는 용도 + 라벨 설치가 켜져 있고 목록에 라벨이 없으면 라벨 행을 더한다
        internal static List<PurposePrinter> PurposeRowsOf(PrinterConfig cfg)
        {
            var rows = new List<PurposePrinter>();
            if (cfg == null) return rows;
            if (cfg.Purposes != null)
                rows.AddRange(cfg.Purposes.Where(p => p != null && !string.IsNullOrWhiteSpace(p.Suffix)));
            bool hasLabel = rows.Any(p => string.Equals((p.Suffix ?? "").Trim(), "라벨", StringComparison.OrdinalIgnoreCase));
            // This implicit label row exists only in the returned list and is never written back
            // into cfg.Purposes.
            if (cfg.InstallLabel && !hasLabel)
                rows.Add(PurposePrinter.QuickAdd("라벨", "laser_color"));
            return rows;
        }

        // ★ 선택 정보 표시줄 구성 — 폼 이벤트와 분리한 순수 함수:
        //     line      = 용도 이름(트레이·종류[·용지]) 목록
        //     shortLine = 용도 이름만 나열한 짧은 목록
        //     tip       = 함께 깔릴 용도별 프린터 전체 이름 목록(풀팁용)
        internal static void BuildPurposeInfo(IEnumerable<PrinterConfig> selectedConfigs, out string line, out string tip)
        {
            // The short form is computed and discarded for callers that need only the long line
            // and the tip.
            string dummyShort;
            BuildPurposeInfo(selectedConfigs, out line, out dummyShort, out tip);
        }

        internal static void BuildPurposeInfo(IEnumerable<PrinterConfig> selectedConfigs, out string line, out string shortLine, out string tip)
        {
            var names = new List<string>();
            var sentences = new List<string>();
            var paperNames = new List<string>();
            int total = 0;
            foreach (var cfg in selectedConfigs ?? Enumerable.Empty<PrinterConfig>())
            {
                foreach (var p in PurposeRowsOf(cfg))
                {
                    // total counts every row, including duplicates. Sentences and names are
                    // de-duplicated, so "+3대" can list fewer than three entries.
                    total++;
                    string paper = PurposePrinter.PaperKeyOf(p);
                    string tail = TrayKeys.Label(p.Tray ?? "auto") + "·"
                                + MediaKeys.Label(p.Media ?? "plain")
                                + (PaperKeys.IsKeep(paper) ? "" : "·" + PaperKeys.Label(paper));
                    string sentence = p.Suffix.Trim() + "(" + tail + ")";           // 분류이름(트레이·종류[·용지])
                    if (!sentences.Contains(sentence)) sentences.Add(sentence);
                    string suffix = p.Suffix.Trim();                                  // 짧은 표시형 — 용도 이름만
                    if (!names.Contains(suffix)) names.Add(suffix);
                    // The tooltip list is not de-duplicated; each printer contributes its own full
                    // names.
                    paperNames.Add(cfg.PrinterName + "_" + p.Suffix.Trim() + "  —  " + tail);
                }
            }
            // With no rows, all three outputs are empty strings, never null, so callers can test
            // Length.
            line = total == 0 ? ""
                 : "용도별 프린터 +" + total + "대: " + string.Join(" · ", sentences);
            shortLine = total == 0 ? ""
                : "용도별 프린터 +" + total + "대: " + string.Join(" · ", names);
            tip = total == 0 ? ""
                : "함께 깔릴 용도별 프린터\n" + string.Join("\n", paperNames);
        }

        private void UpdateSelectedInfo()
        {
            int selectedCount = 0;
            int configuredCount = 0;
            int unconfiguredCount = 0;
            string defaultPrinterLabel = null;

            // 선택된 프린터들의 설정 — 용도별 프린터 표시줄에 쓴다.
            var purposeConfigs = new List<PrinterConfig>();

            foreach (DataGridViewRow row in dgvPrinters.Rows)
            {
                var selectCell = (DataGridViewCheckBoxCell)row.Cells["colSelect"];
                // The cast assumes the cell holds a bool when not null, which the code here always
                // writes.
                if (selectCell.Value != null && (bool)selectCell.Value)
                {
                    selectedCount++;

                    if (row.Cells["colConfigStatus"].Value?.ToString() == "완료")
                        configuredCount++;
                    else
                        unconfiguredCount++;

                    string rowIp = row.Cells["colIP"].Value?.ToString();
                    // The colIP cell holds the printer Key, not always an IP, and USB rows are
                    // found the same way.
                    if (rowIp != null && _printerConfigs.TryGetValue(rowIp, out PrinterConfig sellCfg) && sellCfg != null)
                        purposeConfigs.Add(sellCfg);

                    // 기본 프린터 라벨 (첫 번째 선택된 프린터)
                    if (defaultPrinterLabel == null)
                    {
                        string ip = row.Cells["colIP"].Value?.ToString();
                        // The label comes from the first selected row whose config names a default
                        // other than "none". Rows before it without a default are skipped, not
                        // stopped at.
                        if (ip != null && _printerConfigs.TryGetValue(ip, out PrinterConfig config)
                            && config != null
                            && !string.IsNullOrEmpty(config.DefaultPrinter) && config.DefaultPrinter != "none")
                        {
                            string name = string.IsNullOrEmpty(config.PrinterName) ? ip : config.PrinterName;
                            defaultPrinterLabel = $"{name} ({DefaultPrinterLabel(config.DefaultPrinter)})";
                        }
                    }
                }
            }

            lblSelectedInfo.Text = $"선택된 프린터: {selectedCount}개 (설정완료: {configuredCount}개, 미설정: {unconfiguredCount}개)";
            // With nothing selected, this line is emptied rather than showing "지정 안 함".
            lblDefaultInfo.Text = selectedCount == 0 ? "" :
                (defaultPrinterLabel != null ? $"기본 프린터: {defaultPrinterLabel}" : "기본 프린터: 지정 안 함");

            string purposeLine, purposeLineShort, purposeCsvPreview;
            BuildPurposeInfo(purposeConfigs, out purposeLine, out purposeLineShort, out purposeCsvPreview);
            bool showPurposeLine = purposeLine.Length > 0;
            if (showPurposeLine)
            {
                // ★ 라벨 폭보다 텍스트 폭이 크면 잘린 텍스트 대신 짧은 표시형으로 갈아끼운다.
                int avail = lblPurposeInfo.Width;
                // Only the long form is measured. The short form is used even if it is also wider
                // than the label.
                if (TextRenderer.MeasureText(purposeLine, lblPurposeInfo.Font).Width > avail)
                    purposeLine = purposeLineShort;
            }
            lblPurposeInfo.Text = purposeLine;
            lblPurposeInfo.Visible = showPurposeLine;
            // ★ 팁에는 늘 전체 목록을 보여준다
            _purposeInfoTip.SetToolTip(lblPurposeInfo, purposeCsvPreview);
            // 용도별 줄이 보일 때에만 위 두 줄을 끌어올린다.
            lblSelectedInfo.Top = showPurposeLine ? 4 : 11;
            lblDefaultInfo.Top = showPurposeLine ? 25 : 38;
            // The purpose line keeps a fixed position and is only shown or hidden.
            lblPurposeInfo.Top = 46;
        }

        /// <summary>
        /// 프린터 셀 클릭 이벤트 핸들러
        /// </summary>
        private void dgvPrinters_CellClick(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0)
            {
                return;
            }

            // ★ 검색 중 자리차기 줄은 선택·설정 대상이 아니다
            if (IsSearchingRow(dgvPrinters.Rows[e.RowIndex])) return;

            // CheckBox 컬럼 클릭 시 선택 토글
            if (e.ColumnIndex == 0)
            {
                DataGridViewCheckBoxCell checkCell =
                    (DataGridViewCheckBoxCell)dgvPrinters.Rows[e.RowIndex].Cells["colSelect"];

                // Toggled in code and committed with EndEdit, so the summary below reads the new
                // value instead of a pending edit.
                bool currentValue = checkCell.Value != null && (bool)checkCell.Value;
                checkCell.Value = !currentValue;

                // 편집 모드 명시 종료
                dgvPrinters.EndEdit();

                UpdateSelectedInfo();
                UpdateGuideHint();
            }
        }

        /// <summary>
        /// 선택 컬럼 헤더 클릭 시 모두 선택/해제
        /// </summary>
        private void dgvPrinters_ColumnHeaderMouseClick(object sender, DataGridViewCellMouseEventArgs e)
        {
            // Column 0 is assumed to be colSelect, the same as in CellClick.
            if (e.ColumnIndex == 0 && dgvPrinters.Rows.Count > 0)
            {
                // 모두 선택 또는 해제
                bool allSelected = false;
                foreach (DataGridViewRow row in dgvPrinters.Rows)
                {
                    if (IsSearchingRow(row)) continue;      // ★ 자리차기 줄은 선택 대상이 아니다
                    if (row.Cells["colSelect"].Value == null || !(bool)row.Cells["colSelect"].Value)
                    {
                        // One unchecked row means "select all". Only when every row is already
                        // checked does the click clear them all. Placeholder rows are left out of
                        // both the test and the change.
                        allSelected = true;
                        break;
                    }
                }

                bool newValue = allSelected;
                foreach (DataGridViewRow row in dgvPrinters.Rows)
                {
                    if (IsSearchingRow(row)) continue;      // ★ 자리차기 줄은 선택 대상이 아니다
                    row.Cells["colSelect"].Value = newValue;
                }

                // 편집 모드 명시 종료
                dgvPrinters.EndEdit();

                UpdateSelectedInfo();
                UpdateGuideHint();
            }
        }

        /// <summary>
        /// 프린터 행 선택 변경 이벤트 핸들러
        /// </summary>
        private void dgvPrinters_SelectionChanged(object sender, EventArgs e)
        {
            // ✅ 저장 중에는 선택 변경 이벤트 무시
            if (_isSaving)
            {
                // While saving, row selection must not reload the panel, or values being saved
                // would be replaced.
                return;
            }

            // ✅ SelectionChanged가 발생했을 때 실제 선택된 행으로 동기화
            // SelectedRows는 선택된 행들의 컬렉션이므로, 첫 번째 행의 실제 인덱스를 가져옴
            if (dgvPrinters.SelectedRows.Count == 0)
            {
                return;
            }

            DataGridViewRow selectedRow = dgvPrinters.SelectedRows[0];
            // The index is kept even for placeholder rows, though no settings are loaded for them.
            _selectedRowIndex = selectedRow.Index;  // 실제 행 인덱스로 동기화

            // ★ 검색 중 자리차기 줄이면 설정 불러오기도 건너뛴다
            if (IsSearchingRow(selectedRow)) return;

            string ip = selectedRow.Cells["colIP"].Value?.ToString();
            if (ip != null)
            {
                LoadPrinterSettings(ip);
            }
        }

        /// <summary>
        /// 키보드 이벤트 핸들러 (Delete 키 삭제)
        /// </summary>
        private void dgvPrinters_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Delete)
            {
                DeleteSelectedPrinters();
                e.Handled = true;
            }
        }

        /// <summary>
        /// 컨텍스트 메뉴 삭제 클릭
        /// </summary>
        private void ctxMenuDelete_Click(object sender, EventArgs e)
        {
            DeleteSelectedPrinters();
        }

        /// <summary>
        /// 컨텍스트 메뉴 전체 삭제 클릭
        /// </summary>
        private void ctxMenuDeleteAll_Click(object sender, EventArgs e)
        {
            if (_printerList.Count == 0) return;

            DialogResult result = MessageBox.Show("전체 프린터 목록을 비우시겠습니까?", "확인",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question);

            if (result == DialogResult.Yes)
            {
                _printerList.Clear();
                _printerConfigs.Clear();
                dgvPrinters.Rows.Clear();
                _selectedRowIndex = -1;
                ClearSettingsPanel();
                UpdatePrinterListHeader();
                UpdateSelectedInfo();
                SetStatus("프린터 목록을 비웠습니다");
                UpdateGuideHint();                       // 남은 단계로 되돌림
            }
        }

        /// <summary>
        /// 선택된 프린터 삭제
        /// </summary>
        private void DeleteSelectedPrinters()
        {
            if (dgvPrinters.SelectedRows.Count == 0)
            {
                return;
            }

            // Only the first selected row is removed, even when several are selected.
            DataGridViewRow selectedRow = dgvPrinters.SelectedRows[0];
            string ip = selectedRow.Cells["colIP"].Value?.ToString();

            if (ip != null)
            {
                // RemoveAll removes every entry with this Key, so a duplicate left in the list
                // cannot survive the delete.
                _printerList.RemoveAll(p => p.Key == ip);
                _printerConfigs.Remove(ip);
            }

            dgvPrinters.Rows.Remove(selectedRow);
            // Read after removal, because the grid moves the selection to another row or leaves
            // none.
            _selectedRowIndex = dgvPrinters.SelectedRows.Count > 0 ? dgvPrinters.SelectedRows[0].Index : -1;

            if (dgvPrinters.Rows.Count == 0)
            {
                // The panel is cleared only when no rows remain. Otherwise the new selection
                // reloads it through SelectionChanged.
                ClearSettingsPanel();
            }

            UpdatePrinterListHeader();
            UpdateSelectedInfo();
            SetStatus($"프린터 삭제됨: {ip}");
        }

        /// <summary>
        /// 선택된 프린터의 설정 로드
        /// </summary>
        private void LoadPrinterSettings(string ip)
        {
            if (!_printerConfigs.ContainsKey(ip))
            {
                return;
            }

            // This flag stays set while the controls are filled, so their change handlers can tell
            // loading apart from user edits. finally clears it even when loading throws.
            _isLoadingSettings = true;
            try
            {
                PrinterConfig config = _printerConfigs[ip];

                // 목록의 PrinterInfo에서 종류를 가져옴 (제조사/모델 기반 안전 추론값)
                PrinterInfo printerInfo = _printerList.FirstOrDefault(p => p.Key == ip);

                // IP 표시 및 수정 상태 — USB 프린터는 포트 이름을 보여주고 수정하지 못한다
                txtIpAddr.Text = config.IsUsb ? "USB (" + (config.PortName ?? "포트 준비 중") + ")" : ip;
                txtIpAddr.ReadOnly = config.IsUsb;

                // 종류(읽기전용): 화면 표시용 DisplayType을 그대로 사용
                txtDeviceType.Text = printerInfo?.DisplayType ?? "";

                // 프린터 이름
                txtPrinterName.Text = config.PrinterName;

                // ★ 수동 지정 상태 — 제조사를 자동으로 알아내지 못했으면 수동 지정을 켠다
                bool autoDetected = printerInfo != null
                    && !string.IsNullOrEmpty(printerInfo.Manufacturer)
                    && printerInfo.Manufacturer != "알 수 없음";
                chkManualOverride.Checked = !autoDetected;
                ApplyManualOverrideState(!autoDetected);

                if (cboDeviceType.Visible)
                    SelectDeviceTypeCombo(printerInfo?.DisplayType);

                // 제조사 선택
                bool changed = false;
                if (cboManufacturer.Items.Count > 0)
                {
                    if (!string.IsNullOrEmpty(config.Manufacturer) && config.Manufacturer != "알 수 없음")
                    {
                        // 제조사 인덱스 찾기
                        int manufacturerIndex = -1;
                        for (int i = 0; i < cboManufacturer.Items.Count; i++)
                        {
                            if (cboManufacturer.Items[i].ToString() == config.Manufacturer)
                            {
                                manufacturerIndex = i;
                                break;
                            }
                        }

                        if (manufacturerIndex >= 0)
                        {
                            // The combo's change handler already reloads models. Recording whether
                            // the index really moves is what decides the manual call below.
                            changed = cboManufacturer.SelectedIndex != manufacturerIndex;
                            cboManufacturer.SelectedIndex = manufacturerIndex;
                        }
                        else
                        {
                            changed = cboManufacturer.SelectedIndex != 0;
                            cboManufacturer.SelectedIndex = 0; // "수동 선택 필요"
                        }
                    }
                    else
                    {
                        changed = cboManufacturer.SelectedIndex != 0;
                        cboManufacturer.SelectedIndex = 0; // "수동 선택 필요"
                    }
                }

                // ✅ LoadModelsAndMatch는 SelectedIndex 변경 시 자동으로 호출되므로 중복 호출 방지
                // 단, SelectedIndex 변경이 없었다면 수동으로 호출
                if (!changed && cboManufacturer.SelectedIndex > 0)
                {
                    LoadModelsAndMatch(cboManufacturer.SelectedItem.ToString(), ip);
                }

                // 각 용도 체크박스
                chkInstallColor.Checked = config.InstallColor;
                chkInstallBW.Checked = config.InstallBW;
                // ★ USB 프린터는 팩스를 설치하지 않는다
                if (config.IsUsb) config.InstallFax = false;
                chkInstallFax.Checked = config.InstallFax;
                chkInstallFax.Enabled = !config.IsUsb;

                LoadPurposesToScreen(config, printerInfo?.Type);

                // 스캔 용도 — 스캔 가능 여부(ScanAvailable)와 저장된 선택을 쓴다.
                // ★ USB 프린터는 스캔 체크박스를 숨긴다.
                chkInstallScan.Visible = !config.IsUsb && (config.ScanAvailable || config.ScanType == "naps2");
                chkInstallScan.Checked = config.InstallScan;

                // EPSON/Canon 스캔일 때만 정품/NAPS2 선택을 표시
                bool isEpson = !string.IsNullOrEmpty(config.Manufacturer) && config.Manufacturer.IndexOf("Epson", StringComparison.OrdinalIgnoreCase) >= 0;
                bool isCanonScan = IsCanonScanModel(config.Manufacturer, config.Model);
                string fixedScanType = isCanonScan ? "canon" : "epson";
                bool showScanSub = (isEpson && (config.ScanType == "epson" || config.ScanType == "naps2"))
                                   || (isCanonScan && (config.ScanType == "canon" || config.ScanType == "naps2"));
                if (showScanSub)
                {
                    // Tag records whether this panel applies at all. Visible alone also turns off
                    // when scan is unchecked.
                    pnlEpsonScanType.Tag = true;   // 선택 패널 사용 여부 기록
                    pnlEpsonScanType.Visible = chkInstallScan.Checked;
                    rbScanEpsonNative.Text = isCanonScan ? "정품 (ScanGear)" : "EPSON Scan 2";
                    // The radios are set silently so their change handler does not rewrite
                    // ScanType during loading.
                    SetRadioPairSilent(rbScanEpsonNative, rbScanEpsonNaps2,
                        rbEpsonScanType_CheckedChanged, config.ScanType == fixedScanType, config.ScanType == "naps2");
                }
                else
                {
                    pnlEpsonScanType.Tag = false;
                    pnlEpsonScanType.Visible = false;
                }

                // FTP 스캔 세부(연동 프로그램 / 쓰던 앱)
                if (config.ScanType == "ftp")
                {
                    pnlFtpScanType.Tag = true;   // 선택 패널 사용 여부 기록
                    pnlFtpScanType.Visible = chkInstallScan.Checked;
                    SetRadioPairSilent(rbScanMelvato, rbScanExisting,
                        rbFtpScanType_CheckedChanged, config.ScanProgram != "existing", config.ScanProgram == "existing");
                }
                else
                {
                    pnlFtpScanType.Tag = false;  // FTP 스캔이 아님
                    pnlFtpScanType.Visible = false;
                }

                chkInstallScan.Text = GetScanLabel(config.ScanType, config.ScanProgram);

                // 흑백/컬러 양면 설정
                if (cboColorDuplex.Items.Count > 0)
                {
                    cboColorDuplex.SelectedIndex = DuplexToIndex(config.ColorDuplex);
                }

                if (cboBWDuplex.Items.Count > 0)
                {
                    cboBWDuplex.SelectedIndex = DuplexToIndex(config.BWDuplex);
                }

                // ★ 기본 프린터 목록을 설치할 용도 체크 상태에 맞춰 다시 구성한 뒤 선택한다
                UpdateDefaultPrinterCombo();
                SetDefaultPrinterCombo(config.DefaultPrinter);

                // finally still runs after this return, so the loading flag is cleared on success
                // too.
                return;   // ✅ 성공적으로 로드됨
            }
            catch (Exception ex)
            {
                // A failure is only logged. The panel can be left partly filled with this
                // printer's values.
                Logger.Instance.Error($"프린터 설정 로드 오류: {ip}", ex);
            }
            finally
            {
                _isLoadingSettings = false;
            }
        }
    }
}
