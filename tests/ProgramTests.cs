/*
 * Starts the built PrinterAutoInstaller.exe under mono as a separate process and checks what it
 * shows and records: the wizard window, the single-instance guard, the report of an unfinished
 * install, the crash path, the Epson scanner self-test and the self-update. Each test instance
 * gets its own XDG_DATA_HOME under the temp folder, so app data, logs and marker files stay apart
 * between tests. Windows are found with xwininfo and driven with xdotool, and server-side effects
 * are read from files under PAI_STATE/server. The Server collection keeps these tests from running
 * in parallel with other classes in that collection.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using PrinterAutoInstaller.Installer;
using Xunit;

namespace PrinterAutoInstaller.Tests
{
    // 프로그램을 Main 부터 따로 띄워 본다 — 자기 자료 폴더(XDG_DATA_HOME)를 쓰는 실행마다 표시·기록이 따로다.
    [Collection("Server")]
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// The app executable is expected next to the test assembly.
        /// </summary>
        private static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PrinterAutoInstaller.exe");
        private static readonly string State = Environment.GetEnvironmentVariable("PAI_STATE");
        /// <summary>
        /// A GUID path for each test instance; Dispose also uses this text to find the processes
        /// this instance started.
        /// </summary>
        private readonly string _home = Path.Combine(Path.GetTempPath(), "pai-home-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The paths below read the PrinterAutoInstaller folder inside this home, where the tests
        /// expect the app's data and logs.
        /// </summary>
        private string AppData => Path.Combine(_home, "PrinterAutoInstaller");

        public void Dispose()
        {
            // 이 실행들이 띄운 창을 모두 닫는다
            foreach (var d in Directory.GetDirectories("/proc"))
                try
                {
                    // Reads /proc/<pid>/environ and skips processes whose environment lacks this
                    // home; non-numeric folders, and processes that exit or deny access meanwhile,
                    // end in the empty catch.
                    if (!int.TryParse(Path.GetFileName(d), out int pid) || !File.ReadAllText(d + "/environ").Contains(_home)) continue;
                    var p = Process.GetProcessById(pid);
                    // Waits up to 5 seconds after the kill, before the folder is deleted.
                    p.Kill(); p.WaitForExit(5000);
                }
                catch { }
            try { Directory.Delete(_home, true); } catch { }
        }

        private Process Start(string exe, string args, bool update = false)
        {
            // The exe path is quoted for mono in case it contains spaces; output is redirected so
            // the self-test text can be read.
            var psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + args)
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
            };
            psi.EnvironmentVariables["XDG_DATA_HOME"] = _home;
            // PAI_NO_UPDATE, inherited from the test environment, keeps update checks off unless
            // the caller asks for them.
            if (update) psi.EnvironmentVariables.Remove("PAI_NO_UPDATE");
            return Process.Start(psi);
        }

        /// <summary>
        /// Joins every log file, or gives an empty string while the Logs folder does not exist yet.
        /// </summary>
        private string Log() => Directory.Exists(Path.Combine(AppData, "Logs"))
            ? string.Join("\n", Directory.GetFiles(Path.Combine(AppData, "Logs")).Select(f => File.ReadAllText(f))) : "";

        private static bool WaitFor(Func<bool> ok, int ms)
        {
            // Checks every 200 ms until ms have passed, then once more, so a condition that
            // becomes true at the deadline still counts.
            for (var sw = Stopwatch.StartNew(); sw.ElapsedMilliseconds < ms; Thread.Sleep(200)) if (ok()) return true;
            return ok();
        }

        private static string Windows()
        {
            // Dumps the whole X window tree, whose lines hold window titles in quotes.
            var p = Process.Start(new ProcessStartInfo("xwininfo", "-root -tree") { UseShellExecute = false, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8 });
            string s = p.StandardOutput.ReadToEnd(); p.WaitForExit();
            return s;
        }

        private static string ServerFile(string name)
        {
            // A missing file reads as empty, so a before/after comparison works even before the
            // first report.
            string p = Path.Combine(State, "server", name);
            return File.Exists(p) ? File.ReadAllText(p) : "";
        }

        [Fact]
        public void StartOpensWizard_SecondStartEnds_LeftoverInstallIsReported()
        {
            Directory.CreateDirectory(AppData);
            // Leaves an in-progress marker as if an install stopped at the driver step; startup
            // must report that step to the server and delete the marker.
            File.WriteAllText(Path.Combine(AppData, "install_inprogress.txt"),
                "manufacturer=EPSON\nmodel=WF-C5890\nip=127.42.0.11\nstep=드라이버 설치\nprinter=1/1\n");
            var first = Start(Exe, "");
            Assert.True(WaitFor(() => Windows().Contains("프린터 자동 설치"), 30000), "마법사 창이 뜨지 않음");
            Assert.True(WaitFor(() => ServerFile("errors.jsonl").Contains("설치 중단(드라이버 설치)"), 10000));
            Assert.False(File.Exists(Path.Combine(AppData, "install_inprogress.txt")));

            // A second start while the first is running must exit with code 0 and log that it is
            // already running, leaving the first alive.
            var second = Start(Exe, "");
            Assert.True(second.WaitForExit(20000));
            Assert.Equal(0, second.ExitCode);
            Assert.Contains("이미 실행 중", Log());
            Assert.False(first.HasExited);
            first.Kill();
        }

        [Fact]
        public void CrashTestLogsSkipsServerReportAndExitsWithOne()
        {
            // Captures the server error log first, so the test can show at the end that crashtest
            // added nothing to it.
            string before = ServerFile("errors.jsonl");
            var p = Start(Exe, "crashtest");
            // 안내 대화상자("프린터 자동 설치")를 확인 단추처럼 닫는다
            Assert.True(WaitFor(() => Windows().Split('\n').Any(l => l.Contains("\"프린터 자동 설치\":")), 30000));
            // The first token of the matching xwininfo line is the window id, which xdotool uses
            // to press Return.
            string id = Windows().Split('\n').First(l => l.Contains("\"프린터 자동 설치\":")).Trim().Split(' ')[0];
            Process.Start("xdotool", "key --window " + id + " Return").WaitForExit();
            Assert.True(p.WaitForExit(30000));
            // After the dialog closes, the unhandled error ends the process with code 1.
            Assert.Equal(1, p.ExitCode);
            Assert.Contains("처리 못한 오류(종료)", Log());
            Assert.Contains("crashtest: 서버 접수는 생략한다", Log());
            Assert.Equal(before, ServerFile("errors.jsonl"));
        }

        [Fact]
        public void SelfTestEpsonPassesOnConsistentSampleAndCountsAChange()
        {
            // Builds a sample folder of Epson Scan 2 files: a programdata side with the model
            // database and connection list, and an appdata side with the preferred device and
            // per-model settings.
            string dir = Path.Combine(_home, "sample");
            string pd = Path.Combine(dir, "programdata", "Epson Scan 2"), ad = Path.Combine(dir, "appdata", "Epson Scan 2");
            string models = Path.Combine(pd, "Models", "ES0152");
            Directory.CreateDirectory(models);
            // The model database is a zip holding one JSON entry; ReadModel reads it back for the
            // ids used below.
            using (var z = ZipFile.Open(Path.Combine(models, "es0152.db"), ZipArchiveMode.Create))
            using (var w = new StreamWriter(z.CreateEntry("ES0152.json").Open()))
                w.Write("{\"HardwareInfo\":[{\"ESModelID\":{\"string\":\"0152\"},\"ESProductID\":{\"string\":\"ES0152\"},\"ESModelName\":{\"string\":\"WF-C5890 Series\"},"
                    + "\"ESProductName\":{\"array_str\":[\"WF-C5890 Series\"]},\"ESDeviceID\":{\"array_str\":[\"WF-C5890 Series\"]}}]}");
            var model = EpsonScan2Setup.ReadModel(models);
            // Every file is written as EncodeText bytes, creating its folder first.
            Action<string, string> put = (path, text) => { Directory.CreateDirectory(Path.GetDirectoryName(path)); File.WriteAllBytes(path, EpsonScan2Setup.EncodeText(text)); };
            put(Path.Combine(pd, "Connection", "ConnectInfo.dat"),
                EpsonScan2Setup.AddDevice(null, EpsonScan2Setup.BuildDevice(model, "127.42.0.11", "00:26:AB:42:00:11", "사무실", "G-1"), out _, out _));
            put(Path.Combine(ad, "Connection", "PreferredInfo.dat"), EpsonScan2Setup.SetPreferred(null, model.ScannerId, "G-1"));
            string tmpl = EpsonScan2Setup.LoadTemplate();
            put(Path.Combine(ad, "Settings", "ES0152", "UserSettings.SF2"), tmpl);
            // The per-type file is made from the template by MakeImageTypeAuto, so at first the
            // sample is consistent.
            put(Path.Combine(dir, "형식별", "자동.SF2"), EpsonScan2Setup.MakeImageTypeAuto(tmpl, null, null));

            var ok = Start(Exe, "selftest-epson \"" + dir + "\"");
            string outOk = ok.StandardOutput.ReadToEnd(); ok.WaitForExit();
            Assert.True(ok.ExitCode == 0, outOk);
            Assert.Contains("전부 통과", outOk);

            // Overwriting that file with the bare template makes one change, which the self-test
            // must report as exactly one failure with exit code 1.
            put(Path.Combine(dir, "형식별", "자동.SF2"), tmpl);
            var bad = Start(Exe, "selftest-epson \"" + dir + "\"");
            string outBad = bad.StandardOutput.ReadToEnd(); bad.WaitForExit();
            Assert.Equal(1, bad.ExitCode);
            Assert.Contains("실패 1개", outBad);
        }

        [Fact]
        public void NewerClientIsDownloadedCheckedSwappedAndStartedWithUpdatedFrom()
        {
            string newer = Path.Combine(State, "newer", "PrinterAutoInstaller.exe");
            string cdir = Path.Combine(State, "server", "client");
            string app = Path.Combine(_home, "app");
            Directory.CreateDirectory(app);
            // Copies the app files, minus xunit and test files, into a private folder, so the
            // update replaces a copy and not the test build.
            foreach (var f in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory).Where(f => !Path.GetFileName(f).Contains("xunit") && !f.Contains("Tests")))
                File.Copy(f, Path.Combine(app, Path.GetFileName(f)));
            string oldVersion = File.ReadAllText(Path.Combine(cdir, "version"));
            // Publishes the newer exe and its file version on the server side; the finally block
            // puts the old version text back and removes the exe.
            File.Copy(newer, Path.Combine(cdir, "PrinterAutoInstaller.exe"), true);
            File.WriteAllText(Path.Combine(cdir, "version"), FileVersionInfo.GetVersionInfo(newer).FileVersion);
            try
            {
                // The old copy must download, check and swap itself, then exit within 60 seconds.
                var old = Start(Path.Combine(app, "PrinterAutoInstaller.exe"), "", update: true);
                Assert.True(old.WaitForExit(60000));
                Assert.True(WaitFor(() => ServerFile("client-updates.jsonl").Contains("\"ok\""), 30000), Log());
                Assert.Contains("→ 1.0.0.1 으로 켜짐", Log());
                // The file in the private folder now carries the newer version.
                Assert.Equal("1.0.0.1", FileVersionInfo.GetVersionInfo(Path.Combine(app, "PrinterAutoInstaller.exe")).FileVersion);
            }
            finally
            {
                File.WriteAllText(Path.Combine(cdir, "version"), oldVersion);
                File.Delete(Path.Combine(cdir, "PrinterAutoInstaller.exe"));
            }
        }
    }
}
