using System.Buffers.Binary;
using System.Text;
using Busted.Core;

namespace Busted.Tests;

/// <summary>Writes the "POTL" format DomainList reads, and the DNS queries the tests send.</summary>
public static class Potl
{
    public static byte[] Write(params (string Name, Tier Tier)[] entries)
    {
        var strings = new List<byte>();
        var rows = new List<(ulong Hash, uint Entry)>();
        foreach (var (name, tier) in entries)
        {
            var bytes = Encoding.ASCII.GetBytes(name);
            // The entry keeps the string's offset above the low 3 bits, which hold the tier, so a
            // tier must be below 8.
            rows.Add((Fnv1a64.Hash(bytes), (uint)strings.Count << 3 | (uint)tier));
            // Each name is a length byte and then ASCII, so names can be at most 255 bytes.
            strings.Add((byte)bytes.Length);
            strings.AddRange(bytes);
        }
        rows.Sort((a, b) => a.Hash.CompareTo(b.Hash));
        // Layout: a 32-byte header, then 8-byte hashes, then 4-byte entries in the same order,
        // then the strings. For 2 names with 20 string bytes that is 32 + 24 + 20 = 76.
        var data = new byte[32 + rows.Count * 12 + strings.Count];
        "POTL"u8.CopyTo(data);
        BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(4), 1);
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(8), (uint)rows.Count);
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(12), (uint)strings.Count);
        BinaryPrimitives.WriteUInt64LittleEndian(data.AsSpan(16), 1_700_000_000);
        for (var i = 0; i < rows.Count; i++)
        {
            BinaryPrimitives.WriteUInt64LittleEndian(data.AsSpan(32 + i * 8), rows[i].Hash);
            BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(32 + rows.Count * 8 + i * 4), rows[i].Entry);
        }
        strings.CopyTo(data, 32 + rows.Count * 12);
        return data;
    }

    public static byte[] Query(string name, ushort qtype = 1, ushort id = 0x1234)
    {
        // ID big-endian, flags 0x0100 (recursion desired), one question, no other records.
        var q = new List<byte> { (byte)(id >> 8), (byte)id, 1, 0, 0, 1, 0, 0, 0, 0, 0, 0 };
        q.AddRange(DnsReplyBuilder.Encode(name)!);
        // QTYPE big-endian, then QCLASS 1 (IN).
        q.AddRange(new byte[] { (byte)(qtype >> 8), (byte)qtype, 0, 1 });
        return q.ToArray();
    }

    /// <summary>
    /// RCODE is the low 4 bits of byte 3; ANCOUNT sits at bytes 6-7 and NSCOUNT at 8-9.
    /// </summary>
    public static int Rcode(byte[] reply) => reply[3] & 0x0F;
    public static int Answers(byte[] reply) => BinaryPrimitives.ReadUInt16BigEndian(reply.AsSpan(6));
    public static int Authority(byte[] reply) => BinaryPrimitives.ReadUInt16BigEndian(reply.AsSpan(8));
}
