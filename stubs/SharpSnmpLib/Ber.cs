// 대역(stand-in): Lextm.SharpSnmpLib 안쪽의 BER 부호화 — SNMP v1/v2c 메시지를 만들고 읽는다.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lextm.SharpSnmpLib
{
    /// <summary>받은 응답 PDU 하나.</summary>
    internal sealed class Response
    {
        internal int RequestId, ErrorStatus, ErrorIndex;
        internal List<Variable> Variables = new List<Variable>();
    }

    internal static class Ber
    {
        internal const byte Sequence = 0x30, GetRequest = 0xA0, GetNextRequest = 0xA1, GetResponse = 0xA2;

        // ── 쓰기 ──

        /// <summary>message ::= SEQUENCE { version, community, PDU { request-id, 0, 0, varbinds } }</summary>
        internal static byte[] EncodeRequest(VersionCode version, OctetString community, byte pduTag, int requestId, IEnumerable<Variable> variables)
        {
            var binds = Tlv(Sequence, variables.SelectMany(v => Tlv(Sequence, Value(v.Id).Concat(Value(v.Data)))));
            var pdu = Tlv(pduTag, Integer(requestId).Concat(Integer(0)).Concat(Integer(0)).Concat(binds));
            return Tlv(Sequence, Integer((int)version).Concat(Value(community)).Concat(pdu)).ToArray();
        }

        private static IEnumerable<byte> Integer(long v) => Tlv((byte)SnmpType.Integer32, SignedBytes(v));

        private static byte[] SignedBytes(long v)
        {
            var b = new List<byte>();
            // 2의 보수로 가장 짧게: 위 바이트의 부호 비트가 값의 부호와 맞을 때까지
            do { b.Insert(0, (byte)v); v >>= 8; }
            while (!((v == 0 && (b[0] & 0x80) == 0) || (v == -1 && (b[0] & 0x80) != 0)));
            return b.ToArray();
        }

        private static IEnumerable<byte> Value(ISnmpData d)
        {
            switch (d)
            {
                case OctetString s: return Tlv((byte)SnmpType.OctetString, s.GetRaw());
                case ObjectIdentifier o: return Tlv((byte)SnmpType.ObjectIdentifier, OidBytes(o.Arcs));
                case Number n when n.TypeCode == SnmpType.Integer32: return Integer((long)n.Value);
                case Number n: return Tlv((byte)n.TypeCode, UnsignedBytes((ulong)n.Value));
                case Raw r: return Tlv((byte)r.TypeCode, r.Bytes);
                default: return Tlv((byte)d.TypeCode, new byte[0]);
            }
        }

        private static byte[] UnsignedBytes(ulong v)
        {
            var b = new List<byte>();
            do { b.Insert(0, (byte)v); v >>= 8; } while (v != 0);
            if ((b[0] & 0x80) != 0) b.Insert(0, 0);
            return b.ToArray();
        }

        private static IEnumerable<byte> OidBytes(uint[] arcs)
        {
            var b = new List<byte>();
            var subs = new[] { arcs[0] * 40 + arcs[1] }.Concat(arcs.Skip(2));
            foreach (var a in subs)
            {
                var part = new List<byte> { (byte)(a & 0x7F) };
                for (var x = a >> 7; x != 0; x >>= 7) part.Insert(0, (byte)(0x80 | (x & 0x7F)));
                b.AddRange(part);
            }
            return b;
        }

        private static IEnumerable<byte> Tlv(byte tag, IEnumerable<byte> content)
        {
            var c = content.ToArray();
            var head = new List<byte> { tag };
            if (c.Length < 0x80) head.Add((byte)c.Length);
            else
            {
                var len = UnsignedBytes((ulong)c.Length).SkipWhile(x => x == 0).ToArray();
                head.Add((byte)(0x80 | len.Length));
                head.AddRange(len);
            }
            return head.Concat(c);
        }

        // ── 읽기 ──

        /// <summary>응답 메시지를 푼다. 응답이 아니거나 깨졌으면 FormatException.</summary>
        internal static Response DecodeResponse(byte[] buf, int length)
        {
            int pos = 0;
            var msg = Read(buf, ref pos, length, Sequence);
            int p = msg.Start, end = msg.Start + msg.Length;
            // The response's version number is read and discarded, so this stub handles only the
            // v1/v2c layout, where the community string follows the version; the library also
            // decodes SNMPv3 messages, which have a different header after the version.
            ReadInt(buf, ref p, end);                                   // version
            Read(buf, ref p, end, (byte)SnmpType.OctetString);          // community
            var pdu = Read(buf, ref p, end, GetResponse);
            p = pdu.Start; end = pdu.Start + pdu.Length;
            var r = new Response
            {
                RequestId = (int)ReadInt(buf, ref p, end),
                ErrorStatus = (int)ReadInt(buf, ref p, end),
                ErrorIndex = (int)ReadInt(buf, ref p, end),
            };
            var binds = Read(buf, ref p, end, Sequence);
            p = binds.Start; end = binds.Start + binds.Length;
            while (p < end)
            {
                var vb = Read(buf, ref p, end, Sequence);
                int q = vb.Start, vend = vb.Start + vb.Length;
                var id = Read(buf, ref q, vend, (byte)SnmpType.ObjectIdentifier);
                var val = Read(buf, ref q, vend, null);
                r.Variables.Add(new Variable(new ObjectIdentifier(ReadOid(buf, id)), ToData(buf, val)));
            }
            return r;
        }

        private struct Item { internal byte Tag; internal int Start, Length; }

        private static Item Read(byte[] buf, ref int pos, int end, byte? expect)
        {
            if (pos + 2 > end) throw new FormatException("BER: 데이터가 모자람");
            var it = new Item { Tag = buf[pos++] };
            if (expect != null && it.Tag != expect) throw new FormatException($"BER: 태그 0x{it.Tag:X2} (기대 0x{expect:X2})");
            int len = buf[pos++];
            if (len >= 0x80)
            {
                int n = len & 0x7F;
                if (n == 0 || n > 3 || pos + n > end) throw new FormatException("BER: 길이 형식 오류");
                len = 0;
                for (int i = 0; i < n; i++) len = (len << 8) | buf[pos++];
            }
            if (pos + len > end) throw new FormatException("BER: 길이가 메시지를 넘음");
            it.Start = pos; it.Length = len;
            pos += len;
            return it;
        }

        private static long ReadInt(byte[] buf, ref int pos, int end)
        {
            var it = Read(buf, ref pos, end, (byte)SnmpType.Integer32);
            return Signed(buf, it);
        }

        private static long Signed(byte[] buf, Item it)
        {
            if (it.Length == 0 || it.Length > 8) throw new FormatException("BER: 정수 길이 오류");
            long v = (sbyte)buf[it.Start];
            for (int i = 1; i < it.Length; i++) v = (v << 8) | buf[it.Start + i];
            return v;
        }

        private static ulong Unsigned(byte[] buf, Item it)
        {
            if (it.Length == 0 || it.Length > 9 || (it.Length == 9 && buf[it.Start] != 0)) throw new FormatException("BER: 정수 길이 오류");
            ulong v = 0;
            for (int i = 0; i < it.Length; i++) v = (v << 8) | buf[it.Start + i];
            return v;
        }

        private static uint[] ReadOid(byte[] buf, Item it)
        {
            var subs = new List<uint>();
            ulong x = 0;
            for (int i = 0; i < it.Length; i++)
            {
                byte b = buf[it.Start + i];
                x = (x << 7) | (uint)(b & 0x7F);
                if (x > uint.MaxValue) throw new FormatException("BER: OID 숫자가 너무 큼");
                if ((b & 0x80) == 0) { subs.Add((uint)x); x = 0; }
            }
            if (subs.Count == 0 || x != 0) throw new FormatException("BER: OID 형식 오류");
            uint first = subs[0] < 80 ? subs[0] / 40 : 2;
            return new[] { first, subs[0] - first * 40 }.Concat(subs.Skip(1)).ToArray();
        }

        private static ISnmpData ToData(byte[] buf, Item it)
        {
            var bytes = new byte[it.Length];
            Array.Copy(buf, it.Start, bytes, 0, it.Length);
            switch ((SnmpType)it.Tag)
            {
                case SnmpType.OctetString: return new OctetString(bytes);
                case SnmpType.ObjectIdentifier: return new ObjectIdentifier(ReadOid(buf, it));
                case SnmpType.Integer32: return new Number(SnmpType.Integer32, Signed(buf, it));
                case SnmpType.Counter32:
                case SnmpType.Gauge32:
                case SnmpType.TimeTicks:
                case SnmpType.Counter64: return new Number((SnmpType)it.Tag, Unsigned(buf, it));
                case SnmpType.Null:
                case SnmpType.NoSuchObject:
                case SnmpType.NoSuchInstance:
                case SnmpType.EndOfMibView: return new Empty((SnmpType)it.Tag);
                default: return new Raw((SnmpType)it.Tag, bytes);
            }
        }
    }
}
