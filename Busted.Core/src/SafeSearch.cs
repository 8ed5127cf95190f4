using System.Collections.Generic;
using System.Linq;

namespace Busted.Core;

/// <summary>Safe Search rewrite targets: Bing's two site names go to strict.bing.com, and
/// www.&lt;Google domain&gt; names go to forcesafesearch.google.com.</summary>
public static class SafeSearch
{
    /// <summary>The per-engine CNAME target served for the Google site names.</summary>
    public const string GoogleTarget = "forcesafesearch.google.com";
    /// <summary>The per-engine CNAME target served for the Bing site names.</summary>
    public const string BingTarget = "strict.bing.com";

    /// <summary>Engine target for <paramref name="name"/>, or null when it is no search site.</summary>
    public static string? Target(string name)
    {
        // Exact ordinal matches only, so a trailing dot or capital letter does not match.
        if (name == "www.bing.com" || name == "edgeservices.bing.com") return BingTarget;
        if (name.StartsWith("www.", System.StringComparison.Ordinal) && SafeSearchDomains.Google.Contains(name[4..]))
            return GoogleTarget;
        return null;
    }

    /// <summary>Fixed addresses for forcesafesearch.google.com, served with a 60s TTL.</summary>
    public static IReadOnlyList<DnsRecord> GoogleFallback(ushort qtype) => qtype == ShieldPolicy.TypeAAAA
        ? new[] { new DnsRecord(GoogleTarget, ShieldPolicy.TypeAAAA, 60,
            new byte[] { 0x20, 0x01, 0x48, 0x60, 0x48, 0x02, 0x00, 0x32, 0, 0, 0, 0, 0, 0, 0, 0x78 }) } // 2001:4860:4802:32::78
        : new[] { new DnsRecord(GoogleTarget, ShieldPolicy.TypeA, 60, new byte[] { 216, 239, 38, 120 }) }; // 216.239.38.120
}
