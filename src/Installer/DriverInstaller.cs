/*
 * Installs a list of printer configurations one after another, each through ten numbered steps:
 * server check, driver info, download and hash check, extraction, pnputil, port, queues, default
 * settings, scan software, finish. GetQueuePlan turns a configuration and the server's driver set
 * into queue names, QueuesOf pairs each name with a driver, and InstallOne walks the steps and
 * creates those queues. Per-run state (_index, _total, _step, _cfg, _timer, _watch) is set by
 * InstallPrinters and InstallOne, and read by Step, Report and RecordError to name the printer and
 * step. A timer raises Stalled when a step runs long. A failure ends only that printer: it is
 * added to Errors and the loop goes on, while scan-software failures only go to ScanFailed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PrinterAutoInstaller.Api;
using PrinterAutoInstaller.Models;
using PrinterAutoInstaller.Utils;

namespace PrinterAutoInstaller.Installer
{
    /// <summary>
    /// 프린터 설치 순서 — 서버 연결 → 드라이버 정보 → 내려받기 → 압축 풀기 → 드라이버 설치(pnputil)
    /// → 포트 → 대기열 → 기본 설정(용지함·용지·컬러·양면, 기본 프린터) → 스캔 프로그램 → 완료.
    /// 단계 번호는 설치창(InstallProgressForm)의 10단계와 같다.
    /// </summary>
    public class DriverInstaller
    {
        // 설치창의 10단계 (번호 없는 이름 = FailureAdvice 의 키)
        internal static readonly string[] StepNames =
        {
            "API 연결", "드라이버 정보 조회", "드라이버 다운로드", "드라이버 압축 해제", "드라이버 설치",
            "프린터 포트 생성", "프린터 추가", "기본 설정 적용", "스캔 프로그램 설치", "완료"
        };

        /// <summary>한 단계가 오래 걸린다는 알림.</summary>
        public class StallEventArgs : EventArgs
        {
            /// <summary>
            /// StepName is the watcher's current step; Minutes is the positive count CheckStall got
            /// back from StallWatch.Check.
            /// </summary>
            public string StepName { get; set; }
            public int Minutes { get; set; }
        }

        /// <summary>용도별 대기열 하나.</summary>
        public class PurposeQueue
        {
            /// <summary>
            /// Source is the configuration's purpose row; ApplyDefaults writes its Result fields
            /// back onto it after setting the queue.
            /// </summary>
            public PurposePrinter Source;
            public string QueueName;
            public bool EffectiveColor;     // 컬러 드라이버가 있고 줄이 컬러일 때만 컬러
            /// <summary>
            /// IsLabel forces one-sided printing in ApplyDefaults, whatever duplex the row asks
            /// for.
            /// </summary>
            public bool IsLabel;
        }

        /// <summary>프린터 하나에 만들 대기열들. 드라이버가 없는 종류는 null.</summary>
        public class QueuePlan
        {
            /// <summary>
            /// A name is null when that kind is not installed. Example: printer "Office" with color
            /// and bw gives "Office_컬러" and "Office_흑백"; color alone gives just "Office".
            /// </summary>
            public string ColorName;
            public bool ColorDual;          // 단면 + 「_양면」 둘
            public string BwName;
            public bool BwDual;
            public string FaxName;
            /// <summary>
            /// Holds at most one queue per suffix, compared after trimming and ignoring case.
            /// </summary>
            public List<PurposeQueue> Purposes = new List<PurposeQueue>();

            /// <summary>시험 인쇄할 대기열 — 평소 컬러·흑백만(용도별·팩스·양면 쌍둥이는 뺀다).</summary>
            public List<string> TestPrintQueueNames()
            {
                var list = new List<string>();
                if (ColorName != null) list.Add(ColorName);
                if (BwName != null) list.Add(BwName);
                return list;
            }
        }

        /// <summary>
        /// Appended to a color or bw queue name for its twin queue, which is always long-edge
        /// two-sided; QueuesOf and PickDefaultPrinter build the same name.
        /// </summary>
        public const string DualSuffix = "_양면";

        /// <summary>
        /// Used for TestConnection, GetDriverInfo, DownloadFile and GetScanSoftware.
        /// </summary>
        private readonly DrvApiClient _api;
        /// <summary>
        /// Replaced at the start of each InstallPrinters call. Report passes it each step name as
        /// progress, ShowInfo marks waits for the user, and the timer callback asks it for stalls.
        /// </summary>
        private StallWatch _watch;

        /// <summary>
        /// ProgressChanged fires on every Report with CurrentStep 0–9, and once per failure with
        /// CurrentStep -1. Stalled comes from a System.Threading.Timer callback on a thread-pool
        /// thread, and because awaits use ConfigureAwait(false), progress handlers may also run off
        /// the caller's thread.
        /// </summary>
        public event EventHandler<InstallProgressEventArgs> ProgressChanged;
        public event EventHandler<StallEventArgs> Stalled;

        /// <summary>알림창 — 닫힐 때까지 돌아오지 않는다.</summary>
        public Action<string, string> ShowInfoOnUi { get; set; }

        /// <summary>
        /// Both lists are cleared at the start of each InstallPrinters run. Errors gets one entry
        /// per failed printer, and ScanFailed gets the printer name of each printer whose scan
        /// software failed while printing succeeded.
        /// </summary>
        public List<InstallErrorInfo> Errors { get; } = new List<InstallErrorInfo>();
        public List<string> ScanFailed { get; } = new List<string>();

        // 오래 걸림 알림 기준과 확인 간격
        internal static TimeSpan StallThreshold = TimeSpan.FromMinutes(1);
        /// <summary>
        /// StallThreshold is a mutable static that is read when InstallPrinters creates the
        /// watcher, so a change applies to the next run. The timer checks every 5000 ms.
        /// </summary>
        private const int StallCheckMs = 5000;

        public DriverInstaller(DrvApiClient api)
        {
            _api = api;
        }

        // ------------------------------------------------------------------
        // 대기열 계획 — 설치기와 미리보기·시험 인쇄가 같은 규칙을 쓴다.
        // ------------------------------------------------------------------
        public static QueuePlan GetQueuePlan(PrinterConfig cfg, DriverResponse drivers)
        {
            // With no configuration or no driver set the plan is empty, with all names null and no
            // purposes.
            var plan = new QueuePlan();
            var d = drivers?.Drivers;
            if (cfg == null || d == null) return plan;
            // An empty PrinterName is replaced by the generated name only for naming here; cfg
            // itself is left unchanged.
            string name = string.IsNullOrEmpty(cfg.PrinterName) ? cfg.GeneratePrinterName() : cfg.PrinterName;
            // The driver type only matters for purpose queues: an inkjet lets the color driver
            // serve them even when color install is off.
            bool inkjet = (drivers.DriverType ?? "").StartsWith("inkjet", StringComparison.OrdinalIgnoreCase);

            bool color = d.Color != null && cfg.InstallColor;
            bool bw = d.Bw != null && cfg.InstallBW;
            // 컬러·흑백이 함께면 꼬리로 나누고, 하나뿐이면 프린터 이름 그대로.
            if (color) plan.ColorName = bw ? name + "_컬러" : name;
            if (bw) plan.BwName = color ? name + "_흑백" : name;
            // A twin is planned only for a kind that is really installed, and only when the exact
            // value single+duplex is chosen.
            plan.ColorDual = color && cfg.ColorDuplex == "single+duplex";
            plan.BwDual = bw && cfg.BWDuplex == "single+duplex";
            // The fax queue always carries the _팩스 suffix, even when it is the only queue.
            if (d.Fax != null && cfg.InstallFax) plan.FaxName = name + "_팩스";

            // 용도별 줄은 컬러(잉크젯이거나 컬러를 켰을 때)나 흑백 드라이버가 있어야 만든다.
            bool colorDrv = d.Color != null && (cfg.InstallColor || inkjet);
            // With neither a usable color driver nor bw, no purpose queue is planned, even when
            // InstallLabel is set.
            if (!colorDrv && !bw) return plan;
            // Rows without a suffix are dropped, because the suffix forms the queue name.
            var rows = (cfg.Purposes ?? new List<PurposePrinter>())
                .Where(p => p != null && !string.IsNullOrWhiteSpace(p.Suffix)).ToList();
            // InstallLabel adds a 라벨 row only when the user has not made one already; the kind
            // passed to QuickAdd follows InstallColor.
            if (cfg.InstallLabel && !rows.Any(IsLabelRow))
                rows.Add(PurposePrinter.QuickAdd("라벨", cfg.InstallColor ? "laser_color" : "laser_bw"));
            // Example: suffixes "A4", "a4 " and "봉투" give Name_A4 and Name_봉투, because the trimmed
            // "a4" matches "A4" when case is ignored.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in rows)
            {
                string suffix = p.Suffix.Trim();
                if (!seen.Add(suffix)) continue;       // 같은 꼬리는 한 번만
                // A purpose queue prints in color only when both the row's Color flag is set and a
                // color driver can be used.
                plan.Purposes.Add(new PurposeQueue
                {
                    Source = p,
                    QueueName = name + "_" + suffix,
                    EffectiveColor = p.Color && colorDrv,
                    IsLabel = IsLabelRow(p)
                });
            }
            return plan;
        }

        /// <summary>
        /// A row is the label row when its trimmed suffix equals 라벨, ignoring case.
        /// </summary>
        private static bool IsLabelRow(PurposePrinter p)
        {
            return string.Equals((p.Suffix ?? "").Trim(), "라벨", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// 기본 프린터로 삼을 대기열 — DefaultPrinter(color, color-duplex, bw, bw-duplex, fax, none).
        /// 고른 종류가 계획에 없으면 계획의 첫 평소 대기열, none 이면 null.
        /// </summary>
        public static string PickDefaultPrinter(PrinterConfig cfg, QueuePlan plan)
        {
            if (cfg == null || plan == null) return null;
            string want = cfg.DefaultPrinter;
            if (string.IsNullOrEmpty(want) || want == "none") return null;
            string pick = null;
            // The duplex choices point at the twin only when the plan made one, and otherwise at
            // the plain queue of that kind. Any unknown value leaves pick null.
            switch (want)
            {
                case "color": pick = plan.ColorName; break;
                case "color-duplex": pick = plan.ColorName == null ? null : plan.ColorName + (plan.ColorDual ? DualSuffix : ""); break;
                case "bw": pick = plan.BwName; break;
                case "bw-duplex": pick = plan.BwName == null ? null : plan.BwName + (plan.BwDual ? DualSuffix : ""); break;
                case "fax": pick = plan.FaxName; break;
            }
            // The fallback order is color, then bw, then fax, and purpose queues are never chosen.
            // Example: with bw wanted but only color planned, ColorName is returned.
            return pick ?? plan.ColorName ?? plan.BwName ?? plan.FaxName;
        }

        // ------------------------------------------------------------------
        // 설치
        // ------------------------------------------------------------------

        /// <summary>실패 뒤 어떻게 하면 되는지를 함께 담는 단계 오류.</summary>
        private class StepException : Exception
        {
            /// <summary>
            /// When set, Friendly replaces the FailureAdvice text in the recorded error.
            /// </summary>
            public string Friendly;
            public StepException(string message, string friendly = null, Exception inner = null) : base(message, inner) { Friendly = friendly; }
        }

        /// <summary>
        /// The printer being installed (0-based), the number of printers, and the current step 0–9,
        /// read by Step, Report, ReportError and RecordError.
        /// </summary>
        private int _index, _total, _step;

        /// <summary>프린터들을 차례로 설치한다. 돌려주는 값 = 설치하지 못한 대수(준비 중인 모델 포함).</summary>
        public async Task<int> InstallPrinters(List<PrinterConfig> configs)
        {
            // Both result lists describe only this run.
            Errors.Clear();
            ScanFailed.Clear();
            // The new watcher starts at the present time, so time spent before this run never
            // counts toward a stall.
            _watch = new StallWatch(StallThreshold, DateTime.Now);
            int failed = 0;
            // The timer first fires after 5 seconds and then every 5 seconds. Disposing it at the
            // end of the using block stops stall checks once the loop ends.
            using (var timer = new Timer(_ => CheckStall(), null, StallCheckMs, StallCheckMs))
            {
                // An empty list installs nothing and returns 0.
                _total = configs.Count;
                for (int i = 0; i < configs.Count; i++)
                {
                    _index = i;
                    // InstallOne catches its own exceptions and returns false, so one failed
                    // printer does not stop the rest.
                    if (!await InstallOne(configs[i]).ConfigureAwait(false)) failed++;
                }
            }
            Logger.Instance.Info("설치 끝: " + configs.Count + "대 중 " + failed + "대 실패");
            return failed;
        }

        private void CheckStall()
        {
            // A positive minute count means the watcher judges the current step as stalled, and
            // the event passes that count on.
            int minutes = _watch.Check(DateTime.Now);
            if (minutes > 0)
                Stalled?.Invoke(this, new StallEventArgs { StepName = _watch.CurrentStep, Minutes = minutes });
        }

        private void Report(string detail, int progress = 0, bool warning = false)
        {
            // Every report is filed under the current _step, and its name goes to the watcher as
            // new progress in that step.
            string name = StepNames[_step];
            _watch?.Progress(name, DateTime.Now);
            if (warning) Logger.Instance.Warning(detail); else Logger.Instance.Info(detail);
            ProgressChanged?.Invoke(this, new InstallProgressEventArgs
            {
                PrinterIndex = _index, TotalPrinters = _total, CurrentStep = _step, StepName = name,
                Detail = detail, StepProgress = progress, Timestamp = DateTime.Now, IsWarning = warning
            });
        }

        private void ReportError(string detail)
        {
            // Failures use CurrentStep -1 as the marker while StepName still names the failed
            // step. Logging is left to RecordError.
            ProgressChanged?.Invoke(this, new InstallProgressEventArgs
            {
                PrinterIndex = _index, TotalPrinters = _total, CurrentStep = -1, StepName = StepNames[_step],
                Detail = detail, Timestamp = DateTime.Now
            });
        }

        private void ShowInfo(string text, string caption)
        {
            // With no UI callback the message is dropped. While the blocking dialog is open, the
            // watcher is told the wait belongs to the user, and finally ends that state even if
            // the callback throws.
            if (ShowInfoOnUi == null) return;
            _watch.WaitingForUser(true, DateTime.Now);
            try { ShowInfoOnUi(text, caption); }
            catch (Exception ex) { Logger.Instance.Warning("알림창을 띄우지 못함: " + ex.Message); }
            finally { _watch.WaitingForUser(false, DateTime.Now); }
        }

        /// <summary>
        /// Replaced at the start of each InstallOne; Step uses both.
        /// </summary>
        private StepTimer _timer;
        private PrinterConfig _cfg;

        private void Step(int step, string detail)
        {
            // Step must run before the reports of its stage, because Report and RecordError take
            // the step name from _step.
            _step = step;
            string line = _timer.Mark(StepNames[step]);
            if (line != null) Logger.Instance.Info(line);
            // _index + 1 makes the printer number 1-based; for example, the second of three is
            // written as 2 of 3.
            InstallMarker.Write(_cfg.Manufacturer, _cfg.Model, _cfg.DisplayAddress, StepNames[step], _index + 1, _total);
            Report(detail);
        }

        private async Task<bool> InstallOne(PrinterConfig cfg)
        {
            _cfg = cfg;
            _timer = new StepTimer();
            _timer.Start(cfg.Manufacturer + " " + cfg.Model + " (" + cfg.DisplayAddress + ")");
            // attempted collects the driver, INF and port choices as they are made, so the error
            // record shows how far the install got. work is the temp folder that finally deletes.
            string attempted = "", work = null;
            bool ok = false;
            try
            {
                Step(0, "서버 연결 확인: " + cfg.Manufacturer + " " + cfg.Model + " (" + cfg.DisplayAddress + ")");
                // A false here becomes an HttpRequestException, so it is filed under step 0 like
                // any network error.
                if (!await _api.TestConnection().ConfigureAwait(false))
                    throw new System.Net.Http.HttpRequestException("서버에 연결하지 못함");

                Step(1, "드라이버 정보 조회 중...");
                DriverResponse info;
                // Any exception from GetDriverInfo, a network failure included, is recorded as
                // DriverNotRegisteredException, with the original kept as inner exception.
                try { info = await _api.GetDriverInfo(cfg.Manufacturer, cfg.Model).ConfigureAwait(false); }
                catch (Exception ex) { throw new DriverNotRegisteredException("서버에 드라이버가 없는 모델: " + cfg.Manufacturer + " " + cfg.Model, ex); }
                var dc = info?.Drivers;
                // At least one of color, bw or fax must exist.
                if (info == null || !info.Success || dc == null || (dc.Color == null && dc.Bw == null && dc.Fax == null))
                    throw new DriverNotRegisteredException("서버에 드라이버가 없는 모델: " + cfg.Manufacturer + " " + cfg.Model);
                cfg.DriverInfo = info;
                // The generated name is stored on cfg, so later steps, logs and the scan install
                // all use the same name.
                if (string.IsNullOrEmpty(cfg.PrinterName)) cfg.PrinterName = cfg.GeneratePrinterName();
                var plan = GetQueuePlan(cfg, info);
                // Example: color and bw chosen, bw single+duplex, and one purpose row give four
                // queues: color, bw, bw_양면 and the purpose queue.
                var queues = QueuesOf(plan, dc);
                if (queues.Count == 0)
                    throw new StepException("설치할 대기열이 없음", "컬러·흑백·팩스 가운데 설치할 것을 하나 이상 골라 주세요.");
                Report("드라이버 종류: " + info.DriverType + " · 대기열 " + queues.Count + "개", 100);

                // 대기열이 쓰는 드라이버만, 이름마다 한 번
                var needed = queues.Select(q => q.Driver).GroupBy(x => x.DriverName).Select(g => g.First()).ToList();
                var infByDriver = new Dictionary<string, string>();
                var todo = new List<DriverDetail>();
                var pm = new PrinterManager();
                foreach (var drv in needed)
                {
                    string have = pm.GetRegisteredDriverVersion(drv.DriverName);
                    // A driver is skipped only when Windows already has it at exactly the server's
                    // version; with an empty server version it is always reinstalled.
                    if (have != null && !string.IsNullOrEmpty(drv.Version) && have == drv.Version)
                        Report("이미 등록된 드라이버: " + drv.DriverName + " (" + have + ")", 100);
                    else todo.Add(drv);
                }
                attempted = "drivers=" + string.Join(",", needed.Select(x => x.DriverName));

                Step(2, "드라이버 내려받는 중...");
                // A folder named by the current ticks under the temp path keeps runs apart.
                work = Path.Combine(Path.GetTempPath(), "PrinterAutoInstaller", "drv_" + DateTime.Now.Ticks);
                Directory.CreateDirectory(work);
                var zips = new Dictionary<string, string>();     // 받을 곳 → 받은 파일
                foreach (var drv in todo)
                {
                    // Drivers that share a download URL are fetched once; a null URL is keyed as
                    // an empty string.
                    if (zips.ContainsKey(drv.DownloadUrl ?? "")) continue;
                    // Packages are named pkg0.zip, pkg1.zip and so on in download order, and step
                    // 3 extracts each into a folder of the same base name.
                    string file = Path.Combine(work, "pkg" + zips.Count + ".zip");
                    await _api.DownloadFile(drv.DownloadUrl, file).ConfigureAwait(false);
                    // A size or SHA-256 mismatch fails step 2 before anything is extracted.
                    string bad = Verify(file, drv.Size, drv.Sha256);
                    if (bad != null) throw new StepException("받은 드라이버가 서버 정보와 다름: " + bad + " (" + drv.DownloadUrl + ")");
                    zips[drv.DownloadUrl ?? ""] = file;
                    Report("받음: " + drv.DriverName + " " + new FileInfo(file).Length + "바이트", 100);
                }

                Step(3, "드라이버 압축 푸는 중...");
                // Maps each download URL to its extracted folder, which step 4 looks up by the
                // driver's URL.
                var dirs = new Dictionary<string, string>();
                foreach (var kv in zips)
                {
                    string dir = Path.Combine(work, Path.GetFileNameWithoutExtension(kv.Value));
                    ZipFile.ExtractToDirectory(kv.Value, dir);
                    dirs[kv.Key] = dir;
                }
                if (dirs.Count > 0) Report("압축 해제 " + dirs.Count + "개", 100);

                Step(4, "드라이버 설치 중...");
                // The print policy is checked only when a driver must be added, so queues on
                // drivers already registered still install.
                if (todo.Count > 0)
                {
                    // 회사 정책이 보호된 인쇄 모드를 켰으면 제조사 드라이버를 받아 주지 않는다.
                    var wpp = WindowsPrintPolicy.ReadAll();
                    Logger.Instance.Info("인쇄 정책: " + WindowsPrintPolicy.Describe(wpp));
                    if (WindowsPrintPolicy.IsEnabledByPolicy(wpp))
                        throw new StepException("Windows 보호된 인쇄 모드가 정책으로 켜져 있음", WindowsPrintPolicy.BlockedMessage);
                }
                foreach (var drv in todo)
                {
                    // Holds the INF that pnputil accepted for each driver name, for AddQueue's
                    // failure trace.
                    string inf = InstallInf(drv, dirs[drv.DownloadUrl ?? ""]);
                    infByDriver[drv.DriverName] = inf;
                    attempted += " | inf=" + inf;
                    // The original exception is kept as inner, so the error record's
                    // inner-exception text shows it.
                    try { pm.AddDriver(drv.DriverName, inf); }
                    catch (Exception ex) { throw new StepException("드라이버 등록 실패 [" + drv.DriverName + "]: " + ex.Message, null, ex); }
                    Report("드라이버 등록: " + drv.DriverName, 100);
                }

                Step(5, "프린터 포트 만드는 중...");
                string port;
                // USB printers reuse a port the spooler already has, while network printers get a
                // new TCP/IP port.
                if (cfg.IsUsb)
                {
                    port = cfg.PortName;
                    // SpoolerHasPort returns a nullable bool: false fails the step, and null means
                    // it could not be checked, so the install goes on with a warning report.
                    bool? has = string.IsNullOrEmpty(port) ? false : pm.SpoolerHasPort(port);
                    if (has == false)
                        throw new StepException("USB 포트 없음: " + (port ?? "(없음)"),
                            "이 PC 에서 프린터의 USB 포트를 찾지 못했습니다. USB 선을 꽂고 프린터를 켠 뒤 다시 설치해 주세요.");
                    Report("USB 포트 사용: " + port + (has == null ? " (스풀러에서 확인하지 못함)" : ""), 100, has == null);
                }
                else
                {
                    port = "IP_" + cfg.IP.Replace(".", "_");
                    pm.CreateTcpIpPort(cfg.IP, port, info.SnmpBidi);
                    Report("TCP/IP 포트: " + port, 100);
                }
                attempted += " | port=" + port;

                Step(6, "프린터 추가 중...");
                // Progress is the share of queues added so far; with 3 queues it reports 33, 66,
                // then 100.
                for (int q = 0; q < queues.Count; q++)
                {
                    string inf;
                    infByDriver.TryGetValue(queues[q].Driver.DriverName, out inf);
                    AddQueue(pm, queues[q].Name, queues[q].Driver.DriverName, port, inf);
                    Report("프린터 추가: " + queues[q].Name + " (" + queues[q].Driver.DriverName + ")", (q + 1) * 100 / queues.Count);
                }

                Step(7, "기본 설정 적용 중...");
                // Fax queues keep the driver's defaults. Color, bw, twin and purpose queues get
                // tray, color and duplex settings.
                foreach (var q in queues.Where(x => x.Kind != QueueKind.Fax))
                    ApplyDefaults(pm, cfg, q);
                string def = PickDefaultPrinter(cfg, plan);
                if (def != null)
                {
                    pm.SetDefaultPrinter(def);
                    Report("기본 프린터: " + def, 100);
                }

                Step(8, "스캔 프로그램 확인 중...");
                // InstallScan catches its own errors, so a scan failure never fails the printer.
                await InstallScan(cfg).ConfigureAwait(false);

                Step(9, "설치 완료: " + cfg.PrinterName);
                Report("설치 완료: " + string.Join(", ", queues.Select(x => x.Name)), 100);
                // ok becomes true only after every step has run, and finally reports success or
                // failure from it.
                ok = true;
            }
            catch (Exception ex)
            {
                // Any exception ends this printer and is recorded under the step in which it was
                // thrown.
                RecordError(cfg, ex, attempted);
            }
            finally
            {
                // Runs on both success and failure: it logs the step timings, ends the marker and
                // deletes the downloads, ignoring a failed delete.
                foreach (var line in _timer.Finish(ok ? "성공" : "실패")) Logger.Instance.Info(line);
                InstallMarker.End();
                // 받은 드라이버 묶음은 드라이버 저장소에 들어갔으니 지운다
                try { if (work != null) Directory.Delete(work, true); } catch { }
            }
            return ok;
        }

        private void RecordError(PrinterConfig cfg, Exception ex, string attempted)
        {
            // The failure is filed under the last step that Step started.
            string step = StepNames[_step];
            // A missing driver is logged as a warning; other failures are logged as errors with
            // the exception.
            bool notRegistered = ex is DriverNotRegisteredException;
            var se = ex as StepException;
            // A PrinterAddFailedException, thrown directly by AddQueue or wrapped one level down,
            // supplies the fallback trace.
            var pf = ex as PrinterAddFailedException ?? ex.InnerException as PrinterAddFailedException;
            if (notRegistered) Logger.Instance.Warning(ex.Message);
            else Logger.Instance.Error("설치 실패 [" + step + "] " + cfg.DisplayAddress, ex);
            ReportError(cfg.DisplayAddress + " " + step + " 실패: " + ex.Message);
            // Each failed printer adds one record with the step, exception details, attempted
            // parameters and the last 200 log lines. HResult is written as eight hex digits, so
            // -2147024891 becomes 0x80070005. A StepException's own friendly text takes precedence
            // over FailureAdvice.
            Errors.Add(new InstallErrorInfo
            {
                Step = step,
                Manufacturer = cfg.Manufacturer,
                Model = cfg.Model,
                PrinterIp = cfg.DisplayAddress,
                ErrorMessage = ex.Message,
                StackTrace = ex.StackTrace,
                ErrorCode = ex.GetType().Name,
                HResult = "0x" + ex.HResult.ToString("X8"),
                InnerException = ex.InnerException == null ? null : ex.InnerException.GetType().Name + ": " + ex.InnerException.Message,
                FallbackTrace = pf == null ? null : string.Join("\n", pf.FallbackErrors),
                AttemptedParams = attempted,
                LogTail = Logger.Instance.GetRecentLogTail(200),
                FriendlyMessage = se != null && se.Friendly != null ? se.Friendly : FailureAdvice.For(step, ex),
                NotRegistered = notRegistered,
            });
        }

        /// <summary>SelfUpdater.Verify 처럼 크기와 sha256 을 본다. 맞으면 null.</summary>
        internal static string Verify(string file, long size, string sha256)
        {
            var fi = new FileInfo(file);
            // Size is checked first, so a wrong-length download is reported without hashing it.
            if (fi.Length != size) return "크기가 다름 (" + fi.Length + " / " + size + ")";
            string actual;
            using (var sha = System.Security.Cryptography.SHA256.Create())
            using (var fs = File.OpenRead(file))
                actual = BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
            // The file hash is lower-case hex without dashes, and the server's value is
            // lower-cased too, so an upper-case hash from the server still matches.
            if (!string.Equals(actual, (sha256 ?? "").ToLowerInvariant(), StringComparison.Ordinal)) return "지문이 다름";
            return null;
        }

        /// <summary>서버가 알려 준 INF 를 먼저, 같은 드라이버를 선언한 다른 INF 를 뒤에 두고 pnputil 이 받아 줄 때까지.</summary>
        private string InstallInf(DriverDetail drv, string dir)
        {
            // The candidate order is the server's InfPath, if that file exists, then every other
            // INF in the package that declares the driver name.
            var infs = new List<string>();
            if (!string.IsNullOrEmpty(drv.InfPath))
            {
                // InfPath may use either slash; both are turned into the local separator.
                string given = Path.Combine(dir, drv.InfPath.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar));
                if (File.Exists(given)) infs.Add(given);
            }
            foreach (var f in Directory.GetFiles(dir, "*.inf", SearchOption.AllDirectories))
                if (!infs.Contains(f) && InfArch.ReadFile(f).AllNames.Contains(drv.DriverName)) infs.Add(f);
            if (infs.Count == 0) throw new StepException("드라이버 묶음에 「" + drv.DriverName + "」 INF 가 없음");
            // The candidates then pass through InfArch.PreferPlatform, whose warnings go to the
            // log, and the loop below tries its result in order.
            infs = InfArch.PreferPlatform(infs, p => InfArch.ReadFile(p), msg => Logger.Instance.Warning(msg));

            var fails = new List<string>();
            foreach (var inf in infs)
            {
                StepTimer.CountHelper(StepTimer.PnpUtil);
                // Each pnputil run gets 300000 ms, five minutes.
                var r = ExternalCommand.Run(new ProcessStartInfo("pnputil.exe", PnpUtilArgs.AddDriver(inf)) { CreateNoWindow = true }, 300000);
                string output = (r.Output + " " + r.Error).Trim();
                Logger.Instance.Info("pnputil " + Path.GetFileName(inf) + " → " + r.ExitCode + (r.TimedOut ? " (시간 넘김)" : "") + ": " + output);
                // 3010 = 다시 시작해야 끝남
                if (!r.TimedOut && (r.ExitCode == 0 || r.ExitCode == 3010)) return inf;
                // A timeout or any other exit code moves on to the next candidate, keeping the
                // reason for the final error.
                fails.Add(Path.GetFileName(inf) + ": " + (r.TimedOut ? "시간 넘김" : "끝 코드 " + r.ExitCode + " " + output));
            }
            // Reached only when every candidate failed; the message joins all the reasons with ||.
            throw new StepException("pnputil 이 드라이버를 받지 않음 — " + string.Join(" || ", fails));
        }

        private enum QueueKind { Color, Bw, Fax, Purpose }

        /// <summary>
        /// One concrete queue to create: Kind selects how ApplyDefaults treats it, Twin marks the
        /// _양면 copy, and Purpose is set only for purpose queues.
        /// </summary>
        private class Queue
        {
            public string Name;
            public QueueKind Kind;
            public DriverDetail Driver;
            public bool Twin;               // 「_양면」 쌍둥이
            public PurposeQueue Purpose;
        }

        private static List<Queue> QueuesOf(QueuePlan plan, DriverCollection d)
        {
            // The order is color, color twin, bw, bw twin, fax, then purpose queues, and step 6
            // adds them in that order.
            var list = new List<Queue>();
            if (plan.ColorName != null)
            {
                list.Add(new Queue { Name = plan.ColorName, Kind = QueueKind.Color, Driver = d.Color });
                if (plan.ColorDual) list.Add(new Queue { Name = plan.ColorName + DualSuffix, Kind = QueueKind.Color, Driver = d.Color, Twin = true });
            }
            if (plan.BwName != null)
            {
                list.Add(new Queue { Name = plan.BwName, Kind = QueueKind.Bw, Driver = d.Bw });
                if (plan.BwDual) list.Add(new Queue { Name = plan.BwName + DualSuffix, Kind = QueueKind.Bw, Driver = d.Bw, Twin = true });
            }
            if (plan.FaxName != null) list.Add(new Queue { Name = plan.FaxName, Kind = QueueKind.Fax, Driver = d.Fax });
            // A purpose queue takes the color driver when it prints in color or there is no bw
            // driver, and otherwise the bw driver.
            foreach (var p in plan.Purposes)
                list.Add(new Queue
                {
                    Name = p.QueueName, Kind = QueueKind.Purpose, Purpose = p,
                    Driver = p.EffectiveColor || d.Bw == null ? d.Color : d.Bw
                });
            return list;
        }

        /// <summary>대기열 하나 — 안 되면 남은 같은 이름을 지우고·포트를 다시 확인해 한 번 더.</summary>
        private static void AddQueue(PrinterManager pm, string name, string driver, string port, string inf)
        {
            // trace records each action and failure, and it is passed to PrinterAddFailedException
            // for the error report.
            var trace = new List<string>();
            // A queue of the same name is deleted first, so a reinstall replaces it with the new
            // driver and port.
            if (pm.PrinterExists(name))
            {
                trace.Add("이미 있는 대기열을 지우고 다시 만듦 (드라이버 " + pm.GetDriverNameOf(name) + ")");
                pm.DeletePrinter(name);
            }
            Exception last = null;
            // Two attempts. After a failure, any half-made queue is removed before the retry, and
            // a port the spooler lacks is noted.
            for (int attempt = 1; attempt <= 2; attempt++)
            {
                try { pm.AddPrinter(name, driver, port); return; }
                catch (Exception ex)
                {
                    last = ex;
                    trace.Add(attempt + "차 AddPrinter: " + ex.Message);
                    Logger.Instance.Warning("프린터 추가 실패 " + attempt + "차 [" + name + "]: " + ex.Message);
                    if (pm.PrinterExists(name)) pm.DeletePrinter(name);
                    if (pm.SpoolerHasPort(port) == false) trace.Add("스풀러에 포트 " + port + " 없음");
                }
            }
            // Reached only after both attempts fail; last is the second attempt's exception.
            throw new PrinterAddFailedException(name, port, driver, inf, trace, last);
        }

        private static string DuplexName(string mode)
        {
            // Any value other than duplex-long or duplex-short means one-sided, so single+duplex
            // leaves the plain queue one-sided.
            switch (mode)
            {
                case "duplex-long": return "TwoSidedLongEdge";
                case "duplex-short": return "TwoSidedShortEdge";
                default: return "OneSided";
            }
        }

        private static string NameOf(List<KeyValuePair<int, string>> list, int? id)
        {
            // A null id or list gives null, as does an id that is not in the list.
            return id == null || list == null ? null : list.Where(kv => kv.Key == id.Value).Select(kv => kv.Value).FirstOrDefault();
        }

        /// <summary>용지함·용지 종류·크기·컬러·양면을 드라이버가 아는 번호로 맞춘다. 용도별 줄에는 결과를 적는다.</summary>
        private void ApplyDefaults(PrinterManager pm, PrinterConfig cfg, Queue q)
        {
            var d = pm.GetQueueDefaults(q.Name);
            // A queue whose defaults cannot be read fails step 7.
            if (d == null) throw new StepException("대기열 설정을 읽지 못함: " + q.Name);
            var bins = pm.GetBins(q.Name);
            var notes = new List<string>();
            // Plain queues and twins use the configuration's tray and duplex for their kind;
            // purpose queues use their own row below.
            if (q.Kind != QueueKind.Purpose)
            {
                bool color = q.Kind == QueueKind.Color;
                string tray = color ? cfg.ColorTray : cfg.BwTray;
                string mode = color ? cfg.ColorDuplex : cfg.BWDuplex;
                int? bin = TrayMatcher.FindBin(bins, tray);
                // When the tray is not found the driver's bin stays; a note is made only when a
                // specific tray other than auto was asked for.
                if (bin != null) d.Bin = bin;
                else if (!string.IsNullOrEmpty(tray) && tray != "auto") notes.Add(TrayKeys.Label(tray) + " 용지함을 드라이버에서 찾지 못해 그대로 둠");
                d.Color = color;
                // The twin is always long-edge two-sided, while the plain queue follows the mode;
                // for example, single+duplex gives OneSided.
                d.Duplex = q.Twin ? "TwoSidedLongEdge" : DuplexName(mode);
                pm.SetQueueDefaults(q.Name, d);
                // The summary is reported as a warning when any note exists, and each note follows
                // as its own warning line.
                Report(q.Name + ": " + (color ? "컬러" : "흑백") + " · " + d.Duplex + (bin != null ? " · 용지함 " + NameOf(bins, bin) : ""), 100, notes.Count > 0);
                foreach (var n in notes) Report(q.Name + ": " + n, 100, true);
                return;
            }

            var p = q.Purpose.Source;
            var media = pm.GetMediaTypes(q.Name);
            var papers = pm.GetPaperSizes(q.Name);
            // An empty tray on the row means auto.
            string tkey = string.IsNullOrEmpty(p.Tray) ? "auto" : p.Tray;
            int? b = TrayMatcher.FindBin(bins, tkey);
            bool fellBack;
            // fellBack comes from FindMedia and adds its own note.
            int? m = TrayMatcher.FindMedia(media, p.Media, out fellBack);
            string paperKey = PurposePrinter.PaperKeyOf(p);
            int? s = TrayMatcher.FindPaper(papers, paperKey);
            if (b != null) d.Bin = b;
            else if (tkey != "auto") notes.Add(TrayKeys.Label(tkey) + " 용지함이 없어 자동 선택");
            if (m != null) d.MediaType = m;
            else if (!string.IsNullOrEmpty(p.Media)) notes.Add(MediaKeys.Label(p.Media) + " 용지 종류가 없어 그대로 둠");
            if (fellBack) notes.Add("양식지 종류가 없어 일반 용지로");
            if (s != null) d.PaperSize = s;
            else if (!PaperKeys.IsKeep(paperKey)) notes.Add(PaperKeys.Label(paperKey) + " 크기가 없어 그대로 둠");
            d.Color = q.Purpose.EffectiveColor;
            // Label queues are always one-sided; other purpose queues are long-edge two-sided only
            // for duplex-long.
            d.Duplex = !q.Purpose.IsLabel && p.Duplex == "duplex-long" ? "TwoSidedLongEdge" : "OneSided";
            pm.SetQueueDefaults(q.Name, d);

            // The results are written back onto the purpose row, so showing the row afterwards
            // tells what the driver actually got.
            p.ResultTray = b != null ? NameOf(bins, b) : TrayKeys.Label("auto");
            p.ResultMedia = m != null ? NameOf(media, m) : null;
            p.ResultPaper = s != null ? NameOf(papers, s) : null;
            p.ResultNote = notes.Count > 0 ? string.Join(" · ", notes) : null;
            Report(q.Name + ": 용지함 " + p.ResultTray + (p.ResultMedia != null ? " · " + p.ResultMedia : "")
                + (p.ResultPaper != null ? " · " + p.ResultPaper : "") + " · " + (d.Color == true ? "컬러" : "흑백")
                + (p.ResultNote != null ? " — " + p.ResultNote : ""), 100, notes.Count > 0);
        }

        // ------------------------------------------------------------------
        // 스캔 프로그램 — 실패해도 인쇄 설치는 성공으로 둔다(ScanFailed 에만 남긴다).
        // ------------------------------------------------------------------
        private async Task InstallScan(PrinterConfig cfg)
        {
            // The type is trimmed and lower-cased before any comparison.
            string type = (cfg.ScanType ?? "").Trim().ToLowerInvariant();
            // Skipped when scan is off, no type is set, or the printer is on USB.
            if (!cfg.InstallScan || type.Length == 0 || cfg.IsUsb)
            {
                Report("스캔 프로그램 설치 안 함", 100);
                return;
            }
            string work = null;
            bool keep = false;     // 시간을 넘긴 설치 파일은 아직 돌 수 있어 남겨 둔다
            try
            {
                Report("스캔 프로그램(" + type + ") 받는 중...", 10);
                var sw = await _api.GetScanSoftware(type).ConfigureAwait(false);
                // GetScanSoftware already returns null for these cases; this check turns them all
                // into one failure message.
                if (sw == null || !sw.Success || string.IsNullOrEmpty(sw.DownloadUrl))
                    throw new InvalidOperationException("서버에 " + type + " 스캔 프로그램 정보가 없음");
                work = Path.Combine(Path.GetTempPath(), "PrinterAutoInstaller", "scan_" + DateTime.Now.Ticks);
                Directory.CreateDirectory(work);
                // Only the last part of the server's file name is kept, so the file stays inside
                // work; without a name, the type plus .zip is used.
                string file = Path.Combine(work, string.IsNullOrEmpty(sw.FileName) ? type + ".zip" : Path.GetFileName(sw.FileName));
                await _api.DownloadFile(sw.DownloadUrl, file).ConfigureAwait(false);
                string bad = Verify(file, sw.Size, sw.Sha256);
                if (bad != null) throw new InvalidOperationException("받은 스캔 프로그램이 서버 정보와 다름: " + bad);
                Report("스캔 프로그램 설치 중: " + (sw.FileName ?? type) + " " + sw.Version, 40);

                // epson goes through EpsonScan2Setup, and every other type is a zip that holds an
                // installer exe.
                if (type == "epson")
                {
                    // The model-id snapshot taken before the install is passed to Apply
                    // afterwards.
                    var before = EpsonScan2Setup.SnapshotModelIds();
                    var res = await EpsonScan2Setup.InstallSilentAsync(file, work, TimeSpan.FromMinutes(10), null).ConfigureAwait(false);
                    Logger.Instance.Info("EPSON Scan 2 설치: " + res.Detail);
                    // Started but not finished means the 10-minute limit ran out; keep stops
                    // finally from deleting files that may still be in use.
                    keep = res.Started && !res.Finished;
                    if (!res.Started || !res.Finished) throw new InvalidOperationException(res.Detail);
                    var r = EpsonScan2Setup.Apply(cfg.IP, cfg.Model, cfg.PrinterName, cfg.MacAddress, before);
                    string shortcut;
                    EpsonScan2Setup.CopyDesktopShortcut(out shortcut);
                    Logger.Instance.Info(shortcut);
                    // When registration fails, the user first sees the message in a blocking
                    // dialog, and then the scan step is recorded as failed.
                    if (!r.Registered)
                    {
                        ShowInfo(r.Message, "EPSON Scan 2");
                        throw new InvalidOperationException(r.Message);
                    }
                    Report(r.Message, 100);
                }
                else
                {
                    string dir = Path.Combine(work, "files");
                    ZipFile.ExtractToDirectory(file, dir);
                    // Installer paths are made relative to the extracted folder, with forward
                    // slashes: files\setup\a.exe becomes setup/a.exe.
                    var exes = Directory.GetFiles(dir, "*.exe", SearchOption.AllDirectories)
                        .Select(f => f.Substring(dir.Length + 1).Replace('\\', '/')).ToList();
                    // PickSetupEntry chooses first; without its choice, the exe with the fewest
                    // folder levels is taken, the first in file order on a tie.
                    string entry = EpsonScan2Setup.PickSetupEntry(exes) ?? exes.OrderBy(x => x.Count(c => c == '/')).FirstOrDefault();
                    if (entry == null) throw new InvalidOperationException("묶음 안에 설치 파일이 없음");
                    string exe = Path.Combine(dir, entry.Replace('/', Path.DirectorySeparatorChar));
                    // Runs in the installer's own folder with a limit of 600000 ms, ten minutes;
                    // only exit code 0 counts as success.
                    var r = ExternalCommand.Run(new ProcessStartInfo(exe, SilentArgs(type)) { WorkingDirectory = Path.GetDirectoryName(exe), CreateNoWindow = true }, 600000);
                    Logger.Instance.Info("스캔 프로그램 설치 " + entry + " → " + r.ExitCode + ": " + (r.Output + " " + r.Error).Trim());
                    if (r.TimedOut || r.ExitCode != 0)
                        throw new InvalidOperationException("설치 파일이 " + (r.TimedOut ? "시간 안에 끝나지 않음" : "끝 코드 " + r.ExitCode + " 로 끝남"));
                    Report("스캔 프로그램 설치 완료 (" + type + ")", 100);
                }
            }
            catch (Exception ex)
            {
                // The printer name goes to ScanFailed and a warning is reported, and the exception
                // goes no further.
                ScanFailed.Add(cfg.PrinterName);
                Report("스캔 프로그램을 설치하지 못함 (인쇄는 설치됨): " + ex.Message, 100, true);
            }
            finally
            {
                // work is kept only after an epson install that started but did not finish.
                try { if (work != null && !keep) Directory.Delete(work, true); } catch { }
            }
        }

        /// <summary>제조사 설치 파일의 조용한 설치 인자.</summary>
        private static string SilentArgs(string type)
        {
            // naps2 gets its very-silent, no-message-box, no-restart switches; every other type
            // that reaches here gets /S.
            return type == "naps2" ? "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART" : "/S";
        }
    }
}
