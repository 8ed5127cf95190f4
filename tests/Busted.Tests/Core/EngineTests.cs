using Busted.Core;

namespace Busted.Tests.Core;

public class EngineTests
{
    /// <summary>
    /// One entry of each tier: a site, a content server, a test probe and a relay signal.
    /// </summary>
    static DnsEngine Engine() => new(new DomainList(Potl.Write(
        ("site.example", Tier.Roastable), ("media.example", Tier.Corroborating),
        ("probe.example", Tier.Test), ("mask.icloud.com", Tier.RelaySignal))));

    /// <summary>
    /// Type 1 is A. The second argument to Handle and the last one of EngineContext stay the same
    /// in every call here, so only the shield, counting and time vary.
    /// </summary>
    static EngineResult Handle(DnsEngine e, string name, ushort type = 1, bool shield = true, bool counts = true, double now = 1000) =>
        e.Handle(Potl.Query(name, type), false, new EngineContext(shield, counts, true), now);

    [Fact]
    public void ShieldOnSinkholesListedNamesAndGivesOtherTypesNoData()
    {
        var e = Engine();
        var a = Assert.IsType<EngineDecision.Answer>(Handle(e, "www.site.example").Decision).Reply;
        var address = Assert.Single(DnsReplyReader.Addresses(a, 1)!);
        Assert.Equal(new byte[4], address.Address);

        var aaaa = Assert.IsType<EngineDecision.Answer>(Handle(e, "cdn.media.example", 28).Decision).Reply;
        Assert.Equal(new byte[16], Assert.Single(DnsReplyReader.Addresses(aaaa, 28)!).Address);

        var mx = Assert.IsType<EngineDecision.Answer>(Handle(e, "site.example", 15).Decision).Reply;
        // Other types on a listed name get rcode 0, no answers and one authority record, which is
        // a no-data reply rather than NXDOMAIN.
        Assert.Equal((0, 0, 1), (Potl.Rcode(mx), Potl.Answers(mx), Potl.Authority(mx)));
    }

    [Fact]
    public void ShieldOffForwardsAndTestNamesPass()
    {
        var e = Engine();
        Assert.IsType<EngineDecision.Forward>(Handle(e, "site.example", shield: false).Decision);
        var test = Handle(e, "probe.example");
        Assert.IsType<EngineDecision.Forward>(test.Decision);
        // A test-tier name is forwarded even with the shield on; it only raises TestSeen.
        Assert.Contains(new EngineEvent.TestSeen("probe.example"), test.Events);
        Assert.IsType<EngineDecision.Forward>(Handle(e, "unlisted.example").Decision);
    }

    [Fact]
    public void GuardsAnswerTheCanaryAndEncryptedDnsHostsEvenWithTheShieldOff()
    {
        var e = Engine();
        var canary = Assert.IsType<EngineDecision.Answer>(Handle(e, BypassGuards.FirefoxCanary, shield: false).Decision).Reply;
        // Rcode 3 is NXDOMAIN, given even with the shield off.
        Assert.Equal(3, Potl.Rcode(canary));
        var doh = Assert.IsType<EngineDecision.Answer>(Handle(e, "a.dns.google", shield: false).Decision).Reply;
        Assert.Equal((0, 0, 1), (Potl.Rcode(doh), Potl.Answers(doh), Potl.Authority(doh)));
        // Other classes than IN pass the guards.
        var chaos = Potl.Query(BypassGuards.FirefoxCanary);
        // The last byte is the low byte of QCLASS, so this turns IN (1) into CHAOS (3).
        chaos[^1] = 3;
        Assert.IsType<EngineDecision.Forward>(e.Handle(chaos, false, new EngineContext(false, true, true), 0).Decision);
    }

    [Fact]
    public void SearchSitesGetSafeSearchOnAddressesAndNoDataOnHttps()
    {
        var e = Engine();
        Assert.Equal(new EngineDecision.SafeSearch(SafeSearch.GoogleTarget), Handle(e, "www.google.de").Decision);
        Assert.Equal(new EngineDecision.SafeSearch(SafeSearch.BingTarget), Handle(e, "www.bing.com", 28).Decision);
        // Type 65 (HTTPS) gets no answers, while A and AAAA are steered to the SafeSearch target.
        var https = Assert.IsType<EngineDecision.Answer>(Handle(e, "www.google.com", 65).Decision).Reply;
        Assert.Equal(0, Potl.Answers(https));
        Assert.IsType<EngineDecision.Forward>(Handle(e, "www.google.com", shield: false).Decision);
    }

    [Fact]
    public void UnblockedLookupsAreVisitsAndBlockedOnesTriesOncePerWindow()
    {
        var e = Engine();
        // The visit carries the listed suffix, not the queried name, and the time passed in.
        Assert.Equal([new EngineEvent.Visit("site.example", 1000)], Handle(e, "www.site.example", shield: false).Events);
        // A content server alone is no visit; without counting, matches are ignored.
        Assert.Empty(Handle(e, "media.example", shield: false).Events);
        Assert.Equal([new EngineEvent.IgnoredAway("site.example")], Handle(e, "site.example", shield: false, counts: false).Events);

        Assert.Equal([new EngineEvent.BlockedTry("site.example", 2000)], Handle(e, "site.example", now: 2000).Events);
        // At 2100 the blocked try from 2000 is still inside its window; a content server never
        // counts as a try.
        Assert.Empty(Handle(e, "site.example", now: 2100).Events);
        Assert.Empty(Handle(e, "media.example", now: 2100).Events);
        Assert.Equal([new EngineEvent.RelaySeen()], Handle(e, "mask.icloud.com", shield: false).Events);
    }

    [Fact]
    public void UnparseableAndResponsesAreForwardedUntouched()
    {
        var e = Engine();
        var response = Potl.Query("site.example");
        // Setting the QR bit makes this a response, which is forwarded like the 3-byte junk.
        response[2] |= 0x80;
        foreach (var packet in new[] { response, new byte[] { 1, 2, 3 } })
        {
            var r = e.Handle(packet, false, new EngineContext(true, true, true), 0);
            Assert.IsType<EngineDecision.Forward>(r.Decision);
            Assert.False(r.Unanswerable);
            Assert.Null(r.Match);
        }
    }

    [Fact]
    public void SafeSearchReplyCarriesTheCnameAndTheUpstreamAddresses()
    {
        var query = Potl.Query("www.google.com");
        // An upstream reply for the target, read the way the resolver reads it.
        var upstream = DnsReplyBuilder.Reply(Potl.Query(SafeSearch.GoogleTarget), 0,
            [new DnsRecord(SafeSearch.GoogleTarget, 1, 300, [216, 239, 38, 120])])!;
        var records = DnsReplyReader.Addresses(upstream, 1)!
            .Select(a => new DnsRecord(SafeSearch.GoogleTarget, 1, a.Ttl, a.Address)).ToList();
        var reply = DnsEngine.SafeSearchReply(query, SafeSearch.GoogleTarget, records, false)!;
        // Two answers: the CNAME to the target and the one upstream address.
        Assert.Equal(2, Potl.Answers(reply));
        Assert.Equal(new byte[] { 216, 239, 38, 120 }, Assert.Single(DnsReplyReader.Addresses(reply, 1)!).Address);
        // The ID bytes (0x1234) come from the client's query, not the upstream one.
        Assert.Equal(query[..2], reply[..2]);
    }

    [Fact]
    public void RepliesTooBigForPlainUdpAreTruncated()
    {
        var query = Potl.Query("big.example");
        var many = Enumerable.Range(0, 40).Select(i => new DnsRecord("big.example", 1, 60, [10, 0, 0, (byte)i])).ToList();
        var udp = DnsReplyBuilder.Reply(query, 0, many)!;
        // Over UDP the TC bit (0x02 in byte 2) is set and no answers are sent; over TCP all 40 go
        // in.
        Assert.Equal((0x02, 0), (udp[2] & 0x02, Potl.Answers(udp)));
        Assert.Equal(40, Potl.Answers(DnsReplyBuilder.Reply(query, 0, many, overTcp: true)!));
        // Cutting the last two bytes removes QCLASS, so the query can't be read and the builder
        // gives null.
        Assert.Null(DnsReplyBuilder.Reply(query[..^2], 0, many));
    }
}
