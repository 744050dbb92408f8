using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;

namespace PrinterAutoInstaller.Utils
{
    /// <summary>
    /// 네트워크 관련 유틸리티 클래스
    /// </summary>
    public static class NetworkHelper
    {
        /// <summary>설정: 스캔할 /24 대역을 쉼표로 (예: "127.42.0"). 있으면 인터페이스 대신 이것만 스캔한다.</summary>
        public const string ScanPrefixesEnv = "PAI_SCAN_PREFIXES";

        /// <summary>
        /// 스캔할 후보 네트워크 대역들을 반환한다 (예: ["192.168.0", "192.168.1", ...]).
        /// - 활성(Up) + 실제 IPv4이며 Loopback/Tunnel이 아닌 인터페이스만 대상
        /// - 기본 게이트웨이(0.0.0.0 아님)가 있는 활성 인터페이스의 대역을 우선 정렬
        /// - 링크로컬(169.254) 대역과 중복 대역은 제거한다.
        /// - 실패/대상 없음 시 폴백으로 "192.168.0" 하나만 반환한다.
        /// </summary>
        public static System.Collections.Generic.List<string> GetCandidateNetworkPrefixes()
        {
            var configured = (Environment.GetEnvironmentVariable(ScanPrefixesEnv) ?? "").Split(',')
                .Select(p => p.Trim()).Where(p => p.Length > 0).Distinct().ToList();
            if (configured.Count > 0)
                return configured;

            var primaryPrefixes = new System.Collections.Generic.List<string>();
            var otherPrefixes = new System.Collections.Generic.List<string>();

            try
            {
                // An interface with several IPv4 addresses adds one /24 prefix for each address.
                foreach (var ni in NetworkInterface.GetAllNetworkInterfaces().Where(ni =>
                    ni.OperationalStatus == OperationalStatus.Up &&
                    ni.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                    ni.NetworkInterfaceType != NetworkInterfaceType.Tunnel))
                {
                    var ipProps = ni.GetIPProperties();
                    bool hasGateway = ipProps.GatewayAddresses.Any(g =>
                        g != null &&
                        g.Address != null &&
                        g.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork &&
                        !g.Address.Equals(IPAddress.Any));

                    foreach (var addr in ipProps.UnicastAddresses)
                    {
                        if (addr.Address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
                            continue;

                        if (IPAddress.IsLoopback(addr.Address))
                            continue;

                        var octets = addr.Address.ToString().Split('.');
                        if (octets.Length != 4)
                            continue;

                        if (octets[0] == "169" && octets[1] == "254")
                            continue;

                        string prefix = $"{octets[0]}.{octets[1]}.{octets[2]}";

                        // A prefix seen first on an interface without a gateway stays in
                        // otherPrefixes even if a later interface with a gateway shares it.
                        if (!primaryPrefixes.Contains(prefix) && !otherPrefixes.Contains(prefix))
                        {
                            if (hasGateway)
                                primaryPrefixes.Add(prefix);
                            else
                                otherPrefixes.Add(prefix);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure part-way keeps the prefixes collected so far; the fallback applies
                // only if none were found.
                Logger.Instance.Error("네트워크 대역 감지 실패", ex);
            }

            var result = new System.Collections.Generic.List<string>();
            result.AddRange(primaryPrefixes); // 게이트웨이 있는 인터페이스
            result.AddRange(otherPrefixes);   // 기존 순서 유지

            // 폴백: 감지된 대역이 없으면 일반적인 사설망 대역 하나
            if (result.Count == 0)
            {
                result.Add("192.168.0");
            }

            return result;
        }

        /// <summary>
        /// 하위 호환용: 첫 번째 후보 대역을 반환한다 (예: "192.168.0")
        /// </summary>
        public static string GetCurrentNetworkPrefix()
        {
            // Safe to index because the list always holds at least the fallback entry.
            return GetCandidateNetworkPrefixes()[0];
        }

        /// <summary>
        /// 현재 로컬 PC의 IP 주소를 반환
        /// </summary>
        /// <returns>로컬 IP 주소</returns>
        public static string GetLocalIPAddress()
        {
            try
            {
                // 기본 게이트웨이가 있는 대표 인터페이스의 IP를 우선 반환 (가장 정확)
                var adapters = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(ni => ni.OperationalStatus == OperationalStatus.Up
                              && ni.NetworkInterfaceType != NetworkInterfaceType.Loopback
                              && ni.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
                    .OrderByDescending(ni => ni.GetIPProperties().GatewayAddresses.Any(g =>
                        g != null && g.Address != null &&
                        g.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork &&
                        !g.Address.Equals(IPAddress.Any)));

                foreach (var adapter in adapters)
                {
                    var ipProps = adapter.GetIPProperties();
                    var addr = ipProps.UnicastAddresses.FirstOrDefault(
                        a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
                             && !IPAddress.IsLoopback(a.Address));
                    if (addr != null) return addr.Address.ToString();
                }
            }
            catch { }

            // Also returned when no interface has a usable IPv4 address, so callers get a loopback
            // address rather than null.
            return "127.0.0.1";
        }
    }
}
