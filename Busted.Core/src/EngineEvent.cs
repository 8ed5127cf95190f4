namespace Busted.Core;

/// <summary>
/// What the engine reports; each nested record is one kind of event, and Visit and BlockedTry carry
/// a time value along with the domain.
/// </summary>
public abstract record EngineEvent
{
    /// <summary>A visit to a domain at a given time.</summary>
    public sealed record Visit(string Domain, double At) : EngineEvent;
    /// <summary>A blocked attempt on a domain at a given time.</summary>
    public sealed record BlockedTry(string Domain, double At) : EngineEvent;
    /// <summary>A query that was ignored.</summary>
    public sealed record IgnoredAway(string Domain) : EngineEvent;

    /// <summary>A test probe was seen.</summary>
    public sealed record TestSeen(string Name) : EngineEvent;
    /// <summary>A shield-check probe was seen.</summary>
    public sealed record ShieldCheckSeen(string Name) : EngineEvent;
    /// <summary>A relay request was seen.</summary>
    public sealed record RelaySeen : EngineEvent;
}
