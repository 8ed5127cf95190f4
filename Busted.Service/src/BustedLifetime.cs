using System.ServiceProcess;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Busted.Service;

/// Feeds session/power notifications to ServiceEvents; OnShutdown marks a PC
/// shutdown so the reporter can tell it apart from an ordinary service stop.
public sealed class BustedLifetime : WindowsServiceLifetime
{
    private readonly ServiceEvents _events;

    public BustedLifetime(
        IHostEnvironment environment,
        IHostApplicationLifetime lifetime,
        ILoggerFactory loggers,
        IOptions<HostOptions> options,
        IOptions<WindowsServiceLifetimeOptions> serviceOptions,
        ServiceEvents events)
        : base(environment, lifetime, loggers, options, serviceOptions)
    {
        _events = events;
        // Without these flags the service control manager does not deliver power, session or
        // shutdown notifications.
        CanHandlePowerEvent = true;
        CanHandleSessionChangeEvent = true;
        CanShutdown = true;
    }

    protected override bool OnPowerEvent(PowerBroadcastStatus status)
    {
        switch (status)
        {
            case PowerBroadcastStatus.Suspend:
                _events.RaiseSleeping();
                break;
            case PowerBroadcastStatus.ResumeSuspend:
            // Both resume kinds raise Woke, so a single wake can raise it twice.
            case PowerBroadcastStatus.ResumeAutomatic:
                _events.RaiseWoke();
                break;
        }
        return base.OnPowerEvent(status);
    }

    protected override void OnSessionChange(SessionChangeDescription change)
    {
        // Every session change kind is reported, not only log-off.
        _events.RaiseSessionChanged();
        base.OnSessionChange(change);
    }

    protected override void OnShutdown()
    {
        // Set before the base handler begins stopping the host, so ReporterService.StopAsync sees
        // the flag.
        _events.PcShuttingDown = true;
        base.OnShutdown();
    }
}
