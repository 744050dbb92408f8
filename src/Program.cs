/*
 * Holds two helpers of the entry class: a last-resort error handler and activation of an already
 * running copy. HandleGlobalError shares the static flags _childMode and _crashTestMode and the
 * counter _globalErrorCount, so one handler serves child runs, test runs and normal runs.
 * ActivateExistingInstance finds another process with the same name and brings its window forward
 * through Win32 window calls.
 */
using System;
using System.Collections.Generic;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using PrinterAutoInstaller.Api;
using PrinterAutoInstaller.Models;
using PrinterAutoInstaller.Utils;

namespace PrinterAutoInstaller
{
    internal static partial class Program
    {
        // 예상 못 한 오류(전역) 처리.
        // 자식(가이드/자가갱신/롤백) 실행이면 메시지를 콘솔에 쓰고 끝낸다(fatal=false면 종료코드 2).
        // 그 밖에는 로그를 남기고, 오류 1회당 3건까지만 서버에 접수한 뒤 안내 대화상자를 띄운다.
        // crashtest 때는 서버 접수를 생략한다.
        // fatal=true면 서버 전송을 최대 3초 기다리고, 마지막에 Environment.Exit(1)로 종료한다.
        private static void HandleGlobalError(Exception ex, bool fatal)
        {
            // The atomic increment numbers each error across threads. Only the first three errors
            // of the whole process (count 1 to 3) are reported and shown in a dialog. A fourth
            // error gets count 4 and is only logged.
            int count = Interlocked.Increment(ref _globalErrorCount);
            try
            {
                if (_childMode)
                {
                    try
                    {
                        Console.Write(ex?.Message ?? "오류");
                    }
                    catch
                    {
                    }
                    // A fatal error in a child run skips this exit, returns, and is then ended by
                    // the finally block with code 1.
                    if (!fatal)
                    {
                        Environment.Exit(2);
                    }
                    return;
                }

                Logger.Instance.Error(fatal ? "처리 못한 오류(종료)" : "처리 못한 오류(계속)", ex);
                if (count <= 3)
                {
                    if (_crashTestMode)
                    {
                        Logger.Instance.Info("crashtest: 서버 접수는 생략한다 (시험이 실제 알림으로 가지 않게)");
                    }
                    else
                    {
                        try
                        {
                            var api = new DrvApiClient();
                            var errors = new List<InstallErrorInfo>
                            {
                                new InstallErrorInfo
                                {
                                    Step = fatal ? "프로그램 다운(전역)" : "화면 오류(전역)",
                                    ErrorMessage = ex?.Message ?? "(예외 정보 없음)",
                                    StackTrace = ex?.StackTrace,
                                    InnerException = ex?.InnerException?.ToString(),
                                    HResult = ex != null ? "0x" + ex.HResult.ToString("X8") : null,
                                    LogTail = Logger.Instance.GetRecentLogTail(200)
                                }
                            };
                            Task<bool> send = api.SendErrorLog(errors);
                            if (fatal)
                            {
                                // Only fatal sends are waited on, and for at most 3000 ms, so the
                                // exit below is not held up by a slow server. Non-fatal sends
                                // carry on in the background.
                                send.Wait(3000);
                            }
                        }
                        catch
                        {
                        }
                    }

                    // The dialog appears even when sending threw or crashtest skipped it.
                    MessageBox.Show(
                        fatal
                            ? "프로그램에 문제가 생겨 종료합니다.\n\n문제 내용은 저희에게 자동으로 접수되었습니다.\n프로그램을 다시 실행해 주세요.\n계속 반복되면 안내받은 번호로 연락 주세요."
                            : "작업 중 문제가 생겼습니다.\n\n문제 내용은 저희에게 자동으로 접수되었습니다.\n하던 작업이 안 된 것 같으면 한 번 더 시도해 주세요.",
                        "프린터 자동 설치",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Exclamation);
                }
            }
            catch
            {
            }
            finally
            {
                // Because this is in finally, a fatal error ends the process even if logging,
                // sending or the dialog throws, and also after the child-mode return.
                if (fatal)
                {
                    Environment.Exit(1);
                }
            }
        }

        private static void ActivateExistingInstance()
        {
            var current = System.Diagnostics.Process.GetCurrentProcess();
            // Matching by process name finds other copies started from an executable with the same
            // name, including this process, which is skipped by Id.
            var processes = System.Diagnostics.Process.GetProcessesByName(current.ProcessName);
            foreach (var p in processes)
            {
                if (p.Id != current.Id)
                {
                    IntPtr hWnd = p.MainWindowHandle;
                    // A process without a main window is passed over. The loop stops at the first
                    // process that has one.
                    if (hWnd != IntPtr.Zero)
                    {
                        // A minimized window is restored first, so the foreground call shows a
                        // visible window.
                        if (IsIconic(hWnd)) ShowWindow(hWnd, 9); // SW_RESTORE
                        SetForegroundWindow(hWnd);
                        break;
                    }
                }
            }
        }
    }
}
