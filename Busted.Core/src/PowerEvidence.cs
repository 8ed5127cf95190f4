namespace Busted.Core;

/// <summary>An interval in seconds, on the state file's clock.</summary>
public sealed record Interval(double Start, double End);

/// <summary>One power-state log, flattened: what the host can tell about how the machine was off.</summary>
public sealed record PowerEvidence(
    IReadOnlyList<Interval> Sleeps,
    IReadOnlyList<double> Boots,
    IReadOnlyList<double> Shutdowns,
    IReadOnlyList<Interval>? Activity = null);

/// <summary>What the machine was doing for a stretch.</summary>
public enum StretchKind
{
    Protected,
    UnprotectedIdle,
    UnprotectedInUse,
    Asleep,
    PoweredOff,
    Starting,
    Updating,
    UnexplainedAwake,
    AwakeIdle,
    AwaitingBoot,
    Mixed,
}

/// <summary>Stable wire names for stretch kinds, shared across bindings.</summary>
public static class StretchKinds
{
    /// <summary>
    /// These strings are the wire format, so renaming one breaks every binding that reads them, and
    /// an unlisted value maps to unknown rather than throwing.
    /// </summary>
    public static string Name(this StretchKind k) => k switch
    {
        StretchKind.Protected => "protected",
        StretchKind.UnprotectedIdle => "unprotected_idle",
        StretchKind.UnprotectedInUse => "unprotected_in_use",
        StretchKind.Asleep => "asleep",
        StretchKind.PoweredOff => "powered_off",
        StretchKind.Starting => "starting",
        StretchKind.Updating => "updating",
        StretchKind.UnexplainedAwake => "unexplained_awake",
        StretchKind.AwakeIdle => "awake_idle",
        StretchKind.AwaitingBoot => "awaiting_boot",
        StretchKind.Mixed => "mixed",
        _ => "unknown",
    };
}

/// <summary>A contiguous stretch of one kind, on the state file's clock.</summary>
public sealed record Stretch(double Start, double End, StretchKind Kind)
{
    /// <summary>
    /// Seconds is negative if End precedes Start, because nothing here orders the two bounds.
    /// </summary>
    public double Seconds => this.End - this.Start;
}
