/*
 * Drives a HandGuide on a real host form. The hand counts as shown when one of the host's owned
 * forms is visible, which is expected only while the host is up, the target is visible and the
 * guide has not been dismissed. HandGuideCollection turns off parallel runs for every class placed
 * in the "HandGuide" collection, because these tests open windows.
 */
using System.Linq;
using System.Windows.Forms;
using PrinterAutoInstaller.Utils;
using Xunit;

namespace PrinterAutoInstaller.Tests
{
    // 창을 띄우는 시험은 다른 시험과 동시에 돌리지 않는다 (Mono WinForms)
    [CollectionDefinition("HandGuide", DisableParallelization = true)]
    public class HandGuideCollection { }

    [Collection("HandGuide")]
    public class HandGuideTests
    {
        /// <summary>
        /// The hand is detected indirectly, as any visible form owned by the host.
        /// </summary>
        static bool HandShown(Form host) { return host.OwnedForms.Any(f => f.Visible); }

        [Fact]
        public void PointAtNullHidesTheHandAndAfterDismissPointAtIsIgnored()
        {
            using (var host = new Form { ClientSize = new System.Drawing.Size(400, 300), ShowInTaskbar = false })
            {
                var btn = new Button { Text = "찾기", Left = 40, Top = 40, Width = 120, Height = 40 };
                host.Controls.Add(btn);
                var hand = new HandGuide(host);
                // Before Show, PointAt only stores the target, and nothing becomes visible.
                hand.PointAt(btn, "먼저 누르세요");   // 창이 뜨기 전 — 기억만 한다
                Assert.False(HandShown(host));
                host.Show();
                Application.DoEvents();
                Assert.True(HandShown(host));

                // Null clears the target and hides the hand at once, with no message pump needed.
                hand.PointAt(null, null);
                Assert.Null(hand.Target);
                Assert.False(HandShown(host));

                hand.PointAt(btn, "먼저 누르세요");
                Assert.True(HandShown(host));
                btn.Visible = false;                  // 대상이 숨으면 손도 숨는다
                Application.DoEvents();
                // Hiding after the target disappears is not expected immediately, only after two
                // message pumps with a pause of about 120 ms between them.
                System.Threading.Thread.Sleep(120);
                Application.DoEvents();
                Assert.False(HandShown(host));

                btn.Visible = true;
                // After Dismiss, a later PointAt is ignored, so Target stays null even after
                // events are pumped.
                hand.Dismiss();
                hand.PointAt(btn, "다시");
                Application.DoEvents();
                Assert.Null(hand.Target);
                Assert.False(HandShown(host));
                host.Close();
            }
        }
    }
}
