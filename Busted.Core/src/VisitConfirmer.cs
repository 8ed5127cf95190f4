using System.Collections.Generic;
using System.Linq;

namespace Busted.Core;

/// <summary>Visit confirmation: a site lookup starts a visit candidate, which is confirmed by a
/// follow-up content-server lookup between 20 seconds and 10 minutes after it. When the vantage
/// cannot observe such a follow-up, the site lookup itself decides. Ad-network traffic is never
/// site identity.</summary>
public sealed class VisitConfirmer
{
    /// <summary>Ad-network domains: never counted as site identity.</summary>
    public static readonly HashSet<string> AdNetworks = new()
    {
        "exoclick.com", "exosrv.com", "realsrv.com", "tsyndicate.com", "juicyads.com",
        "trafficjunky.com", "trafficjunky.net", "trafficstars.com", "adxxx.com",
        "ero-advertising.com", "plugrush.com", "adspyglass.com",
    };

    /// <summary>One site-iteration start candidate.</summary>
    public sealed record Visit(string Domain, double At);

    /// <summary>
    /// Default false: every site lookup confirms at once unless the vantage can see follow-ups.
    /// </summary>
    public VisitConfirmer(bool waitForFollowUp = false)
    {
        WaitForFollowUp = waitForFollowUp;
    }

    /// <summary>
    /// Seconds. A pending site confirms only once a lookup arrives at least this long after it.
    /// </summary>
    public double FollowUpAfter { get; set; } = 20;
    /// <summary>
    /// Seconds. A pending site older than this is dropped by Expire without confirming.
    /// </summary>
    public double FollowUpWindow { get; set; } = 600;
    /// <summary>
    /// Seconds. A confirmed site stays active this long after its last lookup.
    /// </summary>
    public double SessionWindow { get; set; } = 1800;

    /// <summary>Whether the selected vantage can observe the follow-up the confirm rule needs.
    /// When set, its per-site content-server lookups arrive as <see cref="ContentServerLookup"/>.</summary>
    public bool WaitForFollowUp { get; set; }

    private Dictionary<string, double> _pending = new();
    private Dictionary<string, double> _confirmedUntil = new();

    /// <summary>True when the host (or a parent) is an ad-network domain.</summary>
    public static bool IsAdNetwork(string domain)
    {
        // Lowercased and one trailing dot removed here, unlike the ordinal, case-sensitive checks
        // in BypassGuards.
        var d = domain.ToLowerInvariant();
        if (d.EndsWith('.')) d = d[..^1];
        while (true)
        {
            if (AdNetworks.Contains(d)) return true;
            int dot = d.IndexOf('.');
            if (dot < 0) return false;
            d = d[(dot + 1)..];
        }
    }

    /// <summary>A site-identity lookup at <paramref name="now"/> (seconds on a monotonic clock).
    /// Start candidates confirm immediately when there is no follow-up to wait for, otherwise when
    /// a later lookup finds them past the follow-up delay; a still-active confirmed site continues
    /// its visit for another session window (30 minutes).</summary>
    public List<Visit> SiteLookup(string domain, double now)
    {
        if (IsAdNetwork(domain)) return new List<Visit>();
        Expire(now);
        // A lookup inside the session window extends it and reports a continuing visit at now.
        if (_confirmedUntil.TryGetValue(domain, out double until) && now <= until)
        {
            _confirmedUntil[domain] = now + SessionWindow;
            return new List<Visit> { new Visit(domain, now) };
        }
        if (!WaitForFollowUp)
            return new List<Visit> { Confirm(domain, now, now) };
        // Earlier pending sites are checked before this lookup adds its own entry, so it never
        // confirms itself.
        var confirmed = FollowUp(now, preferred: domain);
        // Only the first lookup sets the pending time; repeats keep the original start.
        if (!_pending.ContainsKey(domain) && !_confirmedUntil.ContainsKey(domain))
            _pending[domain] = now;
        return confirmed;
    }

    /// <summary>A content-server lookup. With no vantage follow-up capability there is no visit to
    /// continue here (site lookups confirmed directly); with it, arrivals confirm earlier waiters.</summary>
    public List<Visit> ContentServerLookup(string domain, double now)
    {
        if (domain != null && IsAdNetwork(domain)) return new List<Visit>();
        if (!WaitForFollowUp) return new List<Visit>();
        Expire(now);
        return FollowUp(now, null);
    }

    /// <summary>Remove pending/confirmed state older than its window/expiry at <paramref name="now"/>.</summary>
    public void Expire(double now)
    {
        // Pending entries exactly FollowUpWindow old are kept (<=).
        _pending = _pending.Where(p => now - p.Value <= FollowUpWindow).ToDictionary(p => p.Key, p => p.Value);
        // Confirmed entries whose end equals now are kept, matching the now <= until test in
        // SiteLookup.
        _confirmedUntil = _confirmedUntil.Where(c => c.Value >= now).ToDictionary(c => c.Key, c => c.Value);
    }

    private List<Visit> FollowUp(double now, string? preferred)
    {
        // With the defaults, a site pending at 100 is eligible from 120 until it expires after
        // 700.
        var waiting = _pending.Where(p => now - p.Value >= FollowUpAfter).ToDictionary(p => p.Key, p => p.Value);
        KeyValuePair<string, double>? confirmed = null;
        if (preferred != null && waiting.TryGetValue(preferred, out double pendingAt))
            confirmed = new KeyValuePair<string, double>(preferred, pendingAt);
        else
        {
            // Without the preferred site, the newest eligible site wins; on equal times the
            // ordinally smaller name.
            foreach (var kv in waiting)
            {
                if (confirmed == null || kv.Value > confirmed.Value.Value
                    || (kv.Value == confirmed.Value.Value && string.CompareOrdinal(kv.Key, confirmed.Value.Key) < 0))
                    confirmed = kv;
            }
        }
        if (confirmed == null) return new List<Visit>();
        var c = confirmed.Value;
        // Other eligible sites that started no later than the winner are dropped, so one follow-up
        // confirms one visit.
        foreach (var kv in waiting)
        {
            if (kv.Key != c.Key && kv.Value <= c.Value) _pending.Remove(kv.Key);
        }
        // The visit is dated from the first site lookup, while the session window runs from now.
        return new List<Visit> { Confirm(c.Key, c.Value, now) };
    }

    private Visit Confirm(string domain, double first, double now)
    {
        _pending.Remove(domain);
        _confirmedUntil[domain] = now + SessionWindow;
        return new Visit(domain, first);
    }
}

/// <summary>Per-domain shield-attempt duplicate control -- at most one projectable
/// attempt per domain in any 30-minute rolling window.</summary>
public sealed class ShieldAttemptLimiter
{
    /// <summary>One projectable shield attempt per domain per this many seconds (30 minutes).</summary>
    public double Window { get; set; } = 1800;

    private Dictionary<string, double> _lastSeen = new();

    /// <summary>True when a projectable attempt for <paramref name="domain"/> should be emitted at
    /// <paramref name="now"/>; false when one was seen inside the window (duplicate control).
    /// Ad-network domains are never projectable.</summary>
    public bool ShouldReport(string domain, double now)
    {
        if (VisitConfirmer.IsAdNetwork(domain)) return false;
        // The time is updated even on a suppressed report, so repeats every 20 minutes keep one
        // domain quiet indefinitely.
        bool emit = !_lastSeen.TryGetValue(domain, out double last) || now - last >= Window;
        _lastSeen[domain] = now;
        return emit;
    }

    /// <summary>Remove entries older than the window at <paramref name="now"/>.</summary>
    public void Expire(double now) => _lastSeen = _lastSeen.Where(l => now - l.Value < Window)
        .ToDictionary(l => l.Key, l => l.Value);
}
