/*
 * Looks up one printer by IP through SNMP on a worker thread. If SNMP leaves the manufacturer
 * null, it fills in placeholder manufacturer and model text. It then marks the result online and
 * logs the start and the outcome.
 */
using System;
using System.Threading.Tasks;
using PrinterAutoInstaller.Models;

namespace PrinterAutoInstaller.Network
{
    public class PrinterDetector
    {
        private readonly SnmpClient _snmpClient;

        public PrinterDetector()
        {
            _snmpClient = new SnmpClient("public", 2000);
        }

        public async Task<PrinterInfo> DetectPrinter(string ip)
        {
            Utils.Logger.Instance.Info($"프린터 검색 시작: {ip}");

            // SNMP로 프린터 정보 조회
            var printerInfo = await Task.Run(() => _snmpClient.GetPrinterInfo(ip));

            // SNMP 실패 시 제조사/모델 미확인으로 표시
            if (printerInfo.Manufacturer == null)
            {
                // Only a null Manufacturer triggers the placeholders, and any Model returned by
                // SNMP is replaced too; an empty manufacturer string passes through unchanged.
                printerInfo.Manufacturer = "알 수 없음";
                printerInfo.Model = "수동 선택 필요";
            }

            printerInfo.Status = "온라인";

            Utils.Logger.Instance.Info($"프린터 검색 완료: {ip} - {printerInfo.Manufacturer} {printerInfo.Model}");

            return printerInfo;
        }
    }
}
