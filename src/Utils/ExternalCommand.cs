using System;
using System.Diagnostics;

namespace PrinterAutoInstaller.Utils
{
    /// <summary>
    /// 외부 실행 파일(pnputil/pnpclean/DISM/sc)을 실행할 때 표준출력/표준오류를
    /// 두 스트림에서 동시에 비동기로 읽는 유틸.
    ///
    /// 왜 비동기로 읽는가
    ///  - 표준출력만 닫히고 표준오류가 남은 손자 프로세스가 있으면(예: PnPUtil이 띄운
    ///    스풀러 관련 하위 프로세스) ReadToEnd()가 끝나지 않아 WaitForExit(timeout)까지
    ///    막혀 버림 → 프로그램이 멈춘 것처럼 보임.
    ///  - 버퍼(약 4KB) 이상 출력하는 명령(pnputil /enum-drivers /class Printer 등)은
    ///    읽기 전에 파이프가 막혀 WaitForExit가 시간 초과 → 강제 종료되며 출력은 비어 보임.
    /// </summary>
    public static class ExternalCommand
    {
        public sealed class Result
        {
            public int ExitCode;
            public string Output = "";
            public string Error = "";
            public bool TimedOut;
            public TimeSpan Elapsed;
        }

        /// <summary>
        /// Forces redirection and no shell on the caller's ProcessStartInfo, so the caller's object
        /// is changed after the call.
        /// </summary>
        public static Result Run(ProcessStartInfo psi, int timeoutMs)
        {
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;

            var r = new Result();
            var sw = System.Diagnostics.Stopwatch.StartNew();
            using (var p = Process.Start(psi))
            {
                // Both reads start before any wait, so a child that fills one pipe cannot stall
                // while we wait on exit.
                var oo = p.StandardOutput.ReadToEndAsync();
                var eo = p.StandardError.ReadToEndAsync();

                bool exited = p.WaitForExit(timeoutMs);
                // The parameterless wait also waits for redirected streams to reach end of file
                // after a timed exit.
                if (exited) p.WaitForExit(); // 출력 스트림 비우기
                if (!exited)
                {
                    r.TimedOut = true;
                    // A timed-out run reports -1, so callers must check TimedOut rather than read
                    // -1 as the tool's own code.
                    r.ExitCode = -1;
                    // Kill can throw if the process has already exited between the wait and this
                    // call; that case is ignored.
                    try { p.Kill(); } catch { }
                    try { p.WaitForExit(5000); } catch { }
                }
                else
                {
                    r.ExitCode = p.ExitCode;
                }

                // 손자 프로세스가 파이프를 계속 잡고 있어도 영구 대기하지 않도록 유한 대기
                try { if (oo.Wait(2000)) r.Output = oo.Result ?? ""; } catch { }
                // If a read is still pending after 2 seconds, Output or Error stays empty rather
                // than partial.
                try { if (eo.Wait(2000)) r.Error = eo.Result ?? ""; } catch { }
            }
            r.Elapsed = sw.Elapsed;
            return r;
        }
    }
}
