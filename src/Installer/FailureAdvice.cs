/*
 * Turns a failed install step and its exception into one user-facing message that says why it
 * failed and what to do next. For checks the exception type first, so an unregistered driver, a
 * network failure or a permission error gets the same advice whatever step it happened in. Only
 * then is the step name looked up in a case-insensitive table, and anything unknown gets the
 * general message.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;

namespace PrinterAutoInstaller.Installer
{
    /// <summary>
    /// 설치 단계별 실패 안내 — 왜 실패했는지 + 그래서 어떻게 하면 되는지를 한 덩어리로 돌려준다.
    /// 모르는 단계는 일반 안내로 답한다.
    /// </summary>
    public static class FailureAdvice
    {
        // 단계 이름(InstallErrorInfo.Step) → 안내
        private static readonly Dictionary<string, string> ByStep = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "API 연결", "서버에 연결하지 못했습니다. 인터넷이 연결돼 있는지 확인한 뒤 다시 설치해 주세요." },
            { "드라이버 정보 조회", "서버에서 이 모델의 드라이버 정보를 받지 못했습니다. 잠시 뒤 다시 설치해 주세요." },
            { "드라이버 다운로드", "드라이버 파일을 끝까지 받지 못했거나 받은 파일이 손상됐습니다. 인터넷 연결을 확인하고 다시 설치해 주세요." },
            { "드라이버 압축 해제", "받은 드라이버 묶음을 풀지 못했습니다. 디스크 공간과 백신 프로그램의 차단 여부를 확인한 뒤 다시 설치해 주세요." },
            { "드라이버 설치", "Windows가 드라이버를 받아들이지 않았습니다. 관리자 권한으로 실행했는지 확인하고, PC를 다시 시작한 뒤 다시 설치해 주세요." },
            { "프린터 포트 생성", "프린터 포트를 만들지 못했습니다. 인쇄 스풀러 서비스가 켜져 있는지 확인하고 다시 설치해 주세요." },
            { "프린터 추가", "Windows가 프린터를 추가하지 않았습니다. 인쇄 스풀러를 다시 시작하거나 PC를 다시 시작한 뒤 다시 설치해 주세요." },
            { "AddPrinter", "Windows가 프린터를 추가하지 않았습니다. 인쇄 스풀러를 다시 시작하거나 PC를 다시 시작한 뒤 다시 설치해 주세요." },
            { "기본 설정 적용", "프린터는 추가됐지만 용지함·양면 같은 기본 설정을 바꾸지 못했습니다. 프린터 속성에서 직접 맞춰 주세요." },
            { "스캔 프로그램 설치", "인쇄는 되지만 스캔 프로그램을 설치하지 못했습니다. 백신 프로그램의 차단 여부를 확인하고 다시 설치해 주세요." },
            { "DetectLocalDriver", "이 PC에 설치된 드라이버를 확인하지 못했습니다. PC를 다시 시작한 뒤 다시 설치해 주세요." },
            { "DetectionFlow", "프린터를 찾는 중에 문제가 생겼습니다. 프린터 전원과 네트워크 연결을 확인한 뒤 다시 찾아 주세요." },
            { "시험 인쇄(드라이버 응답 없음)", "시험 인쇄 중 드라이버가 응답하지 않았습니다. 프린터 전원과 연결을 확인하고, PC를 다시 시작한 뒤 다시 인쇄해 보세요." },
            { "시험 인쇄(드라이버 꺼짐)", "시험 인쇄 중 드라이버가 멈췄습니다. 프린터를 지우고 다시 설치해 주세요." },
            { "용지함 점검(기사)", "용지함 정보를 읽지 못했습니다. 프린터 전원과 네트워크 연결을 확인한 뒤 다시 점검해 주세요." },
            { "프로그램 다운(전역)", "프로그램이 예기치 않게 멈췄습니다. 프로그램을 다시 켜 주세요." },
            { "화면 오류(전역)", "화면을 그리는 중 오류가 났습니다. 프로그램을 다시 켜 주세요." },
        };

        /// <summary>
        /// Returned when the step is null or not in ByStep, and the exception is none of the types
        /// For checks first.
        /// </summary>
        private const string Default = "설치 중 알 수 없는 문제가 생겼습니다. PC를 다시 시작한 뒤 다시 설치해 주세요.";

        /// <summary>
        /// The exception decides before the step does: step "드라이버 설치" with an HttpRequestException
        /// returns the "API 연결" advice, not the driver-install advice.
        /// </summary>
        public static string For(string step, Exception error)
        {
            // 등록되지 않은 모델·연결 끊김은 단계와 상관없이 같은 이유다.
            if (error is DriverNotRegisteredException)
                return "이 모델의 드라이버가 아직 서버에 등록되지 않았습니다. 모델 요청이 접수됐으니 등록되면 다시 설치해 주세요.";
            // Timeouts are grouped with HTTP failures and reuse the connection entry, so that
            // entry's key must stay in ByStep or this indexer throws KeyNotFoundException.
            if (error is HttpRequestException || error is TimeoutException)
                return ByStep["API 연결"];
            if (error is UnauthorizedAccessException)
                return "권한이 없어 설치하지 못했습니다. 프로그램을 관리자 권한으로 실행한 뒤 다시 설치해 주세요.";
            string advice;
            // The step is trimmed and compared ignoring case, so " addprinter " finds the
            // "AddPrinter" entry; a null step skips the lookup and gets Default.
            return step != null && ByStep.TryGetValue(step.Trim(), out advice) ? advice : Default;
        }
    }
}
