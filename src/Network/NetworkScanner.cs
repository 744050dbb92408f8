using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using PrinterAutoInstaller.Models;

namespace PrinterAutoInstaller.Network
{
    /// <summary>
    /// Treats a host as a printer only if it answers ping and opens a print port; IPP-only hosts
    /// also need a Printer MIB reply.
    /// </summary>
    public class NetworkScanner
    {
        private readonly SnmpClient _snmpClient;
        private const string OID_PRINTER_MIB = "1.3.6.1.2.1.43.5.1.1.1.1"; // Printer MIB (SNMP 보유)
        /// <summary>
        /// Order matters: ProbePorts returns the first port that connects, so 631 is reached only
        /// when 9100 and 515 are closed.
        /// </summary>
        private static readonly int[] PrinterPorts = new int[] { 9100, 515, 631 }; // 프린터: 9100(RAW) > 515(LPR) > 631(IPP)

        public event EventHandler<ScanProgressEventArgs> ScanProgress;

        public NetworkScanner()
        {
            _snmpClient = new SnmpClient("public", 2000);
        }

        /// <summary>
        /// 네트워크 대역 전체 스캔
        /// </summary>
        public async Task<List<PrinterInfo>> ScanNetwork(string networkPrefix, int startIP = 1, int endIP = 254, CancellationToken ct = default)
        {
            var printers = new List<PrinterInfo>();
            // With defaults 1..254 this is 254; progress events report against this count even if
            // cancellation stopped the loop early.
            int total = endIP - startIP + 1;
            int scanned = 0;

            Utils.Logger.Instance.Info($"네트워크 스캔 시작: {networkPrefix}.{startIP} ~ {networkPrefix}.{endIP}");

            // 동시에 실행할 스캔 작업 수 제한 (50개씩 배치)
            var semaphore = new SemaphoreSlim(50);
            var scanTasks = new List<Task<PrinterInfo>>();

            for (int i = startIP; i <= endIP; i++)
            {
                // Cancelling stops queuing new addresses; queued scans are left to observe the
                // token themselves.
                if (ct.IsCancellationRequested) break;

                string currentIP = $"{networkPrefix}.{i}";
                
                // 비동기로 스캔 시작
                var task = ScanSingleIPWithSemaphore(currentIP, semaphore, ct);
                // All tasks are created up front; the semaphore, not this loop, limits how many
                // run at once.
                scanTasks.Add(task);
            }

            // 모든 스캔 작업 완료 대기
            var results = await Task.WhenAll(scanTasks);

            // Progress is reported only after every scan finishes, in address order, so the UI
            // advances in one burst at the end.
            foreach (var result in results)
            {
                scanned++;
                if (result != null)
                {
                    printers.Add(result);
                    Utils.Logger.Instance.Info($"프린터 발견: {result.IP} - {result.Manufacturer} {result.Model}");
                }

                // 진행 상황 이벤트 발생
                ScanProgress?.Invoke(this, new ScanProgressEventArgs
                {
                    Current = scanned,
                    Total = total,
                    CurrentIP = scanned <= total ? $"{networkPrefix}.{startIP + scanned - 1}" : "",
                    FoundCount = printers.Count
                });
            }

            Utils.Logger.Instance.Info($"네트워크 스캔 완료: {printers.Count}대 발견");
            return printers;
        }

        /// <summary>
        /// Semaphore를 사용하여 동시 스캔 수 제한
        /// </summary>
        private async Task<PrinterInfo> ScanSingleIPWithSemaphore(string ip, SemaphoreSlim semaphore, CancellationToken ct)
        {
            // Cancellation while waiting throws here, which faults Task.WhenAll and so the whole
            // scan.
            await semaphore.WaitAsync(ct);
            try
            {
                return await ScanSingleIP(ip, ct);
            }
            finally
            {
                semaphore.Release();
            }
        }

        /// <summary>
        /// 단일 IP 스캔
        /// </summary>
        public async Task<PrinterInfo> ScanSingleIP(string ip, CancellationToken ct = default)
        {
            // 1. 핑 체크 (타임아웃 감소: 1초)
            if (!await IsDeviceOnline(ip)) return null;

            // 2. 프린터 포트 체크 — RAW(9100) → LPR(515) → IPP(631) 순차 빠른 시도
            int openPort = await GetPrinterPort(ip);
            // Zero means none of 9100, 515, 631 connected within 500 ms each, so worst case about
            // 1.5 s per host after ping.
            if (openPort == 0) return null; // 프린터 포트 없으면 제외 (PC/공유기/NAS 등)

            // 3. IPP(631) — 공유기/PC도 열 수 있으므로 Printer MIB 응답을 프린터 판별 신호로 사용 (v1.8.9.1)
            if (openPort == 631)
            {
                // Hosts with 9100 or 515 open skip this check; only a 631-only host must prove it
                // is a printer.
                bool hasPrinterMib = await System.Threading.Tasks.Task.Run(() => HasPrinterMib(ip), ct);
                if (!hasPrinterMib)
                {
                    Utils.Logger.Instance.Info($"Printer MIB 미응답 - 공유기/NAS로 판단: {ip}");
                    return null;
                }
            }

            // 4. SNMP 정보 수집
            var printerInfo = await System.Threading.Tasks.Task.Run(() => _snmpClient.GetPrinterInfoFast(ip), ct);
            // Reaching here means ping and a port answered, so the host is marked online whatever
            // SNMP returned.
            printerInfo.Status = "온라인";
            return printerInfo;
        }

        /// <summary>
        /// 장치 온라인 확인
        /// </summary>
        private async Task<bool> IsDeviceOnline(string ip)
        {
            try
            {
                using (var ping = new Ping())
                {
                    // A 1000 ms timeout; hosts that block ICMP are dropped before any port probe.
                    var reply = await ping.SendPingAsync(System.Net.IPAddress.Parse(ip), 1000);
                    return reply.Status == IPStatus.Success;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 프린터 Printer MIB OID(1.3.6.1.2.1.43.5.1.1.1.1) 응답 확인.
        /// Printer MIB 대상 SNMP 응답 = 프린터로 판별 (v1.8.9.1).
        /// </summary>
        private bool HasPrinterMib(string ip)
        {
            return _snmpClient.HasOidValue(ip, OID_PRINTER_MIB, 1000);
        }

        /// <summary>
        /// 프린터 포트 확인 — RAW(9100) → LPR(515) → IPP(631) 순
        /// </summary>
        private async Task<int> GetPrinterPort(string ip)
        {
            return await ProbePorts(ip, PrinterPorts, 500);
        }

        /// <summary>
        /// 프린터 포트 빠른 감지 — ports 순서대로 TCP 연결 시도, 첫 성공 포트 반환, 없으면 0 (v1.8.9.3).
        /// </summary>
        internal static async System.Threading.Tasks.Task<int> ProbePorts(string ip, int[] ports, int timeoutMs)
        {
            foreach (var port in ports)
            {
                try
                {
                    using (var client = new TcpClient())
                    {
                        // 연결 실패 예외는 관찰만 하고 무시 — 미관찰 작업 예외 방지
                        var connectTask = client.ConnectAsync(ip, port);
                        // Reads the exception of a failed connect that is abandoned after timeout,
                        // so it is not reported as unobserved when collected.
                        _ = connectTask.ContinueWith(t => { _ = t.Exception; }, System.Threading.CancellationToken.None, System.Threading.Tasks.TaskContinuationOptions.OnlyOnFaulted, System.Threading.Tasks.TaskScheduler.Default);
                        var timeoutTask = System.Threading.Tasks.Task.Delay(timeoutMs);
                        var completedTask = await System.Threading.Tasks.Task.WhenAny(connectTask, timeoutTask);
                        // A connect that faulted before the timeout also completes first, so its
                        // status must be checked too.
                        if (completedTask == connectTask && connectTask.Status == System.Threading.Tasks.TaskStatus.RanToCompletion)
                            return port;
                    }
                }
                catch { }
            }
            return 0;
        }
    }

    public class ScanProgressEventArgs : EventArgs
    {
        public int Current { get; set; }
        public int Total { get; set; }
        public string CurrentIP { get; set; }
        public int FoundCount { get; set; }
    }
}
