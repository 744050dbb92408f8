/*
 * FailureAdvice.For chooses advice text from a step name and an optional exception. Known steps
 * get their own text, while unknown or null steps share a default. A connection exception or
 * DriverNotRegisteredException sets the advice whatever the step is.
 */
using System;
using System.Net.Http;
using PrinterAutoInstaller.Installer;
using Xunit;

namespace PrinterAutoInstaller.Tests
{
    public class FailureAdviceTests
    {
        [Fact]
        public void KnownStepGetsItsOwnAdviceAndUnknownStepTheDefault()
        {
            string port = FailureAdvice.For("프린터 포트 생성", null);
            Assert.Contains("포트", port);
            Assert.NotEqual(port, FailureAdvice.For("없는 단계", null));
            Assert.Equal(FailureAdvice.For("없는 단계", null), FailureAdvice.For(null, null));
            // 연결이 끊긴 것은 어느 단계에서든 같은 이유다.
            Assert.Equal(FailureAdvice.For("API 연결", null), FailureAdvice.For("프린터 추가", new HttpRequestException("x")));
            // A DriverNotRegisteredException gives advice that mentions registration.
            Assert.Contains("등록", FailureAdvice.For("드라이버 정보 조회", new DriverNotRegisteredException("x")));
        }
    }
}
