using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Busted.Core;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Busted.Service;

/// <summary>
/// Local DNS forwarder on port 53 over UDP and TCP; every query goes through the engine's decision
/// before any upstream is asked.
/// </summary>
public sealed class Resolver : BackgroundService
{
    private ResolverOptions options;
    private IEngineHost host;
    private ILogger<Resolver> log;
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, long> _stats = new();
    private readonly List<UdpClient> _udp = [];
    private readonly List<TcpListener> _tcp = [];
    private readonly TaskCompletionSource _ready =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    public Resolver(ResolverOptions options, IEngineHost host, ILogger<Resolver> log)
    {
        this.options = options;
        this.host = host;
        this.log = log;
    }

    /// Completes once the sockets are bound — callers must not
    /// start depending on the resolver before it listens.
    public Task Ready => _ready.Task;

    /// Counters since start.
    public IReadOnlyDictionary<string, long> Stats => _stats;

    protected override async Task ExecuteAsync(CancellationToken stop)
    {
        // Null addresses are skipped by OfType, so clearing ListenV6 leaves only the IPv4
        // listener.
        foreach (var addr in new[] { options.Listen, options.ListenV6 }.OfType<IPAddress>())
            try
            {
                // Port 53 is the only port used, both for listening and for the upstream servers.
                var ep = new IPEndPoint(addr, 53);
                var udp = new UdpClient(ep);
                var tcp = new TcpListener(ep);
                // A TCP port that is taken releases the UDP socket bound above.
                try { tcp.Start(); } catch (SocketException) { udp.Dispose(); throw; }
                _udp.Add(udp);
                _tcp.Add(tcp);
                log.LogInformation(
                    "Listening on {Address} port 53 (UDP and TCP); list has {Count} entries",
                    addr, host.ListCount);
            }
            catch (SocketException e) when (addr.Equals(options.ListenV6))
            {
                // No IPv6 stack/permission: IPv6 lookups pass through to the
                // OS unchanged — still private, just not filtered.
                log.LogWarning("IPv6 listener unavailable ({Error}); IPv6 lookups are left alone", e.Message);
                // Cleared so the options no longer name an IPv6 listener that is not running.
                options.ListenV6 = null;
            }
            catch (SocketException e)
            {
                // Without the IPv4 listener there is no resolver: Ready fails with it rather
                // than never completing.
                _ready.TrySetException(e);
                throw;
            }

        // Set after every bind attempt, including a failed IPv6 one, so Ready never waits on IPv6.
        _ready.TrySetResult();
        using var statsTimer = new PeriodicTimer(TimeSpan.FromMinutes(5));
        // Not awaited; the timer stops through the stop token, and the using ends it when the
        // loops return.
        _ = LogStatsLoop(statsTimer, stop);
        await Task.WhenAll(_udp.Select(u => UdpLoop(u, stop))
            .Concat(_tcp.Select(t => TcpLoop(t, stop))));
    }

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        LogStats();
        // Cancellation alone does not wake a pending ReceiveAsync or AcceptTcpClientAsync on every
        // platform, so the sockets are closed too; the loops treat ObjectDisposedException as a
        // stop.
        var cancelled = base.StopAsync(cancellationToken);
        foreach (var u in _udp) u.Dispose();
        foreach (var t in _tcp) t.Stop();
        await cancelled;
    }

    /// <summary>
    /// Thread-safe increment; the first call for a key stores 1.
    /// </summary>
    private void Count(string key) => _stats.AddOrUpdate(key, 1, (_, v) => v + 1);

    private async Task LogStatsLoop(PeriodicTimer timer, CancellationToken stop)
    {
        try
        {
            while (await timer.WaitForNextTickAsync(stop)) LogStats();
        }
        catch (OperationCanceledException)
        {
        }
    }

    private void LogStats()
    {
        // Stable order so the line diffs cleanly between ticks.
        log.LogInformation("stats {Stats}",
            string.Join(' ', _stats.OrderBy(s => s.Key).Select(s => $"{s.Key}={s.Value}")));
    }

    private async Task UdpLoop(UdpClient udp, CancellationToken stop)
    {
        while (!stop.IsCancellationRequested)
        {
            UdpReceiveResult received;
            try
            {
                received = await udp.ReceiveAsync(stop);
            }
            catch (Exception e) when (e is OperationCanceledException or
                                          ObjectDisposedException)
            {
                break;
            }
            catch (SocketException)
            {
                continue; // transient (e.g. ICMP port unreachable)
            }

            // Handle concurrently so a slow upstream lookup doesn't stall
            // the next query.
            _ = Task.Run(async () =>
            {
                // Null from Handle means no reply, so the client gets nothing and retries or times
                // out itself.
                var reply = await Handle(received.Buffer, false, stop);
                if (reply is not null)
                    try
                    {
                        await udp.SendAsync(reply, received.RemoteEndPoint, stop);
                    }
                    catch (Exception)
                    {
                        // A failed send is counted and dropped, so one lost client cannot end the
                        // loop.
                        Count("send.failed"); // caller vanished between question and reply
                    }
            }, stop);
        }
    }

    private async Task TcpLoop(TcpListener tcp, CancellationToken stop)
    {
        while (!stop.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await tcp.AcceptTcpClientAsync(stop);
            }
            catch (Exception e) when (e is OperationCanceledException or
                                          ObjectDisposedException or
                                          InvalidOperationException)
            {
                break;
            }
            catch (SocketException)
            {
                continue;
            }

            Count("flows.tcp");
            // Each connection runs on its own task so a slow client never holds up accept.
            _ = Task.Run(() => ServeTcp(client, stop), stop);
        }
    }

    private async Task ServeTcp(TcpClient client, CancellationToken stop)
    {
        using var _ = client;
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stop);
        // One 30-second budget for the whole connection, not per message, so a client that keeps
        // sending is still cut off after 30 seconds.
        timeout.CancelAfter(TimeSpan.FromSeconds(30)); // per session

        var stream = client.GetStream();
        var header = new byte[2];
        try
        {
            while (true)
            {
                await stream.ReadExactlyAsync(header, timeout.Token);
                // DNS over TCP prefixes each message with a 2-byte big-endian length, so a message
                // is at most 65535 bytes.
                var size = BinaryPrimitives.ReadUInt16BigEndian(header);
                var message = new byte[size];
                await stream.ReadExactlyAsync(message, timeout.Token);

                var reply = await Handle(message, true, timeout.Token);
                // The query is dropped but the connection stays open for the next one.
                if (reply is null) continue; // forward failed; keep going
                var framed = new byte[reply.Length + 2];
                // Replies longer than 65535 bytes would wrap around in this cast.
                BinaryPrimitives.WriteUInt16BigEndian(framed, (ushort)reply.Length);
                reply.CopyTo(framed, 2);
                await stream.WriteAsync(framed, timeout.Token);
            }
        }
        catch (Exception e) when (e is EndOfStreamException or IOException or
                                      OperationCanceledException or SocketException)
        {
        }
    }

    /// Decide → answer locally, allow (forward), or force SafeSearch.
    public async Task<byte[]?> Handle(byte[] query, bool overTcp, CancellationToken stop)
    {
        Count("queries");
        var result = host.Decide(query, overTcp);
        // Match counts follow the engine result even when the decision is to forward.
        if (result.Match is { } m) Count("match." + TierNames.Name(m.Tier));
        if (result.Unanswerable) Count("unanswerable");
        switch (result.Decision)
        {
            case EngineDecision.Answer answer:
                Count("answered");
                return answer.Reply;
            case EngineDecision.SafeSearch safeSearch:
                return await AnswerSafeSearch(query, safeSearch.Target, overTcp, stop)
                    ?? await Forward(query, overTcp, stop);
            default:
                return await Forward(query, overTcp, stop);
        }
    }

    /// The enforcement target is resolved upstream and its A/AAAA records are
    /// answered under the target's name; Google's target falls back to fixed
    /// addresses. Null when no records are known (the caller forwards the query).
    private async Task<byte[]?> AnswerSafeSearch(byte[] query, string target,
                                                 bool overTcp, CancellationToken stop)
    {
        // An unparseable question skips SafeSearch and the caller forwards the original query.
        if (DnsQuestion.Parse(query) is not { } q) return null;
        // A random nonzero 16-bit ID, so ForwardUdp can match the reply to this query.
        var upstreamQuery = BuildQuery((ushort)RandomNumberGenerator.GetInt32(1, ushort.MaxValue),
                                       target, q.QType);
        IReadOnlyList<DnsRecord>? records = null;
        // The upstream lookup always uses UDP, even when the client asked over TCP.
        if (await Forward(upstreamQuery, false, stop) is { } reply &&
            DnsReplyReader.Addresses(reply, q.QType) is { Count: > 0 } addresses)
            records = addresses.Select(a => new DnsRecord(
                target, q.QType, Math.Clamp(a.Ttl, 30u, 300u),
                a.Address)).ToList();
        records ??= target == SafeSearch.GoogleTarget
            ? SafeSearch.GoogleFallback(q.QType)
            : null;
        if (records is null)
        {
            Count("safeSearch.passThrough");
            return null;
        }
        Count("safeSearch");
        return DnsEngine.SafeSearchReply(query, target, records, overTcp);
    }

    internal static byte[] BuildQuery(ushort id, string name, ushort qtype)
    {
        var packet = new List<byte>
        {
            (byte)(id >> 8), (byte)id,
            0x01, 0x00,                       // RD
            0x00, 0x01, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
        };
        packet.AddRange(DnsReplyBuilder.Encode(name) ??
                        [(byte)0]);
        packet.AddRange([(byte)(qtype >> 8), (byte)qtype, 0x00, 0x01]);
        return packet.ToArray();
    }

    /// Pure relay: no filtering on the way back — the upstream's reply is
    /// returned unchanged.
    private async Task<byte[]?> Forward(byte[] query, bool overTcp, CancellationToken stop)
    {
        // Options are checked in this order: fixed Upstreams, then the provider, then the OS list
        // read fresh on each call.
        List<IPAddress> servers = options.Upstreams?.ToList() ??
                                  options.UpstreamProvider?.Invoke() ??
                                  UpstreamServers.Current(options.Listen);
        if (servers.Count == 0) { Count("forward.noServer"); return null; }
        // Two tries in total. With one server both tries go to it; with two or more the second try
        // goes to the next server.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            var server = servers[attempt % servers.Count];
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stop);
            // 2 s for the first try and 3 s for the retry, so a forward takes about 5 s at worst.
            timeout.CancelAfter(TimeSpan.FromSeconds(attempt == 0 ? 2 : 3));
            try
            {
                var answer = overTcp
                    ? await ForwardTcp(query, server, timeout.Token)
                    : await ForwardUdp(query, server, timeout.Token);
                Count(attempt == 0 ? "forward.ok" : "forward.okOnRetry");
                return answer;
            }
            catch (Exception e) when (e is OperationCanceledException or SocketException or
                                          IOException)
            {
                // On shutdown, return right away instead of retrying.
                if (stop.IsCancellationRequested) return null;
                // A timeout or socket failure moves on to the next server.
                continue;
            }
        }
        Count("forward.failed");
        return null;
    }

    private static async Task<byte[]?> ForwardUdp(byte[] query, IPAddress server,
                                                  CancellationToken token)
    {
        // A fresh socket per query, so only replies sent to this ephemeral port can arrive.
        using var udp = new UdpClient(server.AddressFamily);
        await udp.SendAsync(query, new IPEndPoint(server, 53), token);
        var id = BinaryPrimitives.ReadUInt16BigEndian(query);
        UdpReceiveResult received;
        do
        {
            received = await udp.ReceiveAsync(token); // our endpoint only
        } while (received.Buffer.Length < 2 ||
                 BinaryPrimitives.ReadUInt16BigEndian(received.Buffer) != id);
        return received.Buffer;
    }

    private static async Task<byte[]?> ForwardTcp(byte[] query, IPAddress server,
                                                  CancellationToken token)
    {
        using var tcp = new TcpClient(server.AddressFamily);
        await tcp.ConnectAsync(server, 53, token);
        var stream = tcp.GetStream();
        var framed = new byte[query.Length + 2];
        BinaryPrimitives.WriteUInt16BigEndian(framed, (ushort)query.Length);
        query.CopyTo(framed, 2);
        await stream.WriteAsync(framed, token);

        var header = new byte[2];
        await stream.ReadExactlyAsync(header, token);
        // The reply length comes from the server's 2-byte prefix, up to 65535 bytes.
        var reply = new byte[BinaryPrimitives.ReadUInt16BigEndian(header)];
        await stream.ReadExactlyAsync(reply, token);
        return reply;
    }
}
