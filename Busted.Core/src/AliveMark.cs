namespace Busted.Core;

/// <summary>A heartbeat: one maintenance tick, in boot-relative time.</summary>
public sealed record AliveMark(double At, string Boot, bool Protecting, bool InUse, MarkNote Note = MarkNote.None);
