/*
 * Exception for a printer install whose every fallback stage failed: it keeps the target printer,
 * port, driver and INF path plus each stage's error text, and builds one message naming the last
 * error and all earlier ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using Microsoft.Win32;

namespace PrinterAutoInstaller.Installer
{
    // 5단계 폴백도 못 깔았을 때 던지는 예외. 각 폴백 단계의 오류와 설치 대상 정보를 담는다.
    public class PrinterAddFailedException : Exception
    {
        public List<string> FallbackErrors { get; }
        public string PrinterName { get; }
        public string PortName { get; }
        public string DriverName { get; }
        public string InfPath { get; }

        public PrinterAddFailedException(string printerName, string portName, string driverName,
                                         string infPath, List<string> fallbackErrors, Exception innerException)
            : base(BuildMessage(printerName, fallbackErrors, innerException), innerException)
        {
            PrinterName = printerName;
            PortName = portName;
            DriverName = driverName;
            InfPath = infPath;
            // A null list becomes an empty one, so callers can enumerate it without a check; a
            // non-null list is stored as passed, not copied.
            FallbackErrors = fallbackErrors ?? new List<string>();
        }

        private static string BuildMessage(string printerName, List<string> fallbackErrors, Exception inner)
        {
            // The inner exception counts as the last stage's error, shown as its type name and
            // message.
            string last = inner != null
                ? inner.GetType().Name + ": " + inner.Message
                : "(WMI 단계 알 수 없음)";
            // Earlier errors keep their given order, joined by " || ".
            string prior = (fallbackErrors == null || fallbackErrors.Count == 0)
                ? "(폴백 이력 없음)"
                : string.Join(" || ", fallbackErrors);
            return $"프린터 추가 5단계 폴백 모두 실패 [{printerName}]: 마지막(WMI)={last} | 이전={prior}";
        }
    }
}
