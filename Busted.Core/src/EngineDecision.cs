namespace Busted.Core;

/// <summary>
/// What the engine tells the caller to do with a query: forward it, send a ready-made reply, or
/// rewrite it to a Safe Search target.
/// </summary>
public abstract record EngineDecision
{
    /// <summary>Forward the query.</summary>
    public sealed record Forward : EngineDecision;
    /// <summary>Send this raw DNS reply datagram.</summary>
    public sealed record Answer(byte[] Reply) : EngineDecision;
    /// <summary>Safe Search rewrite to this target.</summary>
    public sealed record SafeSearch(string Target) : EngineDecision;
}
