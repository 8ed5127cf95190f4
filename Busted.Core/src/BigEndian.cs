using System;
using System.Collections.Generic;

namespace Busted.Core;

/// <summary>
/// Network byte order reads and writes.
/// </summary>
internal static class BigEndian
{
    /// <summary>
    /// High byte first: octets 0x01, 0xBB read as 443. Index i + 1 must lie inside the span.
    /// </summary>
    public static ushort U16(ReadOnlySpan<byte> m, int i) => (ushort)(m[i] << 8 | m[i + 1]);

    public static void Add16(List<byte> o, ushort v)
    {
        o.Add((byte)(v >> 8));
        o.Add((byte)v);
    }

    public static void Add32(List<byte> o, uint v)
    {
        o.Add((byte)(v >> 24));
        o.Add((byte)(v >> 16));
        o.Add((byte)(v >> 8));
        o.Add((byte)v);
    }
}
