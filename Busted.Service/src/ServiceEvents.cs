namespace Busted.Service;

/// Host-lifetime plumbing the reporter listens to but must not depend on.
public sealed class ServiceEvents
{
    public event Action? Sleeping;
    public event Action? Woke;

    /// Log off / switch user away.
    public event Action? SessionChanged;

    /// <summary>
    /// Volatile because the service control handler writes it and the stop path reads it on another
    /// thread.
    /// </summary>
    public volatile bool PcShuttingDown;

    /// <summary>
    /// These handlers run on the service control thread, so subscribers must return quickly.
    /// </summary>
    internal void RaiseSleeping() => Sleeping?.Invoke();
    internal void RaiseWoke() => Woke?.Invoke();
    internal void RaiseSessionChanged() => SessionChanged?.Invoke();
}
