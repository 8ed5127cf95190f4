using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Busted.Service;

/// Hosts the Reporter in the Busted service process, wiring the engine's
/// ShieldOn/Visit/BlockedTry callbacks into the Reporter's shield and visit/blocked
/// recorders.
public sealed class ReporterService : BackgroundService
{
    private Reporter reporter;
    private EngineHost engine;
    private SessionGate session;
    private ServiceEvents events;
    private NetworkGuard guard;
    private BrowserLock browsers;
    private RunMode mode;
    private ILogger<ReporterService> log;

    public ReporterService(Reporter reporter, EngineHost engine, SessionGate session,
                           ServiceEvents events, NetworkGuard guard, BrowserLock browsers,
                           RunMode mode, ILogger<ReporterService> log)
    {
        this.reporter = reporter;
        this.engine = engine;
        this.session = session;
        this.events = events;
        this.guard = guard;
        this.browsers = browsers;
        this.mode = mode;
        this.log = log;
    }

    protected override Task ExecuteAsync(CancellationToken stop)
    {
        engine.ShieldOn = () => reporter.ShieldOn;
        engine.Visit += reporter.RecordVisit;
        engine.BlockedTry += reporter.RecordBlocked;
        // In test mode the reporter always counts as protecting; otherwise it follows whether the
        // network guard is applied.
        reporter.Protecting = mode.Test ? () => true : () => guard.Applied;
        if (!mode.Test) reporter.Browsers = browsers;

        // These subscriptions are added on every ExecuteAsync run, so starting it twice would
        // double them.
        events.Sleeping += () =>
        {
            session.Asleep = true;
            reporter.WillSleep();
        };
        events.Woke += () =>
        {
            session.Asleep = false;
            reporter.DidWake();
        };
        events.SessionChanged += session.Invalidate;
        log.LogInformation("Reporter started ({State})",
            reporter.Linked ? "linked" : "not linked");
        return reporter.Run(stop);
    }

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        // Reporter.Run has ended before Stopping is called.
        await base.StopAsync(cancellationToken);
        try
        {
            // PcShuttingDown set in OnShutdown under the WindowsServiceLifetime.
            await reporter.Stopping(events.PcShuttingDown);
        }
        catch (Exception e)
        {
            // Errors are logged so that a failing reporter does not stop the host from shutting
            // down.
            log.LogError("Reporter while stopping: {Error}", e.Message);
        }
    }
}
