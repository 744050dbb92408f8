using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Net;
using System.Text.RegularExpressions;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;
using Microsoft.Win32;
using PrinterAutoInstaller.Models;
using PrinterAutoInstaller.Utils;

namespace PrinterAutoInstaller.Network
{
    /// <summary>
    /// Reads printer identity over SNMP on UDP port 161, trying v2c first and then v1 for every
    /// request, and using one community string for all requests.
    /// </summary>
    public class SnmpClient
    {
        private const string OID_SYS_DESCR = "1.3.6.1.2.1.1.1.0";
        private const string OID_SYS_NAME = "1.3.6.1.2.1.1.5.0";
        private const string OID_DEVICE_DESCR = "1.3.6.1.2.1.25.3.2.1.3.1";
        private const string OID_SERIAL_NUMBER = "1.3.6.1.2.1.43.5.1.1.17.1";
        /// <summary>
        /// This is a table column, not a scalar, so it is walked rather than fetched with GET;
        /// there is one row per interface.
        /// </summary>
        private const string OID_IF_PHYS_ADDRESS = "1.3.6.1.2.1.2.2.1.6"; // ifPhysAddress 테이블

        private readonly string _community;
        private readonly int _timeout;

        // 초기화
        public SnmpClient(string community = "public", int timeoutMs = 2000)
        {
            _community = community;
            _timeout = timeoutMs;
        }

        /// <summary>
        /// 등록할 프린터의 제조사·모델·시리얼을 알아낸다. sysDescr이 비어 올 수 있어
        /// 장치 설명(hrDeviceDescr)까지 함께 본다.
        /// </summary>
        public PrinterInfo GetPrinterInfo(string ip)
        {
            // Status starts as online and is not changed when the queries fail, so a failed lookup
            // still gives an entry with null manufacturer and model.
            var info = new PrinterInfo { IP = ip, Status = "온라인" };

            try
            {
                // An IP string that does not parse throws here; the catch below turns that into
                // null manufacturer and model.
                var sysDescr = GetOidValue(ip, OID_SYS_DESCR);
                info.SysDescription = sysDescr;

                var deviceDescr = GetOidValue(ip, OID_DEVICE_DESCR);

                // Serial number (Printer-MIB). If the first read comes back empty, try once more.
                var serial = GetOidValue(ip, OID_SERIAL_NUMBER);
                // A second GET is sent only when the first gives null or an empty string, so a
                // device with no serial costs two full timeouts for each version tried.
                if (string.IsNullOrEmpty(serial))
                {
                    serial = GetOidValue(ip, OID_SERIAL_NUMBER);
                }
                info.SerialNumber = serial;

                ParseManufacturerModel(info, sysDescr, deviceDescr);
            }
            catch (Exception ex)
            {
                Logger.Instance.Warning($"SNMP 조회 실패 [{ip}]: {ex.Message}");
                // Reset both fields because ParseManufacturerModel may have set them before the
                // exception.
                info.Manufacturer = null;
                info.Model = null;
            }

            return info;
        }

        /// <summary>
        /// 시리얼 번호(Printer-MIB) 만 읽음. 실패/없음 = null.
        /// </summary>
        public string ReadSerialNumber(string ip)
        {
            return GetOidValue(ip, OID_SERIAL_NUMBER);
        }

        /// <summary>
        /// 장치 신원용 MAC 읽기 — ifPhysAddress(1.3.6.1.2.1.2.2.1.6).
        /// 쓸 수 있는 MAC이 없거나 조회에 실패하면 null.
        /// </summary>
        public string ReadMacFingerprint(string ip)
        {
            // ifPhysAddress는 사람이 읽는 문자열로는 MAC을 얻을 수 없어 raw 바이트로 읽어
            // PickMacFingerprint에 넘긴다.
            return PickMacFingerprint(WalkRawValues(ip, OID_IF_PHYS_ADDRESS));
        }

        /// <summary>
        /// ifPhysAddress 값들 중 장치 신원으로 쓸 MAC 하나를 고른다 — 6바이트, 전부 0이 아니고,
        /// 전역 관리(첫 바이트의 두 번째 비트 0)인 것만. 여럿이면 16진 문자열이 가장 작은 것. 없으면 null.
        /// </summary>
        public static string PickMacFingerprint(List<byte[]> macs)
        {
            // A null list and an empty list both give null.
            if (macs == null) return null;

            string best = null;
            foreach (var mac in macs)
            {
                // Only 6-byte values can be MACs; other lengths and null entries are skipped.
                if (mac == null || mac.Length != 6) continue;

                bool allZero = true;
                foreach (var b in mac)
                {
                    if (b != 0) { allZero = false; break; }
                }
                // Bit 0x02 of the first byte marks a locally administered address, which is not a
                // stable hardware identity. For example, 02-00-4C-4F-4F-50 is skipped, while
                // 00-1B-A9-12-34-56 is kept.
                if (allZero || (mac[0] & 2) != 0) continue;

                // The MAC is written as 12 upper-case hex digits with no separators, such as
                // "001BA9123456".
                var hex = BitConverter.ToString(mac).Replace("-", "");
                // The ordinal minimum makes the pick independent of walk order, so the same device
                // always yields the same fingerprint.
                if (best == null || string.CompareOrdinal(hex, best) < 0)
                    best = hex;
            }
            return best;
        }

        /// <summary>
        /// SNMP WALK로 표를 통째로 받아 "OID = 값" 줄 목록으로 돌려준다 (SNMP v2c→v1 순서로 시도).
        /// 최대 maxRows 줄. IP가 잘못됐거나 응답이 없으면 빈 목록.
        /// </summary>
        public List<string> WalkLines(string ip, string tableOid, int maxRows = 400)
        {
            var lines = new List<string>();
            IPEndPoint ep;
            // A bad IP gives an empty list instead of an exception.
            try { ep = new IPEndPoint(IPAddress.Parse(ip), 161); } catch { return lines; }
            var community = new OctetString(_community);
            foreach (var version in new[] { VersionCode.V2, VersionCode.V1 })
            {
                try
                {
                    var vars = new List<Variable>();
                    Messenger.Walk(version, ep, community, new ObjectIdentifier(tableOid), vars,
                        _timeout, WalkMode.WithinSubtree);
                    foreach (var v in vars)
                    {
                        // Extra rows past maxRows are dropped, but the walk itself has already
                        // fetched the whole subtree.
                        if (lines.Count >= maxRows) break;
                        lines.Add(v.Id?.ToString() + " = " + (v.Data == null ? "" : v.Data.ToString()));
                    }
                    // The v1 walk runs only if v2c returned no rows or threw.
                    if (lines.Count > 0) return lines;
                }
                catch (Exception ex)
                {
                    Logger.Instance.Debug($"SNMP {version} WALK [{ip}] OID={tableOid}: {ex.Message}");
                }
            }
            return lines;
        }

        /// <summary>
        /// 표를 SNMP WALK (SNMP v2c→v1 순서로 시도) — OCTET STRING 값을 바이트 그대로 돌려준다.
        /// ifPhysAddress 같은 OCTET STRING은 ToString()이 16진수가 아니라 바이트를
        /// 문자로 디코드한 문자열이라, 사람이 읽는 값으로는 MAC을 못 얻는다.
        /// </summary>
        private List<byte[]> WalkRawValues(string ip, string tableOid)
        {
            var results = new List<byte[]>();
            // Unlike WalkLines, a bad IP throws out of this method.
            var ep = new IPEndPoint(IPAddress.Parse(ip), 161);
            var community = new OctetString(_community);
            foreach (var version in new[] { VersionCode.V2, VersionCode.V1 })
            {
                try
                {
                    var vars = new List<Variable>();
                    Messenger.Walk(version, ep, community, new ObjectIdentifier(tableOid),
                        vars, _timeout, WalkMode.WithinSubtree);
                    foreach (var v in vars)
                    {
                        // Rows that are not OCTET STRING values are ignored.
                        if (v.Data is OctetString os)
                        {
                            // GetRaw keeps the bytes as they are; ToString would decode them as
                            // text.
                            results.Add(os.GetRaw());
                        }
                    }
                    if (results.Count > 0)
                    {
                        return results;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Instance.Debug($"SNMP {version} WALK [{ip}] OID={tableOid}: {ex.Message}");
                }
            }
            return results;
        }

        /// <summary>
        /// 장치 목록용 빠른 조회 — GET 두 번(sysDescr·장치 설명)만으로 제조사/모델을 찾는다.
        /// 시리얼은 읽지 않는다. 등록용 조회는 GetPrinterInfo() 그대로다.
        /// </summary>
        public PrinterInfo GetPrinterInfoFast(string ip)
        {
            var info = new PrinterInfo { IP = ip, Status = "온라인" };
            try
            {
                // OID 하나당 1000ms 시간 제한.
                var sysDescr = GetOidValueFast(ip, OID_SYS_DESCR, 1000);
                info.SysDescription = sysDescr;
                var deviceDescr = GetOidValueFast(ip, OID_DEVICE_DESCR, 1000);
                ParseManufacturerModel(info, sysDescr, deviceDescr);
            }
            catch
            {
                info.Manufacturer = null;
                info.Model = null;
            }
            return info;
        }

        /// <summary>
        /// sysDescr과 장치 설명(1.3.6.1.2.1.25.3.2.1.3)으로 제조사/모델을 판단한다.
        /// 둘 다 비면 제조사 "알 수 없음", 모델 "수동 선택 필요".
        /// internal static 으로 단위 시험에서 네트워크 없이 직접 검증한다.
        /// </summary>
        internal static void ParseManufacturerModel(PrinterInfo info, string sysDescr, string deviceDescr)
        {
            // Empty and null are treated the same here.
            if (string.IsNullOrEmpty(sysDescr) && string.IsNullOrEmpty(deviceDescr))
            {
                info.Manufacturer = "알 수 없음";
                info.Model = "수동 선택 필요";
                return;
            }

            // Joining the two strings lets a brand found in either one match. A null part becomes
            // empty, so the result can have a stray space.
            var searchText = (sysDescr + " " + deviceDescr).ToUpperInvariant();

            Logger.Instance.Info($"SNMP [{info.DisplayAddress}] sysDescr: [{sysDescr ?? "(null)"}]");
            Logger.Instance.Info($"SNMP [{info.DisplayAddress}] deviceDescr: [{deviceDescr ?? "(null)"}]");
            Logger.Instance.Info($"SNMP [{info.DisplayAddress}] combined: [{searchText}]");

            // 장치 설명이 삼성 모델 시리즈머리(SL-, SCX-, ML-, CLP-, CLX-, XPRESS)로 시작하면
            // 브랜드 단어가 없어도 제조사·종류를 바로 확정한다.
            var devModel = (deviceDescr ?? "").ToUpperInvariant().Trim();
            string prefixMfg = null, prefixModel = null, prefixType = null;
            if (devModel.StartsWith("SL-") || devModel.StartsWith("SCX-") || devModel.StartsWith("ML-") ||
                devModel.StartsWith("CLP-") || devModel.StartsWith("CLX-") || devModel.StartsWith("XPRESS"))
            {
                prefixMfg = "Samsung";
                prefixModel = string.IsNullOrEmpty(deviceDescr) ? devModel : deviceDescr.Trim();
                // SL-J must be tested before the generic SL- fallback, which gives laser_bw.
                if (devModel.StartsWith("SL-J")) prefixType = "inkjet_color";
                else if (devModel.StartsWith("SL-C") || devModel.StartsWith("CLP-") || devModel.StartsWith("CLX-")) prefixType = "laser_color";
                else prefixType = "laser_bw";
            }

            if (prefixMfg != null)
            {
                info.Manufacturer = prefixMfg;
                info.Model = prefixModel;
                info.Type = prefixType;
                Logger.Instance.Info($"SNMP [{info.DisplayAddress}] 결과 (모델prefix 매칭): 제조사={info.Manufacturer}, 모델={info.Model}, 타입={info.Type}");
                return;
            }

            // 브랜드 단어로 제조사를 판단한다.
            if (searchText.Contains("SAMSUNG"))
            {
                info.Manufacturer = "Samsung";
                // deviceDescr is preferred over sysDescr for the model, but only when it is not
                // null; an empty deviceDescr is still chosen here.
                info.Model = ExtractModel(deviceDescr ?? sysDescr, "SAMSUNG");
                info.Type = DetermineType(searchText, "SAMSUNG", info.Model);
            }
            else if (searchText.Contains("EPSON"))
            {
                info.Manufacturer = "EPSON";
                info.Model = ExtractModel(deviceDescr ?? sysDescr, "EPSON");
                info.Type = DetermineType(searchText, "EPSON", info.Model);
            }
            else if (searchText.Contains("CANON"))
            {
                info.Manufacturer = "Canon";
                info.Model = ExtractModel(deviceDescr ?? sysDescr, "CANON");
                // The manufacturer string passed to DetermineType must match its case-sensitive
                // checks, which use "Canon", "EPSON" and "HP".
                info.Type = DetermineType(searchText, "Canon", info.Model);
            }
            else if (searchText.Contains("KONICA") || searchText.Contains("MINOLTA"))
            {
                info.Manufacturer = "Minolta";
                // The model is cut at KONICA even when only MINOLTA matched; in that case
                // ExtractModel returns the whole description.
                info.Model = ExtractModel(deviceDescr ?? sysDescr, "KONICA");
                info.Type = "laser_color";
            }
            else if (searchText.Contains("RICOH"))
            {
                info.Manufacturer = "RICOH";
                info.Model = ExtractModel(deviceDescr ?? sysDescr, "RICOH");
                info.Type = DetermineType(searchText, "RICOH", info.Model);
            }
            else if (searchText.Contains("BROTHER"))
            {
                info.Manufacturer = "Brother";
                info.Model = ExtractModel(deviceDescr ?? sysDescr, "BROTHER");
                info.Type = DetermineType(searchText, "Brother", info.Model);
            }
            else if (searchText.Contains("KYOCERA"))
            {
                info.Manufacturer = "Kyocera";
                info.Model = ExtractModel(deviceDescr ?? sysDescr, "KYOCERA");
                info.Type = DetermineType(searchText, "Kyocera", info.Model);
            }
            else if (searchText.Contains("XEROX"))
            {
                info.Manufacturer = "FUJIFILM";
                // Text that mentions XEROX is recorded under the FUJIFILM manufacturer name.
                info.Model = ExtractModel(deviceDescr ?? sysDescr, "XEROX");
                info.Type = "laser_color";
            }
            else if (searchText.Contains("SINDOH") || searchText.Contains("신도"))
            {
                info.Manufacturer = "Sindoh";
                info.Model = ExtractModel(deviceDescr ?? sysDescr, "SINDOH");
                info.Type = "laser_color";
            }
            else if (searchText.Contains("OKI"))
            {
                info.Manufacturer = "OKI";
                info.Model = ExtractModel(deviceDescr ?? sysDescr, "OKI");
                info.Type = DetermineType(searchText, "OKI", info.Model);
            }
            else if (searchText.Contains("HEWLETT-PACKARD")
                  || searchText.Contains("HEWLETT PACKARD")
                  || searchText.Contains("HEWLETT")
                  || searchText.Contains("OFFICEJET")
                  || searchText.Contains("LASERJET")
                  || searchText.Contains("DESKJET")
                  || searchText.Contains("PAGEWIDE")
                  || searchText.Contains("HP ENVY")
                  || searchText.Contains("HP COLOR")
                  || searchText.Contains("HP-COLOR"))
            {
                info.Manufacturer = "HP";
                info.Model = ExtractModel(deviceDescr ?? sysDescr, "HP");
                info.Type = DetermineType(searchText, "HP", info.Model);
            }
            else
            {
                // 알 수 없는 제조사는 raw 설명이라도 모델로 남긴다
                info.Manufacturer = "알 수 없음";
                // No type is set for an unknown maker, so Type keeps whatever value it had before.
                info.Model = deviceDescr ?? sysDescr ?? "수동 선택 필요";
            }

            Logger.Instance.Info($"SNMP [{info.DisplayAddress}] 결과: 제조사={info.Manufacturer}, 모델={info.Model}, 타입={info.Type}, 시리얼={(string.IsNullOrEmpty(info.SerialNumber) ? "없음" : "있음")}");
        }

        /// <summary>
        /// 장치 설명 문자열에서 제조사 부분을 떼고 모델명만 남긴다.
        /// 예: "Epson AP4270 AdvancedPrintServer V1" (제조사=EPSON) → "AP4270 AdvancedPrintServer V1".
        /// 제조사 단어가 없거나 뒤에 남는 것이 없으면 설명을 그대로 쓴다.
        /// </summary>
        private static string ExtractModel(string description, string manufacturer)
        {
            if (string.IsNullOrEmpty(description))
                return "수동 선택 필요";

            var trimmed = description.Trim();
            // The match is case-insensitive and takes the first occurrence, even if it appears in
            // the middle of the text.
            var idx = trimmed.IndexOf(manufacturer, StringComparison.OrdinalIgnoreCase);
            if (idx >= 0)
            {
                var rest = trimmed.Substring(idx + manufacturer.Length).Trim();
                if (rest.StartsWith("-") || rest.StartsWith("_") || rest.StartsWith(" "))
                    rest = rest.TrimStart('-', '_', ' ');
                if (!string.IsNullOrEmpty(rest))
                    return rest;
            }
            // If only the brand word was present, the whole trimmed description is returned, for
            // example "EPSON".
            return trimmed;
        }

        /// <summary>
        /// 제조사·모델에 따른 프린터 타입 판단 (inkjet_color / laser_color / laser_bw).
        /// 잉크젯 판단을 레이저 판단보다 앞에 둔다.
        /// </summary>
        public static string DetermineType(string combined, string manufacturer, string model)
        {
            // 검색 문자열에 모델명도 붙여, 장치 설명이 빈 경우에도 모델명으로 판단한다.
            var sm = combined;
            // sm is upper-case only if combined is already upper-case; the callers pass
            // ToUpperInvariant text.
            if (!string.IsNullOrEmpty(model))
                sm = combined + " " + model.ToUpperInvariant();
            Logger.Instance.Debug($"타입판별 검색문자열: [{sm}]");

            // 잉크젯 — 브랜드 무관 (HP OfficeJet·DeskJet·ENVY·Smart Tank·Photosmart·DesignJet·PageWide 등)
            if (sm.Contains("OFFICEJET") || sm.Contains("OFFICE JET")
                || sm.Contains("DESKJET") || sm.Contains("DESK JET")
                || sm.Contains("ENVY")
                || sm.Contains("SMART TANK") || sm.Contains("SMARTTANK") || sm.Contains("SMART-TANK")
                || sm.Contains("PHOTOSMART") || sm.Contains("PHOTO SMART") || sm.Contains("PSC")
                || sm.Contains("DESIGNJET") || sm.Contains("PAGEWIDE"))
            {
                return "inkjet_color";
            }

            // 잉크젯 일반 표현 (Inkjet/Ink Jet/Ink Tank/InkTank)
            if (sm.Contains("INKJET") || sm.Contains("INK JET") || sm.Contains("INK TANK") || sm.Contains("INKTANK"))
            {
                return "inkjet_color";
            }

            // Epson 잉크젯 모델 패턴
            // - "ET-" EcoTank
            // - "WF-" / WFC WorkForce
            // - "EW-" EcoTank
            // - "EP-" Expression Premium
            // - "XP-" Expression
            // - "PX-"
            // - WorkForce, EcoTank, Eco Tank
            if (sm.Contains("ET-") || sm.Contains("WF-") || sm.Contains("EW-")
                || sm.Contains("EP-") || sm.Contains("XP-") || sm.Contains("PX-")
                || sm.Contains("WFC") || sm.Contains("ECOTANK") || sm.Contains("ECO TANK")
                || sm.Contains("WORKFORCE"))
            {
                return "inkjet_color";
            }

            // 잉크젯: Epson L시리즈 (L4160/L3110/L210/L360/L1300 등) — Epson 한정
            if (manufacturer == "EPSON" && IsEpsonLSeries(sm))
            {
                return "inkjet_color";
            }

            // 잉크젯: Canon Pixma/Maxify/PIXUS/MegaTank/G시리즈 — Canon 한정
            if (sm.Contains("PIXMA") || sm.Contains("MAXIFY") || sm.Contains("PIXUS")
                || sm.Contains("G SERIES") || sm.Contains("MEGATANK") || sm.Contains("MEGA TANK")
                || sm.Contains("G1") || sm.Contains("G2") || sm.Contains("G3")
                || sm.Contains("G5") || sm.Contains("G6") || sm.Contains("G7"))
            {
                // The Canon-only condition sits inside the block, so for other brands these
                // matches fall through to later checks.
                if (manufacturer == "Canon")
                    return "inkjet_color";
            }

            // 잉크젯: Canon GX 시리즈 (GX3060·GX4050·GX6060 등) — 앞에 영문/숫자가 붙지 않을 때만.
            if (manufacturer == "Canon" &&
                Regex.IsMatch(sm, @"(?<![A-Z0-9])GX\d{3,4}"))
            {
                return "inkjet_color";
            }

            // - Epson AM-C·EM-C 는 잉크젯
            var vendorM = (manufacturer ?? "").ToUpperInvariant();
            if (vendorM == "EPSON")
            {
                if (sm.Contains("EM-C") || sm.Contains("AM-C"))
                    return "inkjet_color";
            }
            if (vendorM == "SAMSUNG")
            {
                // - SL-J 시리즈는 삼성 잉크젯 계열
                if (sm.Contains("SL-J"))
                    return "inkjet_color";
                // - SL-C, CLP, CLX, X시리즈(X + 숫자 4자리)는 삼성 컬러 레이저 계열
                if (sm.Contains("SL-C") || sm.Contains("CLP-") || sm.Contains("CLX-")
                    || System.Text.RegularExpressions.Regex.IsMatch(sm, @"(?<![A-Z0-9])X\d{4}"))
                {
                    return "laser_color";
                }
            }

            // Brother 컬러 레이저: HL/MFC/DCP-(L)숫자 4자리 바로 뒤에 C일 때만
            if (vendorM == "BROTHER"
                && System.Text.RegularExpressions.Regex.IsMatch(sm, @"(?<![A-Z0-9])(HL|MFC|DCP)-L?\d{4}C"))
            {
                return "laser_color";
            }

            // Kyocera: 숫자 3자리 뒤 C (XXXci / XXXcidn)
            if (vendorM == "KYOCERA" && System.Text.RegularExpressions.Regex.IsMatch(sm, @"\d{3}C"))
            {
                return "laser_color";
            }

            // Brother DCP-J, MFC-J, DCP-T, MFC-T 시리즈 (잉크젯 복합기)
            // DCP-J572DW, DCP-J973N, MFC-J737DN 등
            if (sm.Contains("DCP-J") || sm.Contains("MFC-J") || sm.Contains("DCP-T") || sm.Contains("MFC-T"))
            {
                return "inkjet_color";
            }

            // HP 약칭 잉크젯 (OJ / DJ)
            if (manufacturer == "HP")
            {
                // The spaces around OJ and DJ stop matches inside longer words.
                if (sm.Contains(" OJ ") || sm.Contains(" DJ ") || sm.Contains("OJ PRO") || sm.Contains("DJ PLUS"))
                {
                    return "inkjet_color";
                }
            }

            // === 레이저 판단 ===

            // 제조사 무관: 'COLOR' 키워드
            if (sm.Contains("COLOR") || sm.Contains("COLOUR"))
                return "laser_color";

            // HP 컬러 레이저 모델 번호
            if (sm.Contains("M479") || sm.Contains("M283") || sm.Contains("M255")
                || sm.Contains("M454") || sm.Contains("M477") || sm.Contains("M252")
                || sm.Contains("M277") || sm.Contains("M553") || sm.Contains("M554")
                || sm.Contains("M653") || sm.Contains("M680") || sm.Contains("M681"))
            {
                return "laser_color";
            }

            // RICOH 컬러 계열 (IM C / MP C / SP C)
            if (sm.Contains("IM C") || sm.Contains("MPC") || sm.Contains("MP C") || sm.Contains("SPC"))
                return "laser_color";

            // Konica Minolta bizhub C 계열
            if (sm.Contains("BIZHUB C") || sm.Contains("C250") || sm.Contains("C258")
                || sm.Contains("C308") || sm.Contains("C658") || sm.Contains("C226")
                || sm.Contains("C368") || sm.Contains("C458"))
                return "laser_color";

            // Canon imageRUNNER 컬러 (C + 숫자 4자리)
            if (manufacturer == "Canon" && sm.Contains("IR") && System.Text.RegularExpressions.Regex.IsMatch(sm, @"(?<![A-Z0-9])C\d{4}"))
                return "laser_color";

            // laser_bw is the default when no rule matches, including when the text is empty.
            return "laser_bw";
        }


        /// <summary>
        /// Epson L시리즈(L4160·L3110·L210·L360·L1300 등)인지 판별.
        /// "L" 바로 뒤에 숫자가 오면서 그 앞글자가 영문자가 아닐 때만.
        /// </summary>
        private static bool IsEpsonLSeries(string searchText)
        {
            // The loop stops one short of the end so that i + 1 stays in range; for example, "L"
            // alone returns false.
            for (int i = 0; i < searchText.Length - 1; i++)
            {
                if (searchText[i] == 'L' && char.IsDigit(searchText[i + 1]) &&
                    (i == 0 || !char.IsLetter(searchText[i - 1])))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// SNMP GET (SNMP v2c → v1 순서). 등록용 — 기본 타임아웃(_timeout).
        /// </summary>
        private string GetOidValue(string ip, string oid)
        {
            return GetOidValueFast(ip, oid, _timeout);
        }

        /// <summary>
        /// 페이지 카운터(출력 누계) — Printer MIB prtMarkerLifeCount
        /// (1.3.6.1.2.1.43.10.2.1.4.1.1). 값이 없거나 0 이상의 정수가 아니면 null.
        /// 읽기 전용 — 장치에는 어떤 변경도 보내지 않는다.
        /// </summary>
        public long? ReadPageCount(string ip)
        {
            var raw = GetOidValue(ip, "1.3.6.1.2.1.43.10.2.1.4.1.1");
            long v;
            // Text that is not an integer, and negative values, give null; zero is a valid count.
            return (raw != null && long.TryParse(raw.Trim(), out v) && v >= 0) ? (long?)v : null;
        }

        /// <summary>
        /// 임의 OID로 SNMP 조회를 해 값이 있는지 확인한다 — 호출자가 정한 시간 제한으로.
        /// </summary>
        public bool HasOidValue(string ip, string oid, int timeoutMs)
        {
            return GetOidValueFast(ip, oid, timeoutMs) != null;
        }

        /// <summary>
        /// OID 하나로 SNMP GET (SNMP v2c → v1 순서). 값이 없거나 모두 실패하면 null.
        /// </summary>
        private string GetOidValueFast(string ip, string oid, int timeout)
        {
            // An IP string that does not parse throws to the caller, before any request is sent.
            var ep = new System.Net.IPEndPoint(System.Net.IPAddress.Parse(ip), 161);
            var community = new OctetString(_community);
            // The variable binding is built once and reused for both versions.
            var vb = new Variable(new ObjectIdentifier(oid), null);
            foreach (var version in new[] { VersionCode.V2, VersionCode.V1 })
            {
                try
                {
                    var result = Messenger.Get(
                        version, ep, community,
                        new System.Collections.Generic.List<Variable> { vb },
                        timeout);
                    if (result != null && result.Count > 0)
                    {
                        var data = result[0].Data;
                        if (data != null
                            && data.TypeCode != SnmpType.NoSuchObject
                            && data.TypeCode != SnmpType.NoSuchInstance)
                        {
                            // Only a real value returns early; any other outcome moves on to v1,
                            // and null comes back after both fail.
                            return data.ToString();
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Instance.Debug($"SNMP {version} GET [{ip}] OID={oid}: {ex.Message}");
                }
            }
            return null;
        }
    }
}
