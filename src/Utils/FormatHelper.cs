using System;
using System.Linq;

namespace PrinterAutoInstaller.Utils
{
    public static class FormatHelper
    {
        /// <summary>
        /// 사업자번호 포맷: 1234567890 → 123-45-67890
        /// </summary>
        public static string FormatBizNumber(string biz)
        {
            // Only exactly 10 characters are split; other lengths come back unchanged, and null
            // becomes empty.
            if (!string.IsNullOrEmpty(biz) && biz.Length == 10)
            {
                return biz.Substring(0, 3) + "-" + biz.Substring(3, 2) + "-" + biz.Substring(5, 5);
            }
            return biz ?? "";
        }

        /// <summary>
        /// 휴대폰/일반전화 포맷: 01012345678 → 010-1234-5678
        /// </summary>
        public static string FormatMobilePhone(string digits)
        {
            // Throws on null, unlike FormatBizNumber; at 11 digits, 01012345678 gives
            // 010-1234-5678.
            if (digits.Length <= 3) return digits;
            if (digits.Length <= 7) return digits.Substring(0, 3) + "-" + digits.Substring(3);
            return digits.Substring(0, 3) + "-" + digits.Substring(3, 4) + "-" + digits.Substring(7);
        }

        /// <summary>
        /// 범용 전화번호 입력 포맷 (대표번호/전화번호/문자).
        /// 02 지역번호: 2자리-3~4자리-4자리, 그 외 3자리-4자리-4자리.
        /// </summary>
        public static string FormatPhoneInput(string digits)
        {
            // 02 지역번호 (서울)
            if (digits.StartsWith("02"))
            {
                if (digits.Length <= 2) return digits;
                if (digits.Length <= 6) return digits.Substring(0, 2) + "-" + digits.Substring(2);
                // The middle group takes whatever lies between the prefix and the last four
                // digits, e.g. 021234567 gives 02-123-4567.
                if (digits.Length <= 9)
                    return digits.Substring(0, 2) + "-" + digits.Substring(2, digits.Length - 6) + "-" + digits.Substring(digits.Length - 4);
                // 02-XXXX-XXXX (10자리)
                return digits.Substring(0, 2) + "-" + digits.Substring(2, 4) + "-" + digits.Substring(6);
            }

            // 일반전화 (3자리 지역번호) 또는 휴대폰 (011, 010 등)
            if (digits.Length <= 3) return digits;
            if (digits.Length <= 7) return digits.Substring(0, 3) + "-" + digits.Substring(3);
            // For 8 to 11 digits the middle group shrinks or grows, e.g. 0311234567 gives
            // 031-123-4567; 12 or more digits make it longer than four.
            return digits.Substring(0, 3) + "-" + digits.Substring(3, digits.Length - 7) + "-" + digits.Substring(digits.Length - 4);
        }

        /// <summary>
        /// 정규식으로 전화번호 포맷 (하이픈 없이 숫자만 있을 때 포맷 추가).
        /// 이미 포맷된 번호는 그대로 반환.
        /// </summary>
        public static string FormatPhoneDisplay(string phone)
        {
            if (string.IsNullOrEmpty(phone))
                return "";

            // Non-digits are removed only for the length test; when the length is too short the
            // original text with its hyphens is returned.
            string digits = new string(phone.Where(char.IsDigit).ToArray());

            // 02 지역번호
            if (digits.StartsWith("02"))
            {
                // Shorter 02 numbers fall through and are returned as given.
                if (digits.Length >= 9)
                    return digits.Substring(0, 2) + "-" + digits.Substring(2, digits.Length - 6) + "-" + digits.Substring(digits.Length - 4);
            }
            else
            {
                // 일반전화 (3자리 지역번호) 또는 휴대폰 (11자리)
                if (digits.Length >= 10)
                    return digits.Substring(0, 3) + "-" + digits.Substring(3, digits.Length - 7) + "-" + digits.Substring(digits.Length - 4);
            }

            return phone; // 포맷할 수 없으면 원본 반환
        }

        /// <summary>
        /// 표준 출력 이름: `{매입처이름} {모델명}`.
        /// 표준 모델명이 매입처 브랜드 단어로 시작하면 모델명만 사용 ("Pantum P4507" → "Pantum P4507").
        /// 매입처가 비어 있으면 모델명만, 모델명이 비어 있으면 매입처만 반환.
        /// 모델명이 매입처의 "첫 단어" 만 일치하는 다른 제조사라면 접두하며 정보를 잃지 않는다
        /// (예: 매입처 "HP" + 모델 "Brother MFC-7340" → "HP Brother MFC-7340").
        /// </summary>
        public static string FormatPrinterName(string manufacturer, string model)
        {
            string brand = (manufacturer ?? "").Trim();
            string m = (model ?? "").Trim();
            if (string.IsNullOrEmpty(brand)) return m;
            if (string.IsNullOrEmpty(m)) return brand;
            // The comparison ignores case, but the model's own casing is what is returned.
            string brandLc = brand.ToLowerInvariant();
            string mLc = m.ToLowerInvariant();
            // 모델명이 매입처 브랜드 단어 그대로 시작 → 모델명만 (예: Pantum 브랜드 + "Pantum P4507")
            if (mLc == brandLc || mLc.StartsWith(brandLc + " "))
                return m;
            // The brand only counts as a prefix when followed by a space, so brand HP with model
            // HPLaser gives HP HPLaser.
            return brand + " " + m;
        }
    }
}
