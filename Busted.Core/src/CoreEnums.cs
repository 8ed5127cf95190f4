namespace Busted.Core;

/// <summary>How strongly a domain is classified.</summary>
public enum Tier : byte
{
    /// <summary>
    /// Roastable and Corroborating are sinkholed by ShieldPolicy.Decide.
    /// </summary>
    Roastable,
    Corroborating,
    /// <summary>
    /// Test names always pass while the shield is on.
    /// </summary>
    Test,
    /// <summary>
    /// RelaySignal gets no tier-specific action in the decision table.
    /// </summary>
    RelaySignal,
}

/// <summary>Why a mark was annotated.</summary>
public enum MarkNote
{
    None,
    Asleep,
    ShuttingDown,
    Updating,
    Off,
}
