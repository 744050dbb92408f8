using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using PrinterAutoInstaller.Installer;
using PrinterAutoInstaller.Models;
using PrinterAutoInstaller.Utils;

namespace PrinterAutoInstaller.Api
{
    /// <summary>
    /// HTTP client of the maker's server (model catalogue, drivers, saved company configurations,
    /// labels, logs). The constructor does no I/O; every instance shares one HttpClient. Callers
    /// block on .Result, so every await uses ConfigureAwait(false).
    /// </summary>
    public class DrvApiClient
    {
        /// <summary>서버 주소를 바꾸는 환경변수(없으면 기본 주소).</summary>
        public const string ServerEnv = "PAI_SERVER";
        private const string DefaultServer = "http://localhost:5080";

        // 모든 인스턴스가 한 연결 풀을 쓴다 — 이 프로그램의 이름과 판을 꼬리표로 붙인다(SelfUpdater 와 같은 꼴).
        private static readonly HttpClient Http = CreateHttp();

        private static HttpClient CreateHttp()
        {
            var http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("PrinterAutoInstaller/" + typeof(DrvApiClient).Assembly.GetName().Version);
            return http;
        }

        /// <summary>서버의 뿌리 주소(scheme://host:port, 끝 '/' 없음) — 라벨 주소·업데이트 경로가 여기에 붙는다.</summary>
        public string ServerRootUrl { get; }

        /// <summary>API 주소(상태 표시줄에 보인다).</summary>
        public string ServerUrl => ServerRootUrl + "/api";

        /// <summary>마지막 설치 이력 조회가 서버 답을 받지 못했으면 true.</summary>
        public bool LastHistoryLookupFailed { get; private set; }

        public DrvApiClient()
        {
            string env = Environment.GetEnvironmentVariable(ServerEnv);
            string url = string.IsNullOrWhiteSpace(env) ? DefaultServer : env.Trim();
            Uri uri;
            ServerRootUrl = Uri.TryCreate(url, UriKind.Absolute, out uri)
                ? uri.GetLeftPart(UriPartial.Authority)
                : url.TrimEnd('/');
        }

        // 서버 기준 상대 주소("/files/..")는 뿌리 주소에 붙이고, 완전한 주소는 그대로 쓴다.
        private string Abs(string pathOrUrl)
        {
            if (string.IsNullOrEmpty(pathOrUrl)) return ServerRootUrl + "/";
            if (pathOrUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                pathOrUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                return pathOrUrl;
            return ServerRootUrl + (pathOrUrl.StartsWith("/") ? "" : "/") + pathOrUrl;
        }

        private static string Q(string s) => Uri.EscapeDataString(s ?? "");

        /// <summary>
        /// Reads a JSON answer. A refusal (4xx/5xx) that carries a JSON body is returned like any
        /// answer, so callers can show the server's message; anything else throws.
        /// </summary>
        private static async Task<T> ReadJson<T>(HttpResponseMessage resp)
        {
            string body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            try
            {
                var t = JsonConvert.DeserializeObject<T>(body);
                if (t != null) return t;
            }
            catch (JsonException)
            {
                if (resp.IsSuccessStatusCode) throw;
            }
            resp.EnsureSuccessStatusCode();
            throw new HttpRequestException("서버 응답이 비어 있습니다");
        }

        private async Task<T> GetJson<T>(string path)
        {
            using (var resp = await Http.GetAsync(Abs(path)).ConfigureAwait(false))
                return await ReadJson<T>(resp).ConfigureAwait(false);
        }

        private async Task<T> PostJson<T>(string path, object body)
        {
            var content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            using (var resp = await Http.PostAsync(Abs(path), content).ConfigureAwait(false))
                return await ReadJson<T>(resp).ConfigureAwait(false);
        }

        // PrinterConfig 는 SharedPrinterConfig 꼴로 나간다(공유·저장·이력이 같은 키).
        private static SharedPrinterConfig ToShared(PrinterConfig c)
        {
            return new SharedPrinterConfig
            {
                IP = c.IP,
                Manufacturer = c.Manufacturer,
                Model = c.Model,
                PrinterName = c.PrinterName,
                InstallColor = c.InstallColor,
                InstallBW = c.InstallBW,
                InstallFax = c.InstallFax,
                InstallScan = c.InstallScan,
                ScanAvailable = c.ScanAvailable,
                ScanType = c.ScanType,
                ScanProgram = c.ScanProgram,
                DefaultPrinter = c.DefaultPrinter,
                ColorDuplex = c.ColorDuplex,
                BWDuplex = c.BWDuplex,
                InstallLabel = c.InstallLabel,
                Purposes = c.Purposes,
                ColorTray = c.ColorTray,
                BwTray = c.BwTray
            };
        }

        private static List<SharedPrinterConfig> ToShared(List<PrinterConfig> configs) =>
            (configs ?? new List<PrinterConfig>()).Where(c => c != null).Select(ToShared).ToList();

        // ---- 연결·카탈로그 ----

        /// <summary>서버에 닿는지 — 예외를 내지 않는다.</summary>
        public async Task<bool> TestConnection()
        {
            try
            {
                var r = await GetJson<ApiResult>("/api/health").ConfigureAwait(false);
                return r != null && r.Success;
            }
            catch (Exception ex)
            {
                Logger.Instance.Warning("서버 연결 확인 실패: " + ex.Message);
                return false;
            }
        }

        public async Task<List<string>> GetManufacturers()
        {
            var r = await GetJson<ManufacturersResponse>("/api/manufacturers").ConfigureAwait(false);
            return r != null && r.Success && r.Manufacturers != null ? r.Manufacturers : new List<string>();
        }

        /// <summary>제조사의 모델 목록 — null 은 없고, 서버에 닿지 못하면 예외.</summary>
        public async Task<List<ModelInfo>> GetModels(string manufacturer)
        {
            var r = await GetJson<ModelsResponse>("/api/models?manufacturer=" + Q(manufacturer)).ConfigureAwait(false);
            return r != null && r.Success && r.Models != null ? r.Models : new List<ModelInfo>();
        }

        /// <summary>
        /// Driver info for a model; throws DriverNotRegisteredException when the server has no
        /// driver for it (and HttpRequestException when the server cannot be reached).
        /// </summary>
        public async Task<DriverResponse> GetDriverInfo(string manufacturer, string model)
        {
            var r = await GetJson<DriverResponse>("/api/driver?manufacturer=" + Q(manufacturer) + "&model=" + Q(model)).ConfigureAwait(false);
            var d = r?.Drivers;
            if (r == null || !r.Success || d == null || (d.Color == null && d.Bw == null && d.Fax == null))
                throw new DriverNotRegisteredException("서버에 드라이버가 등록되지 않은 모델: " + manufacturer + " " + model);
            return r;
        }

        // 스캔 가능 여부 — 실패하면 "스캔 없음"으로 본다.
        private async Task<ScanOptionsResponse> GetScanOptions(string manufacturer, string model)
        {
            try
            {
                var r = await GetJson<ScanOptionsResponse>("/api/scan-options?manufacturer=" + Q(manufacturer) + "&model=" + Q(model)).ConfigureAwait(false);
                if (r != null && r.Success) return r;
            }
            catch (Exception ex)
            {
                Logger.Instance.Warning($"스캔 옵션 조회 실패: {manufacturer} {model} - {ex.Message}");
            }
            return new ScanOptionsResponse();
        }

        public async Task<bool> CheckScanAvailable(string manufacturer, string model)
        {
            return (await GetScanOptions(manufacturer, model).ConfigureAwait(false)).ScanAvailable;
        }

        public async Task<(bool Native, bool Naps2)> GetEpsonScanOptions(string manufacturer, string model)
        {
            var r = await GetScanOptions(manufacturer, model).ConfigureAwait(false);
            return (r.EpsonScan, r.Naps2);
        }

        public async Task<(bool Native, bool Naps2, bool Ftp)> GetCanonScanOptions(string manufacturer, string model)
        {
            var r = await GetScanOptions(manufacturer, model).ConfigureAwait(false);
            return (r.CanonNative, r.Naps2, r.Ftp);
        }

        // ---- 내려받기 ----

        /// <summary>
        /// Downloads url (server-relative allowed) to destPath; throws HttpRequestException on a
        /// non-2xx answer.
        /// </summary>
        public async Task DownloadFile(string url, string destPath)
        {
            using (var resp = await Http.GetAsync(Abs(url), HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
            {
                resp.EnsureSuccessStatusCode();
                string dir = Path.GetDirectoryName(Path.GetFullPath(destPath));
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                using (var src = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (var dst = File.Create(destPath))
                    await src.CopyToAsync(dst).ConfigureAwait(false);
            }
        }

        /// <summary>스캔 프로그램 묶음 정보(epson|naps2|canon|ftp) — 없거나 실패하면 null.</summary>
        public async Task<ScanSoftwareInfo> GetScanSoftware(string scanType)
        {
            try
            {
                var r = await GetJson<ScanSoftwareInfo>("/api/scan-software?type=" + Q(scanType)).ConfigureAwait(false);
                return r != null && r.Success && !string.IsNullOrEmpty(r.DownloadUrl) ? r : null;
            }
            catch (Exception ex)
            {
                Logger.Instance.Warning($"스캔 프로그램 정보 조회 실패 ({scanType}): {ex.Message}");
                return null;
            }
        }

        public async Task<PromoImagesResponse> GetPromoImages()
        {
            try
            {
                return await GetJson<PromoImagesResponse>("/api/promo-images").ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Logger.Instance.Warning("홍보 이미지 목록 조회 실패: " + ex.Message);
                return null;
            }
        }

        /// <summary>이미지 바이트 — 서버 기준 상대 주소는 뿌리 주소에 붙는다. 실패하면 null.</summary>
        public async Task<byte[]> DownloadImageBytes(string url)
        {
            try
            {
                using (var resp = await Http.GetAsync(Abs(url)).ConfigureAwait(false))
                {
                    if (!resp.IsSuccessStatusCode) return null;
                    return await resp.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Warning("이미지 받기 실패: " + url + " - " + ex.Message);
                return null;
            }
        }

        // ---- 로그·요청 ----

        /// <summary>
        /// One install result. Successful logs are what the install history is made of, so the
        /// printer's serial and MAC go with it. Never throws.
        /// </summary>
        public async Task<bool> SendInstallLog(PrinterConfig config, string driverType, bool success)
        {
            try
            {
                if (config == null) return false;
                bool nameAuto = string.IsNullOrEmpty(config.PrinterName) || config.PrinterName == config.GeneratePrinterName();
                var r = await PostJson<ApiResult>("/api/install-log", new
                {
                    printer = ToShared(config),
                    serial = config.SerialNumber ?? "",
                    mac = config.MacAddress ?? "",
                    connection = config.Connection,
                    nameAuto,
                    driverType,
                    success
                }).ConfigureAwait(false);
                return r != null && r.Success;
            }
            catch (Exception ex)
            {
                Logger.Instance.Warning("설치 로그 전송 실패: " + ex.Message);
                return false;
            }
        }

        /// <summary>설치 오류 보고(로그 꼬리 포함, 수백 KB 가능) — 어떤 경우에도 예외를 내지 않는다.</summary>
        public async Task<bool> SendErrorLog(List<InstallErrorInfo> errors)
        {
            try
            {
                if (errors == null || errors.Count == 0) return false;
                var r = await PostJson<ApiResult>("/api/error-log", errors).ConfigureAwait(false);
                return r != null && r.Success;
            }
            catch (Exception ex)
            {
                try { Logger.Instance.Warning("오류 보고 전송 실패: " + ex.Message); } catch { }
                return false;
            }
        }

        /// <summary>드라이버 없는 모델의 추가 요청 — 실패하면 null.</summary>
        public async Task<ModelRequestResponse> SubmitModelRequest(string manufacturer, string model, string email, string memo)
        {
            try
            {
                return await PostJson<ModelRequestResponse>("/api/model-request",
                    new { manufacturer, model, email = email ?? "", memo = memo ?? "" }).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Logger.Instance.Warning($"모델 요청 전송 실패: {manufacturer} {model} - {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Last successful install per printer, keyed by the IP sent in the query. Never throws: a
        /// failed lookup returns an empty map and sets LastHistoryLookupFailed.
        /// </summary>
        public async Task<Dictionary<string, InstallHistoryEntry>> LookupInstallHistory(List<HistoryQueryItem> items)
        {
            LastHistoryLookupFailed = false;
            try
            {
                var r = await PostJson<InstallHistoryResponse>("/api/install-history",
                    new { printers = items ?? new List<HistoryQueryItem>() }).ConfigureAwait(false);
                if (r != null && r.Success)
                    return r.History ?? new Dictionary<string, InstallHistoryEntry>();
                Logger.Instance.Warning("설치 이력 조회: 서버가 거절함");
            }
            catch (Exception ex)
            {
                Logger.Instance.Warning("설치 이력 조회 실패: " + ex.Message);
            }
            LastHistoryLookupFailed = true;
            return new Dictionary<string, InstallHistoryEntry>();
        }

        // ---- 설정 공유·저장·검색 ----

        /// <summary>임시 공유(2시간). code 가 null 이면 서버가 만든다.</summary>
        public Task<ConfigUploadResponse> UploadConfig(List<PrinterConfig> configs, string code)
        {
            return PostJson<ConfigUploadResponse>("/api/config/share", new { code, printers = ToShared(configs) });
        }

        public Task<ConfigDownloadResponse> DownloadConfig(string code)
        {
            return GetJson<ConfigDownloadResponse>("/api/config/share?code=" + Q(code));
        }

        public Task<MgmtCodeResponse> VerifyMgmtCode(string code)
        {
            return PostJson<MgmtCodeResponse>("/api/mgmt/verify", new { code });
        }

        /// <summary>회사 설정 영구 저장 — 사업자번호가 있으면 그것으로, 없으면 회사명으로 덮어쓴다.</summary>
        public Task<ConfigSaveResponse> SaveConfig(string companyName, string bizNumber, string phone,
            List<PrinterConfig> configs, string mgmtCode)
        {
            return PostJson<ConfigSaveResponse>("/api/config/save", new
            {
                companyName,
                bizNumber = bizNumber ?? "",
                phone = phone ?? "",
                mgmtCode,
                printers = ToShared(configs)
            });
        }

        public Task<ConfigSearchResponse> SearchConfig(string query, string mgmtCode)
        {
            string path = "/api/config/search?q=" + Q(query);
            if (!string.IsNullOrEmpty(mgmtCode)) path += "&mgmtCode=" + Q(mgmtCode);
            return GetJson<ConfigSearchResponse>(path);
        }

        /// <summary>key = 사업자번호(없으면 회사명).</summary>
        public Task<ApiResult> DeleteConfig(string key)
        {
            return PostJson<ApiResult>("/api/config/delete", new { key });
        }

        /// <summary>프린터마다 라벨(코드 + /i/토큰 주소)을 만든다. identifier = 사업자번호(없으면 회사명).</summary>
        public Task<LabelBatchResponse> CreateLabelsBatch(string identifier, string companyName, List<PrinterConfig> configs)
        {
            return PostJson<LabelBatchResponse>("/api/labels/batch", new { identifier, companyName, printers = ToShared(configs) });
        }
    }
}
