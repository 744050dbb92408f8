using System.Collections.Generic;
using Newtonsoft.Json;
using PrinterAutoInstaller.Models;

namespace PrinterAutoInstaller.Api
{
    // 서버 응답의 꼴들 — DrvApiClient 가 돌려주는 것(키는 기존 모델처럼 camelCase, 드라이버·스캔은 snake_case).

    /// <summary>성공 여부와 안내 문구만 있는 응답(삭제 등).</summary>
    public class ApiResult : IApiResponse
    {
        [JsonProperty("success")] public bool Success { get; set; }
        [JsonProperty("message")] public string Message { get; set; }
    }

    // 홍보 이미지 목록 — Images 는 주소(서버 기준 상대 주소일 수 있다), Interval 은 초.
    public class PromoImagesResponse : ApiResult
    {
        [JsonProperty("images")] public List<string> Images { get; set; }
        [JsonProperty("interval")] public int Interval { get; set; }
    }

    // 임시 공유(2시간) 올리기 결과
    public class ConfigUploadResponse : ApiResult
    {
        [JsonProperty("code")] public string Code { get; set; }
        [JsonProperty("printerCount")] public int PrinterCount { get; set; }
    }

    // 임시 공유 코드로 받기
    public class ConfigDownloadResponse : ApiResult
    {
        [JsonProperty("printers")] public List<SharedPrinterConfig> Printers { get; set; }
    }

    // 관리 코드 확인 — 확인되면 그 코드의 업체명
    public class MgmtCodeResponse : ApiResult
    {
        [JsonProperty("companyName")] public string CompanyName { get; set; }
    }

    // 회사 설정 검색
    public class ConfigSearchResponse : ApiResult
    {
        [JsonProperty("results")] public List<ConfigSearchResult> Results { get; set; }
    }

    // 라벨 일괄 생성
    public class LabelBatchResponse : ApiResult
    {
        [JsonProperty("labels")] public List<LabelInfo> Labels { get; set; }
    }

    /// <summary>
    /// A scan-software bundle the server offers for one scan type (epson, naps2, canon, ftp); the
    /// download must match Size and Sha256.
    /// </summary>
    public class ScanSoftwareInfo
    {
        [JsonProperty("success")] public bool Success { get; set; }
        [JsonProperty("file_name")] public string FileName { get; set; }
        [JsonProperty("download_url")] public string DownloadUrl { get; set; }
        [JsonProperty("size")] public long Size { get; set; }
        [JsonProperty("sha256")] public string Sha256 { get; set; }
        [JsonProperty("version")] public string Version { get; set; }
    }

    // ---- 안에서만 쓰는 응답 꼴 ----

    internal class ModelsResponse
    {
        [JsonProperty("success")] public bool Success { get; set; }
        [JsonProperty("models")] public List<ModelInfo> Models { get; set; }
    }

    internal class ScanOptionsResponse
    {
        [JsonProperty("success")] public bool Success { get; set; }
        [JsonProperty("scan_available")] public bool ScanAvailable { get; set; }
        [JsonProperty("epson_scan")] public bool EpsonScan { get; set; }
        [JsonProperty("canon_native")] public bool CanonNative { get; set; }
        [JsonProperty("naps2")] public bool Naps2 { get; set; }
        [JsonProperty("ftp")] public bool Ftp { get; set; }
    }

    internal class InstallHistoryResponse
    {
        [JsonProperty("success")] public bool Success { get; set; }
        // 키 = 조회 때 보낸 지금 IP
        [JsonProperty("history")] public Dictionary<string, InstallHistoryEntry> History { get; set; }
    }
}
