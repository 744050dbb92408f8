/*
 * Asks whether to remove printers left by an earlier install and, in AskCleanupAndRun, runs that
 * removal in the same window while showing progress. Choosing cleanup with a work callback swaps
 * the layout to a progress screen and starts the callback on a pool thread, handing it this dialog
 * as ICleanupProgress. Report and FinishProgress then post updates, and the final Close, back to
 * the UI thread with BeginInvoke. The cancel button only raises a flag that the callback reads
 * through Cancelled. AskCleanup returns the answer without running anything.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using PrinterAutoInstaller.Installer;
using PrinterAutoInstaller.Utils;

namespace PrinterAutoInstaller.Forms
{
    // 예전 설치가 남긴 프린터를 정리할지 묻는다.
    // "정리하고 설치"(권장) / "그대로 두고 설치" — 답을 못 받으면(창을 그냥 닫으면) 정리하지 않는다.
    public class StaleCleanupDialog : Form, ICleanupProgress
    {
        /// <summary>
        /// Stays false unless the cleanup button is clicked, so closing the window any other way
        /// means no cleanup.
        /// </summary>
        private bool _cleanup;
        private Label _pgTitle, _pgCount, _pgName, _pgNote;
        private ProgressBar _pgBar;
        private Button _pgCancel;
        /// <summary>
        /// Volatile because the UI thread writes it while the worker thread reads it through
        /// Cancelled.
        /// </summary>
        private volatile bool _cancelled;   // 정리를 멈출 길이 있어야 한다
        private System.Action<ICleanupProgress> _work;   // 답하자마자 정리를 시작해, 끝나는 곳에서 이 창이 닫힌다

        public bool Cancelled { get { return _cancelled; } }

        /// <summary>정리할지 묻고, 정리를 고르면 같은 창에서 진행 상황을 보이며 작업을 끝까지 돌린다.</summary>
        public static bool AskCleanupAndRun(IWin32Window owner,
            List<PrinterManager.InstalledPrinterEntry> entries, System.Action<ICleanupProgress> work)
        {
            using (var dlg = new StaleCleanupDialog(entries))
            {
                dlg._work = work;
                dlg.ShowDialog(owner);
                // Returns true once cleanup was chosen, even if the work then failed, since
                // failures are only logged.
                return dlg._cleanup;
            }
        }

        public static bool AskCleanup(IWin32Window owner, List<PrinterManager.InstalledPrinterEntry> entries)
        {
            using (var dlg = new StaleCleanupDialog(entries))
            {
                dlg.ShowDialog(owner);
                return dlg._cleanup;
            }
        }

        public StaleCleanupDialog(List<PrinterManager.InstalledPrinterEntry> entries)
        {
            Text = "예전 설치 정리";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = UiTheme.Window;
            Font = new Font("맑은 고딕", 10F);
            // Height grows by 28px per listed entry, up to five: e.g. seven entries give 240 + 5 *
            // 28 = 380.
            ClientSize = new Size(480, 240 + Math.Min(entries.Count, 5) * 28);

            var head = new Label
            {
                Text = "이 프린터의 예전 설치가 남아 있습니다",
                Font = new Font("맑은 고딕", 13F, FontStyle.Bold),
                ForeColor = UiTheme.Text,
                AutoSize = true, Location = new Point(24, 22)
            };
            Controls.Add(head);

            int y = 62;
            int shown = 0;
            foreach (var e in entries)
            {
                // After five rows the rest are summarised in one line, e.g. seven entries show
                // five rows and "…외 2개".
                if (shown >= 5)
                {
                    var more = new Label { Text = "…외 " + (entries.Count - 5) + "개", ForeColor = UiTheme.TextSub, AutoSize = true, Location = new Point(36, y) };
                    Controls.Add(more);
                    y += 28;
                    break;
                }
                var row = new Label
                {
                    Text = "·  " + e.Name + "   (" + e.Reason + ")",
                    ForeColor = UiTheme.Text, AutoSize = true, Location = new Point(36, y),
                    MaximumSize = new Size(420, 0)
                };
                Controls.Add(row);
                y += 28;
                shown++;
            }

            var info = new Label
            {
                Text = "정리하면 위 항목만 지워지고, 다른 프린터는 건드리지 않습니다.",
                ForeColor = UiTheme.TextSub, AutoSize = true, Location = new Point(24, y + 8),
                MaximumSize = new Size(432, 0)
            };
            Controls.Add(info);

            var btnClean = new Button { Text = "정리하고 설치  (권장)", Size = new Size(210, 44), Location = new Point(24, ClientSize.Height - 68) };
            UiTheme.StylePrimary(btnClean);
            btnClean.Click += (s, ev) =>
            {
                _cleanup = true;
                if (_work == null) { Close(); return; }        // 작업을 넘기지 않은 호출부는 닫기만 한다
                SwitchToProgress(entries.Count);
                // The callback is copied to a local before the task captures it. It runs on a pool
                // thread, so the dialog keeps processing messages, and its exceptions are logged
                // instead of stopping the install.
                var work = _work;
                // finally에서 창을 닫아, 정리가 성공하든 실패하든 창만 남지 않는다
                Task.Run(() => { try { work(this); } catch (Exception ex) { Logger.Instance.Warning("기존 설치 정리 실패 (설치는 계속): " + ex.Message); } finally { FinishProgress(); } });
            };
            Controls.Add(btnClean);

            var btnKeep = new Button { Text = "그대로 두고 설치", Size = new Size(210, 44), Location = new Point(246, ClientSize.Height - 68) };
            UiTheme.StyleSecondary(btnKeep);
            btnKeep.Click += (s, ev) => { _cleanup = false; Close(); };
            Controls.Add(btnKeep);

            AcceptButton = btnClean; CancelButton = btnKeep;
        }

        /// <summary>정리하는 동안 진행 상황을 보이는 화면으로 바꾼다.</summary>
        public void SwitchToProgress(int total)
        {
            // Clearing the controls drops the list and both buttons. The close box and
            // Accept/Cancel buttons are removed so the title bar, Enter or Esc cannot end the
            // dialog mid-cleanup, which leaves FinishProgress to close it.
            Controls.Clear();
            ControlBox = false;
            AcceptButton = null; CancelButton = null;
            ClientSize = new Size(480, 262);

            _pgTitle = new Label
            {
                Text = "예전 설치를 정리하고 있습니다",
                Font = new Font("맑은 고딕", 13F, FontStyle.Bold),
                ForeColor = UiTheme.Text, AutoSize = true, Location = new Point(24, 24)
            };
            Controls.Add(_pgTitle);

            // A total of 0 still yields a bar with Maximum 1.
            _pgBar = new ProgressBar { Location = new Point(24, 70), Size = new Size(432, 18), Minimum = 0, Maximum = Math.Max(total, 1), Value = 0, Style = ProgressBarStyle.Continuous };
            Controls.Add(_pgBar);
            _pgCount = new Label { Text = "0 / " + total, Font = new Font("맑은 고딕", 10F, FontStyle.Bold), ForeColor = UiTheme.Text, AutoSize = true, Location = new Point(24, 98) };
            Controls.Add(_pgCount);
            _pgName = new Label { Text = "", ForeColor = UiTheme.TextSub, Location = new Point(24, 124), Size = new Size(432, 48) };
            Controls.Add(_pgName);
            _pgNote = new Label
            {
                Text = "다 지우면 설치가 이어집니다. 잠시만 기다려 주세요.",
                ForeColor = UiTheme.TextSub, AutoSize = true, Location = new Point(24, 180),
                MaximumSize = new Size(432, 0)
            };
            Controls.Add(_pgNote);

            _pgCancel = new Button { Text = "취소", Size = new Size(140, 42), Location = new Point(316, 204) };
            UiTheme.StyleSecondary(_pgCancel);
            _pgCancel.Click += (s, ev) =>
            {
                // Only a flag is raised; the work must poll Cancelled, and the dialog still closes
                // through FinishProgress when the work returns.
                _cancelled = true;
                _pgCancel.Enabled = false;
                _pgCancel.Text = "멈추는 중...";
                _pgNote.Text = "지우던 것 하나만 마치고 멈춥니다. 설치는 그대로 이어집니다.";
            };
            Controls.Add(_pgCancel);
        }

        public void Report(int done, int total, string phase, string name)
        {
            // 핸들이 없거나 파기된 창에는 표시하지 않는다 — 정리는 그대로 돈다.
            if (IsDisposed || Disposing || !IsHandleCreated) return;
            try
            {
                // Report is called from the worker thread, so control updates are posted to the UI
                // thread. The try covers the window closing between the check above and
                // BeginInvoke.
                BeginInvoke((MethodInvoker)(() =>
                {
                    if (IsDisposed || Disposing || _pgBar == null) return;   // 창을 닫은 직후 밀려 오던 호출
                    if (_pgBar.Maximum != Math.Max(total, 1))
                        _pgBar.Maximum = Math.Max(total, 1);
                    // done is clamped to the bar's Maximum because setting Value above Maximum
                    // throws.
                    SetBarNow(Math.Min(done, _pgBar.Maximum));
                    _pgTitle.Text = phase;                        // 현재 단계 이름
                    _pgCount.Text = done + " / " + total;
                    _pgName.Text = name;
                }));
            }
            catch (Exception ex) { Logger.Instance.Warning("정리 진행 표시 실패 (계속 진행): " + ex.Message); }
        }

        /// <summary>막대가 보간 없이 바로 값을 보이도록, 한 칸 위를 거쳐 값을 넣는다.</summary>
        private void SetBarNow(int v)
        {
            if (_pgBar == null) return;
            // Below the maximum, the bar can step one above the value and back down.
            if (v < _pgBar.Maximum)
            {
                _pgBar.Value = v + 1;
                _pgBar.Value = v;
                return;
            }
            // 마지막 칸: 갭(last+1)을 거쳐 다시 내려오면 보간 없이 last로 멈춘다
            int last = _pgBar.Maximum;
            _pgBar.Maximum = last + 1;
            _pgBar.Value = last + 1;
            _pgBar.Value = last;
            _pgBar.Maximum = last;
        }

        public void FinishProgress()
        {
            // 정리가 끝나면 UI 스레드에서 창을 닫는다
            if (IsDisposed || Disposing || !IsHandleCreated) return;
            // Closing is posted to the UI thread because FinishProgress runs in the worker's
            // finally; Close ends ShowDialog, so the Ask method returns.
            try { BeginInvoke((MethodInvoker)(() => { if (!IsDisposed) Close(); })); }
            catch (Exception ex) { Logger.Instance.Warning("정리 창 닫기 실패: " + ex.Message); }
        }
    }
}
