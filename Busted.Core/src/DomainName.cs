/*
 * Normalize turns a raw query name into a validated, lowercase ASCII name, or returns null if it
 * can't, and SuffixCandidates expands that result into the names to look up, most specific first.
 * SuffixCandidates assumes its input has already passed through Normalize.
 */
namespace Busted.Core;

using System;
using System.Collections.Generic;
using System.Text;

/// <summary>Lookup-time normalization.</summary>
public static class DomainName
{
    /// <summary>Upper bounds are enforced.</summary>
    public const int MaxNameLength = 253;
    /// <summary>Per-label bound.</summary>
    public const int MaxLabelLength = 63;

    /// <summary>Lowercases ASCII, strips a single trailing dot, strips a 'www.' prefix.</summary>
    public static string? Normalize(string raw)
    {
        // Every byte of 0x80 or above fails the character check below, so the ASCII decode at the
        // end loses nothing.
        var bytes = new List<byte>(Encoding.UTF8.GetBytes(raw));
        if (bytes.Count > 0 && bytes[^1] == (byte)'.') bytes.RemoveAt(bytes.Count - 1);   // exactly one
        if (bytes.Count == 0 || bytes.Count > MaxNameLength) return null;

        var labelLen = 0;
        var labels = 1;
        for (var i = 0; i < bytes.Count; i++)
        {
            var c = bytes[i];
            if (c is >= (byte)'A' and <= (byte)'Z') { bytes[i] = (byte)(c | 0x20); if (++labelLen > MaxLabelLength) return null; continue; }
            if (c is (>= (byte)'a' and <= (byte)'z') or (>= (byte)'0' and <= (byte)'9')
                  or (byte)'-' or (byte)'_')    { if (++labelLen > MaxLabelLength) return null; continue; }
            if (c == (byte)'.')
            {
                if (labelLen == 0) return null;
                labelLen = 0; labels++; continue;
            }
            return null;                                     // whitespace, NUL, controls
        }
        // This rejects names whose last label is empty, such as "a.." after one dot is stripped,
        // and single-label names such as "localhost".
        if (labelLen == 0 || labels < 2) return null;

        ReadOnlySpan<byte> www = "www."u8;
        if (labels >= 3 && bytes.Count >= 4 && bytes[0] == www[0] && bytes[1] == www[1]
            && bytes[2] == www[2] && bytes[3] == www[3])
            bytes.RemoveRange(0, 4);

        return Encoding.ASCII.GetString(bytes.ToArray());
    }

    /// <summary>Yields the full name, then each suffix stripped of its first label, until 2 labels remain.</summary>
    public static IReadOnlyList<string> SuffixCandidates(string normalized)
    {
        var all = new List<string> { normalized };
        var segments = new List<int>();
        for (var i = 0; i < normalized.Length; i++) if (normalized[i] == '.') segments.Add(i);
        // For "a.b.example.com" the dots sit at 1, 3 and 11, and the loop adds "b.example.com" and
        // "example.com".
        if (segments.Count < 2) return all;

        for (var k = 0; k < segments.Count - 1; k++) all.Add(normalized[(segments[k] + 1)..]);
        return all;
    }
}
