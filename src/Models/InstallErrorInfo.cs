/*
 * Holds one failed-install record: fields for the failing step, the printer's make, model and IP,
 * error text and codes, attempted parameters, a log tail and a user-facing message, all plain
 * strings except one flag. It has no logic, so callers fill whichever fields apply.
 */
namespace PrinterAutoInstaller.Models
{
    // 설치 실패 시 남기는 단일 오류 로그 레코드.
    public class InstallErrorInfo
    {
        public string Step { get; set; }                    // 예: DetectLocalDriver, DetectionFlow, AddPrinter
        public string Manufacturer { get; set; }
        public string Model { get; set; }
        public string PrinterIp { get; set; }
        public string ErrorMessage { get; set; }
        public string StackTrace { get; set; }
        public string ErrorCode { get; set; }
        public string HResult { get; set; }
        public string InnerException { get; set; }
        public string FallbackTrace { get; set; }
        public string AttemptedParams { get; set; }
        public string LogTail { get; set; }                   // 설치로그 tail(실패 컨텍스트)
        public string FriendlyMessage { get; set; }
        public bool NotRegistered { get; set; }
    }
}
