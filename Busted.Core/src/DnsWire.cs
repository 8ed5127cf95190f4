using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Busted.Core;

/// <summary>
/// A DNS query as it appeared on the wire. Only queries with exactly one question
/// are parsed.
/// </summary>
public sealed record DnsQuestion(
    ushort Id,
    bool IsResponse,
    bool IsTruncated,
    string Name,
    ushort QType,
    ushort QClass)
{
    /// <summary>
    /// Parses the question section of a DNS message. Returns null when the datagram is
    /// too short, malformed, compressed in the question, or carries anything other than
    /// a single question.
    ///
    /// Names are lower-cased and validated down to printable ASCII other than space,
    /// with '.' reserved as the separator. Question names never use pointer
    /// compression, so any length byte with the top two bits set is refused.
    /// </summary>
    public static DnsQuestion? Parse(ReadOnlySpan<byte> m)
    {
        // A DNS header is 12 octets, so anything shorter holds no question.
        if (m.Length < 12) return null;
        var id = BigEndian.U16(m, 0);
        var flags = BigEndian.U16(m, 2);
        if (BigEndian.U16(m, 4) != 1) return null;   // QDCOUNT must be exactly 1

        int p = 12;
        var labels = new List<string>();
        int total = 0;
        while (true)
        {
            if (p >= m.Length) return null;
            int len = m[p];
            if (len == 0) { p++; break; }
            // Any of the top two bits set is refused, which covers pointers (11) and the reserved
            // 01 and 10 forms.
            if ((len & 0xC0) != 0 || len > 63) return null;
            if (p + 1 + len > m.Length) return null;

            var lab = new byte[len];
            for (int i = 0; i < len; i++)
            {
                byte b = m[p + 1 + i];
                // Space, control octets, DEL and above, and a literal dot are refused, so the
                // joined name splits back into the same labels.
                if (b <= 0x20 || b >= 0x7F || b == '.') return null;
                // Setting bit 0x20 lowers ASCII letters only: 'Q' 0x51 becomes 'q' 0x71.
                lab[i] = b is >= (byte)'A' and <= (byte)'Z' ? (byte)(b | 0x20) : b;
            }
            labels.Add(Encoding.ASCII.GetString(lab));
            total += len + 1;
            if (total > 255) return null;
            p += 1 + len;
        }
        // QTYPE and QCLASS need four more octets after the root label.
        if (p + 4 > m.Length) return null;

        // QR is bit 0x8000 and TC is bit 0x0200 of the flags word.
        return new DnsQuestion(
            Id: id,
            IsResponse: (flags & 0x8000) != 0,
            IsTruncated: (flags & 0x0200) != 0,
            Name: string.Join('.', labels),
            QType: BigEndian.U16(m, p),
            QClass: BigEndian.U16(m, p + 2));
    }
}

/// <summary>
/// A resource record to be served in an answer or authority section.
/// </summary>
public sealed record DnsRecord(
    string Name,
    ushort Type,
    uint Ttl,
    byte[] Rdata,
    ushort RecordClass = ShieldPolicy.ClassIN);

public static partial class DnsReplyBuilder
{
    public const byte RcodeNoError = 0;
    public const byte RcodeServerFailure = 2;
    public const byte RcodeNameError = 3;

    /// <summary>
    /// Builds a reply to a query: the original ID and question, QR and RA set, the
    /// supplied answers, opcode and RD copied, everything else zero. Never claims
    /// authority.
    ///
    /// Answer names are encoded in the same label form back. When an answer's name
    /// matches the question, a compression pointer to that question is used instead.
    ///
    /// When the records push the message past the client's advertised limit, all of
    /// them are dropped and the TC bit is set. A UDP client that advertised no EDNS
    /// capability is held to 512 octets; a TCP client is held to 65_535, the
    /// protocol's own ceiling.
    /// </summary>
    public static byte[]? Reply(
        ReadOnlySpan<byte> query,
        byte rcode,
        IReadOnlyList<DnsRecord> answers,
        IReadOnlyList<DnsRecord>? authority = null,
        bool overTcp = false)
    {
        authority ??= System.Array.Empty<DnsRecord>();
        if (!CanAnswer(query) || QuestionEnd(query) is not { } end) return null;

        // A TCP message has a two-octet length prefix, so 65_535 is the most one message can hold.
        int limit = overTcp ? 65_535 : UdpLimit(query, end);
        // This is null when the question name is compressed or runs off the end, and then every
        // answer name is written in full.
        var question = CanonicalName(query, 12);

        var records = new List<byte>();
        foreach (var r in answers.Concat(authority))
        {
            // RDLENGTH is 16 bits, so larger data cannot be framed.
            if (r.Rdata.Length > 65_535) return null;
            var name = Labels(r.Name);
            if (question is not null
                && name is not null
                && name.Select(l => l.ToLowerInvariant()).SequenceEqual(question))
            {
                // Pointer 0xC0 0x0C refers to offset 12, where the question name starts in both
                // query and reply.
                records.Add(0xC0); records.Add(12);
            }
            else
            {
                var enc = Encode(r.Name);
                if (enc is null) return null;
                records.AddRange(enc);
            }
            BigEndian.Add16(records, r.Type);
            BigEndian.Add16(records, r.RecordClass);
            BigEndian.Add32(records, r.Ttl);
            BigEndian.Add16(records, (ushort)r.Rdata.Length);
            records.AddRange(r.Rdata);
        }

        bool tc = false;
        int kept = answers.Count, keptAuth = authority.Count;
        // The size counts the header, question and records. The query's additional section is not
        // copied, so its OPT never counts. A question ending at 29 plus 500 record octets exceeds
        // 512.
        if (12 + (end - 12) + records.Count > limit)
        {
            tc = true;
            // Either all records go or none do. The reply then carries only the header and
            // question, with TC set.
            records.Clear();
            kept = keptAuth = 0;
        }

        var packet = new List<byte>(end + records.Count);
        packet.Add(query[0]);
        packet.Add(query[1]);
        // Opcode (0x78) and RD (0x01) come from the query. QR 0x80 and TC 0x02 are set here, and
        // AA stays clear.
        byte opcode = (byte)(query[2] & 0b0111_1000);
        byte recursionDesired = (byte)(query[2] & 0b0000_0001);
        packet.Add((byte)(0x80 | opcode | (tc ? 0x02 : 0x00) | recursionDesired));
        // RA is set, and only the low four bits of rcode fit the header.
        packet.Add((byte)(0x80 | (rcode & 0x0F)));
        BigEndian.Add16(packet, 1);
        BigEndian.Add16(packet, (ushort)kept);
        BigEndian.Add16(packet, (ushort)keptAuth);
        // ARCOUNT is zero, so no OPT is returned.
        BigEndian.Add16(packet, 0);
        packet.AddRange(query.Slice(12, end - 12).ToArray());
        packet.AddRange(records);
        return packet.ToArray();
    }

    /// <summary>
    /// True when a reply can be built for the datagram: a whole header, QR clear, exactly
    /// one question, and a question that QuestionEnd reads.
    /// </summary>
    public static bool CanAnswer(ReadOnlySpan<byte> query) =>
        query.Length >= 12 && (query[2] & 0x80) == 0 && BigEndian.U16(query, 4) == 1
        && QuestionEnd(query) is not null;

    /// <summary>
    /// Offset just past the QTYPE/QCLASS of the first question, or null when the
    /// question does not parse.
    /// </summary>
    internal static int? QuestionEnd(ReadOnlySpan<byte> m)
    {
        // This checks structure only. Characters are not validated here, unlike in
        // DnsQuestion.Parse.
        int p = 12;
        while (true)
        {
            if (p >= m.Length) return null;
            int len = m[p];
            if (len == 0) { p++; break; }
            if ((len & 0xC0) != 0 || p + 1 + len > m.Length) return null;
            p += 1 + len;
        }
        return p + 4 > m.Length ? null : p + 4;
    }

    /// <summary>
    /// The size the client has undertaken to accept, read from the OPT record when one
    /// is present. RFC 1035's 512 octets applies to plain queries; where an OPT record
    /// exists its advertised payload size governs, floored at 512 and capped at 4096.
    /// </summary>
    internal static int UdpLimit(ReadOnlySpan<byte> m, int questionEnd)
    {
        int an = BigEndian.U16(m, 6), ns = BigEndian.U16(m, 8), ar = BigEndian.U16(m, 10);
        // No additional records means no OPT, so the plain limit holds.
        if (ar == 0) return 512;

        int p = questionEnd;
        // Answer and authority records are walked only to reach the additional section. Type 41
        // (OPT) is honoured only there.
        for (int i = 0; i < an + ns + ar; i++)
        {
            // A record that runs off the end falls back to 512.
            if (SkipName(m, p) is not { } np || np + 10 > m.Length) return 512;
            ushort type = BigEndian.U16(m, np);
            ushort rdlen = BigEndian.U16(m, np + 8);
            if (i >= an + ns && type == 41)
                return Math.Min(Math.Max((int)BigEndian.U16(m, np + 2), 512), 4096);
            p = np + 10 + rdlen;
        }
        return 512;
    }

    /// <summary>
    /// Offset immediately after the name starting at <paramref name="start"/>.
    /// </summary>
    private static int? SkipName(ReadOnlySpan<byte> m, int start)
    {
        int p = start;
        while (p < m.Length)
        {
            int len = m[p];
            if (len == 0) return p + 1;
            // A pointer always ends a name and takes two octets.
            if ((len & 0xC0) == 0xC0) return p + 2 > m.Length ? null : p + 2;
            p += 1 + len;
        }
        return null;
    }

    /// <summary>
    /// Lower-cased labels of the name at <paramref name="start"/>, or null when that
    /// position does not hold an uncompressed name (so no pointer to it is valid).
    /// </summary>
    private static List<string>? CanonicalName(ReadOnlySpan<byte> m, int start)
    {
        int p = start;
        var labels = new List<string>();
        while (p < m.Length)
        {
            int len = m[p];
            // An empty list means the question is the root itself.
            if (len == 0) return labels;
            if ((len & 0xC0) != 0 || p + 1 + len > m.Length) return null;
            labels.Add(Encoding.Latin1.GetString(m.Slice(p + 1, len)).ToLowerInvariant());
            p += 1 + len;
        }
        return null;
    }

    /// <summary>
    /// Splits a presentation-format name into its wire labels, honouring RFC 1035
    /// character-string escapes: "\." and "\\" give a literal dot or backslash, and
    /// "\DDD" gives the single octet with that decimal value. Returns null for a
    /// dangling escape and for empty labels such as the middle of "a..b"; a single
    /// trailing dot is allowed.
    /// </summary>
    internal static List<string>? Labels(string name)
    {
        var labels = new List<string>();
        var cur = new List<byte>();
        var b = System.Text.Encoding.UTF8.GetBytes(name);
        int i = 0;
        while (i < b.Length)
        {
            byte c = b[i];
            if (c == (byte)'\\')
            {
                // Three digits are tried first, so "\065" yields one octet 65 rather than '0'
                // followed by "65".
                if (Decimal(b, i + 1) is byte d) { cur.Add(d); i += 4; continue; }
                // A backslash as the last character has nothing to escape.
                if (i + 1 >= b.Length) return null;
                cur.Add(b[i + 1]);
                i += 2;
                continue;
            }
            if (c == (byte)'.')
            {
                if (cur.Count == 0)
                {
                    // An empty label is allowed only as the final dot. "." gives an empty list,
                    // while ".a" and "a..b" give null.
                    if (i != b.Length - 1) return null;
                    break;
                }
                labels.Add(System.Text.Encoding.Latin1.GetString(cur.ToArray()));
                cur.Clear();
                i++;
                continue;
            }
            cur.Add(c);
            i++;
        }
        if (cur.Count > 0) labels.Add(System.Text.Encoding.Latin1.GetString(cur.ToArray()));
        return labels;
    }

    private static byte? Decimal(byte[] b, int i)
    {
        // Three octets are needed at i..i+2. Values above 255 are not an escape, so "\300" falls
        // through to the one-character escape.
        if (i + 2 >= b.Length) return null;
        int v = 0;
        for (int j = i; j <= i + 2; j++)
        {
            if (b[j] is < 48 or > 57) return null;
            v = v * 10 + (b[j] - 48);
        }
        return v > 255 ? null : (byte)v;
    }

    public static byte[]? Encode(string name)
    {
        var labels = Labels(name);
        if (labels is null) return null;
        var o = new List<byte>();
        foreach (var lab in labels)
        {
            var bytes = Encoding.Latin1.GetBytes(lab);
            // Each character of a label from Labels is one wire octet, and each label must be 1
            // to 63 octets.
            if (bytes.Length == 0 || bytes.Length > 63) return null;
            o.Add((byte)bytes.Length);
            o.AddRange(bytes);
        }
        o.Add(0);
        // The 255 cap includes the root octet. A root-only name encodes as a single zero octet.
        return o.Count <= 255 ? o.ToArray() : null;
    }
}

/// <summary>
/// Reads answer addresses out of a DNS reply.
/// </summary>
public static class DnsReplyReader
{
    /// <summary>
    /// Addresses and TTLs of the answer section for the given A or AAAA question, or
    /// null when the reply does not parse. Only record names in the answer section are
    /// skipped past; owner names inside RDATA are never walked.
    /// </summary>
    public static List<(uint Ttl, byte[] Address)>? Addresses(ReadOnlySpan<byte> reply, ushort type)
    {
        // Only responses with RCODE 0 are read: QR is 0x80 of byte 2, and RCODE is the low nibble
        // of byte 3.
        if (reply.Length < 12 || (reply[2] & 0x80) == 0 || (reply[3] & 0x0F) != 0) return null;
        int qd = BigEndian.U16(reply, 4), an = BigEndian.U16(reply, 6);
        int p = 12;

        for (int i = 0; i < qd; i++)
        {
            // Each question is its name plus QTYPE and QCLASS.
            if (SkipName(reply, p) is not { } after || after + 4 > reply.Length) return null;
            p = after + 4;
        }

        var found = new List<(uint, byte[])>();
        for (int i = 0; i < an; i++)
        {
            if (SkipName(reply, p) is not { } after ||
                after + 10 > reply.Length) return null;

            ushort rtype = BigEndian.U16(reply, after);
            ushort rclass = BigEndian.U16(reply, after + 2);
            // The TTL is joined from two halves: 0x0001 and 0x5180 give 86_400.
            uint ttl = (uint)(BigEndian.U16(reply, after + 4) << 16 | BigEndian.U16(reply, after + 6));
            int rdlen = BigEndian.U16(reply, after + 8);
            int rd = after + 10, next = rd + rdlen;
            if (next > reply.Length) return null;

            // Other types, such as CNAME links, are stepped over. AAAA needs 16 octets, any other
            // type 4, and the class must be IN.
            if (rtype == type && rclass == ShieldPolicy.ClassIN && rdlen == (type == ShieldPolicy.TypeAAAA ? 16 : 4))
                found.Add((ttl, reply.Slice(rd, rdlen).ToArray()));

            p = next;
        }
        return found;
    }

    private static int? SkipName(ReadOnlySpan<byte> m, int start)
    {
        // At most 128 labels are walked.
        for (int p = start, hops = 0; p < m.Length && hops < 128; hops++)
        {
            int len = m[p];
            if (len == 0) return p + 1;
            if ((len & 0xC0) == 0xC0) return p + 2 > m.Length ? null : p + 2;
            // The reserved 01 and 10 prefixes are refused.
            if ((len & 0xC0) != 0) return null;
            p += 1 + len;
        }
        return null;
    }
}
