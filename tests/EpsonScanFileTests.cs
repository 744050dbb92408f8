/*
 * Checks, without touching disk, the text rules EpsonScan2Setup applies to its connection and
 * preferred-scanner files. AddDevice merges a device built by BuildDevice into existing JSON text
 * and reports, through out parameters, which GUID is in effect and whether the entry was already
 * there. SetPreferred records the chosen scanner while keeping the keys it has seen before.
 */
using PrinterAutoInstaller.Installer;
using Xunit;

namespace PrinterAutoInstaller.Tests
{
    // EPSON Scan 2 의 ConnectInfo.dat·PreferredInfo.dat 고치기 규칙.
    public class EpsonScanFileTests
    {
        /// <summary>
        /// The two models differ in ScannerId, so a replaced entry shows up as its ID disappearing
        /// from the text.
        /// </summary>
        private static readonly EpsonScan2Setup.ModelInfo Wf = new EpsonScan2Setup.ModelInfo { ScannerId = "ES0152", ModelName = "WF-C5890 Series" };
        private static readonly EpsonScan2Setup.ModelInfo Other = new EpsonScan2Setup.ModelInfo { ScannerId = "ES0199", ModelName = "L6270 Series" };

        [Fact]
        public void SameIpKeepsEntryOtherModelReplacesItNewIpAppends()
        {
            string t1 = EpsonScan2Setup.AddDevice(null, EpsonScan2Setup.BuildDevice(Wf, "127.42.0.11", "", "a", "G1"), out string g1, out bool there1);
            Assert.Equal("G1", g1); Assert.False(there1);
            // Same model at the same address: the stored G1 is kept, the new G2 is dropped, and
            // "there" reports true.
            string t2 = EpsonScan2Setup.AddDevice(t1, EpsonScan2Setup.BuildDevice(Wf, "127.42.0.11", "", "a", "G2"), out string g2, out bool there2);
            Assert.Equal("G1", g2); Assert.True(there2);
            // A different model at the same address replaces the old entry, which is why ES0152 no
            // longer appears in t3.
            string t3 = EpsonScan2Setup.AddDevice(t2, EpsonScan2Setup.BuildDevice(Other, "127.42.0.11", "", "b", "G3"), out string g3, out _);
            Assert.Equal("G3", g3);
            Assert.DoesNotContain("ES0152", t3);
            // A new address is appended alongside the existing entries, so both IDs are present.
            string t4 = EpsonScan2Setup.AddDevice(t3, EpsonScan2Setup.BuildDevice(Wf, "127.42.0.12", "", "c", "G4"), out _, out _);
            Assert.Contains("ES0199", t4); Assert.Contains("ES0152", t4);
            // 망가진 파일은 새로 만든다.
            EpsonScan2Setup.AddDevice("{not json", EpsonScan2Setup.BuildDevice(Wf, "127.42.0.11", "", "a", "G5"), out string g5, out bool there5);
            // Unparsable input is treated as if there were no file, so the new GUID is used and
            // nothing counts as already present.
            Assert.Equal("G5", g5); Assert.False(there5);
        }

        [Fact]
        public void PreferredPointsAtScannerAndKeepsOtherKeys()
        {
            // The calls are chained: ES0199 is set first, then ES0152. Key "_" follows the latest
            // call, and each scanner ID keeps its own GUID.
            var j = EpsonScan2Setup.ParseJson(EpsonScan2Setup.SetPreferred(EpsonScan2Setup.SetPreferred(null, "ES0199", "G0"), "ES0152", "G1"));
            Assert.Equal("ES0152", (string)j["_"]["string"]);
            Assert.Equal("G1", (string)j["ES0152"]["string"]);
            Assert.Equal("G0", (string)j["ES0199"]["string"]);
        }
    }
}
