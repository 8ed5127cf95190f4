using Busted.Core;

namespace Busted.Tests.Core;

public class ListTests
{
    [Fact]
    public void MatchesBySuffixWithTheMostSpecificWinning()
    {
        var list = new DomainList(Potl.Write(("site.example", Tier.Roastable), ("cdn.site.example", Tier.Test)));
        Assert.Equal(2, list.Count);
        // Case and a trailing dot are ignored, and the longest listed suffix wins.
        Assert.Equal(new DomainMatch("site.example", Tier.Roastable), list.Match("A.B.Site.Example."));
        Assert.Equal(new DomainMatch("cdn.site.example", Tier.Test), list.Match("x.cdn.site.example"));
        // A suffix matches only at a label boundary; an empty label matches nothing.
        Assert.Null(list.Match("othersite.example"));
        Assert.Null(list.Match("site..example"));
    }

    [Fact]
    public void RefusesBadMagicVersionAndLength()
    {
        var good = Potl.Write(("site.example", Tier.Roastable));
        var magic = (byte[])good.Clone(); magic[0] = (byte)'X';
        var version = (byte[])good.Clone(); version[4] = 2;
        // Bytes 0-3 hold the magic and byte 4 the version; 20 bytes is shorter than the 32-byte
        // header.
        foreach (var bad in new[] { magic, version, good[..^1], good[..20] })
            Assert.Throws<DomainListException>(() => new DomainList(bad));
    }

    [Fact]
    public void VisitsWaitForAFollowUpWhenTheVantageSeesOne()
    {
        var c = new VisitConfirmer(waitForFollowUp: true);
        Assert.Empty(c.SiteLookup("site.example", 100));
        // A follow-up 10 seconds after the site lookup confirms nothing; one 30 seconds after
        // confirms the visit, dated at the site lookup.
        Assert.Empty(c.ContentServerLookup("cdn.example", 110));
        Assert.Equal([new VisitConfirmer.Visit("site.example", 100)], c.ContentServerLookup("cdn.example", 130));
        // Inside the session window a lookup continues the visit; after it a new one starts.
        Assert.Equal([new VisitConfirmer.Visit("site.example", 1000)], c.SiteLookup("site.example", 1000));
        Assert.Empty(c.SiteLookup("site.example", 5000));
        // A pending site older than the follow-up window is dropped.
        Assert.Empty(c.ContentServerLookup("cdn.example", 5700));
        Assert.Empty(c.SiteLookup("exoclick.com", 6000));
    }

    [Fact]
    public void AttemptsAreReportedOncePerWindowAndNeverForAdNetworks()
    {
        var l = new ShieldAttemptLimiter();
        // Only the first and the one at 4200 are reported; the two tries between are held back.
        Assert.True(l.ShouldReport("site.example", 0));
        Assert.False(l.ShouldReport("site.example", 1200));
        Assert.False(l.ShouldReport("site.example", 2400));
        Assert.True(l.ShouldReport("site.example", 4200));
        // Ad networks match regardless of case and a trailing dot.
        Assert.False(l.ShouldReport("ads.TrafficJunky.net.", 0));
    }
}
