/*
 * Shows a modal warning for a printer with no install record and returns whether the user still
 * chose it. The select button stays disabled and grey until the confirmation box is checked. Only
 * that button, with the box checked, returns true; the cancel button, Esc or closing the window
 * return false. When AnswerForTest is set, Ask returns its answer without showing any window.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using PrinterAutoInstaller.Utils;

namespace PrinterAutoInstaller.Forms
{
    // 설치 기록에 없는 프린터를 고를 때, 관리 업체에 확인했는지 먼저 묻는다.
    public class UnmanagedPrinterDialog : Form
    {
        private bool _ok;
        internal readonly CheckBox Confirm;
        internal readonly Button BtnSelect;

        /// <summary>시험에서 창 없이 답을 돌려받기 위한 훅. 인자는 (프린터 이름, IP)이다.</summary>
        internal static Func<string, string, bool> AnswerForTest;

        /// <summary>교차 확인 결과: true면 이 프린터를 설치, false면 선택 해제.</summary>
        public static bool Ask(IWin32Window owner, string printerName, string ip)
        {
            // While the hook is set, no dialog or controls are built at all.
            if (AnswerForTest != null) return AnswerForTest(printerName, ip);
            using (var dlg = new UnmanagedPrinterDialog(printerName, ip))
            {
                dlg.ShowDialog(owner);
                return dlg._ok;
            }
        }

        public UnmanagedPrinterDialog(string printerName, string ip)
        {
            Text = "설치 기록 없는 프린터";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = UiTheme.Window;
            // 다른 화면과 같은 글꼴
            Font = new Font("맑은 고딕", 10F);
            // The buttons are placed 68px above the bottom of this fixed 300px client height.
            ClientSize = new Size(480, 300);

            Controls.Add(new Label
            {
                Text = "이 프린터는 설치한 기록이 없습니다",
                Font = new Font("맑은 고딕", 13F, FontStyle.Bold),
                ForeColor = UiTheme.Text, AutoSize = true, Location = new Point(24, 22)
            });

            Controls.Add(new Label
            {
                Text = "·  " + printerName + (string.IsNullOrEmpty(ip) ? "" : "   (" + ip + ")"),
                ForeColor = UiTheme.Text, AutoSize = true, Location = new Point(36, 62),
                MaximumSize = new Size(420, 0)
            });

            Controls.Add(new Label
            {
                Text = "관리 업체가 설치한 프린터가 아니면 문제가 생겨도 도와드리기 어렵습니다. 같은 사무실의 다른 업체 장비일 수 있으니, 관리 업체에 확인한 뒤 골라 주세요.",
                ForeColor = UiTheme.TextSub, AutoSize = true, Location = new Point(24, 98),
                MaximumSize = new Size(432, 0)
            });

            Confirm = new CheckBox
            {
                Text = "관리 업체에 확인했습니다. 이 프린터를 설치합니다.",
                ForeColor = UiTheme.Text, AutoSize = true, Location = new Point(24, 176)
            };
            Controls.Add(Confirm);

            BtnSelect = new Button { Text = "이 프린터 고르기", Size = new Size(210, 44), Location = new Point(24, ClientSize.Height - 68), Enabled = false };
            UiTheme.StylePrimary(BtnSelect);
            // Confirm.Checked is read again at click time, even though the button is enabled only
            // while it is checked.
            BtnSelect.Click += (s, e) => { _ok = Confirm.Checked; Close(); };
            Controls.Add(BtnSelect);

            var btnCancel = new Button { Text = "고르지 않기", Size = new Size(210, 44), Location = new Point(246, ClientSize.Height - 68) };
            UiTheme.StyleSecondary(btnCancel);
            btnCancel.Click += (s, e) => { _ok = false; Close(); };
            Controls.Add(btnCancel);

            // Esc는 고르지 않기로
            CancelButton = btnCancel;

            // 체크에 맞춰 고르기 버튼을 켜고 색을 바꾼다
            Action paint = () =>
            {
                BtnSelect.Enabled = Confirm.Checked;
                BtnSelect.BackColor = Confirm.Checked ? UiTheme.Accent : UiTheme.BorderStrong;
                BtnSelect.ForeColor = System.Drawing.Color.White;
            };
            // paint runs once now so the button starts with the disabled colour before any check
            // change; afterwards it keeps Enabled and the colour in step.
            Confirm.CheckedChanged += (s, e) => paint();
            paint();
        }
    }
}
