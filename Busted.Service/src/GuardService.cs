using System.Net.NetworkInformation;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Busted.Service;

/// <summary>
/// Watches the network and keeps this PC's lookups pointed at Busted as
/// networks change, and puts them back when the service stops.
/// </summary>
public sealed class GuardService(
    NetworkGuard guard,
    WfpGuard block,
    Resolver resolver,
    ResolverOptions options,
    ILogger<GuardService> log) : BackgroundService
{
    // The timer's and the network change's Apply run one at a time, and none after stopping.
    private readonly Lock _lock = new();
    private bool _stopped;

    protected override async Task ExecuteAsync(CancellationToken stop)
    {
        // Wait for the local resolver before repointing the PC, so lookups aren't sent to a
        // listener that isn't there yet.
        await resolver.Ready.WaitAsync(stop);

        // Forward to the network's own servers from now on.
        options.UpstreamProvider = guard.Upstreams;

        Apply("start");

        NetworkChange.NetworkAddressChanged += OnNetworkChanged;
        using var timer = new PeriodicTimer(TimeSpan.FromMinutes(1));
        try
        {
            var minutes = 0;
            while (await timer.WaitForNextTickAsync(stop))
            {
                Apply();
                // Every ten minutes: trim the working set (see Installer).
                if (minutes++ % 10 == 1) Installer.TrimMemory();
            }
        }
        catch (OperationCanceledException) { /* shutdown */ }
        finally
        {
            NetworkChange.NetworkAddressChanged -= OnNetworkChanged;
        }
    }

    private void OnNetworkChanged(object? sender, EventArgs e) => Apply("network change");

    private void Apply(string? why = null)
    {
        using Lock.Scope _ = _lock.EnterScope();
        if (_stopped) return;
        try
        {
            guard.Apply();
            // The block follows guard.Applied, so the filter is never on while lookups aren't
            // redirected.
            if (guard.Applied) block.Enable(); else block.Disable();
            if (why is not null)
                log.LogInformation("Lookups go to Busted ({Why}); forwarding to {Servers}",
                                   why, string.Join(", ", guard.Upstreams()));
        }
        catch (Exception e)
        {
            log.LogError("Couldn't point the PC at Busted: {Error}", e.Message);
            // On any failure the block is dropped, so a half-applied state can't cut off name
            // resolution.
            block.Disable();
        }
    }

    /// <summary>Service stop: put the machine back. The block is removed first so
    /// the restore itself isn't filtered.</summary>
    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        // A tick or network change from now on finds the service stopped, so it can't point the
        // PC back at Busted after the restore.
        using (_lock.EnterScope()) _stopped = true;
        // Disabled before Restore so the restored settings' traffic isn't blocked; a failed
        // restore is logged and stopping continues.
        block.Disable();
        try { guard.Restore(); log.LogInformation("Lookups are back to the PC's own settings"); }
        catch (Exception e) { log.LogError("Restore failed: {Error}", e.Message); }
        await base.StopAsync(cancellationToken);
    }
}
