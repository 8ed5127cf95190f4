namespace Busted.Core;

using System;
using System.Buffers.Binary;
using System.Text;

/// <summary>Thrown when a database fails to load.</summary>
public sealed class DomainListException : Exception
{
    /// <summary>Builds the exception.</summary>
    public DomainListException(string message) : base(message) { }
}

/// <summary>Read-only view of a parsed "POTL" blocklist database.</summary>
public sealed class DomainList
{
    const int HeaderSize = 32;

    readonly ReadOnlyMemory<byte> _data;
    readonly int _hashesOffset, _entriesOffset, _stringsOffset, _stringsLength;

    /// <summary>Number of entries.</summary>
    public int Count { get; }

    /// <summary>When the list was compiled.</summary>
    public DateTimeOffset BuildDate { get; }

    /// <summary>Loads an in-memory "POTL" database.</summary>
    public DomainList(ReadOnlyMemory<byte> data)
    {
        _data = data;
        var d = data.Span;
        // Checked before any header read, so the fixed-offset reads below stay in bounds.
        if (d.Length < HeaderSize) throw new DomainListException("truncated");
        if (!d[..4].SequenceEqual("POTL"u8)) throw new DomainListException("bad magic");
        var version = BinaryPrimitives.ReadUInt16LittleEndian(d[4..]);
        if (version != 1) throw new DomainListException($"unsupported version {version}");

        // Checked casts make a count or string length above int.MaxValue fail loudly instead of
        // wrapping negative.
        Count = checked((int)BinaryPrimitives.ReadUInt32LittleEndian(d[8..]));
        _stringsLength = checked((int)BinaryPrimitives.ReadUInt32LittleEndian(d[12..]));
        BuildDate = DateTimeOffset.FromUnixTimeSeconds((long)BinaryPrimitives.ReadUInt64LittleEndian(d[16..]));

        _hashesOffset = HeaderSize;
        _entriesOffset = _hashesOffset + Count * 8;
        _stringsOffset = _entriesOffset + Count * 4;
        // The file must end exactly where the string area ends: 32 header bytes, then 8 per hash,
        // 4 per entry, then the strings. With 10 entries and 50 string bytes that is 202 bytes.
        // Counted in long, so a count too large for the offsets can't wrap around and pass.
        if (d.Length != HeaderSize + Count * 12L + _stringsLength) throw new DomainListException("truncated");
    }

    /// <summary>Exact-name lookup.</summary>
    public Tier? TierForExact(string name)
    {
        var bytes = Encoding.ASCII.GetBytes(name);
        var h = Fnv1a64.Hash(bytes);
        var d = _data.Span;

        // Finds the first slot whose hash is not below the key, so every entry sharing the key is
        // reached from here; the hash array must be sorted ascending.
        int lo = 0, hi = Count;       // lower bound over the hash array
        while (lo < hi)
        {
            var mid = (lo + hi) / 2;
            if (BinaryPrimitives.ReadUInt64LittleEndian(d[(_hashesOffset + mid * 8)..]) < h) lo = mid + 1;
            else hi = mid;
        }

        // Equal hashes can belong to different names, so each one is confirmed against its stored
        // bytes.
        for (var i = lo; i < Count && BinaryPrimitives.ReadUInt64LittleEndian(d[(_hashesOffset + i * 8)..]) == h; i++)
        {
            var entry = BinaryPrimitives.ReadUInt32LittleEndian(d[(_entriesOffset + i * 4)..]);
            // The top 29 bits of an entry are the string offset and the low 3 bits the tier.
            var offset = (int)(entry >> 3);
            if (offset >= _stringsLength) continue;
            var len = d[_stringsOffset + offset];
            var start = _stringsOffset + offset + 1;
            // A length-prefixed string that runs past the string area is skipped rather than read.
            if (len != bytes.Length || start + len > _stringsOffset + _stringsLength) continue;
            if (!d.Slice(start, len).SequenceEqual(bytes)) continue;

            return (Tier)(entry & 7);
        }
        return null;
    }

    /// <summary>Walks the suffix chain of a raw name: the most specific hit wins.</summary>
    public DomainMatch? Match(string queryName)
    {
        // Matching only ever runs on normalized names; a rejected name gives no match.
        var normalized = DomainName.Normalize(queryName);
        if (normalized is null) return null;
        // The full name is tried first, so a listed subdomain wins over its listed parent.
        foreach (var candidate in DomainName.SuffixCandidates(normalized))
            if (TierForExact(candidate) is { } tier) return new DomainMatch(candidate, tier);
        return null;
    }
}
