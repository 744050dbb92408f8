// 대역(stand-in): Lextm.SharpSnmpLib.Messaging 의 Messenger — UDP 로 GET·WALK 요청을 보내고 답을 받는다.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Lextm.SharpSnmpLib.Messaging
{
    public enum WalkMode
    {
        /// <summary>시작 OID 아래(하위 트리)만 돈다.</summary>
        WithinSubtree,
    }

    /// <summary>에이전트가 error-status 를 0 이 아닌 값으로 답함 (v1 의 noSuchName 등).</summary>
    public sealed class SnmpErrorException : Exception
    {
        public const int NoSuchName = 2;
        public int Status { get; }
        public int Index { get; }

        internal SnmpErrorException(int status, int index)
            : base($"SNMP 오류 응답: error-status {status}, error-index {index}")
        {
            Status = status;
            Index = index;
        }
    }

    public static class Messenger
    {
        private static int _requestId = new Random().Next(1, 1 << 30);

        /// <summary>GET — 값마다 답 하나. v2c 에서 없는 OID 는 noSuchObject/noSuchInstance 값으로,
        /// v1 에서는 noSuchName 오류(SnmpErrorException)로 온다. 시간 초과는 TimeoutException.</summary>
        public static IList<Variable> Get(VersionCode version, IPEndPoint endpoint, OctetString community, IList<Variable> variables, int timeout)
        {
            return Request(version, endpoint, community, Ber.GetRequest, variables, timeout).Variables;
        }

        /// <summary>GETNEXT 를 되풀이해 table 아래의 값을 차례로 list 에 담는다. 담은 개수를 돌려준다.
        /// 하위 트리를 벗어나거나 endOfMibView(v2c)·noSuchName(v1) 이 오면 끝.</summary>
        public static int Walk(VersionCode version, IPEndPoint endpoint, OctetString community, ObjectIdentifier table, IList<Variable> list, int timeout, WalkMode mode)
        {
            int count = 0;
            var next = table;
            while (true)
            {
                Response r;
                try { r = Request(version, endpoint, community, Ber.GetNextRequest, new[] { new Variable(next, null) }, timeout); }
                catch (SnmpErrorException ex) when (version == VersionCode.V1 && ex.Status == SnmpErrorException.NoSuchName)
                {
                    break;  // v1: MIB 끝
                }
                if (r.Variables.Count == 0) throw new InvalidOperationException("SNMP: 빈 응답");
                var v = r.Variables[0];
                var t = v.Data.TypeCode;
                if (t == SnmpType.EndOfMibView || t == SnmpType.NoSuchObject || t == SnmpType.NoSuchInstance) break;
                if (!v.Id.IsUnder(table)) break;
                // 에이전트가 OID 를 앞으로 보내지 않으면 끝없이 돈다
                if (v.Id.CompareTo(next) <= 0) throw new InvalidOperationException("SNMP: WALK 중 OID 가 늘지 않음 " + v.Id);
                list.Add(v);
                count++;
                next = v.Id;
            }
            return count;
        }

        private static Response Request(VersionCode version, IPEndPoint endpoint, OctetString community, byte pduTag, IList<Variable> variables, int timeout)
        {
            int id = Interlocked.Increment(ref _requestId) & 0x7FFFFFFF;
            var message = Ber.EncodeRequest(version, community, pduTag, id, variables);
            var buf = new byte[65535];
            var sw = Stopwatch.StartNew();
            using (var s = new Socket(endpoint.AddressFamily, SocketType.Dgram, ProtocolType.Udp))
            {
                // 연결된 UDP 소켓: 그 주소의 답만 받고, 포트가 닫혀 있으면(ICMP) 바로 SocketException
                s.Connect(endpoint);
                s.Send(message);
                while (true)
                {
                    long left = timeout - sw.ElapsedMilliseconds;
                    if (left <= 0 || !s.Poll((int)Math.Min(left * 1000, int.MaxValue), SelectMode.SelectRead))
                        throw new TimeoutException($"SNMP: {endpoint} 가 {timeout}ms 안에 답하지 않음");
                    int n = s.Receive(buf);
                    Response r;
                    try { r = Ber.DecodeResponse(buf, n); }
                    catch (FormatException) { continue; }   // 깨진 데이터그램은 버린다
                    if (r.RequestId != id) continue;         // 다른(늦게 온) 요청의 답
                    if (r.ErrorStatus != 0) throw new SnmpErrorException(r.ErrorStatus, r.ErrorIndex);
                    return r;
                }
            }
        }
    }
}
