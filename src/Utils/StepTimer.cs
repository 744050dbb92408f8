using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace PrinterAutoInstaller.Utils
{
    /// <summary>
    /// 단계별 시간 재기 — 기록 한 줄로 각 단계가 몇 초 걸렸는지 바로 확인합니다.
    ///
    /// 어떻게 세는가 — Start()로 큰 줄(총) 하나를 엽니다. 각 단계를 시작할 때 Mark()로 다음 단계를 열면
    /// 그 앞 단계의 초가 닫혀 한 줄로 돌아옵니다. Finish()는 마지막 단계를 닫고 합계 줄을 냅니다.
    /// 큰 줄은 '조각(단계명+초) + 외부 실행 횟수' 꼴입니다.
    /// </summary>
    public sealed class StepTimer
    {
        public const string PowerShell = "PowerShell";
        public const string PnpUtil = "pnputil";

        private readonly object _lock = new object();
        private readonly List<string> _parts = new List<string>();          // 이번 묶음의 단계별 초 조각들
        private readonly Func<double> _now;

        private string _title;                                            // 열린 큰 줄의 일감명 — null이면 닫힌 상태
        private string _step;                                             // 지금 열린 단계 이름
        private double _start, _stepStart;                               // 묶음·단계가 시작한 때(초)
        private Dictionary<string, int> _startHelpers;                   // 묶음이 시작할 때의 실행 횟수
        private Dictionary<string, int> _stepHelpers;                    // 이번 단계가 시작할 때의 실행 횟수

        /// <summary>
        /// 외부 도우미 실행 횟수 모아 두기 — 도우미가 실행될 때마다 부릅니다(예: <see cref="PowerShell"/>, <see cref="PnpUtil"/>).
        /// </summary>
        public static void CountHelper(string kind)
        {
            lock (_countLock)
            {
                _helperTotals.TryGetValue(kind, out int c);
                _helperTotals[kind] = c + 1;
            }
        }

        /// <summary>지금까지의 모든 횟수 — 잴 때 읽습니다.</summary>
        private static Dictionary<string, int> Snapshot()
        {
            lock (_countLock)
                return new Dictionary<string, int>(_helperTotals);
        }

        private static readonly object _countLock = new object();
        private static readonly Dictionary<string, int> _helperTotals = new Dictionary<string, int>();

        public StepTimer() : this(null) { }

        /// <param name="clock">지금 시각을 초로 돌려주는 시계 — null이면 Stopwatch를 씁니다.</param>
        public StepTimer(Func<double> clock)
        {
            if (clock != null) { _now = clock; return; }

            var sw = System.Diagnostics.Stopwatch.StartNew();
            _now = () => sw.Elapsed.TotalSeconds;
        }

        /// <summary>큰 줄이 열려 있는가.</summary>
        public bool Running { get { lock (_lock) return _title != null; } }

        /// <summary>큰 줄을 엽니다 — 이전 조각은 비웁니다.</summary>
        /// <param name="title">일감명 — 비면 "(이름 없음)"</param>
        public void Start(string title)
        {
            lock (_lock)
            {
                _title = string.IsNullOrEmpty(title) ? "(\uC774\uB984 \uC5C6\uC74C)" : title;
                _step = null;
                _parts.Clear();
                _start = _now();
                _startHelpers = Snapshot();
            }
        }

        /// <summary>
        /// 다음 단계를 엽니다 — 앞 단계가 있으면 그 단계의 기록 한 줄을 돌려줍니다.
        /// 큰 줄이 닫혀 있거나, 이름이 비었거나, 같은 단계면 null.
        /// </summary>
        public string Mark(string step)
        {
            lock (_lock)
            {
                if (_title == null || string.IsNullOrEmpty(step) || step == _step) return null;
                var line = CloseStep();
                _step = step;
                _stepStart = _now();
                _stepHelpers = Snapshot();
                return line;
            }
        }

        /// <summary>마지막 단계 줄(있으면)과 합계 줄을 돌려주고 큰 줄을 닫습니다. 열려 있지 않으면 빈 목록.</summary>
        public List<string> Finish(string result)
        {
            lock (_lock)
            {
                var pre = new List<string>();
                if (_title == null) return pre;
                var last = CloseStep();
                if (last != null) pre.Add(last);
                double sec = _now() - _start;
                string helpers = HelperText(_startHelpers, Snapshot());
                pre.Add("[걸린 시간] 합계 " + _title + " " + result + ": 전체 " + Sec(sec) + "초"
                    + (_parts.Count > 0 ? " — " + string.Join(" · ", _parts) : "")
                    + (helpers.Length > 0 ? " (모두 " + helpers + ")" : ""));
                _title = null; _step = null; _parts.Clear();
                return pre;
            }
        }

        /// <summary>열린 단계를 닫아 조각으로 모으고 그 단계의 기록 한 줄을 돌려줍니다 — 열린 단계가 없으면 null.</summary>
        private string CloseStep()
        {
            if (_step == null) return null;

            double sec = _now() - _stepStart;
            _parts.Add(_step + " " + Sec(sec));
            string helpers = HelperText(_stepHelpers, Snapshot());
            return "[걸린 시간] " + _step + ": "
                   + Sec(sec) + "초" + (helpers.Length > 0 ? " (" + helpers + ")" : "");
        }

        /// <summary>그사이 늘어난 실행 횟수만 적습니다 — 0번은 뺍니다.</summary>
        private static string HelperText(Dictionary<string, int> before, Dictionary<string, int> after)
        {
            var deltas = new List<string>();
            // PowerShell·pnputil을 먼저, 나머지는 이름 순.
            foreach (string k in new[] { PowerShell, PnpUtil }
                         .Concat(after.Keys.Where(k => k != PowerShell && k != PnpUtil).OrderBy(k => k, StringComparer.Ordinal)))
            {
                after.TryGetValue(k, out int to);
                if (before == null || !before.TryGetValue(k, out int from)) from = 0;
                int d = to - from;
                if (d > 0) deltas.Add(k + " " + d + "번");
            }
            return string.Join(" · ", deltas);
        }

        private static string Sec(double s) =>
            Math.Max(0, s).ToString("0.0", CultureInfo.InvariantCulture);
    }
}
