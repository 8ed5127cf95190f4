namespace Busted.Service;

// Snapshot of one original policy value, as it was before the lock engaged.
public sealed record SavedValue(string Key, string Name, bool Existed, string Kind, string? Data);

// The saved original policy values together with the registry keys that had to be created.
public sealed record BrowserLockSaved(List<SavedValue> Values, List<string> CreatedKeys);
