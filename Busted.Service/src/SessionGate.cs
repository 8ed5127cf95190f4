using System.Runtime.InteropServices;
using System.Security.Principal;

namespace Busted.Service;

/// <summary>Whether a lookup counts as a visit: the PC is linked, not asleep, and its owner is the
/// user at the console, or whoever uses it when backend.json's countAlways is set.</summary>
public sealed partial class SessionGate(Reporter reporter, BackendConfig config)
{
    private readonly Lock _lock = new();
    private string? _console;
    private bool _known;

    public bool Asleep { get; set; }

    public bool CountsVisits()
    {
        if (!reporter.Linked || Asleep) return false;
        if (config.CountAlways) return true;
        lock (_lock)
        {
            // The console's user is asked once and kept until a session change.
            if (!_known) { _console = ConsoleUserSid(); _known = true; }
            return _console is not null && _console == reporter.OwnerSid;
        }
    }

    /// <summary>A session changed: ask the console again.</summary>
    public void Invalidate()
    {
        lock (_lock) _known = false;
    }

    /// <summary>The SID of the user at the console; null where no Windows session can be asked.</summary>
    internal static string? ConsoleUserSid()
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            if (!WTSQueryUserToken(WTSGetActiveConsoleSessionId(), out var token)) return null;
            try
            {
                using var user = new WindowsIdentity(token);
                return user.User?.Value;
            }
            finally { CloseHandle(token); }
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException or ArgumentException) { return null; }
    }

    [LibraryImport("kernel32.dll")]
    private static partial uint WTSGetActiveConsoleSessionId();

    [LibraryImport("wtsapi32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool WTSQueryUserToken(uint session, out nint token);

    [LibraryImport("kernel32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool CloseHandle(nint handle);
}
