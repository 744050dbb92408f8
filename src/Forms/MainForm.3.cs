/*
 * Handles the printer settings panel of the main form: saving the panel into the per-IP config
 * dictionary, the list and the grid, and loading, filtering and auto-matching the model list for
 * the chosen manufacturer. It also checks scan-program availability and rebuilds the
 * default-printer choices. Every handler reads and writes the shared maps _printerConfigs and
 * _printerList, which are keyed by IP, plus the grid row at _selectedRowIndex. The flags _isSaving
 * and _isLoadingSettings are set around programmatic control changes so that the combo and
 * checkbox handlers here return early instead of reacting to them. Model loading is awaited, so
 * the selected IP is compared again after each await before the combo or config is touched.
 */
using PrinterAutoInstaller.Models;
using PrinterAutoInstaller.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PrinterAutoInstaller.Forms
{
    public partial class MainForm : Form
    {
        #region 이벤트 핸들러

        /// <summary>
        /// Saves in one of two modes. In manual mode, with no row selected and a new, valid,
        /// unlisted IP typed, it adds a new printer. Otherwise it writes the panel into the
        /// selected row's config, moving the config to a new key if the IP was edited.
        /// </summary>
        private void btnSaveConfig_Click(object sender, EventArgs e)
        {
            // When this check returns false the save stops before anything is read or changed.
            if (!CheckPurposeRowsBefore("설정 저장"))
            {
                return;
            }

            string inputIp = txtIpAddr.Text.Trim();

            // 수동 입력 모드(텍스트박스 편집 가능) + 새 IP: 목록에 새로 추가
            if (chkManualOverride.Checked && GetSelectedIP() == null && !string.IsNullOrEmpty(inputIp)
                && System.Net.IPAddress.TryParse(inputIp, out _)
                && !_printerConfigs.ContainsKey(inputIp))
            {
                // Index 0 in both combos is the placeholder item, so anything at or below it
                // counts as no selection.
                if (cboManufacturer.SelectedIndex <= 0 || cboModel.SelectedIndex <= 0)
                {
                    MessageBox.Show("제조사와 모델을 선택하세요.", "입력 오류",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                string manufacturer = cboManufacturer.SelectedItem.ToString();
                // Items are ModelInfo objects when loaded from the model list, but the other items
                // are plain values, so the name is taken from whichever kind is selected.
                string model = cboModel.SelectedItem is ModelInfo mi
                    ? mi.Name : cboModel.SelectedItem.ToString()!;
                // With no device type chosen the new printer falls back to the laser_color type
                // key.
                string type = cboDeviceType.SelectedIndex >= 0
                    ? DisplayTypeToType(cboDeviceType.SelectedItem.ToString()!) : "laser_color";

                // While _isSaving is true the manufacturer and model change handlers return at
                // once, so the list and grid updates below do not reload or rematch models.
                _isSaving = true;
                try
                {
                    var newPrinter = new PrinterInfo
                    {
                        IP = inputIp,
                        Manufacturer = manufacturer,
                        Model = model,
                        Type = type,
                        Status = "수동 추가",
                        IsConfigured = true,
                    };
                    AddPrinterToList(newPrinter); // _printerConfigs 에도 등록

                    // The config is read back from the dictionary, which the call just above is
                    // expected to fill for this IP.
                    var config = _printerConfigs[inputIp];
                    config.PrinterName = txtPrinterName.Text;
                    config.InstallColor = chkInstallColor.Checked;
                    config.InstallBW = chkInstallBW.Checked;
                    config.InstallFax = chkInstallFax.Checked;
                    // The scan checkbox is visible only when the last availability check found a
                    // scan option, so a hidden but checked box is never saved as true.
                    config.InstallScan = chkInstallScan.Visible && chkInstallScan.Checked;
                    config.ColorDuplex = IndexToDuplex(cboColorDuplex.SelectedIndex);
                    config.BWDuplex = IndexToDuplex(cboBWDuplex.SelectedIndex);
                    SavePurposesFromScreen(config);
                    // Index 0 means no default; any other choice is parsed, and a real default
                    // here clears the default flag on every other printer.
                    if (cboDefaultPrinter.SelectedIndex > 0)
                    {
                        config.DefaultPrinter = ParseDefaultPrinterSelection(cboDefaultPrinter.SelectedItem.ToString()!);
                        if (config.DefaultPrinter != "none")
                            ClearOtherDefaultPrinters(config.IP);
                    }

                    // The last grid row is treated as the row of the printer just added, and its
                    // status cell is marked done.
                    int addedRow = dgvPrinters.Rows.Count - 1;
                    var row = dgvPrinters.Rows[addedRow];
                    row.Cells["colConfigStatus"].Value = "완료";
                    UiTheme.StyleConfigStatusCell(row.Cells["colConfigStatus"], true);

                    SetStatus("수동 프린터 추가됨: " + inputIp);
                }
                finally
                {
                    _isSaving = false;
                }

                // After adding, the selection and panel are reset and manual mode stays on, so the
                // next IP can be typed at once.
                _selectedRowIndex = -1;
                dgvPrinters.ClearSelection();
                ClearSettingsPanel();
                chkManualOverride.Checked = true;
                ApplyManualOverrideState(true);
                txtIpAddr.Focus();
                return;
            }

            // The edit path needs a valid selected row; a stale index, for example after rows were
            // removed, is rejected here.
            if (_selectedRowIndex < 0 || _selectedRowIndex >= dgvPrinters.Rows.Count)
            {
                MessageBox.Show("프린터를 먼저 선택하세요.", "알림",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            string? ip = dgvPrinters.Rows[_selectedRowIndex].Cells["colIP"].Value?.ToString();
            // A row whose IP cell is empty or has no config entry is left unchanged without a
            // message.
            if (ip == null || !_printerConfigs.ContainsKey(ip)) return;

            var config2 = _printerConfigs[ip];

            // 수동 입력: IP 변경 감지 (네트워크 장비만 IP 변경 가능, USB는 불가)
            string inputIp2 = txtIpAddr.Text.Trim();
            // The IP can be changed only in manual mode and only for non-USB configs; an unchanged
            // text skips this block.
            if (chkManualOverride.Checked && inputIp2 != ip && !config2.IsUsb)
            {
                // Both checks run before the dictionary is touched, so a rejected IP leaves the
                // old key, list entry and grid cell as they were.
                if (!System.Net.IPAddress.TryParse(inputIp2, out _))
                {
                    MessageBox.Show("올바른 IP 주소 형식을 입력하세요.", "입력 오류",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                if (_printerConfigs.ContainsKey(inputIp2))
                {
                    MessageBox.Show($"이미 존재하는 IP 주소입니다: {inputIp2}", "중복 오류",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // Key 변경
                _printerConfigs.Remove(ip);
                _printerConfigs[inputIp2] = config2;
                config2.IP = inputIp2;

                // _printerList도 업데이트
                var pr = _printerList.FirstOrDefault(p => p.Key == ip);
                // The list entry is looked up by the old IP and given the new one, keeping the
                // list in step with the dictionary.
                if (pr != null) pr.IP = inputIp2;

                // DataGridView 업데이트
                dgvPrinters.Rows[_selectedRowIndex].Cells["colIP"].Value = inputIp2;
                // From here on ip holds the new address, so the later lookups and the status text
                // use the new key.
                ip = inputIp2;
            }

            // 수동 입력: 제조사/모델 변경
            if (cboManufacturer.SelectedIndex > 0)
                config2.Manufacturer = cboManufacturer.SelectedItem.ToString()!;
            // Placeholder selections leave the stored manufacturer and model as they were, so
            // saving without touching the combos keeps the detected values.
            if (cboModel.SelectedIndex > 0)
            {
                if (cboModel.SelectedItem is ModelInfo modelInfo)
                    config2.Model = modelInfo.Name;
                else
                    config2.Model = cboModel.SelectedItem.ToString()!;
            }

            config2.PrinterName = txtPrinterName.Text;
            config2.InstallColor = chkInstallColor.Checked;
            config2.InstallBW = chkInstallBW.Checked;
            config2.InstallFax = chkInstallFax.Checked;
            config2.InstallScan = chkInstallScan.Visible && chkInstallScan.Checked;
            config2.ColorDuplex = IndexToDuplex(cboColorDuplex.SelectedIndex);
            config2.BWDuplex = IndexToDuplex(cboBWDuplex.SelectedIndex);
            // These assignments mirror the manual-add branch, so both save paths store the same
            // set of fields.
            SavePurposesFromScreen(config2);

            // 수동 입력: 장치 형식 변경
            if (chkManualOverride.Checked && cboDeviceType.SelectedIndex >= 0)
            {
                // The device type is written to the list entry, not to the config, and is shown in
                // the grid through DisplayType further below.
                string displayType = cboDeviceType.SelectedItem.ToString()!;
                string deviceType = DisplayTypeToType(displayType);
                var pr = _printerList.FirstOrDefault(p => p.Key == ip);
                if (pr != null) pr.Type = deviceType;
            }

            // A default of "none" never clears the other printers, so several printers can have no
            // default at the same time.
            config2.DefaultPrinter = cboDefaultPrinter.SelectedIndex <= 0
                ? "none"
                : ParseDefaultPrinterSelection(cboDefaultPrinter.SelectedItem.ToString()!);
            if (config2.DefaultPrinter != "none")
                ClearOtherDefaultPrinters(ip);

            // _isSaving is held only while the grid cells change, so handlers triggered by the
            // cell edits return early.
            _isSaving = true;
            try
            {
                var row = dgvPrinters.Rows[_selectedRowIndex];
                row.Cells["colManufacturer"].Value = config2.Manufacturer;
                // 제조사가 모델명에 포함된 경우 제거
                string modelDisplay = config2.Model;
                // The grid shows the model without a leading manufacturer and space, compared
                // case-insensitively. For example, manufacturer "Abc" and model "abc X100" show as
                // "X100", while "AbcX100" is left unchanged.
                if (!string.IsNullOrEmpty(modelDisplay) && !string.IsNullOrEmpty(config2.Manufacturer)
                    && modelDisplay.StartsWith(config2.Manufacturer + " ", StringComparison.OrdinalIgnoreCase))
                    modelDisplay = modelDisplay.Substring(config2.Manufacturer.Length + 1).Trim();
                row.Cells["colModel"].Value = modelDisplay;
                var pr2 = _printerList.FirstOrDefault(p => p.Key == ip);
                if (pr2 != null) row.Cells["colType"].Value = pr2.DisplayType;

                // A row counts as configured only when the manufacturer is not the unknown marker
                // and a model name is set. The same result drives the status cell, its style and
                // the list entry.
                bool isConfigured = config2.Manufacturer != "알 수 없음" && !string.IsNullOrEmpty(config2.Model);
                row.Cells["colConfigStatus"].Value = isConfigured ? "완료" : "미설정";
                UiTheme.StyleConfigStatusCell(row.Cells["colConfigStatus"], isConfigured);
                var pr3 = _printerList.FirstOrDefault(p => p.Key == ip);
                if (pr3 != null) pr3.IsConfigured = isConfigured;

                // These calls run after the list and grid updates, so they see the saved values.
                UpdateSelectedInfo();
                SetStatus("설정 저장됨: " + ip);
                UpdateGuideHint();
            }
            finally
            {
                _isSaving = false;
            }
        }

        /// <summary>
        /// Filters the model drop-down as the user types, rebuilding the items from _allModelInfos
        /// while keeping the typed text and caret in place.
        /// </summary>
        private void cboModel_TextUpdate(object? sender, EventArgs e)
        {
            // _modelFilterBusy stops re-entry, because clearing items and setting Text below can
            // raise this event again. Loading and saving also suppress filtering.
            if (_modelFilterBusy || _isLoadingSettings || _isSaving) return;
            _modelFilterBusy = true;
            try
            {
                string typed = cboModel.Text;
                // The caret position is captured before the items are rebuilt, because clearing
                // the items can reset the text and selection.
                int selStart = cboModel.SelectionStart;

                var filtered = ModelMatcher.FilterModels(_allModelInfos, typed);

                cboModel.BeginUpdate();
                cboModel.Items.Clear();
                // The placeholder is always re-added as item 0, so other code that treats index 0
                // as no choice still holds while filtering.
                cboModel.Items.Add("-- 모델 선택 --");
                foreach (var m in filtered)
                    cboModel.Items.Add(m);
                cboModel.EndUpdate();

                // 텍스트/커서 복원 (Items.Clear 가 SelectedIndex/텍스트를 건드리지 않도록)
                cboModel.SelectedIndex = -1;
                cboModel.Text = typed;
                cboModel.SelectionStart = Math.Min(selStart, typed.Length);
                cboModel.SelectionLength = 0;

                // 타이핑 중에도 드롭다운 펼침 (DroppedDown 설정 시 포커스가 빠지므로 이후 커서 복원)
                if (typed.Trim().Length > 0 && !cboModel.DroppedDown && filtered.Count > 0)
                {
                    // Opening the list can move the caret, so the caret is set again after it
                    // opens. The list opens only for non-blank text with at least one match.
                    cboModel.DroppedDown = true;
                    Cursor.Current = Cursors.Default; // 드롭다운이 커서를 화살표로 바꾸는 것을 막음
                    cboModel.SelectionStart = Math.Min(selStart, typed.Length);
                    cboModel.SelectionLength = 0;
                }
            }
            finally
            {
                _modelFilterBusy = false;
            }
        }

        /// <summary>
        /// Reacts to a manufacturer choice: the placeholder clears the model list, and a real
        /// manufacturer loads its models for the selected printer's IP.
        /// </summary>
        private async void cboManufacturer_SelectedIndexChanged(object? sender, EventArgs e)
        {
            if (_isSaving) return;    // SaveConfig 중 발생하는 이벤트 무시
            if (cboManufacturer.SelectedIndex <= 0)
            {
                // Resetting _allModelInfos too keeps the type-to-filter handler from showing
                // models of the previous manufacturer.
                _allModelInfos = new();
                cboModel.Items.Clear();
                cboModel.Items.Add("-- 모델 선택 --");
                cboModel.SelectedIndex = 0;
                return;
            }
            string manufacturer = cboManufacturer.SelectedItem.ToString()!;
            string? ip = GetSelectedIP();
            // The selected IP is captured before the await, so the load can later tell if the
            // selection changed meanwhile.
            await LoadModelsAndMatch(manufacturer, ip);
        }

        /// <summary>
        /// Fills the model combo for a manufacturer and selects the model that best fits targetIp's
        /// detected model. Results are cached per manufacturer, and any failure is only logged,
        /// leaving the combo holding just the placeholder.
        /// </summary>
        private async Task LoadModelsAndMatch(string manufacturer, string? targetIp)
        {
            cboModel.Items.Clear();
            cboModel.Items.Add("-- 모델 선택 --");
            cboModel.SelectedIndex = 0;

            try
            {
                List<ModelInfo> models;

                // 캐시 확인
                if (_modelsCache.ContainsKey(manufacturer))
                {
                    models = _modelsCache[manufacturer];
                }
                else
                {
                    models = await _apiClient.GetModels(manufacturer);
                    _modelsCache[manufacturer] = models;
                }

                // _allModelInfos is set even when matching is skipped below, so filtering uses the
                // fresh list.
                _allModelInfos = models;

                // ★ 모델 매칭 대상 프린터(IP)가 바뀌었으면 매칭을 건너뜀 (Race Condition 방어 — 임시 줄이 빠져 행 번호만 바뀐 것은 그대로 매칭)
                if (GetSelectedIP() != targetIp)
                {
                    // In that case the combo keeps only the placeholder item.
                    Logger.Instance.Info("모델 목록 로드 완료 후 선택 행 변경됨 - 모델 매칭 건너뜀");
                    return;
                }

                foreach (var m in models)
                    cboModel.Items.Add(m);

                // ModelInfo items display their Name property instead of their ToString result.
                cboModel.DisplayMember = "Name";

                // ★ SNMP에서 감지한 모델 자동 선택
                if (targetIp != null && _printerConfigs.ContainsKey(targetIp))
                {
                    var printerInfo = _printerList.FirstOrDefault(p => p.Key == targetIp);
                    // 원본 SNMP 모델명 우선 사용 (감지 모델과 드롭다운 모델명 불일치 방지)
                    string? snmpModel = printerInfo?.SnmpModel ?? printerInfo?.Model;
                    string? configModel = _printerConfigs[targetIp].Model;

                    string? modelToMatch = !string.IsNullOrEmpty(snmpModel) ? snmpModel : configModel;
                    Logger.Instance.Info($"모델 매칭 시도: IP={targetIp}, SNMP={snmpModel}, Config={configModel}, Match={modelToMatch}");

                    // An empty name or the fixed marker value compared here skips automatic
                    // selection entirely.
                    if (!string.IsNullOrEmpty(modelToMatch) && modelToMatch != "수동 선택 필요")
                    {
                        // 최적 매칭: 정확 일치 → 모델 번호 일치 → 뒤 문자 제외 번호 일치 → 부분 포함
                        int bestIdx = -1;
                        int bestScore = 0;
                        string matchUpper = modelToMatch.ToUpperInvariant();
                        // The loop starts at 1 to skip the placeholder, and non-ModelInfo items
                        // are ignored.
                        for (int i = 1; i < cboModel.Items.Count; i++)
                        {
                            if (!(cboModel.Items[i] is ModelInfo candidate)) continue;

                            string candidateUpper = candidate.Name.ToUpperInvariant();
                            // An exact, case-sensitive match with either the detected name or the
                            // saved config model ends the search.
                            if (candidate.Name == modelToMatch || candidate.Name == configModel)
                            {
                                bestIdx = i;
                                bestScore = int.MaxValue;
                                break;
                            }

                            // 유니버셜 드라이버는 자동 매칭 대상에서 제외
                            if (candidateUpper.Contains("유니버셜") || candidateUpper.Contains("UNIVERSAL")) continue;

                            string targetNumber = ExtractModelNumber(matchUpper);
                            string candidateNumber = ExtractModelNumber(candidateUpper);
                            // Containment is tried only when either name yields no model number;
                            // when both yield numbers that differ, the candidate scores nothing.
                            if (!string.IsNullOrEmpty(targetNumber) && !string.IsNullOrEmpty(candidateNumber))
                            {
                                if (targetNumber == candidateNumber)
                                {
                                    int score = targetNumber.Length * 100;
                                    if (score > bestScore)
                                    {
                                        bestScore = score;
                                        bestIdx = i;
                                    }
                                }
                                else if (TrimTrailingLetters(targetNumber) == TrimTrailingLetters(candidateNumber))
                                {
                                    int score = TrimTrailingLetters(targetNumber).Length * RowTop;
                                    if (score > bestScore)
                                    {
                                        bestScore = score;
                                        bestIdx = i;
                                    }
                                }
                            }
                            else if (matchUpper.Contains(candidateUpper) || candidateUpper.Contains(matchUpper))
                            {
                                int score = Math.Min(matchUpper.Length, candidateUpper.Length);
                                if (score > bestScore)
                                {
                                    bestScore = score;
                                    bestIdx = i;
                                }
                            }
                        }

                        // 매칭 실패 시 SNMP 모델을 직접 추가
                        if (bestIdx < 0)
                        {
                            // With no candidate, the detected name itself is added as a new item.
                            // Its Id is "snmp_" plus the lowercased name with spaces turned into
                            // underscores, so "Abc X 100" gives "snmp_abc_x_100". No item is added
                            // when the detected name is empty.
                            string? snmp = snmpModel;
                            if (!string.IsNullOrEmpty(snmp))
                            {
                                var snmpModelInfo = new ModelInfo
                                {
                                    Id = "snmp_" + snmp.ToLower().Replace(" ", "_"),
                                    Name = snmp,
                                    Type = printerInfo?.Type ?? "laser_color"
                                };
                                cboModel.Items.Add(snmpModelInfo);
                                bestIdx = cboModel.Items.Count - 1;
                                Logger.Instance.Info($"SNMP 모델 추가: {snmp} (매칭 실패 → 직접 추가)");
                            }
                        }

                        // bestIdx must be above the placeholder, and the selection is checked
                        // again because the user may have picked another printer during the loop.
                        if (bestIdx > 0 && GetSelectedIP() == targetIp)
                        {
                            cboModel.SelectedIndex = bestIdx;
                            Logger.Instance.Info($"모델 매칭 완료: IP={targetIp} → {cboModel.SelectedItem}");

                            // 모델 로딩 중이면 스캔 확인 (cboModel_SelectedIndexChanged 대신)
                            if (_isLoadingSettings)
                            {
                                var selModel = cboModel.SelectedItem as ModelInfo;
                                if (selModel != null)
                                    await CheckScanAvailableAsync(manufacturer, selModel.Name);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error($"모델 목록 로드 실패: {manufacturer}", ex);
            }
        }

        /// <summary>
        /// Applies a model the user picked: updates the device type, the list entry and grid type,
        /// and the printer name. For a printer that already has a config it restores the saved
        /// options; it then runs the scan availability check.
        /// </summary>
        private async void cboModel_SelectedIndexChanged(object? sender, EventArgs e)
        {
            // Programmatic selections made while loading or saving are ignored, and so is the
            // placeholder.
            if (_isLoadingSettings || _isSaving) return;   // 프로그램 로딩/저장 중 호출은 무시
            if (cboModel.SelectedIndex <= 0)
            {
                return;
            }

            if (cboModel.SelectedItem is ModelInfo modelInfo)
            {
                string displayType = PrinterInfo.TypeToDisplay(modelInfo.Type);
                txtDeviceType.Text = displayType;
                if (cboDeviceType.Visible) SelectDeviceTypeCombo(displayType);

                string manufacturer = cboManufacturer.SelectedItem?.ToString() ?? "";
                string? ip = GetSelectedIP();

                var pr = ip != null ? _printerList.FirstOrDefault(p => p.Key == ip) : null;

                // 수동 모델 선택 시 감지된 Type을 직접 업데이트
                if (pr != null && !string.IsNullOrEmpty(modelInfo.Type))
                {
                    // The chosen model's type overrides the detected type in the list, and the
                    // grid type cell is refreshed if a row is selected.
                    pr.Type = modelInfo.Type;
                    if (_selectedRowIndex >= 0 && _selectedRowIndex < dgvPrinters.Rows.Count)
                        dgvPrinters.Rows[_selectedRowIndex].Cells["colType"].Value = pr.DisplayType;
                }
                // ★ SNMP 원본 모델명 우선 사용 (Canon 등 SNMP 스캔 지원 판별에 전체 모델명 필요)
                string modelName = pr?.SnmpModel ?? pr?.Model ?? modelInfo.Name;

                // With no selected row, the typed IP is used so the generated name still has an
                // address.
                string ipAddr = ip ?? txtIpAddr.Text.Trim();
                // This temporary config exists only to generate a default printer name; it is not
                // stored.
                var config = new PrinterConfig
                {
                    IP = ipAddr,
                    Manufacturer = manufacturer,
                    Model = modelName
                };

                // ★ 이전에 설정 완료된 프린터인 경우 저장된 설정 유지
                if (ip != null && _printerConfigs.ContainsKey(ip))
                {
                    var existingConfig = _printerConfigs[ip];
                    var existingPrinter = _printerList.FirstOrDefault(p => p.Key == ip);
                    bool wasConfigured = existingPrinter?.IsConfigured == true;

                    // A printer already marked configured keeps its saved name; otherwise a new
                    // name is generated and driver options are reset for the model's type.
                    txtPrinterName.Text = wasConfigured
                        ? existingConfig.PrinterName
                        : config.GeneratePrinterName();

                    if (!wasConfigured)
                        ApplyDriverOptionsByType(existingConfig, modelInfo.Type);

                    // The flag is raised while the checkboxes and duplex combos change, so their
                    // handlers do not rebuild state mid-update. The default-printer combo is
                    // rebuilt once afterwards.
                    _isLoadingSettings = true;
                    chkInstallColor.Checked = existingConfig.InstallColor;
                    chkInstallBW.Checked = existingConfig.InstallBW;
                    chkInstallFax.Checked = existingConfig.InstallFax;
                    SetPurposeDeviceType(modelInfo.Type);
                    if (cboColorDuplex.Items.Count > 0) cboColorDuplex.SelectedIndex = DuplexToIndex(existingConfig.ColorDuplex);
                    if (cboBWDuplex.Items.Count > 0) cboBWDuplex.SelectedIndex = DuplexToIndex(existingConfig.BWDuplex);
                    _isLoadingSettings = false;
                    UpdateDefaultPrinterCombo();
                    SetDefaultPrinterCombo(existingConfig.DefaultPrinter);
                }
                else
                {
                    // With no stored config the defaults for the model's type go straight to the
                    // screen.
                    txtPrinterName.Text = config.GeneratePrinterName();
                    ApplyDriverOptionsToUI(modelInfo.Type);
                }

                await CheckScanAvailableAsync(manufacturer, modelInfo.Name);
            }
        }

        /// <summary>
        /// Canon imageRUNNER 계열은 ScanGear(스캔 집중) 또는 NAPS2(스캔 모드 전환) 경로로 스캔합니다.
        /// EPSON 정책(Epson 대상만)과 분리됩니다.
        /// </summary>
        private static bool IsCanonScanModel(string manufacturer, string modelName)
            => PrinterAutoInstaller.Utils.ScanPolicy.IsCanonScanModel(manufacturer, modelName);

        /// <summary>
        /// 제조사/모델로 스캔 프로그램 설치 가능 여부 확인
        /// EPSON Scan 2 / NAPS2(HP, Canon) / FTP 경로 지원
        /// </summary>
        private async Task CheckScanAvailableAsync(string manufacturer, string modelName)
        {
            // Works out whether a scan program can be installed for this manufacturer and model,
            // and which kind. It then shows or hides the scan checkbox and the two option panels
            // and sets their radios. For the selected printer's config it also stores
            // availability, type and the FTP program, and restores or defaults the install-scan
            // choice.
            try
            {
                bool scanAvailable = false;
                string? scanType = null;

                // The vendor flags are tested in order below, so when several match, the first
                // branch decides.
                bool isEpson = manufacturer.IndexOf("Epson", StringComparison.OrdinalIgnoreCase) >= 0 ||
                               manufacturer.IndexOf("EPSON", StringComparison.OrdinalIgnoreCase) >= 0;
                bool isHP = manufacturer.IndexOf("HP", StringComparison.OrdinalIgnoreCase) >= 0;
                bool isSamsung = manufacturer.IndexOf("Samsung", StringComparison.OrdinalIgnoreCase) >= 0;
                bool isCanonScan = IsCanonScanModel(manufacturer, modelName);

                // EPSON 계열은 EPSON Scan 2와 NAPS2 옵션을 모두 보여준다.
                bool epsonNativeAvailable = false;
                bool epsonNaps2Available = false;
                bool canonNativeAvailable = false;
                bool canonNaps2Available = false;
                if (isEpson)
                {
                    var options = await _apiClient.GetEpsonScanOptions(manufacturer, modelName);
                    epsonNativeAvailable = options.Native;
                    epsonNaps2Available = options.Naps2;
                    scanAvailable = epsonNativeAvailable || epsonNaps2Available;
                    // When both native and second options exist, native is the initial scan type.
                    scanType = epsonNativeAvailable ? "epson" : epsonNaps2Available ? "naps2" : null;
                }
                else if (isHP)
                {
                    scanAvailable = await _apiClient.CheckScanAvailable(manufacturer, modelName);
                    scanType = "naps2";
                }
                else if (isSamsung)
                {
                    scanAvailable = await _apiClient.CheckScanAvailable(manufacturer, modelName);
                    scanType = "ftp";
                }
                else if (isCanonScan)
                {
                    // Canon: Windows 스캔 앱 → 정품 ScanGear / NAPS2 '스캔 모드 전환'.
                    // API scan_type 은 'canon' / 'naps2' / 'ftp' / 'none' 만 — 'epson' 기본값으로 분기하지 않는다.
                    var options = await _apiClient.GetCanonScanOptions(manufacturer, modelName);
                    var canonDecision = PrinterAutoInstaller.Utils.ScanPolicy.FromCanonOptions(
                        options.Native, options.Naps2, options.Ftp);
                    // When the policy helper picks ftp, both program options are treated as
                    // unavailable, so the two-option panel stays hidden and the FTP panel applies
                    // instead.
                    bool canonUsesFtp = canonDecision.ScanType == "ftp";
                    canonNativeAvailable = options.Native && !canonUsesFtp;
                    canonNaps2Available = options.Naps2 && !canonUsesFtp;
                    scanAvailable = canonDecision.Available;
                    scanType = canonDecision.ScanType;
                }
                else
                {
                    // 캐논/XEROX 등 — FTP 기반 스캔 대상 확인
                    scanAvailable = IsFtpScanTarget(manufacturer, modelName);
                    scanType = "ftp";
                }

                // Both save paths store InstallScan only when this checkbox is visible, so
                // availability here limits what can be saved.
                chkInstallScan.Visible = scanAvailable;

                // EPSON 계열 모델: EPSON Scan 2 + NAPS2 동시 제공
                bool showEpsonScanType = (isEpson && epsonNativeAvailable && epsonNaps2Available)
                    || (isCanonScan && canonNativeAvailable && canonNaps2Available);
                // Tag records whether the panel applies at all; Visible also needs the scan
                // checkbox to be checked.
                pnlEpsonScanType.Tag = showEpsonScanType;
                pnlEpsonScanType.Visible = showEpsonScanType && chkInstallScan.Checked;
                if (showEpsonScanType)
                {
                    // The same pair of radios serves both two-option branches, with the first
                    // radio's label and matching type tag chosen per branch.
                    rbScanEpsonNative.Text = isCanonScan ? "정품 (ScanGear)" : "EPSON Scan 2";
                    string nativeTag = isCanonScan ? "canon" : "epson";
                    // Silent 라디오 래퍼: 프로그램적 Checked 변경 시 이벤트가 chkDriver_CheckedChanged를
                    // 트리거하여 회색 라인(pnlBWDuplex) 표시를 지연시키는 문제 방지
                    SetRadioPairSilent(rbScanEpsonNative, rbScanEpsonNaps2, rbEpsonScanType_CheckedChanged,
                        firstChecked: scanType == nativeTag,
                        secondChecked: scanType == "naps2");
                }

                // FTP 진단 폼 옵션 표시 (API 확인 완료 후 판단)
                bool showFtpScanType = scanAvailable && scanType == "ftp";
                pnlFtpScanType.Tag = showFtpScanType;
                pnlFtpScanType.Visible = showFtpScanType && chkInstallScan.Checked;
                if (showFtpScanType)
                {
                    SetRadioPairSilent(rbScanMelvato, rbScanExisting, rbFtpScanType_CheckedChanged,
                        firstChecked: true, secondChecked: false);
                }

                // 스캔 프로그램 체크박스 텍스트 업데이트
                chkInstallScan.Text = GetScanLabel(scanType, null);

                // 기존 설저장된 프린터인 경우 체크박스 설정 복원
                string? ip = GetSelectedIP();
                if (ip != null && _printerConfigs.ContainsKey(ip))
                {
                    var config = _printerConfigs[ip];
                    var printer = _printerList.FirstOrDefault(p => p.Key == ip);
                    bool wasConfigured = printer?.IsConfigured == true;

                    config.ScanAvailable = scanAvailable;
                    // ScanType is cleared when scanning is unavailable, so a stale type is not
                    // kept.
                    config.ScanType = scanAvailable ? scanType : null;
                    if (scanAvailable && scanType == "ftp")
                    {
                        // A configured printer gets its saved FTP program back. Any value other
                        // than "existing" selects the melvato option.
                        if (wasConfigured && !string.IsNullOrEmpty(config.ScanProgram))
                            SetRadioPairSilent(rbScanMelvato, rbScanExisting, rbFtpScanType_CheckedChanged,
                                firstChecked: config.ScanProgram != "existing",
                                secondChecked: config.ScanProgram == "existing");
                        else
                            config.ScanProgram = "melvato";
                    }

                    // 신규 프린터 또는 미설정된 프린터: 스캔 프로그램 체크를 기본 ON으로 설정
                    // (InstallScanTargetAsync는 InstallScan == true를 강제하므로 체크박스도 ON 이어야 함)
                    if (wasConfigured)
                    {
                        chkInstallScan.Checked = config.InstallScan;
                    }
                    else
                    {
                        // A printer not yet configured gets scanning turned on whenever it is
                        // available, and the config is updated to match.
                        chkInstallScan.Checked = scanAvailable;
                        config.InstallScan = scanAvailable;
                    }
                }
                else
                {
                    // IP None (로딩 중)이면 기본값만 체크
                    chkInstallScan.Checked = scanAvailable;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Warning($"스캔 프로그램 확인 실패: {ex.Message}");
                // On any failure, such as an API error, all scan controls are hidden and both Tags
                // are set to false, so neither panel can appear later.
                chkInstallScan.Visible = false;
                pnlEpsonScanType.Visible = false;
                pnlEpsonScanType.Tag = false;
                pnlFtpScanType.Visible = false;
                pnlFtpScanType.Tag = false;
            }
        }

        /// <summary>
        /// NAPS2 또는 FTP 스캔 설치 대상 제조사 확인 (실제 설치 로직과 동일)
        /// </summary>
        private bool IsFtpScanTarget(string manufacturer, string modelName)
            => PrinterAutoInstaller.Utils.ScanPolicy.IsFtpScanTarget(manufacturer, modelName);

        #endregion

        #region 수동 수정 (B안)

        /// <summary>
        /// Switching manual mode during settings loading is ignored; otherwise the input controls
        /// follow the checkbox.
        /// </summary>
        private void chkManualOverride_CheckedChanged(object? sender, EventArgs e)
        {
            if (_isLoadingSettings) return;
            ApplyManualOverrideState(chkManualOverride.Checked);
        }

        /// <summary>
        /// 수동 입력 체크 상태에 따라 우측 설정 영역의 수동 입력 필드를 전환합니다.
        /// </summary>
        private void ApplyManualOverrideState(bool manualMode)
        {
            // Manual mode makes the IP editable and enables the manufacturer and model combos. It
            // also swaps the read-only type text box for the editable type combo.
            txtIpAddr.ReadOnly = !manualMode;
            txtIpAddr.BackColor = manualMode
                ? UiTheme.Surface
                : UiTheme.SurfaceAlt;

            cboManufacturer.Enabled = manualMode;
            cboModel.Enabled = manualMode;

            txtDeviceType.Visible = !manualMode;
            cboDeviceType.Visible = manualMode;

            // On entering manual mode the combo is synced to the type text shown so far.
            if (manualMode)
                SelectDeviceTypeCombo(txtDeviceType.Text);
        }

        /// <summary>
        /// Applies a manually chosen device type: the list entry's type and the config's driver
        /// options are updated and pushed to the checkboxes. Without a stored config, only the
        /// screen defaults change.
        /// </summary>
        private void cboDeviceType_SelectedIndexChanged(object? sender, EventArgs e)
        {
            if (_isLoadingSettings) return;
            if (cboDeviceType.SelectedIndex < 0) return;

            string displayType = cboDeviceType.SelectedItem.ToString()!;
            string deviceType = DisplayTypeToType(displayType);

            string? ip = GetSelectedIP();
            if (ip != null && _printerConfigs.ContainsKey(ip))
            {
                var config = _printerConfigs[ip];
                var printer = _printerList.FirstOrDefault(p => p.Key == ip);
                if (printer != null) printer.Type = deviceType;
                ApplyDriverOptionsByType(config, deviceType);

                // As in the model handler, the flag silences the checkbox handlers during the
                // update, and the default-printer combo is rebuilt once afterwards.
                _isLoadingSettings = true;
                chkInstallColor.Checked = config.InstallColor;
                chkInstallBW.Checked = config.InstallBW;
                chkInstallFax.Checked = config.InstallFax;
                SetPurposeDeviceType(deviceType); // 용도 그리드 기본값 재계산
                _isLoadingSettings = false;
                UpdateDefaultPrinterCombo();
                SetDefaultPrinterCombo(config.DefaultPrinter);
            }
            else
            {
                ApplyDriverOptionsToUI(deviceType);
            }
        }

        /// <summary>
        /// 표시용 형식 문자열(PrinterInfo.DisplayType)에 맞는 카드 인덱스 선택.
        /// 정확 일치 → 부분 포함 순서로 매칭. 없으면 선택 해제.
        /// </summary>
        private void SelectDeviceTypeCombo(string displayType)
        {
            // An empty type clears the selection instead of matching.
            if (string.IsNullOrEmpty(displayType))
            {
                cboDeviceType.SelectedIndex = -1;
                return;
            }

            // 정확 일치
            int idx = cboDeviceType.Items.IndexOf(displayType);
            if (idx >= 0)
            {
                cboDeviceType.SelectedIndex = idx;
                return;
            }

            // 부분 포함 (예: txtDeviceType의 "레이저 컬러 복합기" ↔ 카드의 "레이저 컬러 복합기 (흑백)" 변형 등)
            for (int i = 0; i < cboDeviceType.Items.Count; i++)
            {
                string item = cboDeviceType.Items[i].ToString()!;
                if (item.Contains(displayType) || displayType.Contains(item))
                {
                    cboDeviceType.SelectedIndex = i;
                    return;
                }
            }

            // No exact or partial match leaves the combo with no selection.
            cboDeviceType.SelectedIndex = -1;
        }

        #endregion

        #region 드라이버 옵션

        private void chkDriver_CheckedChanged(object? sender, EventArgs e)
        {
            // Each duplex panel is shown only while its driver is to be installed; the
            // default-printer choices are then rebuilt.
            pnlColorDuplex.Visible = chkInstallColor.Checked;
            pnlBWDuplex.Visible = chkInstallBW.Checked;
            UpdateDefaultPrinterCombo();
        }

        /// <summary>
        /// Rebuilds the default-printer choices from the driver checkboxes and duplex combos, then
        /// restores the previous choice where possible or picks a fallback. Item 0 is always the
        /// no-default entry.
        /// </summary>
        private void UpdateDefaultPrinterCombo()
        {
            var previousSelection = cboDefaultPrinter.SelectedItem?.ToString();

            cboDefaultPrinter.Items.Clear();
            cboDefaultPrinter.Items.Add("지정 안 함");

            // Duplex index 3 splits a driver into single-sided and double-sided entries. For
            // example, color with index 3 plus a black-and-white driver gives four items: no
            // default, color single, color double and black-and-white.
            bool colorDual = cboColorDuplex.SelectedIndex == 3;
            bool bwDual = cboBWDuplex.SelectedIndex == 3;

            if (chkInstallColor.Checked)
            {
                if (colorDual)
                {
                    cboDefaultPrinter.Items.Add("컬러 드라이버 (단면)");
                    cboDefaultPrinter.Items.Add("컬러 드라이버 (양면)");
                }
                else
                {
                    cboDefaultPrinter.Items.Add("컬러 드라이버");
                }
            }

            if (chkInstallBW.Checked)
            {
                if (bwDual)
                {
                    cboDefaultPrinter.Items.Add("흑백 드라이버 (단면)");
                    cboDefaultPrinter.Items.Add("흑백 드라이버 (양면)");
                }
                else
                {
                    cboDefaultPrinter.Items.Add("흑백 드라이버");
                }
            }

            if (chkInstallFax.Checked)
            {
                cboDefaultPrinter.Items.Add("팩스 드라이버");
            }

            // 이전 선택 복원 (양면/단면 이름이 바뀌어도 매칭 시도)
            int restoreIndex = previousSelection != null
                ? cboDefaultPrinter.Items.IndexOf(previousSelection)
                : -1;

            // 이전 이름으로 못 찾으면 오브젝트 이름 앞부분으로 재매칭
            // (예: "컬러 드라이버 (단면)" → "컬러 드라이버"로 재매칭)
            if (restoreIndex < 0 && previousSelection != null)
            {
                // The text before the first bracket is used as a prefix, so "컬러 드라이버 (단면)" becomes
                // "컬러 드라이버". This matches the single color entry after duplex index 3 is turned
                // off.
                string prevPrefix = previousSelection.Split('(')[0].Trim();
                for (int i = 0; i < cboDefaultPrinter.Items.Count; i++)
                {
                    if (cboDefaultPrinter.Items[i].ToString()!.StartsWith(prevPrefix))
                    {
                        restoreIndex = i;
                        break;
                    }
                }
            }

            // When restoring fails, the first black-and-white entry is preferred, then item 1, the
            // first driver entry. With only the no-default item left, index 0 is selected.
            if (restoreIndex >= 0)
            {
                cboDefaultPrinter.SelectedIndex = restoreIndex;
            }
            else if (cboDefaultPrinter.Items.Count > 1)
            {
                // 기본값: 흑백 > 컬러 > 팩스 순서로 선택
                int bwIndex = -1;
                for (int i = 0; i < cboDefaultPrinter.Items.Count; i++)
                {
                    if (cboDefaultPrinter.Items[i].ToString()!.StartsWith("흑백"))
                    {
                        bwIndex = i;
                        break;
                    }
                }
                cboDefaultPrinter.SelectedIndex = bwIndex >= 0 ? bwIndex : 1;
            }
            else cboDefaultPrinter.SelectedIndex = 0;
        }

        /// <summary>
        /// Duplex changes made while settings are loading do not rebuild the combo; the loading
        /// code rebuilds it once at the end.
        /// </summary>
        private void cboDuplex_SelectedIndexChanged(object? sender, EventArgs e)
        {
            if (_isLoadingSettings) return;
            UpdateDefaultPrinterCombo();
        }

        #endregion
    }
}
