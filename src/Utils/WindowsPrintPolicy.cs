using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

namespace PrinterAutoInstaller.Utils
{
    /// <summary>
    /// Windows 인쇄 정책(WPP) 읽기 전용 헬퍼 (v1.8.14).
    /// 펌웨어가 Windows Protected Print(IPP Everywhere/Mopria 번들)으로 광고하는
    /// 프린터에 제조사 전용 드라이버를 설치할 때, 회사 GPO 의
    /// "Windows 보호된 인쇄 모드 사용" 활성 상태를 사용자에게 안내한다.
    ///
    /// 읽기 전용: 레지스트리 쓰기·Enable/DisablePrintTemplate·pnputil 호출 금지.
    /// </summary>
    public static class WindowsPrintPolicy
    {
        public const string WppKey = @"SOFTWARE\Policies\Microsoft\Windows NT\Printers\WPP";
        public const string GroupPolicyValue = "WindowsProtectedPrintGroupPolicyState";
        public const string BlockedMessage =
            "이 PC 는 「Windows 보호된 인쇄 모드」 가 회사 정책으로 켜져 있어 제조사 드라이버를 설치할 수 없습니다. "
            + "회사 전산 담당자에게 이 PC 의 「Windows 보호된 인쇄 모드」 를 꺼 달라고 요청하신 뒤 다시 설치해 주세요. "
            + "또는 Windows 설정 > 블루투스 및 장치 > 프린터 및 스캐너에서 프린터를 추가하면 "
            + "Windows 기본 드라이버로 인쇄할 수 있습니다.";

        /// <summary>
        /// WPP 키의 전체 값(DWORD 포함)을 name → value(object) 사전으로 반환한다.
        /// 키/값 접근 오류·권한 문제 발생 시 빈 사전.
        /// </summary>
        public static Dictionary<string, object> ReadAll()
        {
            // Case-insensitive keys so lookups match regardless of how the value name is cased in
            // the registry.
            var result = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // Only HKLM is read, so per-user settings never affect the result.
                using (var key = Registry.LocalMachine.OpenSubKey(WppKey))
                {
                    // Missing key means no policy, reported as an empty dictionary rather than an
                    // error.
                    if (key == null) return result;
                    foreach (var name in key.GetValueNames())
                        result[name] = key.GetValue(name);
                }
            }
            catch { }
            return result;
        }

        /// <summary>
        /// WPP 정책이 활성화(GroupPolicyValue == 1)인지 확인한다(읽기 전용).
        /// 키 없음 또는 값 없음(= HKCU per-user 제어 또는 미설정)이면 false.
        /// </summary>
        public static bool IsEnabledByPolicy(IDictionary<string, object> values)
        {
            // Absent key, absent value, or null all count as not enforced.
            if (values == null || !values.TryGetValue(GroupPolicyValue, out var gp) || gp == null)
                return false;

            try
            {
                // REG_DWORD / REG_QWORD 변환. 1 = 정책으로 수행됨(보호됨).
                return Convert.ToInt64(gp) == 1;
            }
            catch
            {
                // Non-numeric values (e.g. REG_SZ text) count as not enforced instead of throwing.
                return false;
            }
        }

        /// <summary>로그용 사람이 읽을 수 있는 요약.</summary>
        public static string Describe(IDictionary<string, object> values)
        {
            // Null and empty both print the same text, so a missing key and an empty key look
            // alike in logs.
            if (values == null || values.Count == 0) return "WPP 키 없음";
            return string.Join(", ", values.Select(kv => kv.Key + "=" + kv.Value));
        }
    }
}
