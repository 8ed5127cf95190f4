namespace Busted.Core;

/// <summary>What the shield owes one query: pass, sinkhole, NODATA or a Safe Search rewrite.</summary>
public abstract record ShieldAction
{
    /// <summary>Forward the query normally.</summary>
    public static readonly ShieldAction PassAction = new Pass();
    /// <summary>A/AAAA on a blocked or check name: answer with the sinkhole address.</summary>
    public static readonly ShieldAction SinkholeAction = new Sinkhole();
    /// <summary>NOERROR + empty answer + SOA: blocked names' other query types, SVCB/HTTPS, relay names.</summary>
    public static readonly ShieldAction NoDataAction = new NoData();

    /// <summary>Forward the query.</summary>
    public sealed record Pass : ShieldAction;

    /// <summary>Answer with the unspecified address (0.0.0.0 / ::).</summary>
    public sealed record Sinkhole : ShieldAction;

    /// <summary>NOERROR with empty answer and an SOA.</summary>
    public sealed record NoData : ShieldAction;

    /// <summary>Answer with a CNAME to the engine's Target plus the target's records (Safe Search rewrite).</summary>
    public sealed record SafeSearch(string Target) : ShieldAction;
}
