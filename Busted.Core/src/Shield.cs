using System.Collections.Generic;
using System.Linq;

namespace Busted.Core;

/// <summary>What the shield does with one query, decided once in the portable core. The OS adapter
/// owns the byte mechanics; this layer decides WHICH action and names the Safe Search target.</summary>
public static class ShieldPolicy
{
    /// <summary>The TTL on the shield's own answers.</summary>
    public const uint Ttl = 10;
    /// <summary>The parent of the shield check names.</summary>
    public const string CheckParent = "shieldcheck.example";
    /// <summary>Private Relay proxy names, answered with NODATA for every query type.</summary>
    public static readonly HashSet<string> RelayNames = new HashSet<string>
    {
        "mask.icloud.com", "mask-h2.icloud.com",
    };
    /// <summary>DNS record types and class the policy looks at.</summary>
    public const ushort TypeA = 1, TypeAAAA = 28, TypeSVCB = 64, TypeHTTPS = 65;
    public const ushort ClassIN = 1;

    /// <summary>True when <paramref name="name"/> is inside .shieldcheck.example
    /// (apex label itself excluded).</summary>
    public static bool IsCheckName(string name) => name.EndsWith(".shieldcheck.example", System.StringComparison.Ordinal);

    /// <summary>The decision table. Check names and roastable/corroborating names are sinkholed on
    /// A/AAAA and get NODATA otherwise; test names pass; relay names get NODATA. Safe Search site
    /// names are rewritten on A/AAAA and get NODATA on SVCB/HTTPS.</summary>
    public static ShieldAction Decide(string name, ushort qtype, ushort qclass, Tier? tier, bool shieldOn)
    {
        // With the shield off nothing is decided, so even check names and relay names are
        // forwarded.
        if (!shieldOn) return ShieldAction.PassAction;
        // Only class IN A/AAAA can carry a sinkhole address; any other type or class on a blocked
        // name falls to NODATA.
        bool addressQuery = qclass == ClassIN && (qtype == TypeA || qtype == TypeAAAA);
        // Check names come before the tier test, so a check name answers the same whatever tier it
        // is given.
        if (IsCheckName(name))
            return addressQuery ? ShieldAction.SinkholeAction : ShieldAction.NoDataAction;
        // Test-tier names pass ahead of the relay and block rules, so a Test tier on a relay name
        // lets it through here.
        if (tier == Tier.Test) return ShieldAction.PassAction;
        if (RelayNames.Contains(name)) return ShieldAction.NoDataAction;
        // A null tier, or RelaySignal, is neither blocked nor passed here and falls through to
        // Safe Search.
        if (tier == Tier.Roastable || tier == Tier.Corroborating)
            return addressQuery ? ShieldAction.SinkholeAction : ShieldAction.NoDataAction;
        if (qclass == ClassIN)
        {
            var target = SafeSearch.Target(name);
            if (target != null)
            {
                if (qtype == TypeA || qtype == TypeAAAA) return new ShieldAction.SafeSearch(target);
                // SVCB/HTTPS on a search site get NODATA; a passed answer would point the client
                // at the engine's own endpoints.
                if (qtype == TypeSVCB || qtype == TypeHTTPS) return ShieldAction.NoDataAction; // the rewrite covers A/AAAA only
            }
        }
        return ShieldAction.PassAction;
    }
}

/// <summary>The answer bodies the shield serves, in core (destination-format) terms.</summary>
public static class ShieldReplies
{
    /// <summary>Sinkhole answer for an A/AAAA query: the unspecified address (0.0.0.0 or ::).</summary>
    public static byte[]? Sinkhole(System.ReadOnlySpan<byte> query, DnsQuestion q, bool overTcp)
    {
        var octets = q.QType == ShieldPolicy.TypeAAAA ? new byte[16] : new byte[4];
        return DnsReplyBuilder.Reply(query, DnsReplyBuilder.RcodeNoError, new[] { new DnsRecord(q.Name, q.QType, ShieldPolicy.Ttl, octets) }, null, overTcp);
    }

    /// <summary>NODATA: NOERROR + empty answer + an SOA in authority (RFC 2308 s5).</summary>
    public static byte[]? NoData(System.ReadOnlySpan<byte> query, DnsQuestion q, bool overTcp)
    {
        // Null when the fixed SOA names cannot be encoded; the caller then has no reply to send.
        var soa = Soa(q.Name);
        return soa is null ? null : DnsReplyBuilder.Reply(query, DnsReplyBuilder.RcodeNoError, System.Array.Empty<DnsRecord>(), new[] { soa }, overTcp);
    }

    /// <summary>NXDOMAIN with an SOA in authority.</summary>
    public static byte[]? NameError(System.ReadOnlySpan<byte> query, DnsQuestion q, bool overTcp)
    {
        var soa = Soa(q.Name);
        // The NODATA reply above differs only in its NOERROR code, with the same empty answer and SOA.
        return soa is null ? null : DnsReplyBuilder.Reply(query, DnsReplyBuilder.RcodeNameError, System.Array.Empty<DnsRecord>(), new[] { soa }, overTcp);
    }

    /// <summary>Safe Search answer: a 60s CNAME to the engine target, followed by the supplied
    /// records. Null when the target can't be encoded.</summary>
    public static byte[]? SafeSearch(System.ReadOnlySpan<byte> query, DnsQuestion q,
                                     string target, IReadOnlyList<DnsRecord> records, bool overTcp)
    {
        var cname = DnsReplyBuilder.Encode(target);
        if (cname is null) return null;
        // Type 5 is CNAME; its 60s TTL is separate from the 10s shield TTL.
        var answers = new List<DnsRecord> { new DnsRecord(q.Name, 5, 60, cname) };
        // The records follow the CNAME, so a resolver reads the alias first and then the target's
        // addresses.
        answers.AddRange(records);
        return DnsReplyBuilder.Reply(query, DnsReplyBuilder.RcodeNoError, answers, null, overTcp);
    }

    /// <summary>SOA record for <paramref name="owner"/> in the synthetic busted.invalid zone, with the
    /// shield TTL as its negative TTL.</summary>
    internal static DnsRecord? Soa(string owner)
    {
        var mname = DnsReplyBuilder.Encode("ns.busted.invalid");
        var rname = DnsReplyBuilder.Encode("hostmaster.busted.invalid");
        if (mname is null || rname is null) return null;
        var rdata = new List<byte>(mname);
        rdata.AddRange(rname);
        // SOA fields in order: serial, refresh, retry, expire, then minimum, which is the
        // negative-cache TTL (10s here).
        foreach (uint v in new uint[] { 1, 3600, 600, 86400, ShieldPolicy.Ttl })
            BigEndian.Add32(rdata, v);
        // Type 6 is SOA.
        return new DnsRecord(owner, 6, ShieldPolicy.Ttl, rdata.ToArray());
    }
}
