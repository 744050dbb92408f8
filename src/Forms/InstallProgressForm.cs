/*
 * Shows and drives a printer-driver installation run for a list of printer configs, then reports
 * how it went. On load the form starts the DriverInstaller on a thread-pool task, and the
 * installer's ProgressChanged and Stalled events are marshaled back to the UI thread to update the
 * overall bar, the ten step labels and the colored log. When the install returns, the form sends
 * install logs and shows result dialogs unless in quiet mode. It also reports real failures and
 * unsupported models to the server, and can print test pages and check by SNMP page counts that
 * they came out. Separately, promo images download on a background thread and rotate on a timer,
 * and a shared lock plus the _promoClosing flag keep that thread, the timer and form closing from
 * racing over the image list.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Windows.Forms;
using PrinterAutoInstaller.Api;
using PrinterAutoInstaller.Installer;
using PrinterAutoInstaller.Models;
using PrinterAutoInstaller.Utils;

namespace PrinterAutoInstaller.Forms
{
    public partial class InstallProgressForm : Form
    {
        /// <summary>
        /// Shared by the installer, error reports, model requests, install logs and promo
        /// downloads.
        /// </summary>
        private readonly DrvApiClient _apiClient;
        /// <summary>
        /// The install targets in order; PrinterIndex in progress events indexes into this list.
        /// </summary>
        private readonly List<PrinterConfig> _configs;
        private readonly DriverInstaller _installer;
        /// <summary>
        /// True from the start of Load until its finally block; together with _isCompleted it
        /// decides whether closing asks for confirmation.
        /// </summary>
        private bool _isRunning = false;
        /// <summary>
        /// Set as soon as InstallPrinters returns, so closing during the result dialogs or test
        /// printing no longer asks.
        /// </summary>
        private bool _isCompleted = false;
        /// <summary>
        /// Index of the promo image on screen; advanced only by the timer callback.
        /// </summary>
        private int _currentPromoIndex = 0;
        /// <summary>
        /// Created only when more than one promo image loaded; stopped and disposed under
        /// _promoLock when the form closes.
        /// </summary>
        private System.Threading.Timer _promoTimer;

        // 설치를 UI 스레드에서 직접 돌린다 (테스트용)
        internal static bool TestRunOnUiThread;

        // 설치 완료 후 크게 보여 줄 "실패한 대수" (성공 0건도 0으로 남겨 구분한다 — -1은 아직 안 끝난 것)
        public int FailedCount { get; private set; } = -1;
        // 전체 대상 수
        public int TotalCount { get { return _configs.Count; } }

        // 설치 중 난 오류 목록
        public List<InstallErrorInfo> InstallErrors { get { return _installer.Errors; } }

        // 스캔 프로그램만 설치하지 못한 프린터 목록
        public List<string> ScanFailed { get { return _installer.ScanFailed; } }

        // 지원하지 않는 모델의 설치 시도 → 제조사·모델을 모델 요청으로 등록 (신모델 대응)
        public bool ModelRequestSent { get; private set; }

        // 실패 창의 해결 방법 — "대처 한 줄"이 아니라 왜 실패했는지 + 그래서 어떻게 하면 되는지를 쓴다.
        // 같은 이유로 실패한 것끼리 한 줄로 묶는다.
        internal static string BuildFailAdvice(IEnumerable<InstallErrorInfo> errors)
        {
            // Groups by the friendly message, or by the generic advice for the failed step when
            // that message is empty, so failures with the same explanation share one entry.
            var groups = errors.GroupBy(x => string.IsNullOrEmpty(x.FriendlyMessage)
                ? FailureAdvice.For(x.Step, null) : x.FriendlyMessage).ToList();
            var sb = new System.Text.StringBuilder();
            foreach (var g in groups)
            {
                // One bullet per group listing distinct trimmed "manufacturer model" names; e.g.
                // two failures of "A B" and one of "A C" with the same message give "A B, A C",
                // then the message indented on the next line and a blank line.
                sb.Append("  ·  ").Append(string.Join(", ", g.Select(x => (x.Manufacturer + " " + x.Model).Trim()).Distinct()))
                  .Append("\n");
                sb.Append("     ").Append(g.Key).Append("\n\n");
            }
            // Appended once after all groups, so even an empty error list returns this closing
            // line.
            sb.Append("그래도 안 되면 연락 주세요. 실패 내용은 저희에게 자동으로 접수됐습니다.");
            return sb.ToString();
        }

        // 홍보 이미지
        private List<Image> _promoImages = new List<Image>();
        /// <summary>
        /// Guards _promoImages, _promoTimer and the closing flag across the download thread, the
        /// timer thread and FormClosing.
        /// </summary>
        private readonly object _promoLock = new object();
        /// <summary>
        /// volatile so the download loop can check it without the lock for its early exit.
        /// </summary>
        private volatile bool _promoClosing = false;
        /// <summary>
        /// Last printer index seen in a progress event; starting at -1 makes the very first event
        /// reset the step list.
        /// </summary>
        private int _lastPrinterIndex = -1;

        // 배치(설치창 없이) 모드 — 설치 완료 후 창을 닫고 옛 동작(요약 알림 → 시험 인쇄)을 이어간다.
        private readonly bool _quietFinish;

        /// <summary>
        /// With quietFinish the result dialogs are skipped and the form closes itself once
        /// everything is sent.
        /// </summary>
        public InstallProgressForm(DrvApiClient apiClient, List<PrinterConfig> configs, bool quietFinish = false)
        {
            // Must run before ApplyV2Theme, which shifts the controls created here.
            InitializeComponent();
            _apiClient = apiClient;
            _configs = configs;
            _quietFinish = quietFinish;
            // Each form owns its own installer; the handlers are attached here, before Load starts
            // the install, so no early event is missed.
            _installer = new DriverInstaller(apiClient);
            _installer.ProgressChanged += Installer_ProgressChanged;
            _installer.Stalled += Installer_Stalled;
            // DriverInstaller(설치 도구·스캔 도구)가 띄우던 알림창을 이 설치창 위에 띄운다.
            _installer.ShowInfoOnUi = (text, caption) =>
            {
                // Without a live handle there is nothing to Invoke onto, so the dialog is shown
                // without an owner.
                if (this.IsDisposed || !this.IsHandleCreated) { MessageBox.Show(text, caption, MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                // Invoke blocks the calling thread until the user dismisses the dialog, and
                // passing this as owner keeps the dialog above the progress window.
                this.Invoke(new Action(() => MessageBox.Show(this, text, caption, MessageBoxButtons.OK, MessageBoxIcon.Information)));
            };

            ApplyV2Theme();
        }

        // 오래 걸린다는 알림 — 멈춘 게 아니라 조용히 돌아가는 단계임을 화면에 보여 준다.
        private void Installer_Stalled(object sender, DriverInstaller.StallEventArgs e)
        {
            // Stall events arriving before the handle exists or after disposal are dropped.
            if (this.IsDisposed || !this.IsHandleCreated) return;
            try
            {
                // Always queued to the UI thread whatever thread raised it; the empty catch
                // absorbs a handle that disappears between the check and the call.
                this.BeginInvoke(new Action(() =>
                {
                    string msg = string.Format(
                        "「{0}」 단계가 오래 걸리고 있습니다 ({1}분째). ",
                        e.StepName, e.Minutes)
                        + "PC 에 따라 더 걸릴 수 있으니 창을 닫지 말고 조금만 더 기다려 주세요.";
                    // A blank line sets the warning apart from the timestamped step lines.
                    AppendLog("", null);
                    AppendLog("  ⏳ " + msg, UiTheme.ConsoleWarn);
                    // The next progress event overwrites this label, so the waiting message lasts
                    // only while the step stays silent.
                    lblOverallInfo.Text = "「" + e.StepName + "」 진행 중 — 오래 걸리고 있습니다. 조금만 더 기다려 주세요";
                }));
            }
            catch { }
        }

        // 진행창 위에 테마 상단바(타이틀)를 붙인다.
        private void ApplyV2Theme()
        {
            // 상단 띠가 내용을 가리지 않도록 모든 컨트롤을 내리고 창을 키운다.
            foreach (Control c in this.Controls) c.Top += 80;
            // Grows by the same 80 as the shift, so the bottom buttons keep their margin; the
            // designer's 556 becomes 636.
            this.ClientSize = new Size(this.ClientSize.Width, this.ClientSize.Height + 80);
            // The band is added after the loop, so it is the one control that is not pushed down.
            var band = UiTheme.CreateHeaderBand("프린터 드라이버 설치 진행 중", 3);
            this.Controls.Add(band);
        }

        /// <summary>
        /// async void event handler: it runs on the UI thread and resumes there after each await,
        /// so control updates after the awaits need no Invoke.
        /// </summary>
        private async void InstallProgressForm_Load(object sender, EventArgs e)
        {
            _isRunning = true;

            // FailedCount is still -1 here and stays so until the installer returns.
            lblOverallInfo.Text = $"프린터 0 / {_configs.Count} 설치 준비 중...";
            AppendLog("=== 프린터 드라이버 설치 시작 ===");
            AppendLog($"설치 대상: {_configs.Count}대");

            // 홍보 이미지는 설치를 기다리지 않고 따로 받는다 — 이미지가 크면 여기서 수 초 걸린다.
            System.Threading.Tasks.Task.Run(() => LoadPromoImagesBackground());

            // Lists every target, and notes when its extra purpose queues were taken from a
            // previous install's history.
            foreach (var cfg in _configs)
            {
                AppendLog($"  - {cfg.IP}: {cfg.Manufacturer} {cfg.Model}");
                if (cfg.PurposesFromHistory && cfg.Purposes != null && cfg.Purposes.Count > 0)
                    AppendLog("    지난번처럼 " + string.Join("·", cfg.Purposes.Select(p => p.Suffix)) + " 프린터도 같이 깝니다");
            }
            AppendLog("");

            try
            {
                // Normally the install runs on the thread pool so the window stays responsive and
                // progress arrives through BeginInvoke; with the test flag it is awaited directly
                // on the UI thread.
                int failCount = TestRunOnUiThread
                    ? await _installer.InstallPrinters(_configs)
                    : await System.Threading.Tasks.Task.Run(() => _installer.InstallPrinters(_configs));
                // Counts every printer that did not install, including unsupported models, which
                // are shown apart below.
                FailedCount = failCount;

                // 설치 로그를 서버에 전송 (백그라운드)
                _ = SendInstallLogs(failCount);

                // Set before any dialog so closing from here on skips the confirmation; the
                // install logs started just above are sent concurrently and not awaited.
                _isCompleted = true;
                // Set to 100 outright instead of relying on the last progress event to reach it.
                pbOverall.Value = 100;

                if (failCount == 0)
                {
                    AppendLog("");
                    AppendLog("=== 모든 프린터 설치가 완료되었습니다 ===");
                    lblOverallInfo.Text = $"프린터 {_configs.Count} / {_configs.Count} - 모두 완료!";

                    if (!_quietFinish)
                    {
                        // 설치 완료 알림 + 테스트 페이지 (MessageBox)
                        int multiPlanned = _configs.Sum(c => MainForm.CountPurposeQueues(c));
                        // Also names printers whose scan program failed, and states how many
                        // purpose queues are left out of test printing.
                        var result = MessageBox.Show(
                            "모든 프린터 드라이버 설치가 완료되었습니다.\n\n" +
                            (ScanFailed.Count > 0 ? string.Join(", ", ScanFailed) + " — 인쇄는 설치됐습니다. 스캔 프로그램만 설치하지 못했습니다. 연락 주시면 스캔을 따로 도와드리겠습니다.\n\n" : "") +
                            "설치된 프린터로 테스트 페이지를 출력하시겠습니까?" +
                            (multiPlanned > 0
                                ? "\n\n(용도별 프린터 " + multiPlanned + "대에는 보내지 않습니다 — " +
                                  "넣어 둔 종이가 달라서입니다. 그 용지를 넣고 문서를 한 장씩 뽑아 확인해 주세요.)"
                                : ""),
                            "설치 완료 - 테스트 페이지",
                            MessageBoxButtons.YesNo, MessageBoxIcon.Question);

                        if (result == DialogResult.Yes)
                        {
                            lblOverallInfo.Text = "시험 인쇄를 보내는 중입니다...";
                            // Test printing can wait up to a minute on SNMP page counts, so it
                            // runs off the UI thread; its log lines reach the box through
                            // AppendLog's own marshaling.
                            await System.Threading.Tasks.Task.Run(() => PrintTestPages());
                            lblOverallInfo.Text = $"프린터 {_configs.Count} / {_configs.Count} - 모두 완료!";
                        }

                        var branchResult = MessageBox.Show(
                            "프린터 폴더를 열겠습니까?",
                            "설치 완료",
                            MessageBoxButtons.YesNo, MessageBoxIcon.Question);

                        if (branchResult == DialogResult.Yes)
                        {
                            PrinterManager.OpenPrintersFolder();
                        }
                    }
                }
                else
                {
                    // failCount includes unsupported models, so successCount counts only printers
                    // that really installed.
                    int successCount = _configs.Count - failCount;
                    // 지원하지 않는 모델(모델 요청 등록)은 "실패"가 아니라 "준비 중 안내"로 따로 보여 준다.
                    var realFails = _installer.Errors.Where(x => !x.NotRegistered).ToList();
                    // The two lists split the installer's errors on NotRegistered, so each error
                    // lands in exactly one of them.
                    var notRegistered = _installer.Errors.Where(x => x.NotRegistered).ToList();

                    AppendLog("");
                    // The heading is forced to the warning color here, instead of the heading
                    // color AppendLog picks for lines starting with "===".
                    AppendLog($"=== 설치 완료 (성공: {successCount}대, 실패: {realFails.Count}대, 준비 중인 모델: {notRegistered.Count}대) ===", UiTheme.ConsoleWarn);

                    // 진행창 맨 위 요약 줄 — "실패"라는 말을 쓰지 않는다.
                    lblOverallInfo.Text = realFails.Count > 0
                        ? $"프린터 {_configs.Count}대 중 {failCount}대 설치 못 함"
                        : $"프린터 {_configs.Count}대 중 {notRegistered.Count}대는 준비 중인 모델";

                    if (!_quietFinish)
                    {
                        // Only unsupported models: an information box instead of the failure
                        // warning.
                        if (realFails.Count == 0)
                        {
                            // 전부 "준비 중인 모델"이다 — 실패 창을 띄우지 않는다.
                            MessageBox.Show(
                                "아래 프린터는 아직 드라이버가 준비되지 않은 모델이라 설치하지 못했습니다.\n\n" +
                                string.Join("\n", notRegistered.Select(x => "  ·  " + x.Manufacturer + " " + x.Model)) +
                                "\n\n드라이버를 추가해 달라는 요청을 저희에게 보냈습니다.\n" +
                                "준비되면 다시 설치하실 수 있습니다.",
                                "준비 중인 모델", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                        else
                        {
                            // Real failures get grouped advice from BuildFailAdvice, followed by
                            // scan-only failures and the count of unsupported models.
                            MessageBox.Show(
                                $"프린터 {_configs.Count}대 중 {realFails.Count}대 설치에 실패했습니다.\n\n" + BuildFailAdvice(realFails) +
                                (ScanFailed.Count > 0
                                    ? "\n\n" + string.Join(", ", ScanFailed) + " — 인쇄는 설치됐습니다. 스캔 프로그램만 설치하지 못했습니다. 연락 주시면 스캔을 따로 도와드리겠습니다."
                                    : "") +
                                (notRegistered.Count > 0
                                    ? $"\n\n그 밖에 {notRegistered.Count}대는 아직 드라이버가 준비되지 않은 모델이라\n추가 요청을 보냈습니다."
                                    : ""),
                                "설치 완료 (일부 실패)",
                                MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        }
                    }

                    // 설치 실패한 프린터 모델의 오류 내용을 저희(최고 관리자)에게 보낸다 — "오류 내용"만.
                    if (realFails.Count > 0)
                        await SendErrorReport(realFails);   // 드라이버 준비 중인 모델은 오류가 아니므로 제외

                    // 드라이버 없는 모델은 제조사·모델을 뽑아 모델 요청으로 보낸다 — 신모델 대응
                    if (notRegistered.Count > 0)
                        await SendModelRequests(notRegistered);
                }

                // 배치(설치창 없이)에서 시작된 설치면, 전부 끝난 뒤 창을 닫는다.
                if (_quietFinish)
                    this.Close();
            }
            catch (Exception ex)
            {
                // Any exception from the install or from the reporting awaits lands here; it is
                // logged and written to the log box, with no dialog.
                AppendLog($"\n[오류] 설치 중 오류 발생: {ex.Message}");
                Logger.Instance.Error("설치 중 오류", ex);
                // Quiet runs close even after an error, so the batch flow that opened the form can
                // continue.
                if (_quietFinish)
                    this.Close();
            }
            finally
            {
                // Runs on every path, so Close becomes usable and the background button is
                // disabled even after an error.
                _isRunning = false;
                btnClose.Enabled = true;
                btnBackground.Enabled = false; // 실행 완료 시 비활성화
            }
        }

        /// <summary>
        /// Raised on the installer's thread in normal runs; the update is queued to the UI thread,
        /// or applied directly when already on it, as in the test path.
        /// </summary>
        private void Installer_ProgressChanged(object sender, InstallProgressEventArgs e)
        {
            // Events before the handle exists or after disposal are dropped, since BeginInvoke
            // would fail.
            if (this.IsDisposed || !this.IsHandleCreated) return;
            if (this.InvokeRequired)
            {
                try
                {
                    // Disposal is checked again when the queued update runs, because the form can
                    // close between queueing and running.
                    this.BeginInvoke(new Action(() =>
                    {
                        if (!this.IsDisposed) UpdateProgress(e);
                    }));
                }
                catch (InvalidOperationException)
                {
                }
                return;
            }
            UpdateProgress(e);
        }

        private void UpdateProgress(InstallProgressEventArgs e)
        {
            // CurrentStep -1 marks an error event: it is only logged in red and changes no bars or
            // step labels.
            if (e.CurrentStep == -1)
            {
                AppendLog("[오류] " + e.Detail, UiTheme.ConsoleError);
                return;
            }

            // 새 프린터 시작 시 단계 진행 화면을 초기화한다.
            if (e.PrinterIndex != _lastPrinterIndex)
            {
                // A change of printer index clears the ticks left from the previous printer before
                // this event is drawn.
                _lastPrinterIndex = e.PrinterIndex;
                ResetSteps();
            }

            // 전체 진행률 업데이트
            int overallProgress = 0;
            // Each printer gets an equal share of 100 and each of its ten steps a tenth of that
            // share; e.g. 3 printers, index 1, step 4 gives 33.3 + 13.3 = 46.6, truncated to 46.
            if (e.TotalPrinters > 0 && e.CurrentStep >= 0)
            {
                float printerWeight = 100.0f / e.TotalPrinters;
                float stepWeight = printerWeight / 10.0f;
                overallProgress = (int)((e.PrinterIndex * printerWeight) + (e.CurrentStep * stepWeight));
            }
            // Clamped because ProgressBar.Value throws outside its 0 to 100 range.
            overallProgress = Math.Max(0, Math.Min(overallProgress, 100));
            pbOverall.Value = overallProgress;

            string printerName = "";
            // The name stays empty when the index falls outside the config list.
            if (e.PrinterIndex >= 0 && e.PrinterIndex < _configs.Count)
            {
                printerName = _configs[e.PrinterIndex].PrinterName;
            }

            lblOverallInfo.Text = $"프린터 {e.PrinterIndex + 1} / {e.TotalPrinters} : {printerName}";
            lblCurrentWorkTitle.Text = $"현재 작업: {_configs[e.PrinterIndex].IP} - {printerName}";

            // 현재 단계 표시
            if (e.CurrentStep >= 0 && e.CurrentStep < 10)
            {
                // 이전 단계들을 완료로 표시
                for (int i = 0; i < e.CurrentStep; i++)
                {
                    // Every step below the current one turns green and its marker, empty or in
                    // progress, becomes a tick; redoing this on each event also completes steps
                    // the installer skipped.
                    lblSteps[i].ForeColor = UiTheme.Ok;
                    lblSteps[i].Text = lblSteps[i].Text.Replace("○", "✓").Replace("⟳", "✓");
                }

                // 현재 단계
                lblSteps[e.CurrentStep].ForeColor = UiTheme.Accent;
                // The current step is bold; ResetSteps puts the regular font back on the next
                // printer.
                lblSteps[e.CurrentStep].Font = new Font("맑은 고딕", 9f, FontStyle.Bold);
                string text = lblSteps[e.CurrentStep].Text;
                // Only an untouched marker becomes the in-progress symbol, so a repeated event for
                // the same step leaves the text as it is.
                if (text.Contains("○")) text = text.Replace("○", "⟳");
                lblSteps[e.CurrentStep].Text = text;

                // Step progress is clamped to 0..100 for the same reason as the overall bar.
                pbStep.Value = Math.Max(0, Math.Min(e.StepProgress, 100));
            }

            // 로그 추가 (색상 변경)
            Color? logColor = e.IsWarning ? UiTheme.ConsoleWarn : (Color?)null;
            // Warning events get the warning color; others fall back to AppendLog's default.
            AppendLog($"[{e.Timestamp:HH:mm:ss}] {e.Detail}", logColor);
        }

        /// <summary>
        /// Callable from any thread: off-thread calls requeue themselves onto the UI thread, so
        /// lines from one thread keep their order.
        /// </summary>
        private void AppendLog(string message, Color? color = null)
        {
            // Calls after the form or log box is disposed are ignored.
            if (this.IsDisposed || txtLog == null || txtLog.IsDisposed) return;

            if (this.InvokeRequired)
            {
                this.BeginInvoke(new Action(() => AppendLog(message, color)));
                return;
            }

            // Moving an empty selection to the end first makes SelectionColor apply only to the
            // text appended next.
            txtLog.SelectionStart = txtLog.TextLength;
            txtLog.SelectionLength = 0;
            // Without an explicit color, lines starting with "===" after leading spaces get the
            // heading color and others the normal console color.
            txtLog.SelectionColor = color ?? (message.TrimStart().StartsWith("===") ? UiTheme.ConsoleHead : UiTheme.ConsoleText);
            txtLog.AppendText(message + "\n");
            // Keeps the newest line in view.
            txtLog.ScrollToCaret();
        }

        private void ResetSteps()
        {
            // Must match the designer's step list, because the label text is rebuilt from this
            // copy.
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
                lblSteps[i].Text = $"  ○  {stepNames[i]}";
                lblSteps[i].ForeColor = UiTheme.TextFaint;
                lblSteps[i].Font = new Font("맑은 고딕", 9f);
            }

            // The step bar restarts at 0 for each new printer.
            pbStep.Value = 0;
        }

        // 설치 실패한 프린터 모델의 오류 내용을 저희(최고 관리자)에게 보낸다.
        // 프린터 모델과 오류 내용만 보낸다.
        private async System.Threading.Tasks.Task SendErrorReport(List<InstallErrorInfo> errors)
        {
            try
            {
                // Any failure of the send is logged and noted in the log box only; the install
                // result and the dialogs already shown are unaffected.
                await _apiClient.SendErrorLog(errors);
                AppendLog("오류 내용을 서비스 담당자에게 보냈습니다 (프린터 모델과 오류 내용만).", UiTheme.ConsoleOk);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("오류 보고 전송 실패", ex);
                AppendLog("오류 내용을 보내지 못했습니다. 설치 결과에는 영향이 없습니다.", UiTheme.ConsoleWarn);
            }
        }

        // 드라이버가 준비되지 않은 모델 → 제조사·모델을 모델 요청으로 등록 (신모델 대응)
        private async System.Threading.Tasks.Task SendModelRequests(List<InstallErrorInfo> notRegistered)
        {
            bool anyOk = false;
            // 같은 모델을 여러 대 깔았어도 한 번만 요청한다.
            var one = notRegistered.GroupBy(x => x.Manufacturer + "|" + x.Model);
            // The key joins manufacturer and model with "|", so several printers of one model
            // produce one request.
            foreach (var g in one)
            {
                var first = g.First();
                // The memo is built from the first printer of each model; its address is matched
                // against DisplayAddress, so USB entries are found as well.
                var cfg = FindConfigByAddress(_configs, first.PrinterIp);
                var resp = await _apiClient.SubmitModelRequest(
                    first.Manufacturer, first.Model, "", BuildModelRequestMemo(cfg));
                // A null response or Success false counts as not sent; ModelRequestSent ends true
                // if at least one request succeeded.
                if (resp != null && resp.Success) anyOk = true;
            }
            ModelRequestSent = anyOk;
            if (anyOk) AppendLog("준비 중인 모델의 드라이버 추가 요청을 보냈습니다.", UiTheme.ConsoleOk);
            else AppendLog("드라이버 추가 요청을 보내지 못했습니다. 안내받은 번호로 알려 주세요.", UiTheme.ConsoleWarn);
        }

        // 드라이버를 못 찾은 모델의 모델 요청 본문 — 제조사·모델명만으로는 상담원이 무슨
        // 드라이버인지 알 길이 없다. 프린터가 장치 정보에 적어 둔 이름·IP·연결 방식·시리얼과 프로그램
        // 버전을 덧붙인다. 서버의 본문 한계(500자)를 넘지 않도록 자른다.
        public static string BuildModelRequestMemo(PrinterConfig cfg)
        {
            // Stays empty if reading the assembly version fails, leaving just "프로그램 v" in the
            // memo.
            string version = "";
            try {
                var v = typeof(InstallProgressForm).Assembly.GetName().Version;
                version = v.Major + "." + v.Minor + "." + v.Build;
            } catch { }

            // With a null config the memo holds only this first part and the version part.
            var parts = new List<string> { "[설치 프로그램] 드라이버 없는 모델로 설치 시도" };
            if (cfg != null) {
                if (!string.IsNullOrEmpty(cfg.ReportedModel)) parts.Add("프린터가 말한 이름: " + cfg.ReportedModel);
                if (!string.IsNullOrEmpty(cfg.IP)) parts.Add("프린터 IP: " + cfg.IP);
                // USB entries record the port name, or a placeholder when it is null.
                if (cfg.IsUsb) parts.Add("연결: USB (" + (cfg.PortName ?? "포트 없음") + ")");
                if (!string.IsNullOrEmpty(cfg.SerialNumber)) parts.Add("시리얼: " + cfg.SerialNumber);
            }
            parts.Add("프로그램 v" + version);

            string memo = string.Join(" | ", parts);
            // Cut to 500 characters; e.g. a 530-character memo keeps its first 500, which may
            // split the last part.
            return memo.Length <= 500 ? memo : memo.Substring(0, 500);
        }

        private async System.Threading.Tasks.Task SendInstallLogs(int failCount)
        {
            // Sent one printer at a time in config order, each awaited before the next.
            for (int i = 0; i < _configs.Count; i++)
            {
                var config = _configs[i];
                // A printer counts as installed when no error carries its DisplayAddress, so
                // unsupported models are logged as failures too.
                bool success = !_installer.Errors.Any(err => err.PrinterIp == config.DisplayAddress);
                // Each send failure is swallowed so the remaining printers are still logged.
                try
                {
                    // Printers without driver info are logged with the type "unknown".
                    string driverType = config.DriverInfo?.DriverType ?? "unknown";
                    // 오류 내용은 관리자 서버가 아니라 최고 관리자 서버로 보낸다(SendErrorReport).
                    await _apiClient.SendInstallLog(config, driverType, success);
                }
                catch { }
            }
        }

        // 설치 오류(InstallErrorInfo.PrinterIp)가 구성(PrinterConfig)의 어느 항목에 해당하는지 찾는다.
        // PrinterIp는 IP 또는 USB:포트명일 수 있으므로(DisplayAddress) 그대로 비교한다.
        internal static PrinterConfig FindConfigByAddress(List<PrinterConfig> configs, string address)
        {
            // A null list or an empty address returns null without searching.
            if (configs == null || string.IsNullOrEmpty(address)) return null;
            // First match wins; null entries are skipped and null is returned when nothing
            // matches.
            return configs.FirstOrDefault(c => c != null && c.DisplayAddress == address);
        }

        // SNMP 인쇄 매수 확인 대상 — 프린터(IP)별 한 번. USB처럼 IP가 없으면 제외한다(빈 문자열을 넣으면 SNMP 질의가 실패해 0으로 처리됨).
        internal static List<string> PageCountTargets(List<PrinterConfig> configs)
        {
            // A null list gives an empty target list rather than throwing.
            if (configs == null) return new List<string>();
            // Distinct after filtering: e.g. three configs at one IP plus a USB config yield a
            // single target.
            return configs.Select(c => c.IP).Where(ip => !string.IsNullOrEmpty(ip)).Distinct().ToList();
        }

        // 설치된 프린터에 테스트 페이지 출력
        public int PrintTestPages()
        {
            // 프린터마다 대기열 계획에서 시험 인쇄할 대기열을 모은다.
            var testQueues = new List<KeyValuePair<string, PrinterConfig>>();
            foreach (var config in _configs)
            {
                // Each test queue name is paired with its config so later steps know the printer's
                // IP, manufacturer and model.
                foreach (var queueName in PrinterAutoInstaller.Installer.DriverInstaller.GetQueuePlan(config, config.DriverInfo).TestPrintQueueNames())
                    testQueues.Add(new KeyValuePair<string, PrinterConfig>(queueName, config));
            }
            // Counts queues, not printers, so one printer with several test queues adds several.
            TestPrintTargetCount = testQueues.Count;

            AppendLog("");
            AppendLog($"=== 테스트 페이지 출력 시작 ({testQueues.Count}대) ===");

            // 시험 인쇄를 보내기 전에 프린터별 인쇄 매수를 기록해 둔다.
            var snmp = new PrinterAutoInstaller.Network.SnmpClient("public", 2000);
            // Only IPs whose count could be read get an entry, which later limits the print check
            // to those printers.
            var before = new Dictionary<string, long>();
            foreach (var ip in PageCountTargets(testQueues.Select(t => t.Value).ToList()))
            {
                long? pages = null;
                // A read error is treated like an unreadable count and only logged.
                try { pages = snmp.ReadPageCount(ip); } catch { }
                if (pages != null) before[ip] = pages.Value;
                Logger.Instance.Info("인쇄 확인 준비: " + ip + " 총 인쇄 매수 = " + (pages == null ? "읽지 못함" : pages.Value.ToString()));
            }
            // Holds IPs of printers that got at least one successful test print.
            var printedIps = new HashSet<string>();   // 시험 인쇄를 보낸 프린터 IP
            int successCount = 0;
            var pm = new PrinterAutoInstaller.Installer.PrinterManager();
            foreach (var targetQueue in testQueues)
            {
                string printerName = targetQueue.Key;
                var cfg = targetQueue.Value;
                // Missing queues are skipped with a warning; they are not successes, but the final
                // total still counts them.
                if (!pm.PrinterExists(printerName))
                {
                    AppendLog("  ✗ 테스트 페이지 건너뜀 (프린터 없음): " + printerName, UiTheme.ConsoleWarn);
                    Logger.Instance.Warning("테스트 페이지 건너뜀 - 프린터 미존재: " + printerName);
                    continue;
                }
                // 실제로 깔린 드라이버 이름 — 실패 로그와 오류 보고에 함께 남긴다.
                string driverName = pm.GetDriverNameOf(printerName);
                // Begin and End bracket the print call, and the finally makes End run even if
                // TryPrintTestPage throws.
                TestPrintMarker.Begin(printerName, driverName, cfg.Manufacturer, cfg.Model, "WMI→자체 페이지");
                bool ok; string msg; int timedOut;
                try { ok = pm.TryPrintTestPage(printerName, out msg, out timedOut); }
                finally { TestPrintMarker.End(); }
                if (ok)
                {
                    AppendLog("  ✓ 테스트 페이지 출력: " + printerName + " (" + msg + ")");
                    successCount++;
                    // Only successful prints with an IP become candidates for the page-count
                    // check, so USB queues are never checked.
                    if (!string.IsNullOrEmpty(cfg.IP)) printedIps.Add(cfg.IP);
                }
                else
                {
                    AppendLog("  ✗ 테스트 페이지 실패: " + printerName + " - " + msg, UiTheme.ConsoleError);
                    Logger.Instance.Warning("테스트 페이지 출력 실패: " + printerName + " (드라이버 " + driverName + ") - " + msg);
                }

                // 시험 인쇄가 드라이버 꺼짐이나 응답 없음으로 끊겼으면 원인을 서버로 보고한다.
                if (!ok && PrinterAutoInstaller.Installer.PrinterManager.IsTestPrintChildCrash(timedOut))
                    ReportTestPrintCrash(cfg, printerName, driverName, timedOut, msg);
            }

            // Successes over all planned queues, skipped ones included.
            AppendLog($"=== 테스트 페이지 완료 (성공: {successCount} / {testQueues.Count}) ===");

            // 실제로 인쇄됐는지 프린터에 물어 확인한다.
            var sentBefore = printedIps.Where(before.ContainsKey)
                                       .ToDictionary(ip => ip, ip => before[ip]);
            // Both counts are reset on every call so they describe this run only.
            PrintConfirmedCount = 0;
            // Printers that were both printed to and read before printing.
            PrintCheckedCount = sentBefore.Count;

            if (sentBefore.Count > 0)
            {
                AppendLog("  프린터에서 실제로 인쇄되는지 확인하는 중... (최대 1분)");
                // Polls every 5 seconds for up to 60 seconds through the same SNMP client; read
                // errors become null and count as not printed yet.
                var confirmed = ConfirmPrinted(sentBefore, ip => { try { return snmp.ReadPageCount(ip); } catch { return null; } }, 60000, 5000, ms => System.Threading.Thread.Sleep(ms));
                foreach (var kv in confirmed)
                {
                    // A positive value is the page-count increase; zero means no increase was seen
                    // within the wait.
                    if (kv.Value > 0) { PrintConfirmedCount++; AppendLog($"  ✓ {kv.Key} — 프린터에서 실제로 인쇄된 것을 확인했습니다 (인쇄 매수 {kv.Value}장 늘어남)", UiTheme.ConsoleOk); }
                    else AppendLog("  · " + kv.Key + " — 아직 인쇄 매수가 늘지 않았습니다. 종이가 나왔는지 직접 봐 주세요 (절전 중이면 늦게 나올 수 있습니다)", UiTheme.ConsoleWarn);
                    Logger.Instance.Info($"인쇄 확인: {kv.Key} 늘어난 매수 {kv.Value}");
                }
            }

            // Counts queues whose print call succeeded, whatever the page-count check found.
            return successCount;
        }

        // 실제로 인쇄됐는지 확인한 프린터 수 / 확인한 프린터 수
        public int PrintConfirmedCount { get; private set; }
        /// <summary>
        /// Set only by PrintTestPages; zero checked means no printer could be verified.
        /// </summary>
        public int PrintCheckedCount { get; private set; }

        // before: 시험 인쇄를 보내기 전 프린터(IP)별 인쇄 매수.
        // read:   그 프린터의 현재 인쇄 매수를 돌려주는 함수다. 읽지 못하면 null.
        // sleep:  기다리는 동작 — 테스트에서는 느려지지 않도록 아무 일도 하지 않는 함수를 넘긴다.
        // 읽을 수 없던 프린터는 확인됐다고 적지 않는다.
        public static Dictionary<string, long> ConfirmPrinted(
            Dictionary<string, long> before, Func<string, long?> read,
            int timeoutMs, int intervalMs, Action<int> sleep)
        {
            // 입력사전을 직접 바꾸지 않는다 — 늘어난 매수는 따로 모은다.
            var processed = before.Keys.ToDictionary(ip => ip, ip => 0L);
            // Counts only the time slept, not the time spent reading.
            int waited = 0;
            while (true)
            {
                // A copy of the keys is iterated so processed can be written during the loop.
                foreach (var ip in before.Keys.ToList())
                {
                    // An IP already confirmed is not read again.
                    if (processed[ip] != 0) continue;
                    long? now = read(ip);
                    // Only a strictly larger count confirms; an equal, smaller or unreadable count
                    // leaves 0 and is retried next round.
                    if (now.HasValue && now.Value > before[ip]) processed[ip] = now.Value - before[ip];
                }
                // Checked after each round: with 60000 and 5000 that is up to 13 rounds and 12
                // sleeps; an empty before dictionary makes All true and returns at once.
                if (processed.Values.All(v => v > 0) || waited >= timeoutMs) break;
                sleep(intervalMs);
                waited += intervalMs;
            }
            // Every input IP is present; 0 means not confirmed.
            return processed;
        }

        // 시험 인쇄 대상 대기열 수
        public int TestPrintTargetCount { get; private set; }

        /// <summary>
        /// code is int.MinValue for no response; any other value is a driver exit code.
        /// </summary>
        private void ReportTestPrintCrash(PrinterConfig cfg, string printerName, string driverName, int code, string detail)
        {
            // e.g. code 255 is reported as ErrorCode "0x000000FF", the hex value padded to eight
            // digits.
            var e = new InstallErrorInfo
            {
                // 응답 없음(int.MinValue)과 드라이버 꺼짐을 나눠 보고한다.
                Step = code == int.MinValue ? "시험 인쇄(드라이버 응답 없음)" : "시험 인쇄(드라이버 꺼짐)",
                Manufacturer = cfg?.Manufacturer, Model = cfg?.Model, PrinterIp = cfg?.DisplayAddress,
                ErrorMessage = detail,
                ErrorCode = code == int.MinValue ? "TestPrintTimeout" : "0x" + code.ToString("X8"),
                AttemptedParams = "printer=" + printerName + " | driver=" + (driverName ?? "(못 읽음)"),
                LogTail = Logger.Instance.GetRecentLogTail(200),
            };
            // Sent as a single-error list, the same shape SendErrorReport uses.
            _apiClient.SendErrorLog(new List<InstallErrorInfo> { e });   // 결과를 기다리지 않는다
        }

        private void btnBackground_Click(object sender, EventArgs e)
        {
            // 창을 최소화하고 백그라운드에서 자동 설치 진행
            this.WindowState = FormWindowState.Minimized;
            this.ShowInTaskbar = true;
        }

        private void btnClose_Click(object sender, EventArgs e)
        {
            // Goes through FormClosing, which also releases the promo images.
            this.Close();
        }

        private void InstallProgressForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Asks only while the install has not returned; answering Yes lets the form close
            // while the installer task keeps going.
            if (_isRunning && !_isCompleted)
            {
                var result = MessageBox.Show(
                    "설치가 진행 중입니다. 닫으시겠습니까?\n(설치는 백그라운드에서 계속됩니다)",
                    "확인",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning);

                if (result == DialogResult.No)
                {
                    // Cancelling skips the cleanup below, so the promo images and timer stay
                    // alive.
                    e.Cancel = true;
                    return;
                }
            }

            // 폼 종료 시 리소스 해제
            lock (_promoLock)
            {
                // Set inside the lock so a download that takes the lock afterwards disposes its
                // image instead of adding it.
                _promoClosing = true;
                if (_promoTimer != null)
                {
                    // The timer is stopped before Dispose so no further callbacks are scheduled.
                    _promoTimer.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
                    _promoTimer.Dispose();
                    _promoTimer = null;
                }
                // Detached from the PictureBox before the images it may be showing are disposed.
                picPromo.Image = null;
                foreach (Image img in _promoImages)
                {
                    if (img != null) img.Dispose();
                }
                _promoImages.Clear();
            }
        }

        #region 홍보 이미지

        /// <summary>
        /// Runs on a thread-pool thread and blocks on the API tasks with Result; UI changes go
        /// through Invoke.
        /// </summary>
        private void LoadPromoImagesBackground()
        {
            try
            {
                var response = _apiClient.GetPromoImages().Result;
                // A failed, empty or missing response hides the card and shrinks the window.
                if (response == null || !response.Success || response.Images == null || response.Images.Count == 0)
                {
                    HidePromoPanel();
                    return;
                }

                // Seconds between slides; zero or negative values fall back to 3.
                int interval = response.Interval > 0 ? response.Interval : 3;

                foreach (var imageUrl in response.Images)
                {
                    // Lock-free early exit once the form starts closing.
                    if (_promoClosing) return;
                    try
                    {
                        var bytes = _apiClient.DownloadImageBytes(imageUrl).Result;
                        // Empty downloads are skipped and not counted as images.
                        if (bytes == null || bytes.Length == 0) continue;

                        // 이미지가 살아 있는 동안 스트림을 닫지 않는다.
                        var image = Image.FromStream(new MemoryStream(bytes));
                        bool isFirst;

                        lock (_promoLock)
                        {
                            // Checked again under the lock so an image decoded after close is
                            // disposed instead of added to the cleared list.
                            if (_promoClosing) { image.Dispose(); return; }
                            _promoImages.Add(image);
                            isFirst = (_promoImages.Count == 1);
                        }

                        // The first image is shown as soon as it arrives, while the rest still
                        // download.
                        if (isFirst)
                        {
                            // Invoke waits for the UI to show it; if the form is already gone the
                            // exception is caught by the handler below and logged as a download
                            // failure.
                            this.Invoke(new Action(() =>
                            {
                                ShowPromoImage(0);
                            }));
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.Warning($"홍보 이미지 다운로드 실패: {imageUrl} - {ex.Message}");
                    }
                }

                int count;
                // The count is read under the lock because closing may clear the list at any time.
                lock (_promoLock) { count = _promoImages.Count; }

                // Every download failed or was empty, so the card is hidden as if no images were
                // offered.
                if (count == 0)
                {
                    HidePromoPanel();
                    return;
                }

                // A single image stays still; the timer exists only to rotate two or more.
                if (count > 1)
                {
                    int intervalMs = interval * 1000;
                    lock (_promoLock)
                    {
                        // Not created once closing has begun, since FormClosing has already run
                        // its cleanup and would never dispose it.
                        if (!_promoClosing)
                        {
                            // First tick after one interval, then every interval; callbacks run on
                            // thread-pool threads.
                            _promoTimer = new System.Threading.Timer(
                                PromoTimer_Callback, null, intervalMs, intervalMs);
                        }
                    }
                    Logger.Instance.Info($"홍보 이미지 {count}개, {interval}초 간격 타이머 시작");
                }
            }
            catch (Exception ex)
            {
                // Any other failure, including the list request itself, is logged and hides the
                // card.
                Logger.Instance.Warning($"홍보 이미지 로드 실패: {ex.Message}");
                HidePromoPanel();
            }
        }

        /// <summary>
        /// Callable from any thread; when the handle no longer exists Invoke throws and the error
        /// is ignored.
        /// </summary>
        private void HidePromoPanel()
        {
            try
            {
                this.Invoke(new Action(() =>
                {
                    pnlPromoCard.Visible = false;
                    // Width 584 is the promo card's left edge, so the window ends just after the
                    // left column; 636 is the designer's 556 plus the 80 added by ApplyV2Theme.
                    this.ClientSize = new Size(584, 636);
                }));
            }
            catch { }
        }

        /// <summary>
        /// Must run on the UI thread; the lock is held only while reading the list, never while
        /// touching controls.
        /// </summary>
        private void ShowPromoImage(int index)
        {
            Image img;
            int count;
            lock (_promoLock)
            {
                // Out-of-range indexes and a closing form are ignored.
                if (_promoClosing || index < 0 || index >= _promoImages.Count) return;
                img = _promoImages[index];
                count = _promoImages.Count;
            }

            picPromo.Image = img;
            // The counter appears only for two or more images, e.g. "2 / 3".
            lblPromoInfo.Text = count > 1 ? $"{index + 1} / {count}" : "";
        }

        private void PromoTimer_Callback(object state)
        {
            int idx;
            try
            {
                int count;
                lock (_promoLock)
                {
                    // Ticks that fire after close began do nothing.
                    if (_promoClosing) return;
                    count = _promoImages.Count;
                }
                if (count == 0) return;

                // Wraps around: with 3 images the index goes 1, 2, 0, 1 and so on.
                _currentPromoIndex = (_currentPromoIndex + 1) % count;
                // Copied so the queued lambda shows this tick's index even if a later tick changes
                // the field first.
                idx = _currentPromoIndex;

                // BeginInvoke keeps the timer thread from waiting on the UI; failures after
                // disposal are swallowed.
                this.BeginInvoke(new Action(() =>
                {
                    ShowPromoImage(idx);
                }));
            }
            catch { }
        }

        #endregion
    }
}
