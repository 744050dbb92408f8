// 대역(stand-in): NuGet 꾸러미 Lextm.SharpSnmpLib 의 값 형식들 — SnmpClient.cs 가 부르는 것만 둔다.
using System;
using System.Linq;
using System.Text;

namespace Lextm.SharpSnmpLib
{
    /// <summary>BER 태그 그대로의 SNMP 값 종류.</summary>
    public enum SnmpType
    {
        Integer32 = 0x02,
        OctetString = 0x04,
        Null = 0x05,
        ObjectIdentifier = 0x06,
        IPAddress = 0x40,
        Counter32 = 0x41,
        Gauge32 = 0x42,
        TimeTicks = 0x43,
        Opaque = 0x44,
        Counter64 = 0x46,
        NoSuchObject = 0x80,
        NoSuchInstance = 0x81,
        EndOfMibView = 0x82,
    }

    /// <summary>메시지의 version 필드 값 (v1 = 0, v2c = 1).</summary>
    public enum VersionCode
    {
        V1 = 0,
        V2 = 1,
    }

    public interface ISnmpData
    {
        SnmpType TypeCode { get; }
    }

    public sealed class OctetString : ISnmpData
    {
        private readonly byte[] _raw;

        public OctetString(string text) : this(Encoding.UTF8.GetBytes(text ?? "")) { }

        internal OctetString(byte[] raw) { _raw = raw; }

        public SnmpType TypeCode => SnmpType.OctetString;

        /// <summary>받은 바이트 그대로 (MAC 처럼 글자가 아닌 값).</summary>
        public byte[] GetRaw() => (byte[])_raw.Clone();

        // 바이트를 글자로 풀어 보인다 (16진수가 아님)
        public override string ToString() => Encoding.UTF8.GetString(_raw);
    }

    public sealed class ObjectIdentifier : ISnmpData
    {
        internal readonly uint[] Arcs;

        /// <summary>점 표기 OID ("1.3.6.1.2.1.1.1.0", 앞의 점은 있어도 된다).</summary>
        public ObjectIdentifier(string dotted)
            : this(dotted.Trim().TrimStart('.').Split('.').Select(uint.Parse).ToArray()) { }

        internal ObjectIdentifier(uint[] arcs)
        {
            if (arcs.Length < 2 || arcs[0] > 2 || (arcs[0] < 2 && arcs[1] >= 40))
                throw new FormatException("잘못된 OID: " + string.Join(".", arcs));
            Arcs = arcs;
        }

        public SnmpType TypeCode => SnmpType.ObjectIdentifier;

        /// <summary>root 아래(root 자신은 아님)에 있는가.</summary>
        internal bool IsUnder(ObjectIdentifier root)
            => Arcs.Length > root.Arcs.Length && root.Arcs.SequenceEqual(Arcs.Take(root.Arcs.Length));

        /// <summary>MIB 순서(사전식) 비교.</summary>
        internal int CompareTo(ObjectIdentifier other)
        {
            for (int i = 0; i < Math.Min(Arcs.Length, other.Arcs.Length); i++)
                if (Arcs[i] != other.Arcs[i]) return Arcs[i].CompareTo(other.Arcs[i]);
            return Arcs.Length.CompareTo(other.Arcs.Length);
        }

        public override string ToString() => string.Join(".", Arcs);
    }

    /// <summary>정수 값들(INTEGER, Counter32, Gauge32, TimeTicks, Counter64) — 그냥 10진수로 보인다.</summary>
    internal sealed class Number : ISnmpData
    {
        internal readonly decimal Value;
        internal Number(SnmpType type, decimal value) { TypeCode = type; Value = value; }
        public SnmpType TypeCode { get; }
        public override string ToString() => Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>내용 없는 값: NULL 과 v2c 예외값(noSuchObject, noSuchInstance, endOfMibView).</summary>
    internal sealed class Empty : ISnmpData
    {
        internal Empty(SnmpType type) { TypeCode = type; }
        public SnmpType TypeCode { get; }
        public override string ToString() => TypeCode == SnmpType.Null ? "Null" : TypeCode.ToString();
    }

    /// <summary>그 밖의 값(IpAddress, Opaque 등) — 바이트 그대로, IpAddress 는 점 표기로 보인다.</summary>
    internal sealed class Raw : ISnmpData
    {
        internal readonly byte[] Bytes;
        internal Raw(SnmpType type, byte[] bytes) { TypeCode = type; Bytes = bytes; }
        public SnmpType TypeCode { get; }
        public override string ToString() => TypeCode == SnmpType.IPAddress && Bytes.Length == 4
            ? string.Join(".", Bytes) : BitConverter.ToString(Bytes).Replace("-", " ");
    }

    /// <summary>변수 바인딩 — OID 와 값 (값 null = NULL, 요청에 쓰는 꼴).</summary>
    public sealed class Variable
    {
        public Variable(ObjectIdentifier id, ISnmpData data)
        {
            Id = id;
            Data = data ?? new Empty(SnmpType.Null);
        }

        public ObjectIdentifier Id { get; }
        public ISnmpData Data { get; }
    }
}
