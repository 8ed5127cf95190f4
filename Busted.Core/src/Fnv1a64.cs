namespace Busted.Core;

using System;

/// <summary>FNV-1a 64-bit over the UTF-8 bytes of a lowercase ASCII name.</summary>
public static class Fnv1a64
{
    /// <summary>FNV-1a 64-bit over the byte span.</summary>
    public static ulong Hash(ReadOnlySpan<byte> bytes)
    {
        // The starting value and the multiplier are the 64-bit FNV offset basis and prime; stored
        // hashes must use the same two.
        var h = 0xCBF29CE484222325UL;
        foreach (var b in bytes)
        {
            h ^= b;
            h *= 0x100000001B3UL;
        }
        return h;
    }
}
