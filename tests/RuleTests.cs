/*
 * Unit tests for the pure rules the installer relies on, each checked with fixed inputs and no
 * server. They cover model-number extraction and matching, printer name generation, INF platform
 * reading and ordering, the pnputil argument form by Windows build, tray, media and paper matching
 * against driver lists, purpose suffix validation, stall detection and step timing. StallWatch and
 * StepTimer receive their clock from the test, so every time value is set explicitly rather than
 * read from the system.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PrinterAutoInstaller.Installer;
using PrinterAutoInstaller.Models;
using PrinterAutoInstaller.Utils;
using Xunit;

namespace PrinterAutoInstaller.Tests
{
    // 설치가 기대는 규칙들: 모델 짝짓기, 프린터 이름, INF 고르기, pnputil 인자, 용지함 짝짓기, 이름 꼬리, 멈춤·시간 재기.
    public class RuleTests
    {
        [Fact]
        public void ModelNumberAndBestMatch()
        {
            // The expected result is the letter-plus-digits token in upper case, keeping its
            // trailing letters; a string whose only digits are dotted numbers yields null.
            Assert.Equal("M404DN", ModelMatcher.ExtractModelNumber("HP LaserJet Pro M404dn"));
            // Letters glued in front of the code are dropped, so the expected token starts at the
            // single letter just before the digits.
            Assert.Equal("C3825", ModelMatcher.ExtractModelNumber("Canon iR-ADVDXC3825"));
            Assert.Null(ModelMatcher.ExtractModelNumber("Ricoh Universal Print 1.1.1"));
            var models = new List<ModelInfo>
            {
                new ModelInfo { Name = "Universal Print M404" },
                new ModelInfo { Name = "LaserJet Pro M404dw" },
                new ModelInfo { Name = "LBP3913" },
                new ModelInfo { Name = "LaserJet Pro M404dn" },
            };
            // Entries 0, 1 and 3 all carry the same number, but only entry 3 also has the same
            // trailing letters, so it must win over the earlier ones.
            Assert.Equal(3, ModelMatcher.FindBestIndex(models, "HP LaserJet Pro M404dn"));
            // 접미 글자만 다르면 짝이 되고, 번호가 다르면 짝이 아니다.
            Assert.Equal(2, ModelMatcher.FindBestIndex(models, "Canon LBP3913B"));
            // No entry carries this number, so -1 marks no match.
            Assert.Equal(-1, ModelMatcher.FindBestIndex(models, "M605"));
            // Filtering is expected to ignore case and keep the list's original order.
            Assert.Equal(new[] { "LaserJet Pro M404dw", "LaserJet Pro M404dn" },
                ModelMatcher.FilterModels(models, "laserjet").Select(m => m.Name));
        }

        [Fact]
        public void PrinterNamesFromModelAddressAndMakerAlias()
        {
            // The expected name is the model without its maker prefix, an underscore, and the last
            // octet of the address.
            Assert.Equal("M404dn_35", new PrinterConfig { Manufacturer = "HP", Model = "HP LaserJet Pro M404dn", IP = "192.0.2.35" }.GeneratePrinterName());
            // The run of letters before the code is dropped and a space is put between the digits
            // and the trailing letter run.
            Assert.Equal("C3530 III_7", new PrinterConfig { Manufacturer = "Canon", Model = "iR-ADVC3530III", IP = "10.0.0.7" }.GeneratePrinterName());
            // For USB the ordinal takes the place of the octet, and because the model is only
            // digits, the maker alias is expected to be replaced by an upper-case Latin form and
            // put in front.
            Assert.Equal("SINDOH 330_USB2", new PrinterConfig { Manufacturer = "신도", Model = "330", Connection = "usb", UsbOrdinal = 2 }.GeneratePrinterName());
            // A model without a number keeps its full text, with the maker put in front.
            Assert.Equal("HP Color LaserJet_9", new PrinterConfig { Manufacturer = "HP", Model = "Color LaserJet", IP = "1.2.3.9" }.GeneratePrinterName());
            // Sanitizing is expected to cut the name at the semicolon.
            Assert.Equal("CF3445A", PrinterConfig.SanitizePrinterName("CF3445A;firmware"));
        }

        [Fact]
        public void InfForThisPlatformComesFirst()
        {
            // One INF lists models only under the x86 decoration; the other uses an amd64
            // decoration with a version, and its section and model names come through %…% keys
            // resolved from [Strings].
            const string x86 = "[Manufacturer]\nA=Models,NTx86\n[Models.NTx86]\n\"P 1\"=i,x\n";
            const string amd = "[Manufacturer]\n%M%=Models,NTamd64.10.0\n[Models.NTamd64.10.0]\n%N%=i,x\n[Strings]\nM=\"Models\"\nN=\"P 1\" \"x\"\n";
            // The platform tag is lower case here and mixed case on the next call, so the test
            // relies on a case-insensitive comparison.
            Assert.True(InfArch.Read(x86, "ntamd64").NotForThisPlatform);
            // The model name is the first quoted string of the resolved value; the second quoted
            // string is not part of it.
            Assert.Equal(new[] { "P 1" }, InfArch.Read(amd, "NTamd64").PlatformNames);
            var texts = new Dictionary<string, string> { { "a.inf", x86 }, { "b.inf", amd }, { "c.inf", "" } };
            // Expected order: the file with models for this platform, then the empty file, then
            // the file marked not for this platform, so an INF without decoration data is kept
            // rather than dropped.
            Assert.Equal(new[] { "b.inf", "c.inf", "a.inf" },
                InfArch.PreferPlatform(texts.Keys.ToList(), p => InfArch.Read(texts[p], "ntamd64")));
        }

        [Fact]
        public void PnpUtilFormFollowsWindowsBuild()
        {
            // Build 14393 gets the /add-driver form; build 10586 and version 6.2 get the older -i
            // -a form.
            Assert.Equal("/add-driver \"d.inf\" /install", PnpUtilArgs.AddDriver("d.inf", new Version(10, 0, 14393)));
            Assert.Equal("-i -a \"d.inf\"", PnpUtilArgs.AddDriver("d.inf", new Version(10, 0, 10586)));
            Assert.Equal("-i -a \"d.inf\"", PnpUtilArgs.AddDriver("d.inf", new Version(6, 2)));
        }

        /// <summary>
        /// Builds an id/name list from alternating int and string arguments; the integer division
        /// ignores an odd trailing argument.
        /// </summary>
        private static List<KeyValuePair<int, string>> L(params object[] kv) =>
            Enumerable.Range(0, kv.Length / 2).Select(i => new KeyValuePair<int, string>((int)kv[2 * i], (string)kv[2 * i + 1])).ToList();

        [Fact]
        public void TraysMediaAndPaperMatchDriverNames()
        {
            // tray1 must pick the spaced name at 3 rather than the two-digit cassette at 2, so
            // numbers are matched whole; manual matches the local manual-feed name, and auto and
            // rear find no bin.
            var bins = L(1, "수동 급지", 2, "카세트12", 3, "카세트 1", 4, "Bypass Tray", 5, "봉투 다목적");
            Assert.Equal(3, TrayMatcher.FindBin(bins, "tray1"));
            Assert.Equal(1, TrayMatcher.FindBin(bins, "manual"));
            Assert.Null(TrayMatcher.FindBin(bins, "auto"));
            Assert.Null(TrayMatcher.FindBin(bins, "rear"));
            var media = L(10, "Plain Paper (Thin)", 11, "일반용지", 12, "두꺼운 용지 (사용자)", 13, "Thick");
            // The exact name at 13 is preferred over the longer local thick-paper name at 12.
            Assert.Equal(13, TrayMatcher.FindMedia(media, "thick", out bool fb));
            // preprinted has no entry of its own, so entry 11 is returned and the out flag reports
            // a fallback; label has neither.
            Assert.Equal(11, TrayMatcher.FindMedia(media, "preprinted", out fb));
            Assert.True(fb);
            Assert.Null(TrayMatcher.FindMedia(media, "label", out fb));
            var papers = L(300, "A4+", 301, "A4 (210x297)", 20, "Env #10");
            // A4+ is a different size, so the name with dimensions at 301 wins; envelope is
            // expected to map to the #10 entry, and keep yields null.
            Assert.Equal(301, TrayMatcher.FindPaper(papers, "a4"));
            Assert.Equal(20, TrayMatcher.FindPaper(papers, "envelope"));
            Assert.Null(TrayMatcher.FindPaper(papers, "keep"));
            // An exact A4 name beats A4+ even though it comes later in the list and has the lower
            // id.
            Assert.Equal(9, TrayMatcher.FindPaper(L(300, "A4+", 9, "A4"), "a4"));
        }

        [Fact]
        public void PurposeSuffixRules()
        {
            // A non-null result is an error message: blanks, eleven characters, a slash, and a
            // name already taken (ignoring case and surrounding spaces) are all rejected.
            Assert.NotNull(PurposePrinter.ValidateSuffix(" ", null));
            Assert.NotNull(PurposePrinter.ValidateSuffix("12345678901", null));
            Assert.NotNull(PurposePrinter.ValidateSuffix("a/b", null));
            // This word is expected to be rejected even with no taken names.
            Assert.NotNull(PurposePrinter.ValidateSuffix("양면", null));
            Assert.NotNull(PurposePrinter.ValidateSuffix("Bill", new[] { " bill " }));
            // Null means accepted; the taken list blocks only names that match it.
            Assert.Null(PurposePrinter.ValidateSuffix("영수증", new[] { "bill" }));
        }

        [Fact]
        public void StallIsReportedOncePerStepAndNotWhileWaitingForUser()
        {
            var t0 = new DateTime(2026, 1, 1);
            // The threshold is 45 seconds, and the start time comes from the test.
            var w = new StallWatch(TimeSpan.FromSeconds(45), t0);
            w.Progress("드라이버 다운로드", t0);
            // 30 idle seconds is under the threshold; at 50 seconds the first report comes back as
            // 1.
            Assert.Equal(0, w.Check(t0.AddSeconds(30)));
            Assert.Equal(1, w.Check(t0.AddSeconds(50)));
            // The same step, still idle, is not reported a second time.
            Assert.Equal(0, w.Check(t0.AddMinutes(5)));
            w.Progress("드라이버 설치", t0.AddMinutes(5));
            w.WaitingForUser(true, t0.AddMinutes(5));
            // Four minutes spent waiting for the user do not count as a stall.
            Assert.Equal(0, w.Check(t0.AddMinutes(9)));
            w.WaitingForUser(false, t0.AddMinutes(9));
            // Idle time restarts when the wait ends, so three minutes later the new step is
            // reported with 3.
            Assert.Equal(3, w.Check(t0.AddMinutes(12)));
        }

        [Fact]
        public void StepTimerClosesStepsAndCountsHelpers()
        {
            double now = 0;
            // The timer reads time through the lambda, so the test moves the clock by assigning
            // now.
            var t = new StepTimer(() => now);
            // Marks made before Start are ignored and return null.
            Assert.Null(t.Mark("a"));
            t.Start("프린터");
            // The first mark only opens a step; there is nothing to close yet.
            Assert.Null(t.Mark("다운로드"));
            now = 1.25;
            StepTimer.CountHelper(StepTimer.PnpUtil);
            // The mark closes the download step after 1.25 s, which formatting may round to 1.2 or
            // 1.3, so the Replace lets either pass; the pnputil count belongs to the step being
            // closed.
            Assert.Equal("[걸린 시간] 다운로드: 1.3초 (pnputil 1번)", t.Mark("설치").Replace("1.2초", "1.3초"));
            now = 2;
            // Finish closes the open step and returns two lines, the second a total with the
            // per-step breakdown; after that the timer no longer runs.
            var lines = t.Finish("성공");
            Assert.Equal(2, lines.Count);
            Assert.StartsWith("[걸린 시간] 합계 프린터 성공: 전체 2.0초 — 다운로드 1.", lines[1]);
            Assert.False(t.Running);
        }
    }
}
