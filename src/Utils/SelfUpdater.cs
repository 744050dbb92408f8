using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using PrinterAutoInstaller.Api;

namespace PrinterAutoInstaller.Utils
{
    /// <summary>
    /// 프로그램이 제 서버를 보고 제 스스로를 최신 판으로 바꿉니다.
    ///
    /// 흐름 — 켜지면 /api/client-version 에서 서버의 최신 판을 확인합니다.
    ///   최신이면 아무 일도 없이 진행하고, 새 판이면 받는 동안 창 하나가 뜹니다.
    ///   받기·검증·교체가 끝나면 실행할 경로를 돌려주고, 호출자가 Launch()로 새 판을 실행합니다.
    ///
    /// 안전장치 — 어떤 이유로든 새 판을 받지 못하면 경고만 남기고 지금 판으로 진행합니다.
    ///   판 확인은 3초로 묶어 두어, 서버에 닿지 못해도 켜는 게 느려지지 않습니다.
    /// </summary>
    public static class SelfUpdater
    {
        /// <summary>새 판을 실행할 때 붙이는 표지 — 이걸 보고 "방금 업그레이드해서 켜졌네"를 압니다.</summary>
        public const string UpdatedArg = "--updated-from";

        /// <summary>업데이트 서버 주소를 바꾸는 환경변수.</summary>
        public const string ServerOverrideEnv = "PAI_UPDATE_SERVER";

        /// <summary>스스로 바꾸는 기능 자체를 끄는 환경변수("1"이면 끔).</summary>
        public const string DisableEnv = "PAI_NO_UPDATE";

        // 서버 판 확인 — 안 닿으면 경고만 남기고 지금 판으로 진행
        private const int CheckTimeoutMs = 3000;

        // 새 판 받기 — 멈춰도 영영 기다리지 않도록만 둡니다.
        private const int DownloadTimeoutMs = 120000;

        /// <summary>지금 이 프로그램의 판(AssemblyVersion).</summary>
        public static Version CurrentVersion => typeof(SelfUpdater).Assembly.GetName().Version;

        /// <summary>방금 새 판으로 바뀌어 켜졌는가(인자로 판단).</summary>
        public static bool WasJustUpdated(string[] args)
        {
            return args != null && args.Length > 0 && args[0] == UpdatedArg;
        }

        /// <summary>서버 판이 지금 판보다 새로운가.</summary>
        public static bool IsNewer(string serverVersion, Version current)
        {
            if (string.IsNullOrEmpty(serverVersion)) return false;
            if (!Version.TryParse(serverVersion, out Version server)) return false;
            return Normalize(server) > Normalize(current);
        }

        private static Version Normalize(Version v)
        {
            // 4자리 vs 3자리(Build·Revision 없음 = -1) 비교에서 엉뚱하게 "새롭다"를 내지 않도록 빠진 자리를 0으로 채웁니다.
            return new Version(v.Major, v.Minor, Math.Max(0, v.Build), Math.Max(0, v.Revision));
        }

        private static string ServerRoot()
        {
            string env = Environment.GetEnvironmentVariable(ServerOverrideEnv);
            if (!string.IsNullOrEmpty(env)) return env.TrimEnd('/');
            return new DrvApiClient().ServerRootUrl.TrimEnd('/');
        }

        // 판 확인·받기·결과 알리기가 같은 꼴이라 한 곳에서 만듭니다 — 이 프로그램의 이름과 판을 꼬리표로 붙입니다.
        private static HttpClient NewHttp(int timeoutMs)
        {
            var http = new HttpClient { Timeout = TimeSpan.FromMilliseconds(timeoutMs) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("PrinterAutoInstaller/" + CurrentVersion);
            return http;
        }

        // ---- 켜질 때 — 지금 판 확인하기(+ 새 판이면 창 열기) -----------------------------------

        /// <summary>
        /// 켜질 때 한 번 호출합니다. 서버에 새 판이 있으면 창을 띄워 받고·검증하고·교체합니다.
        /// </summary>
        /// <returns>새 판을 실행할 경로 — 최신이거나 끈 경우, 받지 못했거나 건너뛴 경우에는 null.</returns>
        public static string CheckAndPrepare()
        {
            if (Environment.GetEnvironmentVariable(DisableEnv) == "1") return null;   // 자동업그레이드 끔

            ServerVersionInfo info;
            string root;
            try
            {
                root = ServerRoot();
                using (var http = NewHttp(CheckTimeoutMs))
                {
                    string json = Task.Run(() => http.GetStringAsync(root + "/api/client-version")).Result;
                    info = JsonConvert.DeserializeObject<ServerVersionInfo>(json);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Info("자동 업그레이드: 최신 판 확인 못 함 — 지금 판으로 진행 (" + Inner(ex) + ")");
                return null;        // 안 닿으면 경고만 남기고 지금 판으로 진행
            }

            if (info == null || !info.Success || !IsNewer(info.Version, CurrentVersion))
            {
                Logger.Instance.Info("자동 업그레이드: 지금 판이 최신 (" + CurrentVersion + ", 서버 " + (info != null ? info.Version : "?") + ")");
                return null;        // 지금 판이 최신
            }

            Logger.Instance.Info("자동 업그레이드: 새 판 " + info.Version + " 있음 (지금 " + CurrentVersion + ")");

            string launchPath = null;
            using (var f = new UpdateForm(root, info)) { f.ShowDialog(); launchPath = f.LaunchPath; }
            // launchPath가 null이면(받기/바꿈 실패·건너뛰기) 지금 판으로 진행합니다.
            return launchPath;
        }

        /// <summary>새 판을 실행합니다 — 방금 바뀌어 켜졌음을 알리는 표지와 지금 판을 인자로 붙입니다.</summary>
        /// <returns>실행했으면 true.</returns>
        public static bool Launch(string exePath)
        {
            try
            {
                Process.Start(new ProcessStartInfo(exePath, UpdatedArg + " " + CurrentVersion)
                {
                    UseShellExecute = false,
                    WorkingDirectory = Path.GetDirectoryName(exePath)
                });
                Logger.Instance.Info("자동 업그레이드: 새 판 실행 → " + exePath);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Instance.Warning("자동 업그레이드: 새 판을 실행하지 못함 — 지금 판으로 계속: " + ex.Message);
                Report(ServerRoot(), "failed", "", "새 판 실행 실패: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// 새 판으로 바뀌어 켜졌을 때 한 번 호출합니다 — 남은 옛 판(.old)을 지우고 서버에 성공을 알립니다.
        /// </summary>
        public static void AfterUpdatedStart(string[] args)
        {
            string from = args != null && args.Length > 1 ? args[1] : "";
            Logger.Instance.Info("자동 업그레이드: " + from + " → " + CurrentVersion + " 으로 켜짐");
            string exe = Application.ExecutablePath;
            Task.Run(() =>
            {
                // 옛 판이 아직 닫히는 중이면 지워지지 않으므로 1초 간격으로 몇 번 더 시도합니다.
                string oldPath = exe + ".old";
                for (int i = 0; i < 10 && File.Exists(oldPath); i++)
                {
                    try { File.Delete(oldPath); }
                    catch { Thread.Sleep(1000); }
                }
                try { Report(ServerRoot(), "ok", from, ""); } catch { }
            });
        }

        /// <summary>
        /// 받은 파일로 지금 실행 파일을 바꿉니다 — 제자리 교체를 우선하고,
        /// 안 되면 임시 폴더에 복사해 그곳에서 실행하도록 그 경로를 돌려줍니다.
        /// </summary>
        /// <param name="how">어떤 방식으로 바꿨는지 사람이 읽을 한 줄.</param>
        /// <returns>실행할 경로.</returns>
        public static string Apply(string currentExe, string downloaded, out string how)
        {
            string oldPath = currentExe + ".old";
            string newPath = currentExe + ".new";
            try
            {
                if (File.Exists(oldPath))
                {
                    try { File.Delete(oldPath); }
                    catch { oldPath = currentExe + ".old" + DateTime.Now.Ticks; }
                }
                File.Copy(downloaded, newPath, true);
                File.Move(currentExe, oldPath);
                try
                {
                    File.Move(newPath, currentExe);
                }
                catch
                {
                    File.Move(oldPath, currentExe);   // 되돌려 놓고 폴백으로
                    throw;
                }
                how = "제자리 교체";
                return currentExe;
            }
            catch (Exception ex)
            {
                try { if (File.Exists(newPath)) File.Delete(newPath); } catch { }
                string runDir = Path.Combine(Path.GetTempPath(), "PrinterAutoInstaller_update", "run_" + DateTime.Now.Ticks);
                Directory.CreateDirectory(runDir);
                string runPath = Path.Combine(runDir, Path.GetFileName(currentExe));
                File.Copy(downloaded, runPath, true);
                how = "임시 폴더 실행 (제자리 교체 실패: " + ex.Message + ")";
                return runPath;
            }
        }

        /// <summary>
        /// 받은 파일이 서버가 알린 크기·sha256·판과 맞는지 확인합니다.
        /// </summary>
        /// <returns>맞으면 null, 아니면 다른 까닭 한 줄.</returns>
        public static string Verify(string file, ServerVersionInfo info)
        {
            var fi = new FileInfo(file);
            if (fi.Length != info.Size)
                return "크기가 다름 (" + fi.Length + " / " + info.Size + ")";

            string actual;
            using (var sha = System.Security.Cryptography.SHA256.Create())
            using (var fs = File.OpenRead(file))
                actual = BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();

            if (!string.Equals(actual, (info.Sha256 ?? "").ToLowerInvariant(), StringComparison.Ordinal))
                return "지문이 다름";

            // 서버가 알리는 판과 받은 파일의 판이 다르면 그만둡니다.
            string got = System.Diagnostics.FileVersionInfo.GetVersionInfo(file).FileVersion ?? "";
            if (got != info.Version)
                return "버전이 다름 (" + got + " / " + info.Version + ")";

            return null;
        }

        // ---- 결과 알리기 — 서버가 어떤 판이 어떻게 됐는지 한곳에 남기게 함 -------------

        /// <summary>
        /// /api/client-update 로 결과 한 줄을 보냅니다.
        /// 실패해도 조용합니다 — 통신이 안 되는 PC라도 그대로 진행합니다.
        /// </summary>
        internal static void Report(string root, string result, string from, string detail)
        {
            try
            {
                using (var http = NewHttp(CheckTimeoutMs))
                {
                    var body = JsonConvert.SerializeObject(new
                    {
                        version = string.IsNullOrEmpty(from) ? CurrentVersion.ToString() : from,
                        to = result == "ok" ? CurrentVersion.ToString() : "",
                        result,
                        detail,
                        file = Path.GetFileName(Application.ExecutablePath),
                        os = Environment.OSVersion.VersionString
                    });
                    Task.Run(() => http.PostAsync(root + "/api/client-update",
                        new StringContent(body, System.Text.Encoding.UTF8, "application/json"))).Wait(CheckTimeoutMs);
                }
            }
            catch { }
        }

        /// <summary>가장 안쪽 예외의 글.</summary>
        private static string Inner(Exception ex)
        {
            while (ex.InnerException != null) ex = ex.InnerException;
            return ex.Message;
        }

        #region 서버 응답 모양

        // /api/client-version 응답
        public class ServerVersionInfo
        {
            [JsonProperty("success")] public bool Success { get; set; }
            [JsonProperty("version")] public string Version { get; set; }
            [JsonProperty("size")] public long Size { get; set; }
            [JsonProperty("sha256")] public string Sha256 { get; set; }
            [JsonProperty("path")] public string Path { get; set; }
        }

        #endregion

        #region 업그레이드 창

        /// <summary>받는 동안 보이는 조그만 창 — 제목 하나·진행 줄·건너뛰기 하나.</summary>
        private class UpdateForm : Form
        {
            private readonly string _root;
            private readonly ServerVersionInfo _info;
            private readonly Label _lbl;
            private readonly ProgressBar _bar;
            private readonly Button _btnSkip;
            private readonly CancellationTokenSource _cts = new CancellationTokenSource();

            /// <summary>받기·바꿈이 끝난 뒤 실행할 실제 경로 — 지금 판으로 진행하기로 했으면 null.</summary>
            public string LaunchPath { get; private set; }

            public UpdateForm(string root, ServerVersionInfo info)
            {
                _root = root;
                _info = info;

                Text = "solrilio 프린터 자동 설치";
                FormBorderStyle = FormBorderStyle.FixedDialog;
                MaximizeBox = false;
                MinimizeBox = false;
                StartPosition = FormStartPosition.CenterScreen;
                BackColor = UiTheme.Window;
                Font = new System.Drawing.Font("맑은 고딕", 10f);
                AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
                ClientSize = new System.Drawing.Size(440, 170);
                try { Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

                var lblTitle = new Label
                {
                    Text = "새 판(" + ShortVer(info.Version) + ")으로 바꾸는 중입니다",
                    Font = new System.Drawing.Font("맑은 고딕", 12.5f, System.Drawing.FontStyle.Bold),
                    ForeColor = UiTheme.Text,
                    AutoSize = true,
                    Location = new System.Drawing.Point(24, 20)
                };
                Controls.Add(lblTitle);

                _lbl = new Label
                {
                    Text = "잠시만 기다려 주세요 (약 " + Math.Max(1, info.Size / 1024 / 1024) + "MB)",
                    ForeColor = UiTheme.TextSub,
                    Location = new System.Drawing.Point(24, 54),
                    Size = new System.Drawing.Size(392, 40)
                };
                Controls.Add(_lbl);

                _bar = new ProgressBar
                {
                    Location = new System.Drawing.Point(24, 96),
                    Size = new System.Drawing.Size(392, 14),
                    Minimum = 0,
                    Maximum = 100
                };
                Controls.Add(_bar);

                _btnSkip = new Button
                {
                    Text = "건너뛰기",
                    Location = new System.Drawing.Point(316, 124),
                    Size = new System.Drawing.Size(100, 32)
                };
                UiTheme.StyleSecondary(_btnSkip);
                _btnSkip.Click += (s, e) =>
                {
                    _cts.Cancel();
                    Logger.Instance.Info("자동 업그레이드: 사용자가 건너뜀");
                    Report(_root, "skipped", "", "건너뛰기");
                    Close();
                };
                Controls.Add(_btnSkip);

                Shown += async (s, e) => await RunAsync();
            }

            /// <summary>"1.8.18.0" → "1.8.18"(Revision은 떼어 냄). 읽지 못하면 그대로.</summary>
            private static string ShortVer(string v) =>
                Version.TryParse(v, out Version p) ? p.Major + "." + p.Minor + "." + Math.Max(0, p.Build) : v;

            /// <summary>
            /// 받기 → 검증 → 교체(안 되면 임시 폴더 실행).
            /// 실패하면 경고를 보이고 지금 판으로 진행합니다.
            /// </summary>
            private async Task RunAsync()
            {
                string dldir = Path.Combine(Path.GetTempPath(), "PrinterAutoInstaller_update");
                string tmp = Path.Combine(dldir, "download_" + DateTime.Now.Ticks + ".exe");
                try
                {
                    Directory.CreateDirectory(dldir);

                    // 받기 — 진행을 화면에 보입니다(서버가 알린 크기를 기준으로).
                    using (var http = NewHttp(DownloadTimeoutMs))
                    using (var resp = await http.GetAsync(_root + (_info.Path ?? "/installer/PrinterAutoInstaller.exe"),
                                                          HttpCompletionOption.ResponseHeadersRead, _cts.Token))
                    {
                        resp.EnsureSuccessStatusCode();
                        using (var src = await resp.Content.ReadAsStreamAsync())
                        using (var dst = File.Create(tmp))
                        {
                            var buf = new byte[81920];
                            long done = 0;
                            int n;
                            while ((n = await src.ReadAsync(buf, 0, buf.Length, _cts.Token)) > 0)
                            {
                                await dst.WriteAsync(buf, 0, n, _cts.Token);
                                done += n;
                                if (_info.Size > 0) _bar.Value = (int)Math.Min(100, done * 100 / _info.Size);
                            }
                        }
                    }
                    if (_cts.IsCancellationRequested) return;

                    // 검증 — 크기·지문·버전이 다른 것은 실행하지 않습니다.
                    string verifyError = await Task.Run(() => Verify(tmp, _info));
                    if (verifyError != null) throw new InvalidDataException("받은 파일 확인 실패: " + verifyError);

                    // 교체 — 제자리 교체를 우선하고, 안 되면 임시 폴더에서 실행합니다.
                    string exe = Application.ExecutablePath;
                    string how;
                    LaunchPath = Apply(exe, tmp, out how);
                    Logger.Instance.Info("자동 업그레이드: " + _info.Version + " 준비 완료 — " + how);
                    _lbl.Text = "새 판으로 다시 켭니다";
                    _bar.Value = 100;
                    await Task.Delay(400);
                    Close();
                }
                catch (Exception ex)
                {
                    if (_cts.IsCancellationRequested) return;

                    LaunchPath = null;
                    Logger.Instance.Warning("자동 업그레이드 실패 — 지금 판으로 진행: " + Inner(ex));
                    Report(_root, "failed", "", Inner(ex));
                    _btnSkip.Enabled = false;
                    _lbl.ForeColor = UiTheme.Warn;
                    _lbl.Text = "새 판을 받지 못했습니다. 이번에는 지금 판으로 진행합니다.";
                    await Task.Delay(3000);
                    Close();
                }
                finally
                {
                    try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                }
            }

            protected override void OnFormClosing(FormClosingEventArgs e)
            {
                // 사용자가 창 × 로 닫으면 건너뛰기와 같이 봅니다(건너뛰기가 비활성이 아닐 때만 기록).
                if (!_cts.IsCancellationRequested && LaunchPath == null && _btnSkip.Enabled
                    && e.CloseReason == CloseReason.UserClosing)
                {
                    _cts.Cancel();
                    Report(_root, "skipped", "", "창 닫기");
                }
                base.OnFormClosing(e);
            }
        }

        #endregion
    }
}
