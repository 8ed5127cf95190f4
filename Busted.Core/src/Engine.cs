namespace Busted.Core;

/// <summary>Everything a query handler concluded about one query.</summary>
public sealed record EngineResult(
    EngineDecision Decision,
    IReadOnlyList<EngineEvent> Events,
    DomainMatch? Match,
    bool Unanswerable);

/// <summary>The DNS engine: query handling and domain classification.</summary>
public sealed class DnsEngine
{
    public DnsEngine(DomainList list)
    {
        List = list;
        VisitConfirmer = new VisitConfirmer(false);
        AttemptLimiter = new ShieldAttemptLimiter();
    }

    public DomainList List { get; }

    public VisitConfirmer VisitConfirmer { get; }

    public ShieldAttemptLimiter AttemptLimiter { get; }

    public EngineResult Handle(ReadOnlySpan<byte> query, bool overTcp, EngineContext context, double now)
    {
        DnsQuestion? question = DnsQuestion.Parse(query);
        // Unparseable packets and responses are forwarded untouched, with no events and no match.
        if (question is null || question.IsResponse)
        {
            return new EngineResult(new EngineDecision.Forward(), Array.Empty<EngineEvent>(), null, false);
        }

        DomainMatch? match = this.List?.Match(question.Name);
        var shieldAction = ShieldPolicy.Decide(question.Name, question.QType, question.QClass, match?.Tier, context.ShieldOn);
        // Bypass guards are consulted only when the shield lets the name pass and guards are
        // enabled, so a shield decision always takes precedence over a guard decision.
        var guardAction = shieldAction is ShieldAction.Pass && context.Guards
            ? BypassGuards.Decide(question.Name, question.QType, question.QClass)
            : GuardAction.Pass;
        var blocks = shieldAction is not ShieldAction.Pass || guardAction != GuardAction.Pass;
        var canAnswer = blocks && DnsReplyBuilder.CanAnswer(query);
        // Safe search never counts as answered here, so a safe-searched query is still inspected
        // as an unblocked lookup and can record visits.
        var shieldAnswers = canAnswer && shieldAction is ShieldAction.Sinkhole or ShieldAction.NoData;

        var events = this.Inspect(question, match, shieldAnswers, context, now);

        // A check name sinkholed by the shield is reported in addition to any tier events, and
        // only when a reply can actually be built.
        if (canAnswer && shieldAction is ShieldAction.Sinkhole && ShieldPolicy.IsCheckName(question.Name))
        {
            events.Add(new EngineEvent.ShieldCheckSeen(question.Name));
        }

        EngineDecision decision = new EngineDecision.Forward();
        if (canAnswer)
        {
            byte[]? reply = shieldAction switch
            {
                ShieldAction.Sinkhole => ShieldReplies.Sinkhole(query, question, overTcp),
                ShieldAction.NoData => ShieldReplies.NoData(query, question, overTcp),
                ShieldAction.SafeSearch => null, // resolved downstream, with answers
                _ => guardAction switch
                {
                    GuardAction.NoData => ShieldReplies.NoData(query, question, overTcp),
                    GuardAction.NameError => ShieldReplies.NameError(query, question, overTcp),
                    _ => null,
                },
            };
            if (reply is not null)
            {
                decision = new EngineDecision.Answer(reply);
            }
            else if (shieldAction is ShieldAction.SafeSearch safeSearch)
            {
                decision = new EngineDecision.SafeSearch(safeSearch.Target);
            }
        }

        // Unanswerable is set only when something should be blocked but the query cannot be
        // answered locally, so the caller knows it got a Forward it should not pass on.
        return new EngineResult(decision, events, match, blocks && !canAnswer);
    }

    /// <summary>The reply for a safe-searched query, given the answers upstream returned.</summary>
    public static byte[]? SafeSearchReply(ReadOnlySpan<byte> query, string target, IReadOnlyList<DnsRecord> records, bool overTcp)
    {
        DnsQuestion? question = DnsQuestion.Parse(query);
        return question is null
            ? null
            : ShieldReplies.SafeSearch(query, question, target, records, overTcp);
    }

    /// <summary>
    /// The blocked argument means the shield itself answered, not that any block applied, so guard
    /// blocks still count as visits.
    /// </summary>
    private List<EngineEvent> Inspect(DnsQuestion question, DomainMatch? match, bool blocked, EngineContext context, double now)
    {
        var events = new List<EngineEvent>();
        if (match is null)
        {
            return events;
        }

        switch (match.Tier)
        {
            case Tier.Roastable:
            case Tier.Corroborating:
                // When visits are not counted, the match is recorded as ignored whether or not it
                // was blocked.
                if (!context.CountsVisits)
                {
                    events.Add(new EngineEvent.IgnoredAway(match.Domain));
                }
                else if (blocked)
                {
                    if (match.Tier == Tier.Roastable && this.AttemptLimiter.ShouldReport(match.Domain, now))
                    {
                        events.Add(new EngineEvent.BlockedTry(match.Domain, now));
                    }
                }
                else
                {
                    // Roastable and corroborating lookups go to different confirmer paths, and
                    // either may return zero or several visits for one lookup.
                    List<VisitConfirmer.Visit> visits = match.Tier == Tier.Roastable
                        ? this.VisitConfirmer.SiteLookup(match.Domain, now)
                        : this.VisitConfirmer.ContentServerLookup(match.Domain, now);
                    events.AddRange(visits.Select(v => new EngineEvent.Visit(v.Domain, v.At)));
                }

                break;
            case Tier.Test:
                // A test event carries the normalized name, and a name that fails to normalize
                // produces no event.
                string? normalized = DomainName.Normalize(question.Name);
                if (normalized is not null)
                {
                    events.Add(new EngineEvent.TestSeen(normalized));
                }

                break;
            case Tier.RelaySignal:
                events.Add(new EngineEvent.RelaySeen());
                break;
        }

        return events;
    }
}
