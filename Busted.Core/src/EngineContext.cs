namespace Busted.Core;

/// <summary>Pure policy flags.</summary>
public sealed record EngineContext(bool ShieldOn, bool CountsVisits, bool Guards);
