namespace Busted.Service;

/// <summary>
/// Test mode replaces the guard check and leaves browsers unset.
/// </summary>
public sealed record RunMode(bool Test);
