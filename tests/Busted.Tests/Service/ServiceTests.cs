using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using Busted.Core;
using Busted.Service;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace Busted.Tests.Service;

/// <summary>
/// Sharing the "Store" collection makes xUnit run these tests one at a time, since each Rig
/// overwrites the static Store.Dir.
/// </summary>
[Collection("Store")]
public class ServiceTests
{
    [Fact]
    public async Task BackendCallsUnwrapSingleValuesAndKnowRefusals()
    {
        await using var rig = new Rig();
        var config = new BackendConfig(new Uri(rig.Url), Rig.Key, false);
        var device = await rig.Link();
        var secret = File.ReadAllText(Path.Combine(Store.Dir, "device.json"));
        var body = new JsonObject { ["p_device"] = device, ["p_secret"] = (string)JsonNode.Parse(secret)!["secret"]!, ["p_hits"] = new JsonArray() };
        var (status, answer) = await new BackendApi(config).Call("computer_hits", body);
        // An empty hits list answers with the single value 0, which must arrive unwrapped so it
        // casts straight to int.
        Assert.Equal((BackendApi.Status.Ok, 0), (status, (int)answer!));
        Assert.Equal(BackendApi.Status.Failed, (await new BackendApi(config).Call("computer_nothing", body)).Item1);

        body["p_secret"] = "wrong";
        Assert.Equal(BackendApi.Status.Unauthorized, (await new BackendApi(config).Call("computer_hits", body)).Item1);
        // A wrong API key is refused as Unauthorized even for a call that needs no device secret.
        Assert.Equal(BackendApi.Status.Unauthorized, (await new BackendApi(config with { Key = "other" }).Call("link_start", [])).Item1);
        Assert.Equal(BackendApi.Status.Failed, (await new BackendApi(config).Call("no/such", [])).Item1);
        Assert.True((bool)BackendAuth.ForBody([], "k", true)["p_count_always"]!);
    }

    [Fact]
    public async Task UpdatesThatAreNotNewerOrNotSignedAreNotDownloaded()
    {
        await using var rig = new Rig();
        var updater = new Updater(rig.Get<BackendConfig>(), NullLogger<Updater>.Instance);
        File.WriteAllText(Path.Combine(rig.Updates, "Busted-9.0.0.exe"), "installer");
        var manifest = Path.Combine(rig.Updates, "manifest.json");
        var url = rig.Url + "/updates/manifest.json";
        // The first pass offers the running version, which is not newer. The second offers a newer
        // one whose hash and signature do not check out. Neither may create the update folder.
        foreach (var version in new[] { Installer.Version, "9.0.0" })
        {
            File.WriteAllText(manifest, new JsonObject
            {
                ["version"] = version, ["url"] = "Busted-9.0.0.exe", ["size"] = 9,
                ["sha256"] = new string('a', 64), ["signature"] = Convert.ToBase64String(new byte[64]),
            }.ToJsonString());
            await updater.Check(url, CancellationToken.None);
            Assert.False(Directory.Exists(Path.Combine(Store.Dir, "update")));
        }
        // A signature that is not Base64 must give false rather than throw.
        Assert.False(Updater.Verify("9.0.0", new string('a', 64), 9, "not base64"));
    }

    [Fact]
    public async Task TheResolverAnswersFromTheShippedListAndForwardsTheRest()
    {
        await using var rig = new Rig();
        var options = rig.Get<ResolverOptions>();
        options.Listen = IPAddress.Parse("127.83.84.77");
        options.ListenV6 = null;
        options.Upstreams = [IPAddress.Parse("127.83.84.78")];
        using var upstream = new FakeUpstream(options.Upstreams[0]);
        var resolver = rig.Get<Resolver>();
        await resolver.StartAsync(CancellationToken.None);
        await resolver.Ready;
        try
        {
            var engine = rig.Get<EngineHost>();
            Assert.Equal(15, engine.ListCount);
            var forwarded = await Udp(options.Listen, Potl.Query("example.org"));
            Assert.Equal(FakeUpstream.Address, Assert.Single(DnsReplyReader.Addresses(forwarded, 1)!).Address);
            var overTcp = await Tcp(options.Listen, Potl.Query("example.org"));
            Assert.Equal(FakeUpstream.Address, Assert.Single(DnsReplyReader.Addresses(overTcp, 1)!).Address);
            // The canary name gets rcode 3 (NXDOMAIN) from the resolver itself. Had it been
            // forwarded, the fake upstream would have answered with an address.
            Assert.Equal(3, Potl.Rcode(await Udp(options.Listen, Potl.Query(BypassGuards.FirefoxCanary))));

            engine.ShieldOn = () => true;
            var blocked = await Udp(options.Listen, Potl.Query("cdn.xhamster.com"));
            Assert.Equal(new byte[4], Assert.Single(DnsReplyReader.Addresses(blocked, 1)!).Address);
            var safe = await Tcp(options.Listen, Potl.Query("www.google.com"));
            // Two answer records but only one address. The other record's name is found by
            // scanning the raw reply for "forcesafesearch".
            Assert.Equal(2, Potl.Answers(safe));
            Assert.Equal(FakeUpstream.Address, Assert.Single(DnsReplyReader.Addresses(safe, 1)!).Address);
            Assert.Contains(Encoding.ASCII.GetBytes("forcesafesearch"), Split(safe));

            var taken = new Resolver(options, engine, NullLogger<Resolver>.Instance);
            await taken.StartAsync(CancellationToken.None);
            // A second resolver on the same address must fault Ready with the bind error rather
            // than hang. WaitAsync caps the wait at five seconds.
            await Assert.ThrowsAsync<SocketException>(() => taken.Ready.WaitAsync(TimeSpan.FromSeconds(5)));
        }
        finally { await resolver.StopAsync(CancellationToken.None); }
    }

    /// <summary>
    /// Windows of 15 bytes, the length of "forcesafesearch", so Contains can match that label
    /// anywhere in the message.
    /// </summary>
    static IEnumerable<byte[]> Split(byte[] m) => Enumerable.Range(0, m.Length - 15).Select(i => m[i..(i + 15)]);

    static async Task<byte[]> Udp(IPAddress server, byte[] query)
    {
        using var udp = new UdpClient();
        await udp.SendAsync(query, new IPEndPoint(server, 53));
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        return (await udp.ReceiveAsync(timeout.Token)).Buffer;
    }

    static async Task<byte[]> Tcp(IPAddress server, byte[] query)
    {
        using var tcp = new TcpClient();
        await tcp.ConnectAsync(server, 53);
        var stream = tcp.GetStream();
        // DNS over TCP prefixes each message with a two-byte big-endian length, so a 29-byte query
        // goes out as 0x00 0x1D followed by the query.
        await stream.WriteAsync(new byte[] { (byte)(query.Length >> 8), (byte)query.Length }.Concat(query).ToArray());
        var header = new byte[2];
        await stream.ReadExactlyAsync(header);
        var reply = new byte[header[0] << 8 | header[1]];
        await stream.ReadExactlyAsync(reply);
        return reply;
    }

    /// <summary>An upstream on a loopback address of the test's own: every A question gets one address.</summary>
    sealed class FakeUpstream : IDisposable
    {
        public static readonly byte[] Address = [192, 0, 2, 7];
        readonly UdpClient _udp;
        readonly TcpListener _tcp;

        public FakeUpstream(IPAddress at)
        {
            // The resolver's upstream list holds this address, so everything it forwards lands
            // here.
            _udp = new UdpClient(new IPEndPoint(at, 53));
            _tcp = new TcpListener(at, 53);
            _tcp.Start();
            _ = Task.Run(async () =>
            {
                // Both loops run until Dispose closes the sockets, which makes the pending await
                // throw and ends the task unobserved.
                while (true)
                {
                    var q = await _udp.ReceiveAsync();
                    await _udp.SendAsync(Answer(q.Buffer), q.RemoteEndPoint);
                }
            });
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    // One query per connection; the client is closed after the reply.
                    using var client = await _tcp.AcceptTcpClientAsync();
                    var stream = client.GetStream();
                    var header = new byte[2];
                    await stream.ReadExactlyAsync(header);
                    var query = new byte[header[0] << 8 | header[1]];
                    await stream.ReadExactlyAsync(query);
                    var reply = Answer(query);
                    await stream.WriteAsync(new byte[] { (byte)(reply.Length >> 8), (byte)reply.Length }.Concat(reply).ToArray());
                }
            });
        }

        static byte[] Answer(byte[] query) =>
            DnsReplyBuilder.Reply(query, 0, [new DnsRecord(DnsQuestion.Parse(query)!.Name, 1, 60, Address)])!;

        public void Dispose()
        {
            _udp.Dispose();
            _tcp.Stop();
        }
    }
}
