/*
 * Decides what this run of the program does from its first argument. A test-print child, the Epson
 * sample check and the bench each run and return before any WinForms setup; the preview and
 * crashtest modes run after the global error handlers are attached. Otherwise the program does a
 * normal start: it takes a single-instance file lock, reports interrupted work from the previous
 * run, checks for a self-update, and runs the wizard while it holds the lock. Both global handlers
 * pass exceptions to HandleGlobalError, and the second argument tells it whether the exception
 * came from the AppDomain.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using PrinterAutoInstaller.Api;
using PrinterAutoInstaller.Forms;
using PrinterAutoInstaller.Installer;
using PrinterAutoInstaller.Models;
using PrinterAutoInstaller.Utils;

namespace PrinterAutoInstaller
{
    internal static partial class Program
    {
        // 이번 실행에서 난 전역 오류 수 — 서버 접수는 3건까지
        static int _globalErrorCount;
        // 시험 인쇄 자식 프로세스로 떠 있는가
        static bool _childMode;
        // crashtest 로 켜졌는가 — 서버 접수를 생략한다
        static bool _crashTestMode;

        [DllImport("user32.dll")] static extern bool IsIconic(IntPtr hWnd);
        [DllImport("user32.dll")] static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
        [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr hWnd);

        [STAThread]
        static int Main(string[] args)
        {
            // With no arguments the mode is the empty string, which matches no special mode, so
            // the run falls through to the normal single-instance wizard start.
            string mode = args.Length > 0 ? args[0] : "";
            // 시험 인쇄 자식: 드라이버가 죽어도 본 프로그램은 남도록 따로 떠서 한 장만 찍고 끝난다
            if (args.Length >= 2 && mode == PrinterManager.TestPrintChildArg)
            {
                // The child returns before any WinForms setup, so it attaches only the AppDomain
                // handler. Whatever RunTestPrintChild returns becomes the process exit code.
                _childMode = true;
                AppDomain.CurrentDomain.UnhandledException += (s, e) => HandleGlobalError(e.ExceptionObject as Exception, true);
                return PrinterManager.RunTestPrintChild(args[1]);
            }
            if (args.Length >= 2 && mode == "selftest-epson") return RunEpsonSampleCheck(args[1]);
            if (args.Length >= 3 && mode == "bench")
            {
                // The repeat count defaults to 1 when there is no fourth argument. int.Parse
                // throws on non-numeric text, and at this point no global handler is attached yet.
                Console.WriteLine(AddPrinterBench.Run(args[1], args[2], args.Length >= 4 ? int.Parse(args[3]) : 1));
                return 0;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // CatchException sends exceptions from the UI thread to ThreadException instead of the
            // AppDomain handler. It has to be set before any form is created, which is why it
            // comes before the preview modes and the wizard.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (s, e) => HandleGlobalError(e.Exception, false);
            AppDomain.CurrentDomain.UnhandledException += (s, e) => HandleGlobalError(e.ExceptionObject as Exception, true);

            if (args.Length >= 2 && mode == "uipreview") { WizardForm.RenderPreviews(args[1]); return 0; }
            if (args.Length >= 2 && mode == "handpreview") { WizardForm.RenderHandPreviews(args[1]); return 0; }
            if (mode == "crashtest")
            {
                // 전역 오류 처리를 실제로 태운다: 일꾼 스레드의 처리 못한 오류 → 기록 → 종료코드 1
                _crashTestMode = true;
                Logger.Instance.Info("crashtest: 일부러 오류를 낸다");
                // The exception is thrown on a worker thread, so ThreadException never sees it; it
                // goes through the AppDomain UnhandledException handler instead.
                var t = new Thread(() => { throw new InvalidOperationException("crashtest: 일부러 낸 오류"); });
                t.Start();
                t.Join();
                return 1;
            }

            // 하나만 실행 — 방금 새 판으로 바뀐 실행은 옛 판이 아직 닫히는 중일 수 있어 막지 않는다
            bool updated = SelfUpdater.WasJustUpdated(args);
            // The using block keeps the lock handle open for the whole of Application.Run, and
            // disposing it at exit releases the lock. A run that has just been updated goes on
            // even when the lock is null, in which case it holds no lock at all.
            using (FileStream instance = TakeInstanceLock())
            {
                if (instance == null && !updated)
                {
                    Logger.Instance.Info("이미 실행 중 — 앞 창을 앞으로 가져오고 끝낸다");
                    ActivateExistingInstance();
                    return 0;
                }
                ReportLeftovers();
                if (updated)
                {
                    SelfUpdater.AfterUpdatedStart(args);
                }
                else
                {
                    string next = SelfUpdater.CheckAndPrepare();
                    // If preparing or launching the new version fails, the current version
                    // continues into the wizard.
                    if (next != null && SelfUpdater.Launch(next)) return 0;
                }
                Application.Run(new WizardForm());
            }
            return 0;
        }

        // 실행 중 표시 — 잠근 파일을 쥐고 있는 동안 다른 실행은 잠그지 못한다. 못 잠그면 null.
        static FileStream TakeInstanceLock()
        {
            FileStream fs = null;
            try
            {
                // The lock file sits in the same folder as the install marker file, and that
                // folder is created if it does not exist.
                string path = Path.Combine(Path.GetDirectoryName(InstallMarker.FilePath), "instance.lock");
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // FileShare.ReadWrite lets a second instance open the file. The byte-range Lock on
                // the next line is the step that throws IOException while another process holds
                // byte 0.
                fs = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
                fs.Lock(0, 1);
                return fs;
            }
            catch (IOException)
            {
                // The stream is disposed here so that a failed lock does not leave the file handle
                // open.
                fs?.Dispose();
                return null;
            }
        }

        // 지난번에 끝나지 않은 설치·시험 인쇄가 남긴 표시 — 기록하고 오류로 접수한다
        static void ReportLeftovers()
        {
            var errors = new List<InstallErrorInfo>();
            // TakeLeftover returns null when the previous run finished normally, so only
            // interrupted work produces an error entry.
            string install = InstallMarker.TakeLeftover();
            if (install != null)
            {
                Logger.Instance.Warning("지난번 설치가 끝나지 않고 멈춤:\n" + install.Trim());
                errors.Add(new InstallErrorInfo
                {
                    Step = "설치 중단(" + InstallMarker.ValueOf(install, "step") + ")",
                    Manufacturer = InstallMarker.ValueOf(install, "manufacturer"),
                    Model = InstallMarker.ValueOf(install, "model"),
                    PrinterIp = InstallMarker.ValueOf(install, "ip"),
                    ErrorMessage = "지난번 설치가 끝나지 않은 채 프로그램이 닫혔습니다",
                    AttemptedParams = install.Trim(),
                    LogTail = Logger.Instance.GetRecentLogTail(200),
                });
            }
            string print = TestPrintMarker.TakeLeftover();
            if (print != null)
            {
                Logger.Instance.Warning("지난번 시험 인쇄가 끝나지 않고 멈춤:\n" + print.Trim());
                errors.Add(new InstallErrorInfo
                {
                    Step = "시험 인쇄(중단)",
                    Manufacturer = TestPrintMarker.ValueOf(print, "manufacturer"),
                    Model = TestPrintMarker.ValueOf(print, "model"),
                    ErrorMessage = "지난번 시험 인쇄 중 프로그램이 닫혔습니다 (드라이버 " + TestPrintMarker.ValueOf(print, "driver") + ")",
                    AttemptedParams = print.Trim(),
                    LogTail = Logger.Instance.GetRecentLogTail(200),
                });
            }
            // Both leftovers are sent together in one call, and no call is made when neither was
            // found.
            if (errors.Count > 0) new DrvApiClient().SendErrorLog(errors);   // 결과를 기다리지 않는다
        }
    }
}
