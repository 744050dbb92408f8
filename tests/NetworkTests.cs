/*
 * Runs the network layer against SNMP test agents on local loopback addresses. It covers the
 * subnet scan and single-address probe of NetworkScanner, PrinterDetector's lookup by address,
 * SnmpClient reads of page counters, MAC and table walks, and the request-id matching and timeout
 * of Messenger.Get. The tests rely on an environment prepared beforehand: a configured scan
 * prefix, agents answering on fixed addresses, and the PAI_STATE folder where the test printers
 * keep the jobs they receive. Each test builds its own clients, so the tests share nothing beyond
 * those agents.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;
using PrinterAutoInstaller.Network;
using PrinterAutoInstaller.Utils;
using Xunit;

namespace PrinterAutoInstaller.Tests
{
    // stubs/printers 의 대역 프린터(127.42.0.11~13)와 631 만 열린 장치(127.42.0.14)를 상대로 한다.
    public class NetworkTests
    {
        [Fact]
        public async Task ScanFindsEachStandInPrinterAndNothingElse()
        {
            // 마법사처럼 설정된 대역을 받아 스캔한다 (PAI_SCAN_PREFIXES=127.42.0)
            var prefixes = NetworkHelper.GetCandidateNetworkPrefixes();
            // Exactly one prefix is expected, so any extra prefix, such as one taken from a local
            // interface, fails here.
            Assert.Equal(new[] { "127.42.0" }, prefixes);

            var sw = Stopwatch.StartNew();
            // Hosts 1 through 254 cover the whole /24 for the prefix, and the stopwatch brackets
            // only this call.
            var found = await new NetworkScanner().ScanNetwork(prefixes[0], 1, 254);
            sw.Stop();

            // Both sides are sorted before comparing, so the scanner's own result order does not
            // matter; the host that opens only the IPP port must not be among them.
            Assert.Equal(new[] { "127.42.0.11", "127.42.0.12", "127.42.0.13" }, found.Select(p => p.IP).OrderBy(x => x));
            // Each printer is flattened to one pipe-joined string, so maker, model, type and
            // status are compared together in address order.
            var rows = found.OrderBy(p => p.IP).Select(p => p.Manufacturer + "|" + p.Model + "|" + p.Type + "|" + p.Status);
            Assert.Equal(new[]
            {
                "EPSON|WF-C5890|inkjet_color|온라인",
                "Sindoh|D330|laser_color|온라인",
                "Kyocera|ECOSYS P2040dn|laser_bw|온라인",
            }, rows);
            // 대부분 답 없는 주소인 /24 를 코드 자신의 시간 제한으로 돌아도 오래 걸리지 않는다
            Assert.True(sw.Elapsed < TimeSpan.FromSeconds(30), "스캔 " + sw.Elapsed);
        }

        [Fact]
        public async Task HostWithOnlyIppPortAndNoPrinterMibIsNotAPrinter()
        {
            // Null means the host was rejected: an open IPP port alone does not make a printer
            // when no printer data answers over SNMP.
            Assert.Null(await new NetworkScanner().ScanSingleIP("127.42.0.14"));
        }

        [Fact]
        public async Task AddByIpReadsMakerModelSerialAndMac()
        {
            // This is the same lookup used when a printer is added by address; maker, model and
            // serial all come from one call.
            var p = await new PrinterDetector().DetectPrinter("127.42.0.12");
            Assert.Equal("Sindoh", p.Manufacturer);
            Assert.Equal("D330", p.Model);
            Assert.Equal("SD33000112", p.SerialNumber);
            // 설치 직전의 MAC 지문 (ifPhysAddress 를 바이트 그대로 읽음)
            Assert.Equal("001599420012", new SnmpClient("public", 2000).ReadMacFingerprint("127.42.0.12"));
        }

        [Fact]
        public async Task SilentAddressGivesUnknownRowWithoutHanging()
        {
            var sw = Stopwatch.StartNew();
            // Nothing answers at this address, so the detector must return its unknown row
            // (unknown maker, manual-selection model, no serial) instead of throwing.
            var p = await new PrinterDetector().DetectPrinter("127.42.0.99");
            Assert.Equal("알 수 없음", p.Manufacturer);
            Assert.Equal("수동 선택 필요", p.Model);
            Assert.Null(p.SerialNumber);
            // The stopwatch is never stopped, so the bound also includes the asserts; it catches
            // timeouts or retries that pile up.
            Assert.True(sw.Elapsed < TimeSpan.FromSeconds(20), "조회 " + sw.Elapsed);
        }

        [Fact]
        public void PageCounterGoesUpWhenAJobArrives()
        {
            const string ip = "127.42.0.13";
            var snmp = new SnmpClient("public", 2000);
            // .Value throws when the counter cannot be read, so an unreadable start value fails
            // the test at once.
            long before = snmp.ReadPageCount(ip).Value;

            // A two-page PostScript job; the appended GUID makes its text unique, so the file
            // check below can only match this run's job.
            var job = "%!PS\n%%Pages: 2\n%%Page: 1 1\nshowpage\n%%Page: 2 2\nshowpage\n%%EOF\n" + Guid.NewGuid();
            // Raw bytes go to port 9100, and disposing the client closes the connection after the
            // write.
            using (var c = new TcpClient())
            {
                c.Connect(ip, 9100);
                var bytes = Encoding.ASCII.GetBytes(job);
                c.GetStream().Write(bytes, 0, bytes.Length);
            }

            long? after = before;
            // Polls up to 50 times at 100 ms (about five seconds) until the count rises by the two
            // pages; a null read makes the lifted comparison false, which ends the loop, and the
            // assertion below then fails.
            for (int i = 0; i < 50 && after < before + 2; i++) { Thread.Sleep(100); after = snmp.ReadPageCount(ip); }
            Assert.True(after >= before + 2, $"{before} → {after}");
            // The test printer stores each received job as a job-* file under
            // PAI_STATE/printers/<ip>, and one of them must hold exactly the text that was sent.
            var dir = Path.Combine(Environment.GetEnvironmentVariable("PAI_STATE"), "printers", ip);
            Assert.Contains(Directory.GetFiles(dir, "job-*"), f => File.ReadAllText(f) == job);
            // 없는 값은 숫자가 아니라 null (v2c noSuchInstance 뒤 v1 noSuchName)
            Assert.False(snmp.HasOidValue(ip, "1.3.6.1.2.1.43.10.2.1.4.1.2", 1000));
        }

        [Fact]
        public void TrayTableWalkStaysInsideTheTable()
        {
            // Walks the tray table with a 300 ms timeout; the walk must stop at the table's end
            // instead of running into the next subtree.
            var rows = new SnmpClient("public", 2000).WalkLines("127.42.0.12", "1.3.6.1.2.1.43.8.2.1", 300);
            Assert.Equal(15, rows.Count);
            // Rows read "OID = value" in walk order, so the lowest OID comes first.
            Assert.Equal("1.3.6.1.2.1.43.8.2.1.2.1.1 = 3", rows[0]);
            Assert.Contains("1.3.6.1.2.1.43.8.2.1.13.1.3 = Bypass Tray", rows);
            Assert.All(rows, r => Assert.StartsWith("1.3.6.1.2.1.43.8.2.1.", r));
        }

        [Fact]
        public async Task GetSkipsAnswersToOtherRequestsAndTimesOutInMilliseconds()
        {
            // The only listener on this endpoint is the UdpClient bound here, which reads requests
            // and decides itself when to reply.
            var ep = new IPEndPoint(IPAddress.Parse("127.42.0.98"), 161);
            using (var agent = new UdpClient(ep))
            {
                var get = new[] { new Variable(new ObjectIdentifier("1.3.6.1.2.1.1.1.0"), null) };
                var sw = Stopwatch.StartNew();
                // With no reply, Get must throw TimeoutException close to its 300 ms limit; the
                // 250–1500 ms range rejects both an early return and an ignored timeout.
                Assert.Throws<TimeoutException>(() => Messenger.Get(VersionCode.V2, ep, new OctetString("public"), get, 300));
                Assert.InRange(sw.ElapsedMilliseconds, 250, 1500);
                IPEndPoint from = null;
                agent.Receive(ref from);   // 답하지 않은 요청

                // 답하는 쪽: 먼저 다른 request-id 의 답, 그다음 맞는 답 (GET 을 GetResponse 로 바꾼 꼴)
                var answering = Task.Run(() =>
                {
                    var req = agent.Receive(ref from);
                    // Finds the first 0xA0 byte, the BER tag of a GetRequest PDU, and turns it
                    // into 0xA2, the GetResponse tag, so the request can be echoed back as its own
                    // reply.
                    int pdu = Array.IndexOf(req, (byte)0xA0);
                    req[pdu] = 0xA2;
                    var stale = (byte[])req.Clone();
                    // With a one-byte PDU length, pdu+2 holds the INTEGER tag of request-id and
                    // pdu+3 its length L, so pdu+3+L is the id's final byte; for a 4-byte id that
                    // is pdu+7.
                    stale[pdu + 3 + stale[pdu + 3]]++;   // request-id 의 마지막 바이트
                    agent.Send(stale, stale.Length, from);
                    agent.Send(req, req.Length, from);
                });
                // Get must drop the reply with the altered request-id and return the matching one
                // that follows it, within 2 seconds.
                var res = Messenger.Get(VersionCode.V2, ep, new OctetString("public"), get, 2000);
                await answering;
                // The echoed variable still carries no value, so only its OID is checked.
                Assert.Equal("1.3.6.1.2.1.1.1.0", res.Single().Id.ToString());
            }
        }
    }
}
