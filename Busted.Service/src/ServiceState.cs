using Busted.Core;

namespace Busted.Service;

/// <summary>A visit or a blocked try waiting to be sent; Kind is "visit" or "blocked".</summary>
public sealed record PendingHit(string Kind, string Domain, double At);

/// <summary>An event waiting to be sent through computer_event; Until and Kind are set for a gap.</summary>
public sealed record PendingEvent(string Event, double At, double? Until = null, string? Kind = null);

/// <summary>What linking gave this PC: its id and secret on the backend, and who linked it.</summary>
public sealed record DeviceCredential(string DeviceId, string Secret, string? OwnerSid, string? OwnerName);

/// <summary>The reporter's own choices and progress, kept across restarts.</summary>
public sealed class ReporterState
{
    public bool ShieldOn { get; set; }
    public bool BrowserLockOff { get; set; }
    public bool UnlinkedByServer { get; set; }
    /// <summary>Unix seconds up to which unprotected gaps were reported.</summary>
    public double GapsReportedTo { get; set; }
}

/// <summary>One line of the diary: an AliveMark on disk.</summary>
public sealed record DiaryLine(double At, string Boot, bool Protecting, bool InUse, MarkNote Note);

/// <summary>A link code being shown until the phone enters it or it runs out.</summary>
public sealed record LinkingStatus(string Code, bool Expired);

/// <summary>What the window reads.</summary>
public sealed record ServiceStatus(
    bool Linked,
    string? OwnerName,
    bool Protecting,
    bool ShieldOn,
    bool BrowserLock,
    bool BrowserLockOff,
    bool LastCheckinFailed,
    LinkingStatus? Linking,
    string? LinkError,
    bool UnlinkedByServer,
    string? DeviceId,
    bool AgentKeyWaiting,
    int ListCount,
    string Backend);
