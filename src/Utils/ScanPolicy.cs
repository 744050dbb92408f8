using System;
using System.Threading.Tasks;
using PrinterAutoInstaller.Api;

namespace PrinterAutoInstaller.Utils
{
    /// <summary>
    /// 본사 서버 API에서 스캔 사용 가능 여부를 판정한다 (UI 영역과 분리된 단일 출처).
    /// 호출부가 가용 판정에 필요한 값만 넘기면 된다.
    /// </summary>
    public static class ScanPolicy
    {
        /// <summary>
        /// 출력 모델 여부 (일반 Canon imageRUNNER/iR 계열인지).
        /// true면 canonNative·naps2 옵션을 사용해 스캔 가용을 판정한다.
        /// </summary>
        public static bool IsCanonScanModel(string manufacturer, string modelName)
        {
            if (string.IsNullOrEmpty(manufacturer) || string.IsNullOrEmpty(modelName))
                return false;
            if (manufacturer.IndexOf("Canon", StringComparison.OrdinalIgnoreCase) < 0)
                return false;
            string upper = modelName.ToUpperInvariant();
            // Canon ADV models are excluded here and handled by IsFtpScanTarget instead, which
            // accepts exactly those.
            if (upper.Contains("ADVC") || upper.Contains("ADVDXC"))
                return false; // 신형 iR(ADV) 계열은 면제
            if (upper.Contains("LBP"))
                return false; // LBP 라인 제외
            return true;
        }

        /// <summary>
        /// FTP 스캔 대상 여부.
        ///   MINOLTA는 전 라인, CANON은 모델에 ADVC/ADVDXC가 포함된 경우만,
        ///   Sindoh는 전 라인, RICOH/FUJIFILM/KYOCERA는 하드코딩(전 라인)한다.
        /// 그 외 제조사는 대상이 아니다.
        /// </summary>
        public static bool IsFtpScanTarget(string manufacturer, string modelName)
        {
            if (string.IsNullOrEmpty(manufacturer) || string.IsNullOrEmpty(modelName))
                return false;
            // ToUpper is culture-sensitive, unlike the invariant comparisons used elsewhere. The
            // manufacturer must equal a listed name exactly, so "Konica Minolta" does not match
            // "MINOLTA".
            string mfr = manufacturer.ToUpper();

            if (mfr == "MINOLTA" || mfr == "SINDOH")
                return true;

            if (mfr == "CANON")
            {
                string up = modelName.ToUpper();
                if (up.Contains("ADVC") || up.Contains("ADVDXC"))
                    return true;
                return false;
            }

            if (mfr == "RICOH" || mfr == "FUJIFILM" || mfr == "KYOCERA")
                return true;

            return false;
        }

        /// <summary>
        /// Canon 옵션(canonNative, naps2, ftp)으로 스캔 판정을 만든다.
        ///   ftp=true 면 scanType="ftp", scanProgram="melvato" (FTP 스캔 서버 방식).
        ///   canonNative가 true면 scanType="canon".
        ///   canonNative가 false이고 naps2가 true면 scanType="naps2".
        ///   둘 다 false면 Available=false.
        /// </summary>
        public static ScanDecision FromCanonOptions(bool canonNative, bool naps2, bool ftp)
        {
            // FTP takes priority over both canonNative and naps2 whatever their values.
            if (ftp)
                return new ScanDecision { Available = true, ScanType = "ftp", ScanProgram = "melvato" };

            bool available = canonNative || naps2;
            return new ScanDecision
            {
                Available = available,
                ScanType = canonNative ? "canon" : (naps2 ? "naps2" : null),
                ScanProgram = null
            };
        }

        public static async Task<ScanDecision> DecideAsync(
            DrvApiClient api, string manufacturer, string model)
        {
            var none = new ScanDecision();
            if (api == null || string.IsNullOrEmpty(manufacturer) || string.IsNullOrEmpty(model))
                return none;

            try
            {
                // Substring tests, checked in this order: any manufacturer containing "HP" is
                // taken as HP before the Samsung and Canon checks run.
                bool isEpson = manufacturer.IndexOf("EPSON", StringComparison.OrdinalIgnoreCase) >= 0;
                bool isHp = manufacturer.IndexOf("HP", StringComparison.OrdinalIgnoreCase) >= 0;
                bool isSamsung = manufacturer.IndexOf("Samsung", StringComparison.OrdinalIgnoreCase) >= 0;
                bool isCanonModel = IsCanonScanModel(manufacturer, model);

                if (isEpson)
                {
                    // Scan driver has priority over NAPS2 when both are available.
                    var (sd, nap2) = await api.GetEpsonScanOptions(manufacturer, model);
                    none.Available = sd || nap2;
                    none.ScanType = sd ? "epson" : (nap2 ? "naps2" : null);
                }
                else if (isHp)
                {
                    // NAPS2 전용
                    none.Available = await api.CheckScanAvailable(manufacturer, model);
                    none.ScanType = none.Available ? "naps2" : null;
                }
                else if (isSamsung)
                {
                    // FTP 방식 (Samsung).
                    none.Available = await api.CheckScanAvailable(manufacturer, model);
                    none.ScanType = none.Available ? "ftp" : null;
                    if (none.Available) none.ScanProgram = "melvato";
                }
                else if (isCanonModel)
                {
                    var (canon, naps2, ftp) = await api.GetCanonScanOptions(manufacturer, model);
                    var decision = FromCanonOptions(canon, naps2, ftp);
                    none.Available = decision.Available;
                    none.ScanType = decision.ScanType;
                    none.ScanProgram = decision.ScanProgram;
                }
                else
                {
                    // 하드코딩된 FTP 스캔 대상 제조사 판정
                    none.Available = IsFtpScanTarget(manufacturer, model);
                    none.ScanType = none.Available ? "ftp" : null;
                    if (none.Available) none.ScanProgram = "melvato";
                }

                // Keeps ScanType null whenever scanning is unavailable, whichever branch ran.
                if (!none.Available) none.ScanType = null;
            }
            catch (Exception ex)
            {
                // 실패해도 스캔 없이 계속 진행
                Logger.Instance.Warning($"스캔 판정 실패 (스캔 없이 진행): {manufacturer} {model} - {ex.Message}");
                // Any API failure, including a faulted await, ends in "no scan" rather than being
                // thrown to the caller.
                none.Available = false;
                none.ScanType = null;
                none.ScanProgram = null;
            }

            return none;
        }

        public class ScanDecision
        {
            public bool Available;
            public string ScanType;     // epson | naps2 | ftp | canon | null
            public string ScanProgram;  // melvato | null
        }
    }
}
