/*
 * Finds and raises a top-level window that appears after a snapshot is taken. Callers first record
 * the visible, titled top-level window handles with SnapshotTopWindows, then start whatever opens
 * the new window, and then pass that set to BringNewWindowToFront. Both methods log exceptions and
 * return an empty set or false.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace PrinterAutoInstaller.Utils
{
    public static class WindowHelper
    {
        [DllImport("user32.dll")] static extern bool EnumWindows(EnumProc cb, IntPtr lParam);
        [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr hWnd);
        [DllImport("user32.dll")] static extern int GetWindowTextLength(IntPtr hWnd);
        [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("user32.dll")] static extern bool IsIconic(IntPtr hWnd);
        [DllImport("user32.dll")] static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
        delegate bool EnumProc(IntPtr hWnd, IntPtr lParam);
        const int SW_RESTORE = 9;

        public static HashSet<long> SnapshotTopWindows()
        {
            var set = new HashSet<long>();
            try
            {
                // This uses the same visible-and-titled filter as the search, so hidden or
                // untitled windows are never treated as new.
                EnumWindows((h, l) => { if (IsWindowVisible(h) && GetWindowTextLength(h) > 0) set.Add(h.ToInt64()); return true; }, IntPtr.Zero);
            }
            catch (Exception ex) { Logger.Instance.Warning("창 목록 찍기 실패 (앞으로 가져오기 생략): " + ex.Message); }
            return set;
        }

        public static bool BringNewWindowToFront(HashSet<long> before, int timeoutMs)
        {
            try
            {
                int elapsed = 0;
                while (elapsed < timeoutMs)
                {
                    // The sleep comes before each check and only sleep time counts toward the
                    // timeout. For example, a timeout of 1000 runs checks at 300, 600, 900 and
                    // 1200 ms, and the calling thread is blocked the whole time.
                    System.Threading.Thread.Sleep(300);
                    elapsed += 300;
                    IntPtr found = IntPtr.Zero;
                    EnumWindows((h, l) => {
                        // Returning false stops EnumWindows at the first match, so the first new
                        // window in enumeration order is chosen. Handles are compared as Int64
                        // values to match the snapshot keys.
                        if (!before.Contains(h.ToInt64()) && IsWindowVisible(h) && GetWindowTextLength(h) > 0) { found = h; return false; }
                        return true;
                    }, IntPtr.Zero);
                    if (found != IntPtr.Zero)
                    {
                        if (IsIconic(found)) ShowWindow(found, SW_RESTORE);
                        SetForegroundWindow(found);
                        Logger.Instance.Info("외부 설치 창을 앞으로 가져옴 (handle=" + found.ToInt64() + ")");
                        return true;
                    }
                }
            }
            catch (Exception ex) { Logger.Instance.Warning("설치 창 앞으로 가져오기 실패 (무시): " + ex.Message); }
            return false;
        }
    }
}
