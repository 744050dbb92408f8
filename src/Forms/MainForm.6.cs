/*
 * Manages the per-purpose printer rows on the main form. Each row is an extra queue with its own
 * name suffix, tray, media, paper, colour and duplex setting. Static helpers do the work that
 * needs no screen state: copying rows, checking suffixes, adding rows under a cap and a duplicate
 * check, trimming loaded rows to the visible limit, writing rows back into a PrinterConfig, and
 * turning the installer's queue plan into preview text. Instance methods connect these helpers to
 * a fixed grid of controls built once in CreatePurposeRows. The row data lives in _purposeRows,
 * with _labelRows and _touchedRows as companion sets that are always cleared and pruned together
 * with it.
 */
using System;
using System.Collections.Generic;
using System.Configuration.Install;
using System.Drawing;
using System.IO.Compression;
using System.Linq;
using System.Management;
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
        /// 꼬리가 정확히 「라벨」 인 줄만 본다.
        /// </summary>
        private static bool IsLabelRow(PurposePrinter p)
        {
            // A null row is never a label row, and a null suffix counts as empty. Surrounding
            // spaces are ignored, so " 라벨 " matches but "라벨2" does not.
            return p != null && (p.Suffix ?? "").Trim() == "라벨";
        }

        /// <summary>줄의 복사본을 뜬다(용지 크기는 정규화한다).</summary>
        private static PurposePrinter ClonePurpose(PurposePrinter p)
        {
            // Builds a new object, so editing the copy leaves the source row alone. Every field is
            // carried over unchanged except PaperSize, which is passed through
            // PaperKeys.Normalize.
            return new PurposePrinter
            {
                Suffix = p.Suffix,
                Tray = p.Tray,
                Media = p.Media,
                PaperSize = PaperKeys.Normalize(p.PaperSize),
                Color = p.Color,
                Duplex = p.Duplex,
                ResultTray = p.ResultTray,
                ResultMedia = p.ResultMedia,
                ResultPaper = p.ResultPaper,
                ResultNote = p.ResultNote
            };
        }

        // ------------------------------------------------------------------
        // 설치 계획 미리보기 — 설치기가 실제로 만들 큐만 보여 준다.
        // 순수 계산이라 화면 상태를 안 보고 cfg·장치 종류만 받는다.
        // ------------------------------------------------------------------
        // 설치되는 큐만 (이름, 설명) 줄로.
        public static List<string> BuildInstallPreviewLines(
            PrinterConfig cfg, string deviceType,
            ICollection<PurposePrinter> labelRows)
        {
            // A null config gives an empty preview instead of throwing.
            var lines = new List<string>();
            if (cfg == null) return lines;
            // Only these two type strings count as inkjet; any other value, null included, is
            // treated as laser.
            bool inkjet = deviceType == "inkjet" || deviceType == "inkjet_color";

            // Null entries are dropped before checking, so errs[i] below lines up with rows[i].
            var rows = (cfg.Purposes ?? new List<PurposePrinter>())
                .Where(p => p != null).ToList();
            // errs runs parallel to rows, and a null entry means that row passed. A row with
            // errors is left out of the preview entirely.
            var errs = ValidatePurposeRows(rows, labelRows);
            // 고칠 필요가 있는 줄은 건너뛴다.
            var rowsChecked = rows.Where((p, i) => errs[i] == null).ToList();

            // Works on a copy, so the caller's cfg is never changed. Only rows that passed the
            // check go into Purposes, and fields not listed here keep their defaults.
            var eff = new PrinterConfig
            {
                PrinterName = cfg.PrinterName, Connection = cfg.Connection, PortName = cfg.PortName,
                InstallColor = cfg.InstallColor, InstallBW = cfg.InstallBW, InstallFax = cfg.InstallFax,
                ColorDuplex = cfg.ColorDuplex, BWDuplex = cfg.BWDuplex, DefaultPrinter = cfg.DefaultPrinter,
                ColorTray = cfg.ColorTray, BwTray = cfg.BwTray, InstallLabel = cfg.InstallLabel,
                Purposes = rowsChecked
            };
            // Empty DriverDetail objects only mark which queues exist. For inkjet a colour queue
            // is always planned and a BW queue never is, whatever InstallColor and InstallBW say.
            var drivers = new DriverResponse
            {
                DriverType = inkjet ? "inkjet" : "laser",
                Drivers = new DriverCollection
                {
                    Color = (inkjet || eff.InstallColor) ? new DriverDetail() : null,
                    Bw = (!inkjet && eff.InstallBW) ? new DriverDetail() : null,
                    Fax = eff.InstallFax ? new DriverDetail() : null
                }
            };
            // This runs after drivers is built, so a fax queue can still appear when both colour
            // and BW are off.
            if (!eff.InstallColor && !eff.InstallBW)
            {
                // 컬러·흑백을 모두 끄면 용도별 줄과 라벨도 뺀다.
                eff.Purposes = new List<PurposePrinter>();
                eff.InstallLabel = false;
            }

            // The plan supplies the queue names. The default pick is compared by name in add so
            // that one line can be marked.
            var plan = DriverInstaller.GetQueuePlan(eff, drivers);
            string def = DriverInstaller.PickDefaultPrinter(eff, plan);

            // Each line is the queue name, a tab, then the description; the default queue gets the
            // extra marker.
            Action<string, string> add = (queue, desc) =>
                lines.Add(queue + "\t" + desc + (queue == def ? " · 기본 프린터" : ""));
            // An empty tray is shown as auto.
            Func<string, bool, bool, string> standardDesc = (tray, color, duplex) =>
                "평소 · " + TrayKeys.Label(string.IsNullOrEmpty(tray) ? "auto" : tray)
                + " · " + (color ? "컬러" : "흑백") + (duplex ? " · 양면" : "");
            // Only these two modes count as duplex; "single" or null do not.
            Func<string, bool> dplx = m => m == "duplex-long" || m == "duplex-short";

            if (plan.ColorName != null)
            {
                // When the plan has a separate duplex queue (ColorDual), the base queue is shown
                // as single-sided and an extra "_양면" line is shown as duplex. With ColorDual false
                // and ColorDuplex "duplex-long", there is one line ending in " · 양면".
                add(plan.ColorName, standardDesc(eff.ColorTray, true, !plan.ColorDual && dplx(eff.ColorDuplex)));
                if (plan.ColorDual) add(plan.ColorName + "_양면", standardDesc(eff.ColorTray, true, true));
            }
            // Same rule as the colour block, using BWDuplex and BwDual.
            if (plan.BwName != null)
            {
                add(plan.BwName, standardDesc(eff.BwTray, false, !plan.BwDual && dplx(eff.BWDuplex)));
                if (plan.BwDual) add(plan.BwName + "_양면", standardDesc(eff.BwTray, false, true));
            }
            if (plan.FaxName != null) add(plan.FaxName, "팩스");
            // One line per planned purpose queue, in plan order, with the description built from
            // the row it came from.
            foreach (var pp in plan.Purposes)
            {
                var p = pp.Source;
                string paper = PurposePrinter.PaperKeyOf(p);
                // The media part is skipped when empty, and the paper part when it is the keep
                // value. Duplex is mentioned only for non-label rows set to "duplex-long", so
                // "duplex-short" rows show no duplex part.
                string d = TrayKeys.Label(string.IsNullOrEmpty(p.Tray) ? "auto" : p.Tray)
                    + (string.IsNullOrEmpty(p.Media) ? "" : " · " + MediaKeys.Label(p.Media))
                    + (PaperKeys.IsKeep(paper) ? "" : " · " + PaperKeys.Label(paper))
                    + " · " + (pp.EffectiveColor ? "컬러" : "흑백")
                    + (!pp.IsLabel && p.Duplex == "duplex-long" ? " · 양면" : "");
                add(pp.QueueName, d);
            }
            return lines;
        }

        /// <summary>
        /// 프린터 이름·평소 용지함·줄만으로 설치 미리보기를 글 한 덩어리로 만든다.
        /// </summary>
        public static string BuildPurposePreview(
            string printerName, string colorTray, IList<PurposePrinter> rows,
            bool colorDefault, bool markDefault = true)
        {
            // A null list becomes an empty one, and null entries are removed.
            var list = (rows ?? new List<PurposePrinter>()).Where(p => p != null).ToList();
            // Builds a config that installs exactly one of colour or BW, chosen by colorDefault,
            // with no fax and the same tray for both. Every 라벨 row is passed as a label row, so it
            // is checked only against other 라벨 suffixes.
            var lines = BuildInstallPreviewLines(new PrinterConfig
            {
                PrinterName = printerName,
                InstallColor = colorDefault,
                InstallBW = !colorDefault,
                InstallFax = false,
                DefaultPrinter = markDefault ? (colorDefault ? "color" : "bw") : "none",
                ColorTray = colorTray,
                BwTray = colorTray,
                Purposes = list
            }, colorDefault ? "laser_color" : "laser_bw",
                new HashSet<PurposePrinter>(list.Where(IsLabelRow)));
            // Adds a trailing newline only when there is at least one line, so an empty plan gives
            // "".
            return string.Join("\n", lines) + (lines.Count > 0 ? "\n" : "");
        }

        /// <summary>
        /// 줄 하나를 넣는다(kind 가 null 이면 빈 줄). 넷이 찼거나 같은 꼬리가 있으면 넣지 않는다.
        /// </summary>
        public static bool TryAddPurpose(
            List<PurposePrinter> rows, string kind, string printerType, out string notice)
        {
            // The cap counts every entry in rows, null ones included.
            if (rows.Count >= MaxPurposeRows)
            {
                notice = "줄은 " + MaxPurposeRows + "개까지 넣을 수 있습니다. 필요 없는 줄을 빼고 넣어 주세요.";
                return false;
            }
            // A missing printer type is treated as laser_color.
            string type = string.IsNullOrEmpty(printerType) ? "laser_color" : printerType;
            PurposePrinter p;
            if (kind == null)
            {
                // A blank row starts with an empty suffix for the user to type. Colour is on
                // unless the type is exactly laser_bw. Blank rows skip the duplicate check.
                p = new PurposePrinter
                {
                    Suffix = "", Tray = "auto", Media = "plain", Color = type != "laser_bw", Duplex = "single"
                };
            }
            else
            {
                // The new row's suffix is compared case-insensitively against the trimmed suffixes
                // of existing non-null rows.
                p = PurposePrinter.QuickAdd(kind, type);
                if (rows.Any(r => r != null
                    && string.Equals((r.Suffix ?? "").Trim(), p.Suffix, StringComparison.OrdinalIgnoreCase)))
                {
                    notice = "「" + p.Suffix + "」 줄은 이미 있습니다.";
                    return false;
                }
            }
            // The row always goes on the end, so callers can find it at Count - 1.
            rows.Add(p);
            notice = kind == null
                ? "새 줄을 넣었습니다. 이름 뒤에 붙일 말을 적어 주세요."
                : "「" + p.Suffix + "」 줄을 넣었습니다. 「설정 저장」 을 눌러야 들어갑니다.";
            return true;
        }

        /// <summary>
        /// 용도별 줄의 꼬리를 훑는다. 위치는 그대로, 문제 있는 줄만 이유를 담는다.
        /// </summary>
        public static string[] ValidatePurposeRows(
            IList<PurposePrinter> rows, ICollection<PurposePrinter> labelRows)
        {
            // The result has the same length as rows, and entries for null rows stay null.
            var errs = new string[rows.Count];
            for (int i = 0; i < rows.Count; i++)
            {
                var p = rows[i];
                if (p == null) continue;
                // The suffixes of all other non-null rows, untrimmed, which may themselves be
                // null.
                var others = rows.Where((x, j) => j != i && x != null)
                    .Select(x => x.Suffix).ToList();
                // 라벨 줄은 다른 줄에 「라벨」 꼬리가 또 있을 때만 막는다.
                if (labelRows != null && labelRows.Contains(p) && IsLabelRow(p))
                {
                    // A label row skips ValidateSuffix and fails only when another row also trims
                    // to 라벨. For example, two 라벨 rows that are both in labelRows each get this
                    // error.
                    if (others.Any(o => (o ?? "").Trim() == "라벨"))
                        errs[i] = "같은 이름 꼬리가 이미 있습니다. 한 줄을 빼 주세요.";
                    continue;
                }
                // All other rows, including 라벨 rows not found in labelRows, go through
                // ValidateSuffix against the other suffixes.
                errs[i] = PurposePrinter.ValidateSuffix(p.Suffix, others);
            }
            return errs;
        }

        /// <summary>
        /// 화면에 보일 용도별 줄(저장된 줄 + 필요하면 라벨 1줄). 앞에서 4개까지만 남긴다.
        /// </summary>
        public static List<PurposePrinter> PurposesForScreen(PrinterConfig cfg, string printerType)
        {
            // A null config gives an empty list.
            var r = new List<PurposePrinter>();
            if (cfg == null) return r;
            // Copies are used, so screen edits do not reach cfg until ApplyPurposesToConfig writes
            // them back.
            r.AddRange((cfg.Purposes ?? new List<PurposePrinter>())
                .Where(p => p != null).Select(ClonePurpose));
            // The row type is printerType when given. Otherwise it is laser_bw only for a BW-only
            // config, and laser_color in every other case.
            if (cfg.InstallLabel && !r.Any(IsLabelRow))
            {
                // 라벨을 넣는 설정인데 「라벨」 줄이 없으면 한 줄을 보탠다.
                string tu = !string.IsNullOrEmpty(printerType) ? printerType
                    : (!cfg.InstallColor && cfg.InstallBW ? "laser_bw" : "laser_color");
                r.Add(PurposePrinter.QuickAdd("라벨", tu));
            }
            // 줄이 넷을 넘으면 앞 네 줄만 남기고 로그에 남긴다.
            const int MaxPurposeRows = 4;
            // With four stored rows plus a label row added just above, the count is 5, so the
            // added label row is the one cut off.
            if (r.Count > MaxPurposeRows)
            {
                Logger.Instance.Warning(string.Format(
                    "용도별 줄이 {0}개라 화면에는 앞 {1}개만 보입니다: {2}",
                    r.Count, MaxPurposeRows, cfg.PrinterName));
                r = r.Take(MaxPurposeRows).ToList();
            }
            return r;
        }

        /// <summary>
        /// 용도 칸을 저장 목록에 세운다.
        /// </summary>
        public static void ApplyPurposesToConfig(
            PrinterConfig cfg, bool enabled, IEnumerable<PurposePrinter> rows,
            string colorTray, string bwTray)
        {
            // An empty tray key is stored as auto.
            cfg.ColorTray = string.IsNullOrEmpty(colorTray) ? "auto" : colorTray;
            cfg.BwTray = string.IsNullOrEmpty(bwTray) ? "auto" : bwTray;
            // 칸을 끄면 용도별 줄이 있어도 설치하지 않는다.
            var keep = enabled
                ? (rows ?? Enumerable.Empty<PurposePrinter>()).Where(p => p != null).Select(ClonePurpose).ToList()
                : new List<PurposePrinter>();
            // Only the copies are trimmed, so the rows on screen keep their spacing.
            foreach (var p in keep) p.Suffix = (p.Suffix ?? "").Trim();
            cfg.Purposes = keep;
            // InstallLabel follows the rows: it is true only when a kept row is 라벨, so turning the
            // section off clears it.
            cfg.InstallLabel = keep.Any(IsLabelRow);
        }

        /// <summary>
        /// An empty key means auto. A key not found in TrayOrder falls back to index 0, the first
        /// entry.
        /// </summary>
        private static int TrayIndex(string key)
        {
            int idx = Array.IndexOf(TrayOrder, string.IsNullOrEmpty(key) ? "auto" : key);
            return idx >= 0 ? idx : 0;
        }

        /// <summary>
        /// Same as TrayIndex, but an empty key means plain.
        /// </summary>
        private static int MediaIndex(string key)
        {
            int idx = Array.IndexOf(MediaOrder, string.IsNullOrEmpty(key) ? "plain" : key);
            return idx >= 0 ? idx : 0;
        }

        /// <summary>
        /// Any key that PaperKeys.IsKeep accepts maps to "keep"; an unknown key falls back to index
        /// 0.
        /// </summary>
        private static int PaperIndex(string key)
        {
            int idx = Array.IndexOf(PaperOrder, PaperKeys.IsKeep(key) ? "keep" : key);
            return idx >= 0 ? idx : 0;
        }

        // ---- 용도별 설정 칸 ----------------
        private void CreatePurposeRows()
        {
            // The labels are in the same order as the key arrays, so a combo's SelectedIndex
            // indexes TrayOrder, MediaOrder or PaperOrder directly.
            object[] trayItems = TrayOrder.Select(k => (object)TrayKeys.Label(k)).ToArray();
            object[] mediaItems = MediaOrder.Select(k => (object)MediaKeys.Label(k)).ToArray();
            object[] paperItems = PaperOrder.Select(k => (object)PaperKeys.Label(k)).ToArray();
            cboColorTray.Items.AddRange(trayItems);
            cboBwTray.Items.AddRange(trayItems);
            // The selection is set before the handlers are attached, so this first selection does
            // not refresh the preview.
            cboColorTray.SelectedIndex = 0;
            cboBwTray.SelectedIndex = 0;
            cboColorTray.SelectedIndexChanged += (s, e) => RefreshPurposePreview();
            cboBwTray.SelectedIndexChanged += (s, e) => RefreshPurposePreview();

            // One fixed slot of controls for each possible row; every control starts hidden.
            _rowSuffix = new TextBox[MaxPurposeRows];
            _rowTray = new ComboBox[MaxPurposeRows];
            _rowMedia = new ComboBox[MaxPurposeRows];
            _rowPaper = new ComboBox[MaxPurposeRows];
            _rowColor = new ComboBox[MaxPurposeRows];
            _rowDuplex = new ComboBox[MaxPurposeRows];
            _rowRemove = new Button[MaxPurposeRows];
            _rowError = new Label[MaxPurposeRows];
            for (int i = 0; i < MaxPurposeRows; i++)
            {
                int y = RowTop + i * RowPitch;
                // A per-iteration copy, so each handler gets its own row number instead of the
                // shared loop variable.
                int idx = i;
                var sfx = new TextBox { Location = new Point(ColSuffixX, y), Size = new Size(118, 23), Visible = false };
                sfx.TextChanged += (s, e) => OnRowSuffixChanged(idx);
                sfx.Leave += (s, e) => OnRowSuffixLeave(idx);
                // The selection is set to 0 before the handler is attached, so building the combo
                // does not fire OnRowComboChanged.
                Func<int, int, object[], ComboBox> mkCombo = (x, w, items) =>
                {
                    var c = new ComboBox { Location = new Point(x, y), Size = new Size(w, 23), DropDownStyle = ComboBoxStyle.DropDownList, Visible = false };
                    c.Items.AddRange(items);
                    c.SelectedIndex = 0;
                    c.SelectedIndexChanged += (s, e) => OnRowComboChanged(idx);
                    return c;
                };
                var tray = mkCombo(ColTrayX, ColTrayW, trayItems);
                var media = mkCombo(ColMediaX, ColMediaW, mediaItems);
                var paper = mkCombo(ColPaperX, ColPaperW, paperItems);
                // Index 0 is colour and 1 is mono; for the duplex combo, 0 is single-sided and 1
                // is two-sided.
                var colorCb = mkCombo(ColColorX, 54, new object[] { "컬러", "흑백" });
                var duplexCb = mkCombo(ColDuplexX, 54, new object[] { "단면", "양면" });
                var remove = new Button
                {
                    Text = "빼기", Location = new Point(ColRemoveX, y - 1), Size = new Size(44, 25), Visible = false
                };
                UiTheme.StyleDangerGhost(remove);
                remove.Click += (s, e) => RemovePurposeAt(idx);
                var err = new Label
                {
                    Location = new Point(ColErrorX, y - 3), Size = new Size(ColErrorW, 30), Visible = false,
                    ForeColor = UiTheme.Danger, Font = new Font("맑은 고딕", 8.5f), TextAlign = ContentAlignment.MiddleLeft
                };
                _rowSuffix[i] = sfx; _rowTray[i] = tray; _rowMedia[i] = media; _rowPaper[i] = paper;
                _rowColor[i] = colorCb; _rowDuplex[i] = duplexCb; _rowRemove[i] = remove; _rowError[i] = err;
                pnlPurposes.Controls.AddRange(new Control[] { sfx, tray, media, paper, colorCb, duplexCb, remove, err });
            }
            chkPurposes.CheckedChanged += chkPurposes_CheckedChanged;

            btnAddForm.Click += (s, e) => AddPurposeFromScreen("양식지");
            btnAddThick.Click += (s, e) => AddPurposeFromScreen("두꺼운 용지");
            btnAddLabel.Click += (s, e) => AddPurposeFromScreen("라벨");
            btnAddA3.Click += (s, e) => AddPurposeFromScreen("A3");
            btnAddB4.Click += (s, e) => AddPurposeFromScreen("B4");
            btnAddCustom.Click += (s, e) => AddPurposeFromScreen(null);

            txtPrinterName.TextChanged += (s, e) => RefreshPurposePreview();
            cboDefaultPrinter.SelectedIndexChanged += (s, e) => RefreshPurposePreview();
            cboColorDuplex.SelectedIndexChanged += (s, e) => RefreshPurposePreview();
            cboBWDuplex.SelectedIndexChanged += (s, e) => RefreshPurposePreview();
            // Only the colour checkbox also reapplies the row locks before refreshing.
            chkInstallColor.CheckedChanged += (s, e) => { ApplyRowLocks(); RefreshPurposePreview(); };
            chkInstallBW.CheckedChanged += (s, e) => RefreshPurposePreview();
            chkInstallFax.CheckedChanged += (s, e) => RefreshPurposePreview();
            ShowPurposeRows();
        }

        /// <summary>
        /// 설정의 용도별 줄과 평소 용지함을 화면에 불러온다.
        /// </summary>
        private void LoadPurposesToScreen(PrinterConfig cfg, string printerType)
        {
            // Kept for later quick adds, row locks and previews.
            _purposeDeviceType = printerType;
            // The busy flag stays raised while the tray combos are set in code, and finally always
            // clears it.
            _purposeUiBusy = true;
            try
            {
                cboColorTray.SelectedIndex = TrayIndex(cfg.ColorTray);
                cboBwTray.SelectedIndex = TrayIndex(cfg.BwTray);
            }
            finally
            {
                _purposeUiBusy = false;
            }
            // The three sets are cleared together so no stale row references remain.
            _purposeRows.Clear();
            _touchedRows.Clear();
            _labelRows.Clear();
            _purposeRows.AddRange(PurposesForScreen(cfg, printerType));
            // Every 라벨 row present at load counts as a label row, including one added by
            // PurposesForScreen.
            foreach (var lr in _purposeRows.Where(IsLabelRow))
                _labelRows.Add(lr);
            // 칸은 넷까지만 보인다 — 넘치는 줄은 저장하면 빠지므로 미리 알려 둔다.
            int savedCount = (cfg.Purposes ?? new List<PurposePrinter>()).Count(p => p != null);
            // Counts only the stored non-null rows, not a label row added for display.
            lblPurposeNotice.Text = savedCount > MaxPurposeRows
                ? ("저장된 줄이 " + savedCount + "개라 앞 " + MaxPurposeRows + "개만 보입니다. 저장하면 나머지는 빠집니다.")
                : "";
            // The checkbox is on exactly when there are rows to show.
            chkPurposes.Checked = _purposeRows.Count > 0;
            ShowPurposeRows();
        }

        /// <summary>화면의 용도별 줄을 저장 목록에 합친다.</summary>
        private void SavePurposesFromScreen(PrinterConfig cfg)
        {
            // Math.Max turns a -1 selection into the first tray key instead of an index error.
            ApplyPurposesToConfig(cfg, chkPurposes.Checked, _purposeRows,
                TrayOrder[Math.Max(0, cboColorTray.SelectedIndex)],
                TrayOrder[Math.Max(0, cboBwTray.SelectedIndex)]);
            // Logged after the apply step, so it shows the trimmed, stored values.
            Logger.Instance.Info("용도별 프린터 저장: " + cfg.DisplayAddress
                + " — 칸 " + (chkPurposes.Checked ? "켬" : "끔") + ", "
                + string.Format("줄 {0}개 [{1}], 라벨 {2}, ",
                    cfg.Purposes.Count, string.Join(", ", cfg.Purposes.Select(p => p.Suffix)), cfg.InstallLabel)
                + "평소 용지함 컬러 " + cfg.ColorTray + " · 흑백 " + cfg.BwTray);
        }

        /// <summary>프린터 종류가 바뀔 때 — 줄 잠금과 미리보기를 다시 맞춘다.</summary>
        private void SetPurposeDeviceType(string printerType)
        {
            _purposeDeviceType = printerType;
            ApplyRowLocks();
            RefreshPurposePreview();
        }

        /// <summary>용도별 줄 화면을 비운다.</summary>
        private void ResetPurposesScreen()
        {
            _purposeDeviceType = null;
            _purposeUiBusy = true;
            try
            {
                cboColorTray.SelectedIndex = 0;
                cboBwTray.SelectedIndex = 0;
            }
            finally
            {
                _purposeUiBusy = false;
            }
            _purposeRows.Clear();
            _touchedRows.Clear();
            _labelRows.Clear();
            lblPurposeNotice.Text = "";
            chkPurposes.Checked = false;
            ShowPurposeRows();
        }

        /// <summary>
        /// 버튼 동작 직전 — 모든 줄의 오류를 보여 주고, 막혔으면 안내 창을 띄운다.
        /// </summary>
        private bool CheckPurposeRowsBefore(string buttonName)
        {
            // Nothing to check when the section is off or empty, since saving with it off keeps no
            // rows.
            if (!chkPurposes.Checked || _purposeRows.Count == 0) return true;
            foreach (var p in _purposeRows)
                _touchedRows.Add(p); // 저장 시도에서는 전부 보여 준다
            var errs = ShowPurposeErrors();
            // Only the first failing row is reported, using a 1-based number; for example, a bad
            // third row gives bad = 2 and the message says 3.
            int bad = Array.FindIndex(errs, e => e != null);
            if (bad < 0) return true;
            SetStatus(string.Format("용도별 프린터 {0}번째 줄을 고쳐 주세요 — {1}", bad + 1, errs[bad]));
            // Focus moves only when the index has a control slot.
            if (bad < MaxPurposeRows) _rowSuffix[bad].Focus();
            MessageBox.Show(string.Format(
                "용도별 프린터 {0}번째 줄의 「이름 뒤에 붙일 말」 을 고쳐 주세요.\n\n{1}\n\n",
                bad + 1, errs[bad]) + "빨간 글이 있는 줄을 고친 뒤 다시 [" + buttonName + "] 을 눌러 주세요.",
                "입력 확인", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            // False tells the caller to stop the button's action.
            return false;
        }

        // ---- 칸 관리 ----

        private void chkPurposes_CheckedChanged(object sender, EventArgs e)
        {
            // The layout is updated even while loading or saving; only the notices below are
            // skipped.
            LayoutPurposePanel();
            if (_isLoadingSettings || _isSaving || _purposeUiBusy) return;
            if (chkPurposes.Checked)
            {
                lblPurposeNotice.Text = _purposeRows.Count == 0
                    ? "「빠른 추가」 단추로 줄을 넣어 주세요."
                    : "";
                // 창이 떠 있으면 그 블록이 보이도록 스크롤한다.
                if (Visible) pnlMain.ScrollControlIntoView(pnlPurposes);
            }
            else if (_purposeRows.Count > 0)
            {
                // The rows stay in _purposeRows, so turning the checkbox back on brings them back.
                SetStatus("용도별 프린터 칸을 껐습니다 — 이대로 저장하면 줄 " + _purposeRows.Count + "개는 설치하지 않습니다 (다시 켜면 돌아옵니다)");
            }
        }

        /// <summary>빠른 추가·직접 추가 — 줄만 넣고 저장은 「설정 저장」.</summary>
        private void AddPurposeFromScreen(string kind)
        {
            string notice;
            // TryAddPurpose enforces the row cap and the duplicate rule; this method only shows
            // the result.
            bool added = TryAddPurpose(_purposeRows, kind, _purposeDeviceType, out notice);
            lblPurposeNotice.ForeColor = added ? UiTheme.Accent : UiTheme.Warn;
            lblPurposeNotice.Text = notice;
            if (!added) return;
            // The new row is always last, and the cap keeps this index below MaxPurposeRows.
            int neu = _purposeRows.Count - 1;
            // Only quick-added 라벨 rows are marked. A custom row typed as 라벨 is not in _labelRows
            // and is checked through ValidateSuffix.
            if (kind == "라벨") _labelRows.Add(_purposeRows[neu]);
            ShowPurposeRows();
            // A blank row gets focus in its suffix box; any other new row is scrolled into view
            // when the form is visible.
            if (kind == null && neu < MaxPurposeRows) _rowSuffix[neu].Focus();
            else if (Visible) pnlMain.ScrollControlIntoView(_rowRemove[neu]);
        }

        /// <summary>줄 빼기(화면에서만 — 저장은 「설정 저장」).</summary>
        private void RemovePurposeAt(int i)
        {
            // Ignores slots beyond the current rows.
            if (i < 0 || i >= _purposeRows.Count) return;
            var removed = _purposeRows[i];
            _purposeRows.RemoveAt(i);
            // The row is also dropped from both companion sets so they hold no removed rows.
            _touchedRows.Remove(removed);
            _labelRows.Remove(removed);
            string rm = (removed.Suffix ?? "").Trim();
            lblPurposeNotice.ForeColor = UiTheme.Accent;
            lblPurposeNotice.Text = (rm.Length > 0 ? "「" + rm + "」 줄을" : "줄을")
                + " 뺐습니다. 「설정 저장」 을 눌러야 들어갑니다.";
            ShowPurposeRows();
        }
    }
}
