/*
 * Walks a user through finding, choosing and installing printers in one fixed-size window. Each
 * screen is a panel switched by ShowOnly, under a header that is rebuilt for every step.
 * StartSearch scans candidate networks and USB, reads serial and MAC over SNMP for network
 * printers, looks up install history on the server and preselects printers; the selection screen
 * then shows one card per printer. InstallSelectedCoreAsync turns the chosen printers into
 * PrinterConfig objects, checks drivers, offers cleanup of earlier installs and hands the rest to
 * InstallProgressForm. When that window closes, the success, not-ready or failure screen is shown.
 * Static helpers drive the same screens with fixed data off screen and save images and hand-guide
 * measurements.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using PrinterAutoInstaller.Api;
using PrinterAutoInstaller.Installer;
using PrinterAutoInstaller.Models;
using PrinterAutoInstaller.Network;
using PrinterAutoInstaller.Utils;

namespace PrinterAutoInstaller.Forms
{
    /// <summary>
    /// 초보자용 간편 설치 마법사.
    ///
    /// 간편: [간편 설치 시작] 한 번 → 찾기 → 고르기 → 설치 → 완료(시험 인쇄).
    /// 상세: 기존 MainForm 을 그대로 띄운다.
    /// </summary>
    public class WizardForm : Form
    {
        /// <summary>
        /// W and H are the client size in pixels. Every step panel is laid out with fixed
        /// coordinates inside W by H minus HeaderH, so changing these means revisiting the
        /// hard-coded positions in the Build*Panel methods.
        /// </summary>
        private const int W = 640;
        private const int H = 580;
        private const int HeaderH = 80;
        /// <summary>
        /// Both clients are created once in the constructor and reused for every search and
        /// install; the scanner's progress event is subscribed only for the length of one
        /// StartSearch.
        /// </summary>
        private readonly DrvApiClient _api;
        private readonly NetworkScanner _scanner;
        /// <summary>
        /// Non-null only while StartSearch is scanning networks. The stop button cancels through
        /// it, and StartSearch's finally block sets it back to null, so a click after the scan has
        /// ended does nothing.
        /// </summary>
        private CancellationTokenSource _scanCts;
        private Label _lblSelSub;
        /// <summary>
        /// Two texts for the selection subtitle: StartSearch shows the second when at least one
        /// found printer is dimmed for having no install record, and the first otherwise.
        /// </summary>
        private const string SelSubDefault = "설치할 프린터를 눌러 선택하세요  (여러 대 선택 가능)";
        private const string SelSubDimmed  = "설치한 기록이 있는 프린터만 골라 두었습니다  ·  흐린 것은 기록 없음";
        // 설치가 끝난 뒤 화면들이 같이 쓰는 상태다.
        private List<PrinterConfig> _lastConfigs;
        /// <summary>
        /// The most recent InstallProgressForm. After it closes, its failure count, errors, scan
        /// failures and test-print methods feed the result screens and TryTestPrint.
        /// </summary>
        private InstallProgressForm _lastInstall;

        private Panel _pnlHeader;
        /// <summary>
        /// One panel per wizard screen. All are built once in the constructor and switched by
        /// ShowOnly, while _pnlHeader alone is thrown away and rebuilt by BuildHeader.
        /// </summary>
        private Panel _pnlStart;
        private Panel _pnlSearching;
        private Panel _pnlSelect;
        private Panel _pnlNotFound;
        private Panel _pnlDone;
        private Panel _pnlSearchFill;   // 진행 막대의 채움 부분
        private Label _lblSearchInfo;   // "지금까지 N대 찾음"
        private Label _lblSelTitle;
        private Panel _pnlCards;
        private Button _btnInstall;
        private Button _btnRescan;
        private Button _btnToggleAll;
        private Label  _lblSelStatus;
        private PictureBox _picNotFound;
        private Label _lblNfTitle;
        private Label _lblNfSub;
        private Label _lblNfBoxTitle;
        private Label _lblNfBoxBody;
        private Label _lblNfFooter;
        private Panel _pnlNfBox;
        private Button _btnNfAction;
        /// <summary>
        /// What the not-found screen's single button runs. ShowNotFound replaces it each time, so
        /// the same button can mean search again, return to selection, or go back to the start.
        /// </summary>
        private Action _nfAction;
        private PictureBox _picDone;
        private Label _lblDoneTitle;
        private Label _lblDoneBody;
        private Label _lblDoneNote;
        private Button _btnDoneMain;
        private Button _btnDoneSub;
        /// <summary>
        /// Backs the result screen's main button: TryTestPrint after success, or RunInstall with
        /// the last settings after a failure.
        /// </summary>
        private Action _doneMainAction;
        // 준비 중인 프린터에 드라이버가 등록되면 알려 주고 싶다고 할 때 쓰는
        // 칸. 평소에는 보이지 않는다.
        private Label _lblDoneAsk;
        private TextBox _txtDoneEmail;
        private Button _btnDoneEmail;
        private HandGuide _hand;
        private Button _btnStart;
        private Panel _currentPanel;   // 지금 보이는 화면 — [UpdateHand] 가 가리킬 곳을 고를 때 본다

        /// <summary>
        /// True while InstallSelectedAsync runs. Like a disabled form, UpdateHand treats it as busy
        /// and takes the pointer away.
        /// </summary>
        private bool _preparing;
        /// <summary>
        /// CardH is a card's height and CardPitch the vertical step between cards, which leaves an
        /// 8-pixel gap. The 214-pixel card list therefore shows four cards (4 × 52 = 208) before it
        /// scrolls.
        /// </summary>
        private const int CardH = 44;
        private const int CardPitch = 52;
        // 풍경 확인용으로만 쓰는 상태 — 설치를 돌리지 않고 결과 화면만 그릴 때
        // 설치 창이 남긴 것과 같은 모양으로 보이게 한다. null 이면 표준 흐름.
        private HashSet<string> _previewFailedIps;
        /// <summary>
        /// Supplies the failure explanation in place of the install window's errors.
        /// BuildFailReason takes its first value, so the key is never looked at.
        /// </summary>
        private Dictionary<string, string> _previewReasons;
        private HashSet<string> _previewNotReadyIps;
        private List<string> _previewScanFailed;

        /// <summary>
        /// A printer counts as having no install record only when all of these hold: the server
        /// answered (historyKnown), it is a network printer, and no entry matched. When the lookup
        /// failed, nothing is treated this way, so every ready printer stays selectable. Null gives
        /// false.
        /// </summary>
        internal static bool IsUnmanaged(PrinterInfo p, bool hasHistory, bool historyKnown)
        {
            return p != null && historyKnown && !p.IsUsb && !hasHistory;
        }

        /// <summary>
        /// Decides the initial tick after a search. Null starts unticked, and so does a USB printer
        /// with no port yet (still getting ready). A network printer without a record also starts
        /// unticked when the history lookup succeeded. Everything else starts ticked.
        /// </summary>
        internal static bool DefaultSelected(PrinterInfo p, bool hasHistory, bool historyKnown)
        {
            if (p == null) return false;
            if (p.IsUsb && p.PortName == null) return false;
            return !IsUnmanaged(p, hasHistory, historyKnown);
        }

        /// <summary>
        /// A card is dimmed while its printer has no record and the user has not yet confirmed it
        /// through UnmanagedPrinterDialog. Once its Key is in _confirmedUnmanaged, it is drawn and
        /// toggled like any other card.
        /// </summary>
        private bool IsDimmed(PrinterInfo p)
        {
            return IsUnmanaged(p, GetHistory(p) != null, _historyKnown)
                && !_confirmedUnmanaged.Contains(p.Key);
        }

        /// <summary>
        /// History is keyed by IP, so USB printers and printers without an IP get null here and
        /// count as having no record.
        /// </summary>
        InstallHistoryEntry GetHistory(PrinterInfo p)
        {
            if (p == null || string.IsNullOrEmpty(p.IP)) return null;
            InstallHistoryEntry h;
            return _history.TryGetValue(p.IP, out h) ? h : null;
        }

        /// <summary>
        /// Builds the server request that asks which found network printers were installed before.
        /// A serial shared by two or more printers is treated as cloned. Those printers are sent by
        /// MAC only, with Serial and Model blank, and any without a MAC are left out. Example: two
        /// printers report the same serial and only one has a MAC. That one goes out with IP and
        /// MAC; the other is skipped. A printer with neither MAC nor serial is never sent.
        /// </summary>
        internal static List<HistoryQueryItem> BuildHistoryQuery(List<PrinterInfo> usable)
        {
            var cloned = new HashSet<PrinterInfo>();
            foreach (var g in usable.Where(x => !string.IsNullOrEmpty(x.SerialNumber)).GroupBy(x => x.SerialNumber))
            {
                // Only groups of two or more printers with the same non-empty serial count as
                // clones; a unique serial is kept as it is.
                if (g.Count() <= 1) continue;
                foreach (var x in g) cloned.Add(x);
                var noMac = g.Where(x => string.IsNullOrEmpty(x.MacAddress)).ToList();
                // The warning is logged only when a clone group contains printers that will be
                // dropped for lacking a MAC.
                if (noMac.Count > 0)
                    Logger.Instance.Warning("마법사: 시리얼 " + g.Key + " 이(가) "
                        + g.Count() + "대에서 겹침 (복제 시리얼) — MAC 없는 "
                        + noMac.Count + "대는 이력 조회에서 뺌: "
                        + string.Join(", ", noMac.Select(x => x.IP)));
            }
            var query = new List<HistoryQueryItem>();
            foreach (var p in usable)
            {
                if (p.IsUsb) continue;   // 대상 아님
                bool hasMac = !string.IsNullOrEmpty(p.MacAddress);
                bool hasSerial = !string.IsNullOrEmpty(p.SerialNumber);
                // Without a MAC or a serial there is nothing for the server to match on, so this
                // printer's IP is not in the request.
                if (!hasMac && !hasSerial) continue;
                bool dropSerial = cloned.Contains(p);
                if (dropSerial && !hasMac) continue;
                // The model sent prefers the SNMP-reported name and falls back to Model. For
                // clones it is blanked together with the serial, leaving IP and MAC as the only
                // identifiers.
                query.Add(new HistoryQueryItem
                {
                    Serial = dropSerial ? "" : (p.SerialNumber ?? ""),
                    Ip = p.IP,
                    Model = dropSerial ? "" : (string.IsNullOrEmpty(p.SnmpModel) ? (p.Model ?? "") : p.SnmpModel),
                    Mac = p.MacAddress ?? "",
                });
            }
            return query;
        }

        private readonly Dictionary<string, List<ModelInfo>> _modelsCache = new Dictionary<string, List<ModelInfo>>();
        private List<PrinterInfo> _found = new List<PrinterInfo>();
        private readonly Dictionary<string, bool> _selected = new Dictionary<string, bool>();
        private readonly HashSet<string> _autoSwitched = new HashSet<string>(); // PX-M887F→WF-C5890 자동 전환된 프린터의 IP
        private Dictionary<string, InstallHistoryEntry> _history = new Dictionary<string, InstallHistoryEntry>(); // key=IP
        private bool _historyKnown = true;                      // 서버 응답을 받았는가
        private readonly HashSet<string> _confirmedUnmanaged = new HashSet<string>();   // [확인] 을 누른 기록 없는 프린터 ([PrinterInfo.Key])
        private readonly Dictionary<string, CardRefs> _cards = new Dictionary<string, CardRefs>();

        /// <summary>
        /// Creates the service clients and sets up a fixed-size, non-maximizable window that scales
        /// with DPI. It builds every screen panel once and opens on the start screen.
        /// </summary>
        public WizardForm()
        {
            _api = new DrvApiClient();
            _scanner = new NetworkScanner();

            Text = "solrilio 프린터 자동 설치  " + AppVersionText;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(W, H);
            BackColor = UiTheme.Window;
            Font = new Font("맑은 고딕", 9.75f);
            AutoScaleMode = AutoScaleMode.Dpi;

            // The icon is taken from the executable; if extraction throws, the form keeps its
            // default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            // The guide is created before any panel, because ShowStart reaches UpdateHand, which
            // aims the pointer at the start button.
            _hand = new HandGuide(this);
            BuildStartPanel();
            BuildSearchingPanel();
            BuildSelectPanel();
            BuildNotFoundPanel();
            BuildDonePanel();

            ShowStart();
        }

        // 창 제목에 버전을 넣는다 — 어떤 빌드인지 바로 드러내기 위함.
        private static string AppVersionText
        {
            get
            {
                try
                {
                    var v = typeof(WizardForm).Assembly.GetName().Version;
                    return "v" + v.Major + "." + v.Minor + "." + v.Build;
                }
                catch { return ""; }
            }
        }

        // ---------- 기본 부품 ----------

        Label Lbl(Control parent, string text, float size, bool bold, Color color, int x, int y, int w, int h,
                  ContentAlignment align = ContentAlignment.TopLeft)
        {
            // Adds a label with a transparent background at a fixed position and size, and returns
            // it so callers can keep it and change its text later.
            var l = new Label
            {
                Text = text, Font = new Font("맑은 고딕", size, bold ? FontStyle.Bold : FontStyle.Regular), ForeColor = color,
                BackColor = Color.Transparent, Location = new Point(x, y), Size = new Size(w, h), TextAlign = align,
            };
            parent.Controls.Add(l);
            return l;
        }

        Button Btn(Control parent, string text, int x, int y, int w, int h, float size, string style, EventHandler onClick)
        {
            // Style "primary" gives a bold, accent-styled button, "quiet" a low-key one, and any
            // other string the secondary look. A null onClick leaves the button without a handler.
            var b = new Button
            {
                Text = text, Font = new Font("맑은 고딕", size, style == "primary" ? FontStyle.Bold : FontStyle.Regular),
                Location = new Point(x, y), Size = new Size(w, h),
            };
            if (style == "primary") UiTheme.StylePrimary(b);
            else if (style == "quiet") UiTheme.StyleQuiet(b);
            else UiTheme.StyleSecondary(b);
            if (onClick != null) b.Click += onClick;
            parent.Controls.Add(b);
            return b;
        }

        Panel NewStepPanel()
        {
            // Each step panel sits right under the header, fills the rest of the client area (640
            // × 500) and starts hidden; ShowOnly decides which one is visible.
            var p = new Panel { Location = new Point(0, HeaderH), Size = new Size(W, H - HeaderH), BackColor = UiTheme.Window, Visible = false };
            Controls.Add(p);
            return p;
        }

        void AddFooter(Panel panel, bool center)
        {
            // The footer sits at y 458 inside the 500-pixel-high step panel; center changes only
            // its alignment.
            Lbl(panel, "도움이 필요하면 안내받은 번호로 연락해 주세요",
                9.5f, false, UiTheme.TextFaint,
                28, 458, 584, 24,
                center ? ContentAlignment.MiddleCenter : ContentAlignment.MiddleLeft);
        }

        void BuildHeader(int activeStep)
        {
            // The header is removed and disposed, then rebuilt on every call rather than updated,
            // so each screen change redraws the step strip from scratch.
            if (_pnlHeader != null) { Controls.Remove(_pnlHeader); _pnlHeader.Dispose(); }
            _pnlHeader = new Panel { Location = new Point(0, 0), Size = new Size(W, HeaderH), BackColor = UiTheme.Header };
            Controls.Add(_pnlHeader);
            Lbl(_pnlHeader, "solrilio 프린터 자동 설치", 11f, true, UiTheme.HeaderText, 18, 12, 500, 24);

            // Step 0 and below (the start screen) shows a subtitle instead of the step strip.
            if (activeStep <= 0)
            {
                Lbl(_pnlHeader, "설치 도우미", 9f, false, UiTheme.HeaderSub, 18, 48, 300, 20);
                return;
            }

            // Lays out the four step labels left to right. Steps before activeStep get a check
            // mark and the done color, the active one is bold with a 3-pixel accent bar under it,
            // and later ones are dim. With activeStep 2, step 1 shows a check, step 2 is bold and
            // underlined, and steps 3 and 4 are dim.
            int x = 18;
            for (int i = 0; i < Steps.Length; i++)
            {
                int n = i + 1;
                bool current = n == activeStep;
                bool done = n < activeStep;
                var l = new Label
                {
                    Text = (done ? "✓ " : n + "  ") + Steps[i], AutoSize = true, Location = new Point(x, 50),
                    BackColor = UiTheme.Header,
                    Font = new Font("맑은 고딕", 9f, current ? FontStyle.Bold : FontStyle.Regular),
                    ForeColor = current ? UiTheme.HeaderText : (done ? UiTheme.ConsoleOk : UiTheme.HeaderSub),
                };
                _pnlHeader.Controls.Add(l);
                // PreferredWidth is read after the label is added, so the AutoSize width is known.
                // x then advances by that width plus 26 pixels of spacing.
                int w = l.PreferredWidth;
                if (current)
                    _pnlHeader.Controls.Add(new Panel { BackColor = UiTheme.Accent, Location = new Point(x - 4, HeaderH - 7), Size = new Size(w + 8, 3) });
                x += w + 26;
            }
        }

        void ShowOnly(Panel panel)
        {
            // Hides every other step panel, brings the chosen one to the front, records it for
            // CurrentPanelName and re-aims the hand guide. Screens must be switched through here
            // for the pointer to follow.
            foreach (var p in new[] { _pnlStart, _pnlSearching, _pnlSelect, _pnlNotFound, _pnlDone })
                if (p != null) p.Visible = p == panel;
            panel.BringToFront();
            _currentPanel = panel;
            UpdateHand();
        }

        internal HandGuide Guide { get { return _hand; } }

        /// <summary>
        /// Chooses where the pointer goes, using no controls so it can be tested on its own. Busy
        /// wins on every screen. On the selection screen the install button is chosen once anything
        /// is selected, otherwise the first card if one exists. For example, 0 selected with 1 card
        /// gives FirstCard, and 0 with 0 gives None. The searching and done screens get no pointer.
        /// </summary>
        internal static GuideTarget PickGuideTarget(string panel, int selectedCount, int cardCount, bool busy)
        {
            if (busy) return GuideTarget.None;
            switch (panel)
            {
                case "start":  return GuideTarget.StartButton;
                case "select": return selectedCount > 0 ? GuideTarget.InstallButton
                                    : (cardCount > 0 ? GuideTarget.FirstCard : GuideTarget.None);
                case "notfound": return GuideTarget.ActionButton;
                default:       return GuideTarget.None;
            }
        }

        /// <summary>
        /// Bubble text for each target. For the not-found action button it depends on the button's
        /// exact caption, so changing the captions passed to ShowNotFound changes which hint
        /// appears. None gives null.
        /// </summary>
        internal static string GuideBubble(GuideTarget t, string actionText)
        {
            switch (t)
            {
                case GuideTarget.StartButton:   return "여기를 누르세요";
                case GuideTarget.InstallButton: return "확인했으면 누르세요";
                case GuideTarget.FirstCard:     return "설치할 프린터를 고르세요";
                case GuideTarget.ActionButton:
                    return actionText == "다시 찾기" ? "다시 찾아 보세요" : actionText == "다시 시도" ? "다시 시도해 보세요" : "여기를 누르세요";
                default:                        return null;
            }
        }

        /// <summary>
        /// Maps the current panel, by reference, to the names PickGuideTarget switches on. An
        /// unknown or missing panel gives null, which PickGuideTarget turns into None.
        /// </summary>
        private string CurrentPanelName()
        {
            if (_currentPanel == null) return null;
            if (_currentPanel == _pnlStart) return "start";
            if (_currentPanel == _pnlSearching) return "searching";
            if (_currentPanel == _pnlSelect) return "select";
            if (_currentPanel == _pnlNotFound) return "notfound";
            if (_currentPanel == _pnlDone) return "done";
            return null;
        }

        /// <summary>
        /// Recomputes the pointer target from the current screen and the selection. first is the
        /// earliest found printer that is not a USB printer waiting for a port and already has a
        /// card; only whether it exists is passed on, as a card count of 0 or 1. Busy means
        /// InstallSelectedAsync is running or the form is disabled, as it is while the install
        /// window is open.
        /// </summary>
        void UpdateHand()
        {
            // Returns early before the guide exists and after the form is disposed.
            if (_hand == null || IsDisposed) return;
            PrinterInfo first = _found.FirstOrDefault(p => (!p.IsUsb || p.PortName != null) && _cards.ContainsKey(p.Key));
            var t = PickGuideTarget(CurrentPanelName(),
                _found.Count(p => _selected.ContainsKey(p.Key) && _selected[p.Key]),
                first != null ? 1 : 0,
                _preparing || !Enabled);
            Control target = null;
            switch (t)
            {
                case GuideTarget.StartButton:   target = _btnStart; break;
                case GuideTarget.InstallButton: target = _btnInstall; break;
                // The FirstCard target is the selection dot of that first card.
                case GuideTarget.FirstCard:     target = _cards[first.Key].Dot; break;
                case GuideTarget.ActionButton:  target = _btnNfAction; break;
            }
            _hand.PointAt(target, GuideBubble(t, _btnNfAction != null ? _btnNfAction.Text : null));
        }

        /// <summary>
        /// Draws a filled circle with a white glyph centered in it. The background is cleared to
        /// the window color so the anti-aliased edge blends into the panel. The glyph's font is 40%
        /// of the diameter: 25.6 points for a 64-pixel circle. The caller owns the bitmap;
        /// ShowNotFound and the done screens dispose the previous image before assigning a new one.
        /// </summary>
        static Bitmap MakeCircle(int size, Color color, string glyph)
        {
            var bmp = new Bitmap(size, size);
            using (var g = Graphics.FromImage(bmp))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.Clear(UiTheme.Window);
                using (var b = new SolidBrush(color))
                    g.FillEllipse(b, 0, 0, size - 1, size - 1);
                using (var f = new Font("맑은 고딕", size * 0.40f, FontStyle.Bold))
                using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                    g.DrawString(glyph, f, Brushes.White, new RectangleF(0, -1, size, size), sf);
            }
            return bmp;
        }

        /// <summary>
        /// Draws a 28-pixel selection marker on the card surface color: a filled accent circle with
        /// a check when on, and a 2-pixel outline ring when off. UpdateCardVisual disposes the old
        /// bitmap when it swaps in a new one.
        /// </summary>
        static Bitmap MakeDot(bool on)
        {
            var bmp = new Bitmap(28, 28);
            using (var g = Graphics.FromImage(bmp))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.Clear(UiTheme.Surface);
                if (on)
                {
                    g.FillEllipse(new SolidBrush(UiTheme.Accent), 0, 0, 27, 27);
                    using (var f = new Font("맑은 고딕", 12f, FontStyle.Bold))
                    using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                        g.DrawString("✓", f, Brushes.White, new RectangleF(0, -1, 28, 28), sf);
                }
                else
                {
                    using (var pen = new Pen(UiTheme.BorderStrong, 2f))
                        g.DrawEllipse(pen, 1, 1, 25, 25);
                }
            }
            return bmp;
        }

        // ---------- 화면 만들기 ----------

        void BuildStartPanel()
        {
            // The start screen offers the simple flow through StartSearch and the technician path
            // through OpenAdvanced. _btnStart is kept so the hand guide can point at it.
            _pnlStart = NewStepPanel();
            Lbl(_pnlStart, "프린터 설치를 도와드릴게요", 18f, true, UiTheme.Text, 28, 42, 584, 42);
            Lbl(_pnlStart, "버튼 하나만 누르면 컴퓨터가 알아서 프린터를 찾아 설치합니다.\n중간에 어려운 질문은 하지 않습니다.",
                11.5f, false, UiTheme.TextSub, 28, 92, 584, 60);
            _btnStart = Btn(_pnlStart, "간편 설치 시작", 28, 188, 584, 72, 15f, "primary", (s, e) => StartSearch());
            Btn(_pnlStart, "상세 설정 열기  (기술자용)", 28, 276, 584, CardH, 10.5f, "secondary", (s, e) => OpenAdvanced());
            AddFooter(_pnlStart, false);
        }

        void BuildSearchingPanel()
        {
            _pnlSearching = NewStepPanel();
            Lbl(_pnlSearching, "프린터를 찾고 있습니다...", 17f, true, UiTheme.Text, 28, 88, 584, 40, ContentAlignment.MiddleCenter);
            // The bar is 360 pixels wide. StartSearch's progress handler sets _pnlSearchFill's
            // width in proportion to the addresses scanned.
            var bar = new Panel { Location = new Point(140, 156), Size = new Size(360, 14), BackColor = UiTheme.SurfaceAlt };
            _pnlSearching.Controls.Add(bar);
            _pnlSearchFill = new Panel { Location = new Point(0, 0), Size = new Size(0, 14), BackColor = UiTheme.Accent };
            bar.Controls.Add(_pnlSearchFill);
            _lblSearchInfo = Lbl(_pnlSearching, "잠시만 기다려 주세요", 11f, false, UiTheme.TextSub, 28, 186, 584, 28, ContentAlignment.MiddleCenter);
            // Cancelling the token is all this button does. StartSearch returns to the start
            // screen when the scan ends with OperationCanceledException.
            Btn(_pnlSearching, "그만두기", 250, 260, 140, 38, 10f, "quiet", (s, e) =>
            {
                if (_scanCts != null) _scanCts.Cancel();
            });
            AddFooter(_pnlSearching, true);
        }

        void BuildSelectPanel()
        {
            _pnlSelect = NewStepPanel();
            // Title and subtitle are empty here; StartSearch fills them with the number found and
            // the right subtitle.
            _lblSelTitle = Lbl(_pnlSelect, "", 16f, true, UiTheme.Text, 28, 22, 584, 34);
            _lblSelSub = Lbl(_pnlSelect, SelSubDefault, 11f, false, UiTheme.TextSub, 28, 60, 584, 26);
            // The card list scrolls by itself; RenderCards stacks cards at CardPitch intervals
            // inside it.
            _pnlCards = new Panel { Location = new Point(28, 98), Size = new Size(584, 214), BackColor = UiTheme.Window, AutoScroll = true };
            _pnlSelect.Controls.Add(_pnlCards);
            // The install handler awaits InstallSelectedAsync, which wraps the real work so the
            // busy flag is cleared even if the work throws.
            _btnInstall = Btn(_pnlSelect, "설치 시작", 28, 312, 584, 60, 13.5f, "primary", async (s, e) => await InstallSelectedAsync());
            _btnRescan = Btn(_pnlSelect, "다시 찾기", 28, 386, 140, 36, 10f, "quiet", (s, e) => StartSearch());
            // One button both selects and clears. UpdateInstallButton changes its caption to match
            // what ToggleAll will do next.
            _btnToggleAll = Btn(_pnlSelect, "모두 해제", 180, 386, 140, 36, 10f, "quiet", (s, e) => ToggleAll());
            _lblSelStatus = Lbl(_pnlSelect, "", 10f, false, UiTheme.TextSub, 332, 386, 280, 36, ContentAlignment.MiddleLeft);
            AddFooter(_pnlSelect, false);
        }

        void BuildNotFoundPanel()
        {
            _pnlNotFound = NewStepPanel();
            // Every text of the not-found screen is filled in by ShowNotFound; only the layout is
            // fixed here.
            _picNotFound = new PictureBox { Location = new Point(290, 20), Size = new Size(60, 60), BackColor = UiTheme.Window };
            _pnlNotFound.Controls.Add(_picNotFound);
            _lblNfTitle = Lbl(_pnlNotFound, "", 17f, true, UiTheme.Text, 28, 94, 584, 38, ContentAlignment.MiddleCenter);
            _lblNfSub = Lbl(_pnlNotFound, "", 11f, false, UiTheme.TextSub, 28, 136, 584, 26, ContentAlignment.MiddleCenter);
            _pnlNfBox = new Panel { Location = new Point(70, 182), Size = new Size(500, 116), BackColor = UiTheme.WarnSoft };
            _pnlNotFound.Controls.Add(_pnlNfBox);
            _lblNfBoxTitle = Lbl(_pnlNfBox, "", 10.5f, true, UiTheme.Warn, 20, 12, 460, 22);
            _lblNfBoxBody = Lbl(_pnlNfBox, "", 10.5f, false, UiTheme.Text, 20, 38, 460, 70);
            // The button runs whatever _nfAction holds at click time, read into a local first.
            // With null it does nothing.
            _btnNfAction = Btn(_pnlNotFound, "다시 찾기", 160, 324, 320, 56, 13f, "primary", (s, e) =>
            {
                var action = _nfAction;
                if (action != null) action();
            });
            _lblNfFooter = Lbl(_pnlNotFound, "그래도 안 되면 안내받은 번호로 연락해 주세요", 9.5f, false, UiTheme.TextFaint,
                28, 458, 584, 24, ContentAlignment.MiddleCenter);
        }

        void BuildDonePanel()
        {
            // One result panel serves the success, failure and not-ready outcomes.
            // ShowDoneSuccess, ShowDoneFail and ShowDoneNotReady fill it, and LayoutDone moves its
            // parts.
            _pnlDone = NewStepPanel();
            _picDone = new PictureBox { Location = new Point(288, 36), Size = new Size(64, 64), BackColor = UiTheme.Window };
            _pnlDone.Controls.Add(_picDone);
            _lblDoneTitle = Lbl(_pnlDone, "", 18f, true, UiTheme.Text, 28, 118, 584, 40, ContentAlignment.MiddleCenter);
            _lblDoneBody = Lbl(_pnlDone, "", 11f, false, UiTheme.TextSub, 28, 162, 584, 96, ContentAlignment.MiddleCenter);
            _btnDoneMain = Btn(_pnlDone, "", 160, 272, 320, 56, 13f, "primary", (s, e) =>
            {
                var action = _doneMainAction;
                if (action != null) action();
            });
            _btnDoneSub = Btn(_pnlDone, "닫기", 220, 342, 200, 40, 10.5f, "secondary", (s, e) => Close());
            _lblDoneNote = Lbl(_pnlDone, "", 10f, false, UiTheme.TextSub, 28, 396, 584, 24, ContentAlignment.MiddleCenter);
            // The e-mail question, box and send button overlap the main button's area, so
            // SetEmailRowVisible shows either the row or the main button, never both. The row
            // starts hidden.
            _lblDoneAsk = Lbl(_pnlDone, "준비되면 메일로 알려 드릴까요?  (적지 않으셔도 됩니다)", 10.5f, false, UiTheme.Text,
                28, 298, 584, 24, ContentAlignment.MiddleCenter);
            // MaxLength caps the address at 120 characters, before SubmitEmailAsync's own checks.
            _txtDoneEmail = new TextBox { Font = new Font("맑은 고딕", 11f), Location = new Point(110, 330), Size = new Size(290, 30), MaxLength = 120 };
            _pnlDone.Controls.Add(_txtDoneEmail);
            _btnDoneEmail = Btn(_pnlDone, "알려 주세요", 410, 328, 120, 34, 10.5f, "primary", async (s, e) => await SubmitEmailAsync());
            SetEmailRowVisible(false);
            AddFooter(_pnlDone, true);
        }

        void SetEmailRowVisible(bool on)
        {
            _lblDoneAsk.Visible = on;
            _txtDoneEmail.Visible = on;
            _btnDoneEmail.Visible = on;
            _btnDoneMain.Visible = !on;
        }

        /// <summary>
        /// Places the done screen's parts to fit the amount of body text. roomy moves everything 30
        /// pixels lower: body height 126, main button at 302, close at 372, note at 426. When
        /// emailRow is set, it then overrides these with fixed positions for the e-mail row,
        /// whatever roomy was.
        /// </summary>
        void LayoutDone(bool roomy, bool emailRow = false)
        {
            int extra = roomy ? 30 : 0;
            _lblDoneBody.Height = 96 + extra;
            _btnDoneMain.Top = 272 + extra;
            _btnDoneSub.Top = 342 + extra;
            _lblDoneNote.Top = 396 + extra;
            SetEmailRowVisible(emailRow);
            if (emailRow)
            {
                _lblDoneBody.Height = 126;
                _lblDoneAsk.Top = 296;
                _txtDoneEmail.Top = 326;
                _btnDoneEmail.Top = 324;
                _btnDoneSub.Top = 374;
                _lblDoneNote.Top = 422;
            }
        }

        // ---------- 흐름 ----------

        void ShowStart()
        {
            // The start screen gets a header without the step strip.
            BuildHeader(0);
            ShowOnly(_pnlStart);
        }

        /// <summary>
        /// Hides the wizard and its pointer instead of closing it, then opens MainForm. The wizard
        /// is closed once MainForm closes, so it stays alive in the background while the detailed
        /// window is in use.
        /// </summary>
        void OpenAdvanced()
        {
            _hand.Hide();
            Hide();
            var main = new MainForm();
            main.FormClosed += (s, e) => Close();
            main.Show();
        }

        /// <summary>
        /// Runs the whole search and ends on either the selection screen or the not-found screen.
        /// Networks from GetCandidateNetworkPrefixes are scanned one by one over hosts 1 to 254
        /// until one yields printers with a known manufacturer. Then USB printers are added,
        /// certain model strings are rewritten, serial and MAC are read over SNMP, and install
        /// history is looked up to set the initial ticks.
        /// </summary>
        async void StartSearch()
        {
            BuildHeader(1);
            _pnlSearchFill.Width = 0;
            _lblSearchInfo.Text = "잠시만 기다려 주세요";
            ShowOnly(_pnlSearching);
            _scanCts = new CancellationTokenSource();

            // Updates are marshalled with BeginInvoke because the event may come from another
            // thread; the catch covers BeginInvoke failing once the form's handle is gone. Fill
            // width is Current × 360 / Total in integer math, capped at 360, so 127 of 254 gives
            // 180 pixels.
            EventHandler<ScanProgressEventArgs> handler = (s, args) =>
            {
                try
                {
                    BeginInvoke(new Action(() =>
                    {
                        _pnlSearchFill.Width = args.Total > 0 ? Math.Min(360, args.Current * 360 / args.Total) : 0;
                        _lblSearchInfo.Text = "잠시만 기다려 주세요  ·  지금까지 " + args.FoundCount + "대 찾음";
                    }));
                }
                catch { }
            };
            _scanner.ScanProgress += handler;

            List<PrinterInfo> usable;
            try
            {
                var prefixes = NetworkHelper.GetCandidateNetworkPrefixes();
                usable = new List<PrinterInfo>();
                for (int i = 0; i < prefixes.Count; i++)
                {
                    // From the second network on, the bar restarts at zero and the text says
                    // another network is being searched.
                    if (i > 0)
                    {
                        _pnlSearchFill.Width = 0;
                        _lblSearchInfo.Text = "다른 네트워크에서 다시 찾는 중";
                    }
                    // usable is replaced, not extended, for each network, so only the first
                    // network that yields printers is kept. Printers whose manufacturer is missing
                    // or shown as unknown are dropped.
                    var found = await _scanner.ScanNetwork(prefixes[i], 1, 254, _scanCts.Token);
                    usable = found.Where(p => p.Manufacturer != null && p.Manufacturer != "알 수 없음").ToList();
                    if (usable.Count > 0)
                    {
                        if (i > 0)
                            Logger.Instance.Info("마법사: 첫 대역이 아닌 " + prefixes[i] + ".x 에서 프린터 발견 (" + (i + 1) + "번째 대역)");
                        break;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Stopping the search returns to the start screen. The earlier results, ticks and
                // history are left as they were.
                ShowStart();
                return;
            }
            catch (Exception ex)
            {
                // Any other scan failure shows the not-found screen, with a retry that starts a
                // fresh search.
                Logger.Instance.Error("마법사 검색 오류", ex);
                ShowNotFound("찾는 중 문제가 생겼습니다",
                    "컴퓨터가 네트워크에 연결되어 있는지 확인해 주세요",
                    "이렇게 해 보세요",
                    "1.  인터넷(랜선 또는 와이파이)이 연결되어 있는지 봐 주세요\n2.  그리고 아래 [다시 찾기] 를 눌러 주세요",
                    "다시 찾기", StartSearch);
                return;
            }
            finally
            {
                // Runs on every exit from the scan, so the handler does not outlive this search
                // and the stop button has no token left to cancel.
                _scanner.ScanProgress -= handler;
                _scanCts = null;
            }

            _lblSearchInfo.Text = "USB 로 연결된 프린터 확인 중";
            try
            {
                // USB detection runs on a worker thread. If it throws, the network results are
                // kept and only a warning is logged.
                var usb = await Task.Run(() => UsbPrinterDetector.Detect());
                usable.AddRange(usb.Where(p => p.Manufacturer != null && p.Manufacturer != "알 수 없음"));
            }
            catch (Exception ex)
            {
                Logger.Instance.Warning("마법사: USB 프린터 확인 실패 (네트워크 결과만 씀) — " + ex.Message);
            }

            // _autoSwitched is refilled on each search. A model containing either listed spelling,
            // ignoring case, is rewritten to the replacement model in both Model and SnmpModel.
            // Its IP is recorded so the card can say which model will be installed.
            _autoSwitched.Clear();
            foreach (var p in usable)
            {
                string model = p.Model ?? "";
                if (model.IndexOf("PX-M887F", StringComparison.OrdinalIgnoreCase) >= 0
                    || model.IndexOf("PX887F", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    p.Model = "WF-C5890";
                    p.SnmpModel = "WF-C5890";
                    _autoSwitched.Add(p.IP);
                    Logger.Instance.Info("마법사: PX-M887F → WF-C5890 자동 전환 (" + p.IP + ")");
                }
            }

            // One SnmpClient is reused for every network printer. The serial is read only when the
            // scan left it empty, and the MAC fingerprint is read for each one. Each read runs on
            // a worker thread with errors ignored, so an unresponsive printer just lacks that
            // field.
            var quietSnmp = new SnmpClient("public", 2000);
            foreach (var target in usable)
            {
                if (target.IsUsb) continue;
                if (string.IsNullOrEmpty(target.SerialNumber))
                {
                    try { target.SerialNumber = await Task.Run(() => quietSnmp.ReadSerialNumber(target.IP)); }
                    catch { }
                }
                try { target.MacAddress = await Task.Run(() => quietSnmp.ReadMacFingerprint(target.IP)); }
                catch { }
            }
            Logger.Instance.Info("마법사: " + usable.Count + "대 중 시리얼 확보 "
                + usable.Count(x => !string.IsNullOrEmpty(x.SerialNumber)) + "대, MAC 지문 확보 "
                + usable.Count(x => !string.IsNullOrEmpty(x.MacAddress)) + "대");

            // Selection state is reset only after scanning succeeded, so every new result starts
            // without earlier ticks, confirmations or history.
            _found = usable;
            _selected.Clear();
            _confirmedUnmanaged.Clear();
            _history.Clear();
            _historyKnown = true;
            // History is requested only when some printer has an identifier to send. _historyKnown
            // turns false when the client reports the lookup failed; IsUnmanaged then dims nothing
            // and every ready printer stays ticked.
            if (usable.Count > 0)
            {
                var query = BuildHistoryQuery(usable);
                if (query.Count > 0)
                {
                    _history = await _api.LookupInstallHistory(query);
                    _historyKnown = !_api.LastHistoryLookupFailed;
                }
            }
            // Every found printer gets an explicit entry in _selected, so later lookups by Key
            // find true or false rather than a missing key.
            foreach (var p in usable)
                _selected[p.Key] = DefaultSelected(p, GetHistory(p) != null, _historyKnown);
            // dimmed counts printers without a record before any is confirmed. It only picks the
            // subtitle and the log line.
            int dimmed = usable.Count(p => IsUnmanaged(p, GetHistory(p) != null, _historyKnown));
            Logger.Instance.Info("마법사: 설치 기록 " + (_historyKnown ? "조회됨" : "조회 못 함 — 예전처럼 다 골라 둠")
                + ", 기록 없어 흐리게 " + dimmed + "대 / " + usable.Count + "대");

            // The empty check comes after the reset, so a search that finds nothing still clears
            // the previous selection before the not-found screen appears.
            if (usable.Count == 0)
            {
                ShowNotFound("프린터를 찾지 못했습니다",
                    "전원이 꺼져 있거나 선(랜선·USB)이 빠져 있으면 찾지 못합니다",
                    "이렇게 해 보세요",
                    "1.  프린터 전원이 켜져 있는지 봐 주세요\n2.  프린터 뒤의 랜(인터넷)선 또는 USB 선이 양쪽 다 꽂혀 있는지 봐 주세요\n3.  그리고 아래 [다시 찾기] 를 눌러 주세요",
                    "다시 찾기", StartSearch);
                return;
            }

            // The buttons are re-enabled here because InstallSelectedCoreAsync disables them and
            // re-enables them only on its error paths.
            BuildHeader(2);
            _lblSelTitle.Text = "프린터를 " + usable.Count + "대 찾았습니다";
            _lblSelSub.Text = dimmed > 0 ? SelSubDimmed : SelSubDefault;
            _lblSelStatus.Text = "";
            _btnInstall.Enabled = true;
            _btnRescan.Enabled = true;
            RenderCards();
            ShowOnly(_pnlSelect);
        }

        /// <summary>
        /// Fills and shows the not-found screen with the given texts, button caption and action,
        /// under header step 1. The warning icon is redrawn each time, after the old one is
        /// disposed. buttonText also selects the pointer's bubble through GuideBubble.
        /// </summary>
        void ShowNotFound(string title, string sub, string boxTitle, string boxBody, string buttonText, Action action)
        {
            BuildHeader(1);
            if (_picNotFound.Image != null) _picNotFound.Image.Dispose();
            _picNotFound.Image = MakeCircle(60, UiTheme.Warn, "!");
            _lblNfTitle.Text = title;
            _lblNfSub.Text = sub;
            _lblNfBoxTitle.Text = boxTitle;
            _lblNfBoxBody.Text = boxBody;
            _btnNfAction.Text = buttonText;
            _nfAction = action;
            ShowOnly(_pnlNotFound);
        }

        // ---------- 프린터 카드 ----------

        void RenderCards()
        {
            // Disposes every existing card and clears _cards, then builds one card per printer in
            // _found order, CardPitch apart. The ToList copy lets controls be disposed while the
            // list is walked, since disposing removes them from the collection.
            foreach (Control c in _pnlCards.Controls.Cast<Control>().ToList())
                c.Dispose();
            _pnlCards.Controls.Clear();
            _cards.Clear();
            int y = 0;
            foreach (var p in _found)
            {
                _pnlCards.Controls.Add(BuildCard(p, y));
                y += CardPitch;
            }
            // UpdateInstallButton also re-aims the pointer, which needs _cards to be filled first.
            UpdateInstallButton();
        }

        /// <summary>
        /// Builds one clickable card. An outer panel's back color forms the border, and an inner
        /// panel is inset by the border width: 2 pixels when selected, 1 otherwise. So a selected
        /// 560 × 44 card has a 556 × 40 inner area. The parts are stored in _cards under the
        /// printer's Key, so ToggleCard and UpdateCardVisual can restyle the card without
        /// rebuilding.
        /// </summary>
        Panel BuildCard(PrinterInfo p, int y)
        {
            bool on = _selected.ContainsKey(p.Key) && _selected[p.Key];
            bool waiting = p.IsUsb && p.PortName == null;
            int cardW = 560;
            var outer = new Panel
            {
                Location = new Point(0, y), Size = new Size(cardW, CardH),
                BackColor = on ? UiTheme.Accent : UiTheme.BorderStrong, Tag = p.Key,
            };
            int border = on ? 2 : 1;
            var inner = new Panel
            {
                Location = new Point(border, border), Size = new Size(cardW - border * 2, CardH - border * 2),
                BackColor = UiTheme.Surface, Cursor = Cursors.Hand,
            };
            outer.Controls.Add(inner);
            var dot = new PictureBox
            {
                Image = MakeDot(on), Location = new Point(12, 7), Size = new Size(28, 28),
                BackColor = UiTheme.Surface, Cursor = Cursors.Hand,
            };
            inner.Controls.Add(dot);

            string name = FormatHelper.FormatPrinterName(p.Manufacturer, p.Model);
            // The name is grey both for a USB printer still waiting for a port and for an
            // unconfirmed printer without a record.
            bool dim = IsDimmed(p);
            var lblName = Lbl(inner, name, 11.5f, true, waiting || dim ? UiTheme.TextFaint : UiTheme.Text,
                50, 0, 278, 42, ContentAlignment.MiddleLeft);

            var hist = GetHistory(p);
            string info;
            // The right-hand text is chosen in this order: USB state, a matching install record,
            // no record (dimmed or confirmed), an automatic model switch, then type and IP. With a
            // record the text is bold and in the accent color.
            Color infoColor;
            if (p.IsUsb)
            {
                info = waiting ? "USB 연결  ·  준비 중" : p.DisplayType + "  ·  USB 연결";
                infoColor = waiting ? UiTheme.TextFaint : UiTheme.TextSub;
            }
            else if (hist != null)
            {
                info = "지난번 그대로  ·  " + p.IP;
                infoColor = UiTheme.Accent;
            }
            else if (IsUnmanaged(p, false, _historyKnown))
            {
                info = UnmanagedInfo(p, dim);
                infoColor = dim ? UiTheme.TextFaint : UiTheme.TextSub;
            }
            else if (_autoSwitched.Contains(p.IP))
            {
                info = "WF-C5890 으로 설치  ·  " + p.IP;
                infoColor = UiTheme.TextSub;
            }
            else
            {
                info = p.DisplayType + "  ·  " + p.IP;
                infoColor = UiTheme.TextSub;
            }
            var lblInfo = Lbl(inner, info, 9.5f, hist != null, infoColor, 330, 0, 216, 42, ContentAlignment.MiddleRight);

            _cards[p.Key] = new CardRefs { Outer = outer, Inner = inner, Dot = dot, Name = lblName, Info = lblInfo };
            // Every visible part of the card toggles it, because a click on a child control does
            // not reach the inner panel.
            EventHandler toggle = (s, e) => ToggleCard(p.Key);
            inner.Click += toggle;
            dot.Click += toggle;
            lblName.Click += toggle;
            lblInfo.Click += toggle;
            return outer;
        }

        /// <summary>
        /// Flips one printer's selection. A USB printer still waiting for a port cannot be
        /// selected; the status line tells the user to replug and search again. Selecting a dimmed
        /// printer first asks in UnmanagedPrinterDialog, with the pointer hidden. Declining leaves
        /// it unselected; accepting adds it to _confirmedUnmanaged and restyles its labels in
        /// place. Deselecting never asks.
        /// </summary>
        void ToggleCard(string key)
        {
            var p = _found.FirstOrDefault(x => x.Key == key);
            if (p != null && p.IsUsb && p.PortName == null)
            {
                _lblSelStatus.Text = "USB 선을 뽑았다 다시 꽂고 10초 뒤 [다시 찾기]를 눌러 주세요";
                return;
            }
            // A missing entry counts as unselected, so the first toggle selects.
            bool on = !_selected.ContainsKey(key) || !_selected[key];
            if (on && p != null && IsDimmed(p))
            {
                _hand.Hide();
                bool ok = UnmanagedPrinterDialog.Ask(this, FormatHelper.FormatPrinterName(p.Manufacturer, p.Model), p.IP);
                Logger.Instance.Info("마법사: 설치 기록 없는 프린터 " + p.IP + " — " + (ok ? "손님이 확인하고 고름" : "고르지 않음"));
                if (!ok)
                {
                    // The pointer was hidden for the dialog, so it is restored before returning
                    // without a change.
                    UpdateHand();
                    return;
                }
                _confirmedUnmanaged.Add(key);
                if (_cards.ContainsKey(key))
                {
                    _cards[key].Name.ForeColor = UiTheme.Text;
                    _cards[key].Info.ForeColor = UiTheme.TextSub;
                    _cards[key].Info.Text = UnmanagedInfo(p, false);
                }
            }
            _selected[key] = on;
            UpdateCardVisual(key);
            UpdateInstallButton();
        }

        /// <summary>
        /// Text for a printer without a record: one wording while it is still dimmed, another once
        /// the user has confirmed it, both ending in the IP.
        /// </summary>
        static string UnmanagedInfo(PrinterInfo p, bool dim)
        {
            return (dim ? "설치 기록 없음  ·  " : "기록 없음 · 확인함  ·  ") + p.IP;
        }

        /// <summary>
        /// Restyles an existing card to match its selection: border color, an inner inset of 2 or 1
        /// pixels, and a freshly drawn dot. The previous dot image is disposed after the new one is
        /// set. Unknown keys are ignored.
        /// </summary>
        void UpdateCardVisual(string key)
        {
            if (!_cards.ContainsKey(key)) return;
            var card = _cards[key];
            bool on = _selected.ContainsKey(key) && _selected[key];
            int border = on ? 2 : 1;
            card.Outer.BackColor = on ? UiTheme.Accent : UiTheme.BorderStrong;
            card.Inner.Bounds = new Rectangle(border, border, card.Outer.Width - border * 2, card.Outer.Height - border * 2);
            var old = card.Dot.Image;
            card.Dot.Image = MakeDot(on);
            if (old != null) old.Dispose();
        }

        /// <summary>
        /// If anything is selected, clears every selection. If nothing is, selects every printer
        /// except USB printers waiting for a port and still-dimmed ones, then asks the user to pick
        /// dimmed ones one at a time, so each goes through the confirmation in ToggleCard.
        /// </summary>
        void ToggleAll()
        {
            bool anyOn = _found.Any(p => _selected.ContainsKey(p.Key) && _selected[p.Key]);
            foreach (var p in _found)
            {
                // Waiting USB printers keep their current state in both directions.
                if (p.IsUsb && p.PortName == null) continue;
                if (!anyOn && IsDimmed(p)) continue;
                _selected[p.Key] = !anyOn;
                UpdateCardVisual(p.Key);
            }
            if (!anyOn && _found.Any(IsDimmed))
                _lblSelStatus.Text = "흐린 것은 하나씩 눌러 확인해 주세요";
            UpdateInstallButton();
        }

        /// <summary>
        /// Counts the selected printers among _found, puts the count on the install button and
        /// disables the button at zero. The toggle-all caption switches between clear-all and
        /// select-all to match ToggleAll's next action.
        /// </summary>
        void UpdateInstallButton()
        {
            int count = _found.Count(p => _selected.ContainsKey(p.Key) && _selected[p.Key]);
            _btnInstall.Text = count > 0 ? "선택한 " + count + "대 설치 시작" : "설치할 프린터를 선택해 주세요";
            _btnInstall.Enabled = count > 0;
            if (_btnToggleAll != null)
                _btnToggleAll.Text = count > 0 ? "모두 해제" : "모두 선택";
            UpdateHand();
        }

        // ---------- 설치 ----------

        async Task<List<ModelInfo>> GetModelsCached(string manufacturer)
        {
            if (_modelsCache.ContainsKey(manufacturer)) return _modelsCache[manufacturer];
            var models = await _api.GetModels(manufacturer);
            _modelsCache[manufacturer] = models ?? new List<ModelInfo>();
            return _modelsCache[manufacturer];
        }

        /// <summary>
        /// Marks the wizard busy during install preparation so the pointer is taken away; the
        /// finally clears the flag even if preparation throws.
        /// </summary>
        async Task InstallSelectedAsync()
        {
            _preparing = true;
            UpdateHand();
            try
            {
                await InstallSelectedCoreAsync();
            }
            finally
            {
                _preparing = false;
                UpdateHand();
            }
        }

        /// <summary>
        /// Turns the selected printers into install settings and starts the install window. It
        /// resolves each printer's model and options and checks that the server has a driver for
        /// each. Then it keeps at most one default printer, offers to clean up earlier installs of
        /// the same printers, and finally calls RunInstall.
        /// </summary>
        async Task InstallSelectedCoreAsync()
        {
            var selected = _found.Where(p => _selected.ContainsKey(p.Key) && _selected[p.Key]).ToList();
            if (selected.Count == 0) return;

            // Both buttons stay disabled until an error path below re-enables them or a new search
            // does.
            _btnInstall.Enabled = false;
            _btnRescan.Enabled = false;
            _lblSelStatus.Text = "설치를 준비하고 있습니다...";

            var configs = new List<PrinterConfig>();
            var histNames = new Dictionary<string, string>();
            try
            {
                foreach (var info in selected)
                {
                    string manufacturer = info.Manufacturer;
                    // The SNMP-reported model is preferred over the scan's Model for matching.
                    string matchModel = !string.IsNullOrEmpty(info.SnmpModel) ? info.SnmpModel : info.Model;
                    var hist = GetHistory(info);
                    // The printer name from the install record is kept per printer for the
                    // earlier-install search further down; it is empty when there is none.
                    histNames[info.Key] = hist != null && !string.IsNullOrEmpty(hist.PrinterName) ? hist.PrinterName : "";
                    string modelName = matchModel;
                    string typeStr = info.Type;
                    var models = await GetModelsCached(manufacturer);

                    // With a record, the recorded model wins over what the printer reports, and
                    // the catalog is used only to borrow its type. Without one, the best catalog
                    // match replaces the reported model. If none is found, the reported name is
                    // kept as is, and GetDriverInfo below may then not find a driver for it.
                    if (hist != null && !string.IsNullOrEmpty(hist.Model))
                    {
                        modelName = hist.Model;
                        int idx = ModelMatcher.FindBestIndex(models, modelName);
                        if (idx >= 0 && !string.IsNullOrEmpty(models[idx].Type))
                            typeStr = models[idx].Type;
                        Logger.Instance.Info("마법사: 지난번 그대로 — " + info.SerialNumber + " → " + modelName + " (" + info.DisplayAddress + ")");
                    }
                    else
                    {
                        int idx = ModelMatcher.FindBestIndex(models, matchModel);
                        if (idx >= 0)
                        {
                            modelName = models[idx].Name;
                            if (!string.IsNullOrEmpty(models[idx].Type))
                                typeStr = models[idx].Type;
                            Logger.Instance.Info("마법사 매칭: " + matchModel + " → " + modelName + " (" + info.DisplayAddress + ")");
                        }
                        else
                        {
                            Logger.Instance.Info("마법사 매칭 실패, 보고명 그대로: " + matchModel + " (" + info.DisplayAddress + ")");
                        }
                    }

                    var cfg = new PrinterConfig
                    {
                        IP = info.IP,
                        Manufacturer = manufacturer,
                        Model = modelName,
                        SerialNumber = info.SerialNumber,
                        ReportedModel = matchModel,
                        MacAddress = info.MacAddress,
                        Connection = info.Connection,
                        PortName = info.PortName,
                        UsbOrdinal = info.UsbOrdinal,
                    };
                    // Type defaults are applied first and USB defaults after them; values from an
                    // install record are applied last of all.
                    cfg.ApplyTypeDefaults(typeStr);
                    if (cfg.IsUsb) cfg.ApplyUsbDefaults();

                    // A record restores the earlier choices: color, black-and-white and fax
                    // variants, duplex, scanning and purpose printers. Duplex and scan program are
                    // overwritten only when the record has a value. The name is regenerated when
                    // the record says it was generated or has no name; otherwise the earlier name
                    // is reused.
                    if (hist != null)
                    {
                        cfg.InstallColor = hist.InstallColor;
                        cfg.InstallBW = hist.InstallBW;
                        cfg.InstallFax = hist.InstallFax;
                        if (!string.IsNullOrEmpty(hist.ColorDuplex)) cfg.ColorDuplex = hist.ColorDuplex;
                        if (!string.IsNullOrEmpty(hist.BwDuplex)) cfg.BWDuplex = hist.BwDuplex;
                        cfg.InstallScan = hist.InstallScan;
                        cfg.ScanAvailable = hist.InstallScan;
                        cfg.ScanType = hist.ScanType;
                        if (!string.IsNullOrEmpty(hist.ScanProgram)) cfg.ScanProgram = hist.ScanProgram;
                        cfg.PurposesFromHistory = PurposePrinter.ReuseFromHistory(cfg, hist);
                        if (cfg.PurposesFromHistory)
                            Logger.Instance.Info("마법사: 지난번처럼 " + string.Join("·", cfg.Purposes.Select(pp => pp.Suffix))
                                + " 프린터도 같이 깝니다 (" + info.DisplayAddress + ")");
                        cfg.PrinterName = hist.NameAuto || string.IsNullOrEmpty(hist.PrinterName)
                            ? cfg.GeneratePrinterName() : hist.PrinterName;
                    }
                    else
                    {
                        // Without a record the name is generated. For network printers, ScanPolicy
                        // decides whether scanning is offered and installed; USB printers keep the
                        // scan settings from their defaults.
                        cfg.PrinterName = cfg.GeneratePrinterName();
                        if (!cfg.IsUsb)
                        {
                            var scan = await ScanPolicy.DecideAsync(_api, manufacturer, modelName);
                            cfg.ScanAvailable = scan.Available;
                            cfg.InstallScan = scan.Available;
                            cfg.ScanType = scan.ScanType;
                            if (!string.IsNullOrEmpty(scan.ScanProgram)) cfg.ScanProgram = scan.ScanProgram;
                        }
                    }
                    configs.Add(cfg);
                }
            }
            catch (Exception ex)
            {
                // Any failure while building settings, including the model-list or scan-policy
                // requests, shows the server-connection screen. Its retry only returns to the
                // selection screen, keeping the current ticks.
                Logger.Instance.Error("마법사 설치 준비 오류", ex);
                _btnInstall.Enabled = true;
                _btnRescan.Enabled = true;
                _lblSelStatus.Text = "";
                ShowNotFound("서버와 연결되지 않았습니다",
                    "드라이버를 받아 올 서버에 접속하지 못했습니다",
                    "이렇게 해 보세요",
                    "1.  인터넷이 되는지 봐 주세요 (다른 홈페이지가 열리는지)\n2.  잠시 뒤 아래 [다시 시도] 를 눌러 주세요",
                    "다시 시도", () =>
                    {
                        BuildHeader(2);
                        ShowOnly(_pnlSelect);
                    });
                return;
            }

            var valid = new List<PrinterConfig>();
            var notRegistered = new List<PrinterConfig>();
            // Each printer's driver is looked up separately. A lookup that throws marks that
            // printer as not registered instead of stopping the others.
            foreach (var conf in configs)
            {
                try
                {
                    conf.DriverInfo = await _api.GetDriverInfo(conf.Manufacturer, conf.Model);
                    valid.Add(conf);
                }
                catch (Exception ex)
                {
                    Logger.Instance.Warning("마법사: 드라이버 미등록 [" + conf.Manufacturer + " " + conf.Model + "]: " + ex.Message);
                    notRegistered.Add(conf);
                }
            }
            _lblSelStatus.Text = "";

            // With no installable printer left, the screen lists the missing models and its button
            // goes back to the start.
            if (valid.Count == 0)
            {
                _btnInstall.Enabled = true;
                _btnRescan.Enabled = true;
                string list = string.Join("\n", notRegistered.Select(c => "  ·  " + c.Manufacturer + " " + c.Model));
                ShowNotFound("이 프린터는 아직 준비가 되어 있지 않습니다",
                    "드라이버가 서버에 등록되어 있지 않습니다",
                    "이 프린터입니다",
                    list + "\n안내받은 번호로 연락해 주시면 준비해 드리겠습니다",
                    "처음으로", ShowStart);
                return;
            }
            // Missing drivers for only some printers are reported in a message box, and the rest
            // are installed.
            if (notRegistered.Count > 0)
            {
                MessageBox.Show("아래 프린터는 아직 준비가 되어 있지 않아 이번에는 건너뜁니다.\n\n"
                    + string.Join("\n", notRegistered.Select(c => "  ·  " + c.Manufacturer + " " + c.Model))
                    + "\n\n나머지 " + valid.Count + "대를 설치합니다.\n준비가 필요하시면 안내받은 번호로 연락해 주세요.",
                    "일부 프린터 건너뜀", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }

            // Only the first config that asks to be the default printer keeps that setting; later
            // ones are set to "none". With three configs asking, the second and third are cleared
            // and logged.
            bool defaultTaken = false;
            foreach (var conf in valid)
            {
                if (string.IsNullOrEmpty(conf.DefaultPrinter) || conf.DefaultPrinter == "none") continue;
                if (!defaultTaken)
                {
                    defaultTaken = true;
                }
                else
                {
                    conf.DefaultPrinter = "none";
                    Logger.Instance.Info("마법사: 기본 프린터 중복 정리 (" + conf.DisplayAddress + " 해제)");
                }
            }

            // Looks among the printers already installed for earlier installs matching each config
            // or its recorded name, collecting each name once regardless of case. If any are
            // found, the user is asked, and the cleanup runs inside StaleCleanupDialog with
            // progress reported. Any error in this check is only logged, and the install goes
            // ahead.
            try
            {
                var pm = new PrinterManager();
                var installed = pm.ListInstalledPrinters();
                var stale = new List<PrinterManager.InstalledPrinterEntry>();
                foreach (var conf in valid)
                {
                    string histName;
                    histNames.TryGetValue(conf.Key, out histName);
                    foreach (var entry in PrinterManager.FindStaleEntriesFor(conf, histName, installed))
                    {
                        if (!stale.Any(x => x.Name.Equals(entry.Name, StringComparison.OrdinalIgnoreCase)))
                            stale.Add(entry);
                    }
                }
                if (stale.Count > 0)
                {
                    Logger.Instance.Info("기존 설치 정리 후보 " + stale.Count + "개: " + string.Join(", ", stale.Select(x => x.Name)));
                    if (!StaleCleanupDialog.AskCleanupAndRun(this, stale, progress => pm.CleanupStaleEntries(stale, progress)))
                        Logger.Instance.Info("기존 설치 정리: 사용자가 그대로 두기 선택");
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Warning("기존 설치 정리 확인 실패 (설치는 계속): " + ex.Message);
            }

            // _lastConfigs is stored before the install window opens; the result screens, the
            // retry and the e-mail request all read it.
            _lastConfigs = valid;
            RunInstall(valid);
        }

        /// <summary>
        /// Opens InstallProgressForm for the given settings as an owned window and disables the
        /// wizard until it closes, which also takes the pointer away. If the wizard was closed
        /// during the awaits of preparation, nothing is started. The failure screen's retry calls
        /// this again with the same settings.
        /// </summary>
        void RunInstall(List<PrinterConfig> configs)
        {
            if (IsDisposed || Disposing)
            {
                Logger.Instance.Info("설치 취소: 준비하는 동안 창이 닫혔습니다");
                return;
            }
            BuildHeader(3);
            _lastInstall = new InstallProgressForm(_api, configs, true);
            _lastInstall.FormClosed += (s, e) => OnInstallClosed();
            Enabled = false;
            _lastInstall.Show(this);
        }

        /// <summary>
        /// Re-enables the wizard and picks the result screen from the install window's failure
        /// count. 0 means success. A positive count equal to the number of printers without a
        /// registered driver means the not-ready screen. Anything else, including -1 when there is
        /// no install window, means the failure screen. Example: 1 of 3 failed for a missing driver
        /// gives not-ready; 2 failed with only 1 missing driver gives failure.
        /// </summary>
        void OnInstallClosed()
        {
            Enabled = true;
            BringToFront();
            int failed = _lastInstall != null ? _lastInstall.FailedCount : -1;
            int total = _lastConfigs != null ? _lastConfigs.Count : 0;
            if (failed == 0)
            {
                ShowDoneSuccess(total);
                return;
            }
            if (failed > 0 && NotReadyIps().Count == failed)
            {
                ShowDoneNotReady(total, failed);
                return;
            }
            ShowDoneFail(total, failed);
        }

        /// <summary>
        /// Addresses whose install failed because the driver is not registered, taken from the
        /// install window's errors; preview code can put its own set in place.
        /// </summary>
        HashSet<string> NotReadyIps()
        {
            if (_previewNotReadyIps != null) return _previewNotReadyIps;
            return new HashSet<string>(_lastInstall != null && _lastInstall.InstallErrors != null
                ? _lastInstall.InstallErrors.Where(x => x.NotRegistered && !string.IsNullOrEmpty(x.PrinterIp)).Select(x => x.PrinterIp)
                : Enumerable.Empty<string>());
        }

        // ---------- 결과 화면 ----------

        void ShowDoneNotReady(int total, int notReady)
        {
            // Shows the not-ready result with the e-mail row. The title depends on whether all or
            // only some printers are not ready. The body lists each printer's outcome and says
            // whether the driver request went out, as the install window's ModelRequestSent
            // reports. The e-mail box is emptied and enabled for a new address.
            BuildHeader(3);
            if (_picDone.Image != null) _picDone.Image.Dispose();
            _picDone.Image = MakeCircle(64, UiTheme.Warn, "!");
            _lblDoneTitle.Text = notReady >= total
                ? "아직 준비 중인 프린터입니다"
                : "프린터 " + total + "대 중 " + notReady + "대는 아직 준비 중입니다";
            bool requested = _previewNotReadyIps != null || (_lastInstall != null && _lastInstall.ModelRequestSent);
            LayoutDone(true, true);
            _lblDoneBody.Text = BuildResultLines() + "\n\n" + (requested
                ? "이 프린터의 드라이버를 추가해 달라는 요청을 저희에게 보냈습니다.\n준비되면 다시 설치하실 수 있습니다."
                : "드라이버 추가 요청을 보내지 못했습니다. 인터넷을 확인하고\n아래 [알려 주세요] 를 누르시거나, 안내받은 번호로 알려 주세요.");
            _txtDoneEmail.Text = "";
            _txtDoneEmail.Enabled = true;
            _btnDoneEmail.Enabled = true;
            _btnDoneSub.Text = "닫기";
            _lblDoneNote.Text = "";
            ShowOnly(_pnlDone);
        }

        async Task SubmitEmailAsync()
        {
            string email = (_txtDoneEmail.Text ?? "").Trim();
            int at = email.IndexOf('@');
            if (email.Length == 0 || at <= 0 || email.IndexOf('.', at) < 0 || email.Contains(" "))
            {
                _lblDoneNote.Text = "메일 주소를 다시 확인해 주세요  (예: name@naver.com)";
                _txtDoneEmail.Focus();
                return;
            }

            var ips = NotReadyIps();
            var targets = (_lastConfigs ?? new List<PrinterConfig>())
                .Where(c => ips.Contains(c.DisplayAddress))
                .GroupBy(c => c.Manufacturer + "|" + c.Model)
                .Select(g => g.First())
                .ToList();
            // With nothing to request, the click does nothing and the controls stay as they were.
            if (targets.Count == 0) return;

            _btnDoneEmail.Enabled = false;
            _txtDoneEmail.Enabled = false;
            _lblDoneNote.Text = "보내는 중...";

            bool saved = false;
            string serverMsg = null;
            // The address counts as saved once any request succeeds without being a duplicate, or
            // is a duplicate whose address was still stored. A null response is skipped silently;
            // otherwise the last failing server message is kept for display.
            foreach (var c in targets)
            {
                var res = await _api.SubmitModelRequest(c.Manufacturer, c.Model, email, InstallProgressForm.BuildModelRequestMemo(c));
                if (res == null) continue;
                if (res.Success && (!res.Duplicated || res.EmailSaved))
                {
                    saved = true;
                    continue;
                }
                serverMsg = res.Message;
            }
            // The awaits may outlast the window; once it is disposed nothing is touched.
            if (IsDisposed) return;

            // On success the controls stay disabled; on failure they are re-enabled for another
            // try.
            if (saved)
            {
                _lblDoneNote.Text = "메일 주소를 받았습니다. 준비되면 알려 드리겠습니다.";
            }
            else
            {
                _btnDoneEmail.Enabled = true;
                _txtDoneEmail.Enabled = true;
                _lblDoneNote.Text = !string.IsNullOrEmpty(serverMsg) ? serverMsg : "보내지 못했습니다. 인터넷 연결을 확인하고 다시 눌러 주세요.";
            }
        }

        /// <summary>
        /// Success screen under header step 4. With a single printer the body names it; otherwise
        /// it gives the count. If scan-program installs failed, the layout gets extra room and a
        /// note that printing works. The main button runs TryTestPrint.
        /// </summary>
        void ShowDoneSuccess(int total)
        {
            BuildHeader(4);
            if (_picDone.Image != null) _picDone.Image.Dispose();
            _picDone.Image = MakeCircle(64, UiTheme.Accent, "✓");
            _lblDoneTitle.Text = "설치가 끝났습니다";
            bool scanFailed = ScanFailedNames().Count > 0;
            LayoutDone(scanFailed, false);
            string head;
            if (total == 1 && _lastConfigs != null && _lastConfigs.Count == 1)
                head = _lastConfigs[0].PrinterName + " 프린터를 이제 쓸 수 있습니다.";
            else
                head = "프린터 " + total + "대를 설치했습니다.";
            _lblDoneBody.Text = head + "\n기본 설정: 단면 · 흑백 인쇄";
            if (scanFailed)
                _lblDoneBody.Text += "\n\n인쇄는 설치됐습니다. 스캔 프로그램만 설치하지 못했습니다. 연락 주시면 스캔을 따로 도와드리겠습니다.";
            _btnDoneMain.Text = "시험 인쇄 해 보기";
            _btnDoneMain.Enabled = true;
            _doneMainAction = TryTestPrint;
            _btnDoneSub.Text = "닫기";
            _lblDoneNote.Text = "";
            ShowOnly(_pnlDone);
        }

        /// <summary>
        /// Failure screen. A failed count below 0 (no install window) gives a generic line, a count
        /// at or above total gets the all-failed title, and anything else shows n of total. When a
        /// friendly reason is available, it replaces the contact text, the layout gets extra room
        /// and the note adds that the failure was reported. The main button retries RunInstall with
        /// the same settings.
        /// </summary>
        void ShowDoneFail(int total, int failed)
        {
            BuildHeader(3);
            if (_picDone.Image != null) _picDone.Image.Dispose();
            _picDone.Image = MakeCircle(64, UiTheme.Danger, "!");
            string lines;
            if (failed < 0)
            {
                _lblDoneTitle.Text = "설치를 마치지 못했습니다";
                lines = "설치 중에 문제가 생겼습니다.";
            }
            else if (failed >= total)
            {
                _lblDoneTitle.Text = "프린터를 설치하지 못했습니다";
                lines = BuildResultLines();
            }
            else
            {
                _lblDoneTitle.Text = "프린터 " + total + "대 중 " + failed + "대를 설치하지 못했습니다";
                lines = BuildResultLines();
            }
            string reason = BuildFailReason();
            LayoutDone(!string.IsNullOrEmpty(reason), false);
            _lblDoneBody.Text = lines + "\n\n" + (string.IsNullOrEmpty(reason)
                ? "실패 내용은 저희에게 자동으로 접수되었습니다.\n안내받은 번호로 연락 주시면 도와드리겠습니다."
                : reason);
            _btnDoneMain.Text = "다시 시도";
            _btnDoneMain.Enabled = true;
            _doneMainAction = () => RunInstall(_lastConfigs);
            _btnDoneSub.Text = "닫기";
            _lblDoneNote.Text = string.IsNullOrEmpty(reason) ? "" : "그래도 안 되면 연락 주세요. 실패 내용은 저희에게 자동으로 접수됐습니다.";
            ShowOnly(_pnlDone);
        }

        /// <summary>
        /// One line per config in _lastConfigs order, empty when there are none. Not-ready printers
        /// get their own wording. Others are marked done unless their DisplayAddress is among the
        /// failed IPs. Successful ones list the distinct trimmed suffixes of their extra purpose
        /// printers, so suffixes " A" and "A" appear once.
        /// </summary>
        string BuildResultLines()
        {
            if (_lastConfigs == null) return "";
            var failed = _previewFailedIps ?? new HashSet<string>(_lastInstall != null && _lastInstall.InstallErrors != null
                ? _lastInstall.InstallErrors.Where(x => !string.IsNullOrEmpty(x.PrinterIp)).Select(x => x.PrinterIp)
                : Enumerable.Empty<string>());
            var notReady = NotReadyIps();
            var lines = new List<string>();
            foreach (var c in _lastConfigs)
            {
                if (notReady.Contains(c.DisplayAddress))
                {
                    lines.Add("·  " + c.PrinterName + "  —  준비 중 (추가 요청함)");
                    continue;
                }
                bool ok = !failed.Contains(c.DisplayAddress);
                var extras = MainForm.PurposeRowsOf(c).Select(pp => pp.Suffix.Trim()).Distinct().ToList();
                string extra = ok && extras.Count > 0 ? "  (+ " + string.Join("·", extras) + ")" : "";
                lines.Add((ok ? "✓  " : "✗  ") + c.PrinterName + "  —  " + (ok ? "설치 완료" : "설치하지 못함") + extra);
            }
            return string.Join("\n", lines);
        }

        /// <summary>
        /// Names whose scan program could not be installed: the preview list first, then the
        /// install window's list, and empty when neither exists.
        /// </summary>
        List<string> ScanFailedNames()
        {
            if (_previewScanFailed != null) return _previewScanFailed;
            if (_lastInstall == null || _lastInstall.ScanFailed == null) return new List<string>();
            return _lastInstall.ScanFailed;
        }

        /// <summary>
        /// Returns the first preview reason, or else the first non-empty friendly message among the
        /// install errors. Empty means the generic contact text is shown.
        /// </summary>
        string BuildFailReason()
        {
            if (_previewReasons != null) return _previewReasons.Values.FirstOrDefault() ?? "";
            if (_lastInstall == null || _lastInstall.InstallErrors == null) return "";
            return _lastInstall.InstallErrors.Select(x => x.FriendlyMessage).FirstOrDefault(m => !string.IsNullOrEmpty(m)) ?? "";
        }

        /// <summary>
        /// Disables the button and prints test pages on a worker thread, through the install window
        /// captured in a local so the continuation uses the same window even if _lastInstall
        /// changes. An exception counts as -1 pages sent. The note then reports, in this order:
        /// every checked printer confirmed printing, pages sent to all targets, pages sent to some,
        /// or nothing sent. The button stays disabled afterwards.
        /// </summary>
        void TryTestPrint()
        {
            if (_lastInstall == null) return;
            _btnDoneMain.Enabled = false;
            _lblDoneNote.Text = "시험 인쇄를 보내고 프린터에서 나오는지 확인하는 중... (최대 1분)";
            var install = _lastInstall;
            Task.Run(() =>
            {
                try { return install.PrintTestPages(); }
                catch (Exception ex)
                {
                    Logger.Instance.Warning("마법사 시험 인쇄 오류: " + ex.Message);
                    return -1;
                }
            }).ContinueWith(t =>
            {
                // The continuation runs off the UI thread, so the label change goes through
                // BeginInvoke; the catch swallows failures such as the form being gone.
                try
                {
                    int sent = t.Result;
                    int total = install.TestPrintTargetCount;
                    BeginInvoke(new Action(() =>
                    {
                        if (sent > 0 && install.PrintCheckedCount > 0 && install.PrintConfirmedCount >= install.PrintCheckedCount)
                            _lblDoneNote.Text = "✓ 프린터에서 실제로 인쇄된 것을 확인했습니다.";
                        else if (sent > 0 && sent >= total)
                            _lblDoneNote.Text = "시험 인쇄를 보냈습니다. 프린터에서 종이가 나오는지 확인해 주세요.";
                        else if (sent > 0)
                            _lblDoneNote.Text = total + "대 중 " + sent + "대에 시험 인쇄를 보냈습니다. 종이가 나오는지 확인해 주세요.";
                        else
                            _lblDoneNote.Text = "시험 인쇄를 보내지 못했습니다. 프린터는 설치되었으니 문서를 열어 인쇄해 보세요.";
                    }));
                }
                catch { }
            });
        }

        // ---------- 화면 미리보기 ----------

        public static void RenderPreviews(string outDir)
        {
            // Draws every wizard screen and two dialogs and saves each as a PNG in outDir, without
            // running a search or an install. The form is shown far off screen and not in the
            // taskbar. Fields are set directly before calling the same Show* and Render* methods
            // the real flow uses.
            Directory.CreateDirectory(outDir);
            var w = new WizardForm();
            w.StartPosition = FormStartPosition.Manual;
            w.Location = new Point(-4000, -4000);
            w.ShowInTaskbar = false;
            w.Show();

            // The list covers network printers with and without a serial, and two USB printers:
            // one with a port and one still waiting for it.
            var samples = new List<PrinterInfo>
            {
                new PrinterInfo { IP = "192.168.0.25", Manufacturer = "EPSON", Model = "WF-C5890 Series", SnmpModel = "WF-C5890 Series", Type = "inkjet", Status = "온라인", SerialNumber = "X7A0012345" },
                new PrinterInfo { IP = "192.168.0.92", Manufacturer = "Samsung", Model = "X3220 Series", SnmpModel = "X3220 Series", Type = "laser_color", Status = "온라인", SerialNumber = "ZD5X002211" },
                new PrinterInfo { IP = "192.168.0.190", Manufacturer = "Minolta", Model = "MINOLTA bizhub C308", SnmpModel = "MINOLTA bizhub C308", Type = "laser_color", Status = "온라인", SerialNumber = "A61E011002345" },
                new PrinterInfo { IP = "192.168.0.90", Manufacturer = "EPSON", Model = "L1455 Series", SnmpModel = "L1455 Series", Type = "inkjet", Status = "온라인" },
                new PrinterInfo { IP = "192.168.0.124", Manufacturer = "HP", Model = "HP OfficeJet Pro 8710", SnmpModel = "HP OfficeJet Pro 8710", Type = "inkjet", Status = "온라인", SerialNumber = "CN78901234" },
                new PrinterInfo { Connection = "usb", PortName = "USB001", UsbOrdinal = 1, DeviceId = "USBPRINT\\BROTHER\\1", Manufacturer = "Brother", Model = "HL-L2360D series", SnmpModel = "HL-L2360D series", Type = "laser_bw", Status = "USB 연결" },
                new PrinterInfo { Connection = "usb", PortName = null, DeviceId = "USBPRINT\\SAMSUNG\\2", Manufacturer = "Samsung", Model = "M2020 Series", SnmpModel = "M2020 Series", Type = "laser_bw", Status = "준비 중" },
            };

            w.ShowStart();
            Shot(w, Path.Combine(outDir, "1_시작.png"));

            w.BuildHeader(1);
            w._pnlSearchFill.Width = 150;
            w._lblSearchInfo.Text = "잠시만 기다려 주세요  ·  지금까지 1대 찾음";
            w.ShowOnly(w._pnlSearching);
            Shot(w, Path.Combine(outDir, "2_찾는중.png"));

            w._found = samples;
            w._selected.Clear();
            // The initial ticks follow DefaultSelected with no history: everything except the
            // waiting USB printer. One network printer is then unticked by hand.
            foreach (var p in samples)
                w._selected[p.Key] = !p.IsUsb || p.PortName != null;
            w._selected["192.168.0.92"] = false;
            w._history.Clear();
            w._history["192.168.0.25"] = new InstallHistoryEntry
            {
                Model = "Epson WorkForce Pro WF-C5890", NameAuto = true,
                InstallColor = true, InstallBW = true, InstallFax = true, InstallScan = true, ScanType = "epson",
            };
            // With _historyKnown false, the plain selection screen with one record is shot before
            // the dimmed variant below.
            w._historyKnown = false;
            w.BuildHeader(2);
            w._lblSelTitle.Text = "프린터를 7대 찾았습니다";
            w._lblSelSub.Text = SelSubDefault;
            w.RenderCards();
            w.ShowOnly(w._pnlSelect);
            Shot(w, Path.Combine(outDir, "3_고르기.png"));
            w._pnlCards.AutoScrollPosition = new Point(0, w._pnlCards.DisplayRectangle.Height);
            Shot(w, Path.Combine(outDir, "3b_고르기_USB.png"));
            w._pnlCards.AutoScrollPosition = new Point(0, 0);

            // Second selection shot: history known, a second record added, and ticks from
            // DefaultSelected, so printers without a record are dimmed and unticked.
            w._historyKnown = true;
            w._confirmedUnmanaged.Clear();
            w._history["192.168.0.190"] = new InstallHistoryEntry { Model = "bizhub C308", NameAuto = true, InstallBW = true };
            w._selected.Clear();
            foreach (var p in samples)
                w._selected[p.Key] = DefaultSelected(p, w.GetHistory(p) != null, true);
            w._lblSelSub.Text = SelSubDimmed;
            w._lblSelStatus.Text = "";
            w.RenderCards();
            Shot(w, Path.Combine(outDir, "3c_고르기_기록없음흐리게.png"));

            // The confirmation dialog is shot before and after its check box is ticked; DoEvents
            // lets it repaint before the capture.
            using (var dlg = new UnmanagedPrinterDialog("Samsung X3220 Series", "192.168.0.92"))
            {
                dlg.StartPosition = FormStartPosition.Manual;
                dlg.Location = new Point(-4000, -4000);
                dlg.Show();
                ShotFull(dlg, Path.Combine(outDir, "3d_기록없음_확인창.png"));
                dlg.Confirm.Checked = true;
                Application.DoEvents();
                ShotFull(dlg, Path.Combine(outDir, "3e_기록없음_확인창_체크.png"));
                dlg.Close();
            }
            w._confirmedUnmanaged.Add("192.168.0.92");
            w._selected["192.168.0.92"] = true;
            w.RenderCards();
            Shot(w, Path.Combine(outDir, "3f_고르기_확인하고고름.png"));
            // Two ToggleAll calls: the first clears everything because something is selected, the
            // second selects all but waiting and still-dimmed printers.
            w.ToggleAll();
            w.ToggleAll();
            Shot(w, Path.Combine(outDir, "3g_모두선택_흐린것건너뜀.png"));

            // The changes are undone so the later screens start from the plain state.
            w._history.Remove("192.168.0.190");
            w._confirmedUnmanaged.Clear();
            w._lblSelStatus.Text = "";
            w._lblSelSub.Text = SelSubDefault;
            w._historyKnown = false;

            w.ShowNotFound("프린터를 찾지 못했습니다",
                "전원이 꺼져 있거나 선(랜선·USB)이 빠져 있으면 찾지 못합니다",
                "이렇게 해 보세요",
                "1.  프린터 전원이 켜져 있는지 봐 주세요\n2.  프린터 뒤의 랜(인터넷)선 또는 USB 선이 양쪽 다 꽂혀 있는지 봐 주세요\n3.  그리고 아래 [다시 찾기] 를 눌러 주세요",
                "다시 찾기", null);
            Shot(w, Path.Combine(outDir, "4_못찾음.png"));

            // Three configs built from the first entries of samples feed the result screens. With
            // _lastInstall null, failures, reasons and not-ready sets come from the _preview
            // fields.
            w._lastConfigs = samples.Take(3).Select(p =>
            {
                var c = new PrinterConfig { IP = p.IP, Manufacturer = p.Manufacturer, Model = p.Model };
                c.PrinterName = c.GeneratePrinterName();
                return c;
            }).ToList();
            w._lastInstall = null;
            w.ShowDoneSuccess(3);
            Shot(w, Path.Combine(outDir, "5_완료.png"));

            // Failure with one failed printer and a reason, then failure with one failed and one
            // not-ready printer.
            w._previewFailedIps = new HashSet<string> { "192.168.0.92" };
            w._previewReasons = new Dictionary<string, string>
            {
                { "192.168.0.92", "프린터를 연결할 통로(포트)를 만들지 못했습니다. 이 PC 의 인쇄 스풀러(인쇄 대기열)가 멈춰 있습니다. PC 를 다시 시작한 뒤 한 번 더 설치해 주세요." },
            };
            w.ShowDoneFail(3, 1);
            Shot(w, Path.Combine(outDir, "6_실패.png"));

            w._previewNotReadyIps = new HashSet<string> { "192.168.0.190" };
            w.ShowDoneFail(3, 2);
            Shot(w, Path.Combine(outDir, "6b_실패와준비중.png"));

            w._previewFailedIps = null;
            w._previewReasons = null;
            w._previewNotReadyIps = new HashSet<string> { "192.168.0.92" };
            w.ShowDoneNotReady(3, 1);
            Shot(w, Path.Combine(outDir, "6c_준비중_3대중1대.png"));

            // A one-printer not-ready screen with a filled e-mail box and the confirmation note,
            // then success again with the full list.
            var allConfigs = w._lastConfigs;
            w._lastConfigs = allConfigs.Take(1).ToList();
            w._previewNotReadyIps = new HashSet<string> { allConfigs[0].IP };
            w.ShowDoneNotReady(1, 1);
            w._txtDoneEmail.Text = "guest@mail.example";
            w._lblDoneNote.Text = "메일 주소를 받았습니다. 준비되면 알려 드리겠습니다.";
            Shot(w, Path.Combine(outDir, "6d_준비중_1대.png"));

            w._lastConfigs = allConfigs;
            w._previewNotReadyIps = null;
            w.ShowDoneSuccess(3);
            Shot(w, Path.Combine(outDir, "6e_준비중다음_완료.png"));

            // All three failed, then one failed, each with a different reason. The dictionary key
            // is not used by BuildFailReason.
            w._previewFailedIps = new HashSet<string>(allConfigs.Select(c => c.DisplayAddress));
            w._previewReasons = new Dictionary<string, string>
            {
                { "x", "이 PC 의 C 드라이브 공간이 모자라 드라이버 파일을 저장하지 못했습니다. 필요 없는 파일을 지운 뒤 다시 설치해 주세요." },
            };
            w.ShowDoneFail(3, 3);
            Shot(w, Path.Combine(outDir, "6f_실패_쉬운말_3대.png"));

            w._previewFailedIps = new HashSet<string> { allConfigs[1].DisplayAddress };
            w._previewReasons = new Dictionary<string, string>
            {
                { "x", "Windows 에 프린터를 등록하지 못했습니다. PC 를 다시 시작한 뒤 다시 설치해 주세요." },
            };
            w.ShowDoneFail(3, 1);
            Shot(w, Path.Combine(outDir, "6g_실패_프린터등록.png"));

            w._previewFailedIps = null;
            w._previewReasons = null;
            // Success where only the scan program failed, which gets the roomy layout and the
            // extra note.
            w._previewScanFailed = new List<string> { allConfigs[0].PrinterName };
            w.ShowDoneSuccess(3);
            Shot(w, Path.Combine(outDir, "5b_완료_스캔만실패.png"));
            w._previewScanFailed = null;

            w.Close();
            w.Dispose();

            // StaleCleanupDialog is shot in its question state, then once for each progressShots
            // row after switching it to progress.
            var staleSamples = new List<PrinterManager.InstalledPrinterEntry>
            {
                new PrinterManager.InstalledPrinterEntry { Name = "HP OfficeJet Pro 9010_35", Reason = "같은 주소의 예전 설치" },
                new PrinterManager.InstalledPrinterEntry { Name = "2층 프린터", Reason = "지난번에 쓰던 이름" },
            };
            using (var dlg = new StaleCleanupDialog(staleSamples))
            {
                dlg.StartPosition = FormStartPosition.Manual;
                dlg.Location = new Point(-4000, -4000);
                dlg.ShowInTaskbar = false;
                dlg.Show();
                ShotFull(dlg, Path.Combine(outDir, "7_정리확인.png"));
                dlg.Close();
            }

            // Each row holds current, total, heading, item name and file name, unpacked by index
            // below.
            var progressShots = new[]
            {
                new object[] { 3, 14, "예전 설치를 정리하고 있습니다", "A3컬러 bizhub C250i", "8_정리중_짧은이름.png" },
                new object[] { 7, 14, "예전 설치를 정리하고 있습니다", "KONICA MINOLTA bizhub C250i PCL SP (192.168.0.250) UPD", "9_정리중_긴이름.png" },
                new object[] { 2, 6, "쓰지 않는 드라이버를 정리하고 있습니다", "KONICA MINOLTA C360i Series PCL SP", "10_드라이버정리중.png" },
            };
            foreach (var shot in progressShots)
            {
                using (var dlg = new StaleCleanupDialog(staleSamples))
                {
                    dlg.StartPosition = FormStartPosition.Manual;
                    dlg.Location = new Point(-4000, -4000);
                    dlg.ShowInTaskbar = false;
                    dlg.Show();
                    dlg.SwitchToProgress((int)shot[1]);
                    dlg.Report((int)shot[0], (int)shot[1], (string)shot[2], (string)shot[3]);
                    Application.DoEvents();
                    ShotFull(dlg, Path.Combine(outDir, (string)shot[4]));
                    dlg.Close();
                }
            }
            Console.WriteLine("uipreview saved: " + outDir);
        }

        /// <summary>
        /// Measures where the hand guide lands on four screens at one font scale, and optionally
        /// saves pictures. HandGuide.FontScaleForTest is set for the run and restored in finally.
        /// Six printers are loaded and all ticked; fonts and bounds are scaled like a DPI change
        /// when scale is not 1. The screens measured are start, selection with all ticked,
        /// selection with none ticked, and not-found.
        /// </summary>
        internal static List<HandLayoutResult> MeasureHandLayouts(float scale, string picDir)
        {
            var results = new List<HandLayoutResult>();
            float oldScale = HandGuide.FontScaleForTest;
            HandGuide.FontScaleForTest = scale;
            try
            {
                using (var w = new WizardForm())
                {
                    w.StartPosition = FormStartPosition.Manual;
                    w.Location = new Point(-4000, -4000);
                    w.ShowInTaskbar = false;
                    w.Show();
                    w._found = new List<PrinterInfo>
                    {
                        new PrinterInfo { IP = "192.168.0.120", Manufacturer = "EPSON", Model = "WF-C5290 Series", Type = "inkjet", Status = "온라인" },
                        new PrinterInfo { IP = "192.168.0.121", Manufacturer = "EPSON", Model = "L15150 Series", Type = "inkjet", Status = "온라인" },
                        new PrinterInfo { IP = "192.168.0.124", Manufacturer = "HP", Model = "HP OfficeJet Pro 8710", Type = "inkjet", Status = "온라인" },
                        new PrinterInfo { IP = "192.168.0.130", Manufacturer = "EPSON", Model = "WF-C5790 Series", Type = "inkjet", Status = "온라인" },
                        new PrinterInfo { IP = "192.168.0.131", Manufacturer = "EPSON", Model = "L6190 Series", Type = "inkjet", Status = "온라인" },
                        new PrinterInfo { IP = "192.168.0.92", Manufacturer = "Samsung", Model = "X3220 Series", Type = "laser_color", Status = "온라인" },
                    };
                    w._selected.Clear();
                    foreach (var p in w._found) w._selected[p.Key] = true;
                    w._history.Clear();
                    w.RenderCards();
                    if (Math.Abs(scale - 1f) > 0.001f) ScaleLikeDpi(w, scale);

                    w.ShowStart();
                    results.Add(w.MeasureHandNow("1_시작", scale, picDir));

                    w.BuildHeader(2);
                    w._lblSelTitle.Text = "프린터를 6대 찾았습니다";
                    w.ShowOnly(w._pnlSelect);
                    results.Add(w.MeasureHandNow("3_고르기_6대", scale, picDir));

                    // Every card starts ticked, so one toggle each leaves nothing selected and the
                    // pointer moves to the first card; deselecting does not open the no-record
                    // dialog.
                    foreach (var p in w._found) w.ToggleCard(p.Key);
                    results.Add(w.MeasureHandNow("3b_고르기_안고름", scale, picDir));

                    w.ShowNotFound("프린터를 찾지 못했습니다",
                        "전원이 꺼져 있거나 선이 빠져 있으면 찾지 못합니다",
                        "이렇게 해 보세요",
                        "1.  프린터 전원이 켜져 있는지 봐 주세요\n2.  선이 꽂혀 있는지 봐 주세요\n3.  그리고 아래 [다시 찾기] 를 눌러 주세요",
                        "다시 찾기", null);
                    results.Add(w.MeasureHandNow("4_못찾음", scale, picDir));
                    w.Close();
                }
            }
            finally
            {
                HandGuide.FontScaleForTest = oldScale;
            }
            return results;
        }

        /// <summary>
        /// Scales a form and all its descendants by s. The controls are gathered first, and every
        /// font is read before any is changed. A font that is not set is inherited from the parent,
        /// so changing a parent first would make the child's font read as already scaled and scale
        /// it twice. Form.Scale then scales positions and sizes.
        /// </summary>
        static void ScaleLikeDpi(Form f, float s)
        {
            var all = new List<Control>();
            var stack = new Stack<Control>();
            stack.Push(f);
            while (stack.Count > 0)
            {
                var c = stack.Pop();
                all.Add(c);
                foreach (Control child in c.Controls) stack.Push(child);
            }
            var fonts = all.Select(x => x.Font).ToList();
            for (int i = 0; i < all.Count; i++)
                all[i].Font = new Font(fonts[i].FontFamily, fonts[i].SizeInPoints * s, fonts[i].Style, GraphicsUnit.Point);
            f.Scale(new SizeF(s, s));
        }

        HandLayoutResult MeasureHandNow(string screen, float scale, string picDir)
        {
            // Lets pending layout and paint messages run before measuring the guide's current
            // target and bubble.
            Application.DoEvents();
            return MeasureHandFor(this, _hand.Target, _hand.Bubble, screen, scale, picDir);
        }

        /// <summary>
        /// Repeats HandGuide's placement steps for target and bubble in screen coordinates and
        /// reports the result. Avoid and button rectangles come back relative to the client area
        /// and are shifted by its screen origin. Lift is how far the hand rose above its natural
        /// point, and MovedRight how far it shifted right. The overlap counts and the summed
        /// overlap area score collisions. With no target, the result is returned empty and marked
        /// as inside.
        /// </summary>
        internal static HandLayoutResult MeasureHandFor(Form f, Control target, string bubble, string screen, float scale, string picDir)
        {
            var r = new HandLayoutResult { Screen = screen, Scale = scale, BubbleInside = true };
            if (target == null) return r;
            r.TargetText = target is Button ? target.Text : target.GetType().Name;
            r.BubbleText = bubble;

            Rectangle client = f.RectangleToScreen(f.ClientRectangle);
            Rectangle targetRect = target.Parent.RectangleToScreen(target.Bounds);
            var buttonsLocal = new List<Rectangle>();
            var avoidLocal = HandGuide.CollectAvoidRects(f, target, buttonsLocal);
            Func<Rectangle, Rectangle> toScreen = x => new Rectangle(x.X + client.X, x.Y + client.Y, x.Width, x.Height);
            var avoid = avoidLocal.Select(toScreen).ToList();
            var buttons = buttonsLocal.Select(toScreen).ToList();
            Rectangle textLocal = HandGuide.TargetTextRect(f, target);
            Rectangle textRect = textLocal.IsEmpty ? Rectangle.Empty : toScreen(textLocal);
            Size bubbleSize = HandGuide.MeasureBubble(bubble);
            Point natural = HandGuide.HandPointFor(targetRect);
            Point hand = HandGuide.ChooseHand(targetRect, client, bubbleSize, textRect, avoid, buttons);
            HandGuide.BubbleSide side;
            Rectangle br = HandGuide.PlaceBubble(hand, bubbleSize, client, targetRect, avoid, out side);
            Rectangle ink = HandGuide.HandInkBox(hand);

            r.Bubble = new Rectangle(br.X - client.X, br.Y - client.Y, br.Width, br.Height);
            r.Side = side;
            r.Lift = natural.Y - hand.Y;
            r.MovedRight = hand.X - natural.X;
            r.BubbleOnButtons = buttons.Count(b => b.IntersectsWith(br));
            r.HandOnButtons = buttons.Count(b => b.IntersectsWith(ink));
            foreach (var a in avoid)
            {
                var overlap = Rectangle.Intersect(a, br);
                if (overlap.Width > 0 && overlap.Height > 0)
                    r.BubbleOnText += (long)overlap.Width * overlap.Height;
            }
            // True only when the whole bubble lies within the client area.
            r.BubbleInside = client.Contains(br);

            // When picDir is given, the window is drawn and the composed hand frame is pasted at
            // its screen position minus the window origin. The file name carries the scale in
            // percent, for example 125 for 1.25.
            if (picDir != null)
            {
                Directory.CreateDirectory(picDir);
                using (var bmp = new Bitmap(f.Width, f.Height))
                {
                    DrawWindow(f, bmp, false);
                    Point at;
                    using (var frame = HandGuide.ComposeFrame(targetRect, hand, client, bubble, 0.44, avoid, out at))
                    using (var g = Graphics.FromImage(bmp))
                        g.DrawImage(frame, at.X - f.Left, at.Y - f.Top);
                    bmp.Save(Path.Combine(picDir, screen + "_" + (int)Math.Round(scale * 100f) + ".png"), ImageFormat.Png);
                }
            }
            return r;
        }

        /// <summary>
        /// Prints the measurements at 100, 125 and 150 percent, then those for MainForm's scan and
        /// install guide steps at 100 percent, saving pictures in outDir.
        /// </summary>
        public static void RenderHandPreviews(string outDir)
        {
            foreach (float scale in new[] { 1f, 1.25f, 1.5f })
                foreach (var r in MeasureHandLayouts(scale, outDir))
                    Console.WriteLine(r);

            using (var main = new MainForm())
            {
                main.StartPosition = FormStartPosition.Manual;
                main.Location = new Point(-4000, -4000);
                main.ShowInTaskbar = false;
                main.Show();
                Application.DoEvents();
                foreach (var step in new[] { MainForm.GuideStep.Scan, MainForm.GuideStep.Install })
                    Console.WriteLine(MeasureHandFor(main, main.GuideButtonFor(step), MainForm.GuideBubbleFor(step),
                        "상세설정_" + step, 1f, outDir));
                main.Close();
            }
            Console.WriteLine("handpreview saved: " + outDir);
        }

        // Mono 의 DrawToBitmap 은 자식 컨트롤을 그리지 않고 창 위치로 잘라 빈 그림이 된다 —
        // 거기서는 컨트롤마다 제 자리에 배경과 내용을 그려 붙인다.
        static readonly bool OnMono = Type.GetType("Mono.Runtime") != null;

        /// <summary>
        /// Outside Mono, DrawToBitmap captures the form. Under Mono the tree is painted by hand.
        /// With clientOnly, the client area is drawn at the bitmap's origin; otherwise it is offset
        /// by the client's position within the window, so it lines up with a full-window bitmap.
        /// </summary>
        static void DrawWindow(Form f, Bitmap bmp, bool clientOnly)
        {
            if (!OnMono) { f.DrawToBitmap(bmp, new Rectangle(Point.Empty, bmp.Size)); return; }
            Point client = f.PointToScreen(Point.Empty);
            Point at = clientOnly ? Point.Empty : new Point(client.X - f.Left, client.Y - f.Top);
            using (var g = Graphics.FromImage(bmp))
                PaintTree(f, g, at, new Rectangle(at, f.ClientSize));
        }

        /// <summary>
        /// Paints one control and its visible descendants onto g. The protected OnPaintBackground
        /// and OnPaint are called through reflection, with the graphics clipped to the control's
        /// visible area and moved to its position. The graphics state is restored before the
        /// children are painted. Each child's clip is intersected with its parent's, so nothing
        /// outside the parent is drawn.
        /// </summary>
        static void PaintTree(Control c, Graphics g, Point at, Rectangle clip)
        {
            var state = g.Save();
            g.SetClip(clip);
            g.TranslateTransform(at.X, at.Y);
            var e = new PaintEventArgs(g, new Rectangle(Point.Empty, c.ClientSize));
            foreach (var m in new[] { "OnPaintBackground", "OnPaint" })
                typeof(Control).GetMethod(m, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(c, new object[] { e });
            g.Restore(state);
            // 뒤에 있는 것부터 (Controls[0] 이 맨 앞)
            foreach (Control ch in c.Controls.Cast<Control>().Where(x => x.Visible).Reverse())
            {
                var r = new Rectangle(at.X + ch.Left, at.Y + ch.Top, ch.Width, ch.Height);
                PaintTree(ch, g, r.Location, Rectangle.Intersect(clip, r));
            }
        }

        /// <summary>
        /// Saves the client area only; ShotFull below saves the whole window, frame included, and
        /// is used for dialogs.
        /// </summary>
        static void Shot(Form f, string path)
        {
            Application.DoEvents();
            using (var bmp = new Bitmap(f.ClientSize.Width, f.ClientSize.Height))
            {
                DrawWindow(f, bmp, true);
                bmp.Save(path, ImageFormat.Png);
            }
            Console.WriteLine("saved: " + path);
        }

        static void ShotFull(Form f, string path)
        {
            Application.DoEvents();
            using (var bmp = new Bitmap(f.Width, f.Height))
            {
                DrawWindow(f, bmp, false);
                bmp.Save(path, ImageFormat.Png);
            }
            Console.WriteLine("saved: " + path);
        }

        /// <summary>
        /// Names of the four header steps; BuildHeader's activeStep is a 1-based position in this
        /// array.
        /// </summary>
        private static readonly string[] Steps = { "찾기", "프린터 고르기", "설치", "완료" };

        /// <summary>
        /// Handles to one card's parts, kept in _cards so a selection change can restyle a card
        /// without rebuilding the list.
        /// </summary>
        private class CardRefs
        {
            public Panel Outer;
            public Panel Inner;
            public PictureBox Dot;
            public Label Name;
            public Label Info;
        }

        /// <summary>
        /// One measurement from MeasureHandFor. ToString gives the line RenderHandPreviews prints,
        /// with the scale as a whole percent.
        /// </summary>
        internal sealed class HandLayoutResult
        {
            public string Screen;
            public float Scale;
            public string TargetText;
            public string BubbleText;
            public Rectangle Bubble;
            public HandGuide.BubbleSide Side;
            public int Lift;
            public int MovedRight;
            public int BubbleOnButtons;
            public int HandOnButtons;
            public long BubbleOnText;
            public bool BubbleInside;

            public override string ToString()
            {
                return Screen + " " + (int)Math.Round(Scale * 100f) + "% → " + (TargetText ?? "(손 없음)")
                    + " 「" + BubbleText + "」 말풍선 " + Side + " " + Bubble
                    + " · 손 올림 " + Lift
                    + " · 손 오른쪽으로 " + MovedRight
                    + " · 말풍선이 덮은 단추 " + BubbleOnButtons
                    + " · 손이 덮은 단추 " + HandOnButtons
                    + " · 덮은 글 " + BubbleOnText
                    + " · 창 안 " + (BubbleInside ? "예" : "아니오");
            }
        }

        /// <summary>
        /// Where the pointer may go, as chosen by PickGuideTarget. UpdateHand maps each value to a
        /// control; None gives a null target and a null bubble.
        /// </summary>
        internal enum GuideTarget
        {
            None = 0,
            StartButton = 1,
            FirstCard = 2,
            InstallButton = 3,
            ActionButton = 4,
        }
    }
}
