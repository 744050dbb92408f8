using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using Microsoft.Win32;
using PrinterAutoInstaller.Installer;
using PrinterAutoInstaller.Models;
using PrinterAutoInstaller.Utils;

namespace PrinterAutoInstaller.Network
{
    /// <summary>
    /// Windows 장치 목록에서 읽은 USB 프린터 장치 하나.
    /// </summary>
    public class UsbPrinterDevice
    {
        /// <summary>
        /// The device ID of the USB printer as Windows lists it.
        /// </summary>
        public string DeviceId { get; set; }        // 예: USBPRINT\HPLASERJET\3264...
        public string FriendlyName { get; set; }    // 표시 이름 (예: HP LaserJet ...)
        public string BusReportedName { get; set; } // 버스(장치) 보고 설명 — BUS_REPORTED_DEVICE_DESC
        public string PortName { get; set; }        // USB001 ..., 프린터 포트 이름
        public string Status { get; set; }          // OK / Degraded / Error
        public string ParentDeviceId { get; set; }  // 부모 USB 장치 경로 = 시리얼 번호 근거
        public string PnpClass { get; set; }        // Win32_PnPEntity.PNPClass
        public string ClassGuid { get; set; }       // Win32_PnPEntity.ClassGuid
    }

    /// <summary>
    /// Finds USB printers through WMI and the registry and maps them to PrinterInfo.
    /// </summary>
    public static class UsbPrinterDetector
    {
        // 장치의 "Device Parameters"(포트 이름)를 읽는 레지스트리 경로.
        private const string EnumKey = @"SYSTEM\CurrentControlSet\Enum\";

        /// <summary>
        /// This is the Windows setup class GUID for printers; it identifies generic USB\ devices as
        /// printers.
        /// </summary>
        internal const string PrinterClassGuid = "{4D36E979-E325-11CE-BFC1-08002BE10318}";

        // Present 칸이 없는 윈도우에서는 Present 조건 없이 읽는다.
        internal const string QueryBase =
            "SELECT DeviceID, Name, Status, ClassGuid FROM Win32_PnPEntity " +
            "WHERE (DeviceID LIKE 'USBPRINT\\\\%' OR DeviceID LIKE 'USB\\\\%')";
        /// <summary>
        /// The fallback query without Present is used when this query throws.
        /// </summary>
        internal const string QueryWithPresent = QueryBase + " AND Present = TRUE";

        /// <summary>
        /// USB 프린터를 읽어 PrinterInfo 목록으로 돌려준다 — 포트는 인쇄 서비스에 있는지 대조한다.
        /// </summary>
        public static List<PrinterInfo> Detect()
        {
            // SpoolerHasPort checks each device-listed port against the print spooler.
            var result = ToPrinterInfos(ReadDevices(), new PrinterManager().SpoolerHasPort);
            Logger.Instance.Info(
                $"USB 프린터 {result.Count}대 (포트 있음 {result.Count(x => x.PortName != null)}대): " +
                string.Join(", ", result.Select(x => (x.Manufacturer ?? "?") + " " + (x.Model ?? "?") + "@" + (x.PortName ?? "포트없음"))));
            return result;
        }

        /// <summary>
        /// 감지된 USB 프린터를 PrinterInfo 로 변환.
        /// 제조사/모델/타입은 SNMP와 같은 규칙(ParseManufacturerModel)으로 정한다.
        /// 장치에 적힌 포트가 인쇄 서비스에 없으면(portCheck가 false) 포트를 비워 "준비 중"으로 둔다.
        /// portCheck가 null이거나 결과를 알 수 없으면 장치에 적힌 포트대로 둔다.
        /// </summary>
        public static List<PrinterInfo> ToPrinterInfos(
            List<UsbPrinterDevice> devices, Func<string, bool?> portCheck = null)
        {
            var result = new List<PrinterInfo>();
            if (devices == null) return result;

            foreach (var d in devices)
            {
                // Entries with no DeviceId cannot be matched to anything, so they are skipped.
                if (d == null || string.IsNullOrEmpty(d.DeviceId)) continue;

                // USBPRINT\ 장치는 그대로, USB\ 장치는 프린터 분류(PNPClass/ClassGuid)일 때만 받는다.
                bool isUsbPrintDevId = d.DeviceId.StartsWith("USBPRINT\\", StringComparison.OrdinalIgnoreCase);
                bool isPnpPrinter =
                    string.Equals(d.PnpClass, "Printer", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(d.ClassGuid, PrinterClassGuid, StringComparison.OrdinalIgnoreCase);
                bool isUsbGenericPrinter =
                    d.DeviceId.StartsWith("USB\\", StringComparison.OrdinalIgnoreCase) && isPnpPrinter;
                // A USB\ device that is not in the printer class, such as a scanner function, is
                // left out.
                if (!isUsbPrintDevId && !isUsbGenericPrinter) continue;

                // 팩스 장치는 프린터가 아니라서 목록에 끼우지 않는다.
                if (IsFaxInterface(d.FriendlyName, d.DeviceId) || IsFaxInterface(d.BusReportedName, null))
                {
                    Logger.Instance.Info($"USB 탐지: 팩스 장치라 뺌 — {d.FriendlyName ?? d.DeviceId}");
                    continue;
                }

                var port = string.IsNullOrWhiteSpace(d.PortName) ? null : d.PortName.Trim();
                // Only an explicit false clears the port; true or null (unknown) keep it.
                if (port != null && portCheck != null && portCheck(port) == false)
                {
                    Logger.Instance.Info(
                        $"USB 탐지: 장치에는 {port} 로 적혀 있지만 인쇄 서비스에 그 포트가 없다 → 준비 중 — {d.FriendlyName ?? d.DeviceId}");
                    port = null;
                }

                var item = new PrinterInfo
                {
                    Connection = "usb",
                    DeviceId = d.DeviceId,
                    PortName = port,
                };

                var friendly = (d.FriendlyName ?? "").Trim();
                var bus = string.IsNullOrWhiteSpace(d.BusReportedName) ? friendly : d.BusReportedName.Trim();
                // Friendly name and bus name take the places of sysDescr and deviceDescr, so the
                // bus name can trigger the Samsung prefix rule.
                SnmpClient.ParseManufacturerModel(item, friendly, bus);
                item.SnmpModel = item.Model;

                // 시리얼 — DeviceId의 인스턴스 ID가 아니라 부모 USB 장치 경로에서.
                item.SerialNumber = SerialFromDeviceId(d.ParentDeviceId);

                // 포트가 있으면 "USB 연결", 없으면 "준비 중".
                item.Status = item.PortName != null ? "USB 연결" : "준비 중";
                result.Add(item);
            }

            // 포트가 있는 장치에 포트 이름 순서로 USB 순번(1부터)을 매긴다.
            var usbOrder = 0;
            // The order comes from the port names, not from detection order. Devices without a
            // port get no ordinal, so for example USB001 and USB003 become 1 and 2.
            foreach (var item in result.Where(x => x.PortName != null).OrderBy(x => x.PortName, StringComparer.OrdinalIgnoreCase))
                item.UsbOrdinal = ++usbOrder;

            return result;
        }

        /// <summary>기기 이름이 팩스 출력기인지 — 이름 끝 'Fax', 'Fax - ...' 앞머리, 장치 ID의 '_Fax' 끝.</summary>
        internal static bool IsFaxInterface(string name, string deviceId)
        {
            // 이름 끝 단어가 'Fax' — 공백(Samsung Universal Print Driver Fax)·
            // 언더바(RICOH_IM_C4510_1_Fax)·괄호(...(Fax)) 앞 경계
            if (!string.IsNullOrWhiteSpace(name))
            {
                var n = name.Trim();
                // Fax must be the last word, preceded by a separator or the start of the name,
                // with an optional ")". "Faxmaster" and "Fax Pro" do not match.
                if (System.Text.RegularExpressions.Regex.IsMatch(n, @"(^|[\s_(\-])fax\)?$",
                        System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                    return true;
                // Windows Fax 이름의 앞머리(Fax - ...)
                if (System.Text.RegularExpressions.Regex.IsMatch(n, @"^fax\s+-\s", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                    return true; // 'Fax - ...'
            }
            // 장치 ID 두 번째 칸의 끝이 _Fax / -Fax / 공백 Fax (예: SAMSUNG_M2070_Series_Fax)
            if (!string.IsNullOrEmpty(deviceId))
            {
                var parts = deviceId.Split('\\');
                // Only the second path segment is checked, which for USBPRINT\ IDs holds the model
                // name.
                if (parts.Length >= 2 && System.Text.RegularExpressions.Regex.IsMatch(parts[1], @"[_\s\-]fax$",
                        System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// 장치 경로의 마지막 칸을 시리얼 번호로 쓴다.
        /// 인스턴스 ID(예: 6&amp;1c95453&amp;0&amp;3)처럼 '&amp;'가 있거나 4자 미만이면 null.
        /// internal static으로 단위 시험에서 검증한다.
        /// </summary>
        internal static string SerialFromDeviceId(string deviceId)
        {
            if (string.IsNullOrEmpty(deviceId)) return null;
            // With no backslash, the whole string is used as the serial candidate.
            var idx = deviceId.LastIndexOf('\\');
            var value = (idx >= 0 ? deviceId.Substring(idx + 1) : deviceId).Trim();

            // 인스턴스 ID가 시리얼 칸에 들어오지 않게
            if (value.Length < 4 || value.IndexOf('&') >= 0) return null;
            return value;
        }

        /// <summary>
        /// 시스템의 USB 프린터 장치 목록을 읽는다. 실패하면 빈 목록을 돌려준다.
        /// </summary>
        public static List<UsbPrinterDevice> ReadDevices()
        {
            // 먼저 현재 연결된 장치(Present = TRUE)만 읽고, 그 쿼리가 안 되면 조건 없이 다시 읽는다.
            try { return ReadDevicesWith(QueryWithPresent); }
            catch (Exception ex) { Logger.Instance.Info($"USB 탐지: Present 칸이 없는 윈도우 — 기본 쿼리로 다시 ({ex.Message})"); }
            // This retry also runs when the first query failed for a reason other than a missing
            // Present property.
            try { return ReadDevicesWith(QueryBase); }
            catch (Exception ex)
            {
                Logger.Instance.Warning($"USB 탐지: 장치 목록 읽기 실패 — {ex.Message}");
                return new List<UsbPrinterDevice>();
            }
        }

        private static List<UsbPrinterDevice> ReadDevicesWith(string wql)
        {
            var list = new List<UsbPrinterDevice>();
            using (var searcher = new ManagementObjectSearcher(wql))
            using (var results = searcher.Get())
            {
                // Disposing the searcher and the collection does not dispose each
                // ManagementObject.
                foreach (ManagementObject mo in results)
                {
                    try
                    {
                        var d = new UsbPrinterDevice
                        {
                            DeviceId = mo["DeviceID"] as string,
                            FriendlyName = mo["Name"] as string,
                            ClassGuid = mo["ClassGuid"] as string,
                            Status = mo["Status"] as string,
                        };
                        // Objects with no DeviceID are skipped before any registry or method
                        // calls.
                        if (string.IsNullOrEmpty(d.DeviceId)) continue;

                        d.PortName = ReadPortName(d.DeviceId);
                        ReadDeviceProperties(mo, d);

                        list.Add(d);
                    }
                    catch (Exception ex) { Logger.Instance.Warning($"USB 탐지: 장치 하나 읽기 실패 (건너뜀) — {ex.Message}"); }
                }
            }
            return list;
        }

        /// <summary>장치의 "Device Parameters" 노드에서 Port Name 을 읽는다. 실패/없음은 null.</summary>
        private static string ReadPortName(string deviceId)
        {
            try
            {
                // The WMI DeviceID is an Enum registry path relative to HKLM, so it can be
                // appended directly.
                using (var key = Registry.LocalMachine.OpenSubKey(EnumKey + deviceId + @"\Device Parameters"))
                {
                    if (key == null) return null;
                    var port = key.GetValue("Port Name") as string;
                    if (string.IsNullOrWhiteSpace(port))
                        port = key.GetValue("PortName") as string; // 공백 없는 이름
                    return string.IsNullOrWhiteSpace(port) ? null : port.Trim();
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// 버스 보고 장치 설명과 부모 장치 경로를 GetDeviceProperties 호출 한 번으로 읽는다.
        /// 실패하면 둘 다 비워 둔다.
        /// </summary>
        private static void ReadDeviceProperties(ManagementObject mo, UsbPrinterDevice d)
        {
            try
            {
                var inParams = mo.GetMethodParameters("GetDeviceProperties");
                // Both properties are requested in one call, which saves a WMI round trip per
                // device.
                inParams["devicePropertyKeys"] = new[] { "DEVPKEY_Device_BusReportedDeviceDesc", "DEVPKEY_Device_Parent" };
                var outParams = mo.InvokeMethod("GetDeviceProperties", inParams, null);
                var props = outParams["deviceProperties"] as ManagementBaseObject[];
                if (props == null) return;

                foreach (var p in props)
                {
                    var key = p["KeyName"] as string;
                    // Properties that are not strings are ignored.
                    var data = p["Data"] as string;
                    if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(data)) continue;

                    // An unknown key or a failed call leaves BusReportedName null; the caller then
                    // falls back to the friendly name.
                    if (key == "DEVPKEY_Device_BusReportedDeviceDesc") d.BusReportedName = data;
                    else if (key == "DEVPKEY_Device_Parent") d.ParentDeviceId = data;
                }
            }
            catch (Exception ex) { Logger.Instance.Debug($"USB 탐지: 장치 속성 읽기 실패 (이름은 윈도우 표시명으로) — {ex.Message}"); }
        }
    }
}
