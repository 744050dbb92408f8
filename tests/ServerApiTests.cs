/*
 * Integration tests that call DrvApiClient against a running server and check its answers. They
 * cover share codes, model requests, error reports, install history lookup, the scan decision per
 * maker, self update, driver package integrity, and the failure values callers get when the server
 * cannot be reached. Async calls are awaited with .Result or .Wait(), so failures arrive as
 * AggregateException with the real exception inside. Test data takes random digits from the
 * ServerFormsTests helpers so repeated runs do not collide with records already on the server.
 * Sharing the Server collection with the form tests keeps them from running in parallel.
 */
#pragma warning disable xUnit1031 // 폼·클라이언트는 .Result 로 기다리는 쪽이라 시험도 그렇게 부른다
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using PrinterAutoInstaller.Api;
using PrinterAutoInstaller.Installer;
using PrinterAutoInstaller.Models;
using PrinterAutoInstaller.Utils;
using Xunit;
using static PrinterAutoInstaller.Tests.ServerFormsTests;

namespace PrinterAutoInstaller.Tests
{
    // DrvApiClient 로 하는 일들(공유 코드, 모델 요청, 오류 보고, 설치 이력, 스캔 판정, 자동 업그레이드)과 그 규칙.
    [Collection("Server")]
    public class ServerApiTests
    {
        /// <summary>
        /// xUnit creates a new test class instance for each test, so every test gets its own
        /// client.
        /// </summary>
        private readonly DrvApiClient _api = new DrvApiClient();

        [Fact]
        public void ShareByTemporaryCode_LoadsTheSamePrinters_UnknownCodeRefused()
        {
            // With no code chosen, the server is expected to issue a six-character upper-case
            // alphanumeric code.
            var up = _api.UploadConfig(Printers("127.42.0.11", "127.42.0.12"), null).Result;
            Assert.True(up.Success);
            Assert.Matches("^[A-Z0-9]{6}$", up.Code);
            Assert.Equal(2, up.PrinterCount);

            var down = _api.DownloadConfig(up.Code).Result;
            Assert.True(down.Success);
            // Downloaded entries are turned back into configs; order, model and the purpose tray
            // must survive the round trip.
            var cfg = down.Printers.Select(p => p.ToPrinterConfig()).ToList();
            Assert.Equal(new[] { "127.42.0.11", "127.42.0.12" }, cfg.Select(c => c.IP));
            Assert.Equal("WF-C5890", cfg[0].Model);
            Assert.Equal("manual", cfg[0].Purposes.Single().Tray);

            // An unknown code fails with a message that mentions expiry.
            var unknown = _api.DownloadConfig("ZZ9").Result;
            Assert.False(unknown.Success);
            Assert.Contains("만료", unknown.Message);
            // 이미 쓰는 코드를 지정하면 거절된다.
            string mine = "T" + Digits(5);
            Assert.True(_api.UploadConfig(Printers("127.42.0.11"), mine).Result.Success);
            Assert.False(_api.UploadConfig(Printers("127.42.0.12"), mine).Result.Success);
        }

        [Fact]
        public void ModelRequest_RepeatIsReportedAsDuplicate()
        {
            // A random suffix makes the model new to the server, so the first request is not a
            // duplicate; the second, sent with an email, is flagged as a duplicate but still saves
            // the email.
            string model = "ECOSYS P2040dn-" + Digits(5);
            string memo = "[설치 프로그램] 드라이버 없는 모델로 설치 시도 | 프린터 IP: 127.42.0.13";
            var first = _api.SubmitModelRequest("Kyocera", model, "", memo).Result;
            Assert.True(first.Success);
            Assert.False(first.Duplicated);
            var again = _api.SubmitModelRequest("Kyocera", model, "tech@example.com", memo).Result;
            Assert.True(again.Success && again.Duplicated && again.EmailSaved);
        }

        [Fact]
        public void ErrorReport_WithLargeLogTailIsAccepted()
        {
            string step = "시험 오류 " + Digits(6);
            // About 87,381 three-byte UTF-8 characters (roughly 256 KB) plus 80,000 ASCII
            // characters make a large log tail, and the report must still be accepted and written.
            var e = new InstallErrorInfo
            {
                Step = step, Manufacturer = "HP", Model = "HP LaserJet Pro M404dn", PrinterIp = "127.42.0.15",
                ErrorMessage = "pnputil 실패", LogTail = new string('가', 256 * 1024 / 3) + "\n" + new string('x', 80000)
            };
            Assert.True(_api.SendErrorLog(new List<InstallErrorInfo> { e }).Result);
            // The server appends reports as JSON lines under the folder named by PAI_STATE, which
            // lets the test confirm that the step text arrived.
            string log = File.ReadAllText(Path.Combine(Environment.GetEnvironmentVariable("PAI_STATE"), "server", "errors.jsonl"));
            Assert.Contains(step, log);
        }

        [Fact]
        public void InstallHistory_FromSuccessfulLogs_BySerialThenByMacOnlyWithoutSerial()
        {
            // Serial and MAC get random digits so that history from earlier runs cannot match.
            string serial = "X3B" + Digits(7), mac = "00:26:AB:" + Digits(2) + ":00:11";
            var cfg = Printers("127.42.0.11")[0];
            cfg.SerialNumber = serial; cfg.MacAddress = mac;
            cfg.PrinterName = "회계팀 컬러";
            Assert.True(_api.SendInstallLog(cfg, "inkjet", true).Result);
            // The failed log uses the same serial with a different model; if failures counted as
            // history, the lookup would return that model instead.
            var failed = Printers("127.42.0.11")[0];
            failed.SerialNumber = serial; failed.Model = "L6290";
            Assert.True(_api.SendInstallLog(failed, "inkjet", false).Result);   // 실패한 설치는 이력이 아니다

            // Three queries: by serial with a different IP (matched), by MAC alone with dashes and
            // lower case (matched, so the MAC is normalised), and by an unknown serial with the
            // known MAC (not matched, because the MAC is used only when no serial is given).
            var h = _api.LookupInstallHistory(new List<HistoryQueryItem>
            {
                new HistoryQueryItem { Serial = serial, Ip = "127.42.0.21", Model = "WF-C5890", Mac = "" },
                new HistoryQueryItem { Serial = "", Ip = "127.42.0.22", Model = "", Mac = mac.Replace(":", "-").ToLower() },
                new HistoryQueryItem { Serial = "OTHER" + Digits(5), Ip = "127.42.0.23", Model = "", Mac = mac },
            }).Result;
            Assert.False(_api.LastHistoryLookupFailed);
            // Results are keyed by the IP in each query, not by the IP stored with the history.
            Assert.Equal(new[] { "127.42.0.21", "127.42.0.22" }, h.Keys.OrderBy(k => k));
            var e = h["127.42.0.21"];
            Assert.Equal("WF-C5890", e.Model);
            // The stored name came from the user, so NameAuto is false, and the purpose suffix
            // from the Printers helper comes back.
            Assert.Equal("회계팀 컬러", e.PrinterName);
            Assert.False(e.NameAuto);
            Assert.Equal("라벨", e.Purposes.Single().Suffix);
        }

        [Fact]
        public void ScanDecision_PerMaker()
        {
            // Renders a decision as type, type/program, or none, so each maker case fits on one
            // line.
            Func<string, string, string> d = (m, model) =>
            {
                var r = ScanPolicy.DecideAsync(_api, m, model).Result;
                return r.Available ? r.ScanType + (r.ScanProgram != null ? "/" + r.ScanProgram : "") : "none";
            };
            Assert.Equal("epson", d("EPSON", "WF-C5890"));
            // Within one maker the answer depends on the model: a multifunction model gets a scan
            // type and a print-only model gets none.
            Assert.Equal("naps2", d("HP", "HP LaserJet Pro MFP M428fdw"));
            Assert.Equal("none", d("HP", "HP LaserJet Pro M404dn"));
            Assert.Equal("ftp/melvato", d("Samsung", "SL-X4300LX"));
            Assert.Equal("canon", d("Canon", "iR 2625"));
            Assert.Equal("ftp/melvato", d("Canon", "iR-ADV C3520"));
            Assert.Equal("ftp/melvato", d("Sindoh", "D330"));
            Assert.Equal("none", d("Brother", "MFC-L8900CDW"));
        }

        [Fact]
        public void SelfUpdate_NoNewerVersion_GoesOn()
        {
            // The disable variable is cleared for this test and restored in finally, so later
            // tests see the value the environment had before.
            string old = Environment.GetEnvironmentVariable(SelfUpdater.DisableEnv);
            Environment.SetEnvironmentVariable(SelfUpdater.DisableEnv, null);
            try
            {
                // Null means no update was prepared, and the log must show the current version
                // next to the server's version.
                Assert.Null(SelfUpdater.CheckAndPrepare());
                Assert.Contains("지금 판이 최신 (" + SelfUpdater.CurrentVersion + ", 서버 1.0.0.0)", Logger.Instance.GetRecentLogTail(20));
            }
            finally { Environment.SetEnvironmentVariable(SelfUpdater.DisableEnv, old); }
        }

        [Fact]
        public void DriverPackage_MatchesItsInfo_AndUnknownDriverIsNotRegistered()
        {
            var info = _api.GetDriverInfo("EPSON", "WF-C5890").Result;
            Assert.Null(info.Drivers.Bw);   // 잉크젯: 컬러(+팩스)만
            var d = info.Drivers.Color;
            string dir = Path.Combine(Path.GetTempPath(), "pai-srv-" + Digits(6));
            string zip = Path.Combine(dir, "pkg.zip");
            try
            {
                // The package is downloaded into a random temp folder, and its size and SHA-256
                // (lower-case hex without dashes) must match the server's info before the INF
                // inside is read.
                _api.DownloadFile(d.DownloadUrl, zip).Wait();
                Assert.Equal(d.Size, new FileInfo(zip).Length);
                using (var sha = SHA256.Create())
                    Assert.Equal(d.Sha256, BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(zip))).Replace("-", "").ToLowerInvariant());
                ZipFile.ExtractToDirectory(zip, Path.Combine(dir, "x"));
                // The INF named in the info must list the driver name for amd64.
                var models = InfArch.ReadFile(Path.Combine(dir, "x", d.InfPath), "ntamd64");
                Assert.Contains(d.DriverName, models.PlatformNames);
            }
            finally { Directory.Delete(dir, true); }

            // A model the server has no driver for surfaces as DriverNotRegisteredException inside
            // the AggregateException from .Result, while a missing file surfaces as
            // HttpRequestException.
            var ex = Assert.Throws<AggregateException>(() => _api.GetDriverInfo("Kyocera", "ECOSYS P2040dn").Result);
            Assert.IsType<DriverNotRegisteredException>(ex.InnerException);
            var missing = Assert.Throws<AggregateException>(() => _api.DownloadFile("/files/drivers/none.zip", Path.Combine(Path.GetTempPath(), "pai-none.zip")).Wait());
            Assert.IsType<HttpRequestException>(missing.InnerException);
        }

        [Fact]
        public void ServerDown_CallersGetTheirFailureAnswers()
        {
            string old = Environment.GetEnvironmentVariable(DrvApiClient.ServerEnv);
            // The server variable is pointed at a local address where the test expects nothing to
            // listen, and it is restored in finally.
            Environment.SetEnvironmentVariable(DrvApiClient.ServerEnv, "http://127.0.0.1:9");
            try
            {
                // The client is built after the variable is set, and ServerRootUrl confirms that
                // it picked up the override.
                var api = new DrvApiClient();
                Assert.Equal("http://127.0.0.1:9", api.ServerRootUrl);
                // Each call has its own failure answer (false, null, empty or unavailable), and
                // LastHistoryLookupFailed tells a failed lookup apart from an empty one; GetModels
                // throws instead.
                Assert.False(api.TestConnection().Result);
                Assert.False(api.SendErrorLog(new List<InstallErrorInfo> { new InstallErrorInfo { Step = "x" } }).Result);
                Assert.Null(api.SubmitModelRequest("HP", "X", "", "").Result);
                Assert.Null(api.GetScanSoftware("epson").Result);
                Assert.Empty(api.LookupInstallHistory(new List<HistoryQueryItem> { new HistoryQueryItem { Serial = "S", Ip = "127.42.0.11" } }).Result);
                Assert.True(api.LastHistoryLookupFailed);
                Assert.False(ScanPolicy.DecideAsync(api, "EPSON", "WF-C5890").Result.Available);
                var ex = Assert.Throws<AggregateException>(() => api.GetModels("EPSON").Result);
                Assert.IsType<HttpRequestException>(ex.InnerException);
            }
            finally { Environment.SetEnvironmentVariable(DrvApiClient.ServerEnv, old); }
        }
    }
}
