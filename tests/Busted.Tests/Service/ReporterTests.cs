using System.Text.Json;
using System.Text.Json.Nodes;
using Busted.Core;
using Busted.Service;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Busted.Tests.Service;

/// <summary>
/// The tests share files under Store.Dir, and xUnit runs the tests of one collection one at a time.
/// </summary>
[Collection("Store")]
public class ReporterTests
{
    static async Task<ReporterService> Start(Rig rig)
    {
        // The reporter service is not started by the rig; this test starts it by hand.
        var service = rig.Provider.GetServices<IHostedService>().OfType<ReporterService>().Single();
        await service.StartAsync(CancellationToken.None);
        return service;
    }

    static string[] Events(Rig rig, string device) =>
        rig.Computer(device)["events"]!.AsArray().Select(e => (string)e!["p_event"]!).ToArray();

    [Fact]
    public async Task LinkedByThePhoneItBlocksWhenTheShieldIsOnAndReportsHits()
    {
        await using var rig = new Rig();
        await Start(rig);
        var reporter = rig.Get<Reporter>();
        var engine = rig.Get<EngineHost>();
        // Not linked: no visit counts.
        engine.Decide(Potl.Query("xvideos.com"), false);
        var device = await rig.Link("Sam");
        var status = reporter.Status(15, "backend");
        Assert.Equal(("Sam", device, false), (status.OwnerName, status.DeviceId, status.ShieldOn));

        // Shield off: a visit.
        Assert.IsType<EngineDecision.Forward>(engine.Decide(Potl.Query("www.pornhub.com"), false).Decision);
        // The phone's change reaches the PC only at the next round's check-in.
        rig.Backend.Phone("shield", new JsonObject { ["device"] = device, ["on"] = true });
        await reporter.Round(CancellationToken.None);
        Assert.True(reporter.ShieldOn);
        var reply = Assert.IsType<EngineDecision.Answer>(engine.Decide(Potl.Query("pornhub.com"), false).Decision).Reply;
        Assert.Equal(new byte[4], Assert.Single(DnsReplyReader.Addresses(reply, 1)!).Address);
        await reporter.Round(CancellationToken.None);

        var hits = rig.Computer(device)["hits"]!.AsArray().Select(h => ((string)h!["kind"]!, (string)h["domain"]!));
        // The query made before linking is not among the hits.
        Assert.Equal([("visit", "pornhub.com"), ("blocked", "pornhub.com")], hits);
        Assert.True((bool)rig.Computer(device)["protecting"]!);
        // Sent hits are dropped here.
        Assert.Equal("[]", File.ReadAllText(Path.Combine(Store.Dir, "hits.json")));
    }

    [Fact]
    public async Task RemovalFromThePhoneUnlinksAndRemovingTellsTheBackend()
    {
        await using var rig = new Rig();
        var reporter = rig.Get<Reporter>();
        var first = await rig.Link();
        rig.Backend.Phone("remove", new JsonObject { ["device"] = first });
        await reporter.Round(CancellationToken.None);
        Assert.False(reporter.Linked);
        // Removal by the phone shows as unlinked by the server until the next link clears it.
        Assert.True(reporter.Status(0, "").UnlinkedByServer);

        var second = await rig.Link();
        Assert.False(reporter.Status(0, "").UnlinkedByServer);
        Assert.True(await reporter.Removing());
        Assert.False(reporter.Linked);
        Assert.Contains("removed", Events(rig, second));
        Assert.False(File.Exists(Path.Combine(Store.Dir, "device.json")));
    }

    [Fact]
    public async Task ALongUnprotectedStretchIsReportedOnceAndTheLockTurnedOffIsTold()
    {
        await using var rig = new Rig();
        var reporter = rig.Get<Reporter>();
        var device = await rig.Link();
        // Marks after the link: 25 minutes in use without protection.
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // Twenty-six marks a minute apart span 25 minutes. The two rounds still give one gap
        // event, so a stretch is reported once.
        var lines = Enumerable.Range(1, 26).Select(i => JsonSerializer.Serialize(
            new { at = now + 60.0 * i, boot = "other", protecting = false, inUse = true, note = 0 }));
        File.AppendAllLines(Path.Combine(Store.Dir, "diary.jsonl"), lines);
        await reporter.Round(CancellationToken.None);
        await reporter.Round(CancellationToken.None);
        var gap = Assert.Single(rig.Computer(device)["events"]!.AsArray(), e => (string)e!["p_event"]! == "gap")!;
        Assert.Equal("unprotected_in_use", (string)gap["p_kind"]!);

        reporter.SetBrowserLock(false);
        Assert.True(reporter.Status(0, "").BrowserLockOff);
        await Rig.Until(() => Events(rig, device).Contains("browser_lock_off"));
    }

    [Fact]
    public async Task TheAgentKeyIsHeldUntilStoredAndFailuresShow()
    {
        await using var rig = new Rig();
        var reporter = rig.Get<Reporter>();
        var device = await rig.Link();
        // The backend sends the agent key on each check-in until the PC says it was stored; the
        // next round then drops it here.
        await Rig.Until(() => reporter.Status(0, "").AgentKeyWaiting);
        Assert.Equal((string)rig.Computer(device)["agentKey"]!, reporter.AgentKey());
        reporter.AgentKeyStored();
        await Rig.Until(() => (bool)rig.Computer(device)["agentKeyStored"]!);
        await reporter.Round(CancellationToken.None);
        Assert.Null(reporter.AgentKey());

        // With the backend gone the check-in fails, but the link is kept.
        await rig.DisposeAsync();
        await reporter.Round(CancellationToken.None);
        Assert.True(reporter.Status(0, "").LastCheckinFailed);
        Assert.True(reporter.Linked);
    }
}
