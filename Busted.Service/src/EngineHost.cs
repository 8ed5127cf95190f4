using Busted.Core;
using Microsoft.Extensions.Logging;

namespace Busted.Service;

/// <summary>
/// Hosts the DNS engine inside the service, with the domain list embedded in the
/// executable. Raises events for visits and blocked tries.
/// </summary>
public sealed class EngineHost : IEngineHost
{
    private readonly DnsEngine _engine;
    private readonly ILogger<EngineHost> _log;
    private readonly Lock _lock = new();

    /// <summary>Is the shield currently armed?</summary>
    public Func<bool> ShieldOn { get; set; } = () => false;

    public EngineHost(SessionGate session, ILogger<EngineHost> log)
    {
        _log = log;
        CountsVisits = session.CountsVisits;

        // The list is embedded in the exe.
        DomainList? list = null;
        try
        {
            using var stream = typeof(EngineHost).Assembly.GetManifestResourceStream("pot.list")
                               ?? throw new IOException("not in the exe");
            using var memory = new MemoryStream();
            stream.CopyTo(memory);
            list = new DomainList(memory.ToArray());
        }
        catch (Exception e) when (e is IOException or DomainListException)
        {
            log.LogError("No list: {Error}", e.Message);
        }

        // With no usable list the engine still runs on null, and ListCount reports 0.
        _engine = new DnsEngine(list);
        ListCount = list?.Count ?? 0;
    }

    public int ListCount { get; }
    public Func<bool> CountsVisits { get; }

    public event Action<string, double>? Visit;
    public event Action<string, double>? BlockedTry;

    /// <summary>Runs on the DNS thread. The events fire after the lock is
    /// released.</summary>
    public EngineResult Decide(byte[] query, bool overTcp)
    {
        EngineResult outcome;
        lock (_lock)
        {
            // The shield and visit-count flags are read under the lock so that each decision uses
            // one consistent snapshot.
            var context = new EngineContext(ShieldOn(), CountsVisits(), true);
            // Time is passed as fractional Unix seconds, e.g. 1700000000123 ms becomes
            // 1700000000.123.
            outcome = _engine.Handle(query, overTcp, context, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0);
        }
        // Handlers run outside the lock, so a slow or re-entrant subscriber can't block other
        // lookups.
        foreach (var e in outcome.Events)
        {
            switch (e)
            {
                case EngineEvent.Visit v:
                    // Only the tier is logged, never the domain itself.
                    _log.LogInformation("visit (tier {Tier})", outcome.Match is null ? null : TierNames.Name(outcome.Match.Tier));
                    Visit?.Invoke(v.Domain, v.At);
                    break;
                case EngineEvent.BlockedTry b:
                    _log.LogInformation("blocked try");
                    BlockedTry?.Invoke(b.Domain, b.At);
                    break;
                case EngineEvent.TestSeen t:
                    _log.LogInformation("self-test seen {Name}", t.Name);
                    break;
            }
        }
        return outcome;
    }
}
