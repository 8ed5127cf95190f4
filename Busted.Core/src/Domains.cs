namespace Busted.Core;

/// <summary>
/// Stable lower-case labels for tiers, independent of the enum member names.
/// </summary>
public static class TierNames
{
    /// <summary>
    /// Tier values without a case, such as integers cast to Tier, are named "unknown".
    /// </summary>
    public static string Name(this Tier tier) => tier switch
    {
        Tier.Roastable => "roastable",
        Tier.Corroborating => "corroborating",
        Tier.Test => "test",
        Tier.RelaySignal => "relaySignal",
        _ => "unknown",
    };
}

public sealed record DomainMatch(string Domain, Tier Tier);
