using System.Linq;
using PrinterAutoInstaller.Forms;
using Xunit;

namespace PrinterAutoInstaller.Tests
{
    // 마법사가 스스로 만든 화면에 쪼마 선생을 얹어 잰 결과로 자리 규칙을 본다 (Xvfb 위에서).
    [Collection("HandGuide")]
    public class HandGuideLayoutTests
    {
        [Fact]
        public void OnWizardScreensBubbleStaysInsideAndOffButtonsAndHandOffButtonsAlsoAt150Percent()
        {
            foreach (float scale in new[] { 1f, 1.5f })
            {
                var results = WizardForm.MeasureHandLayouts(scale, null);
                Assert.Equal(4, results.Count(r => r.TargetText != null));   // 네 화면 모두 가리킨다
                foreach (var r in results)
                {
                    Assert.True(r.BubbleInside, r.ToString());
                    Assert.True(r.BubbleOnButtons == 0 && r.HandOnButtons == 0 && r.BubbleOnText == 0, r.ToString());
                    Assert.True(r.Lift >= 0 && r.MovedRight >= 0, r.ToString());
                }
            }
        }
    }
}
