using System.Diagnostics.Eventing.Reader;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization.Metadata;
using Busted.Core;
using Microsoft.Extensions.Logging;

namespace Busted.Service;

/// <summary>
/// Links this PC to an account with a code entered on the phone, checks in every minute (the shield
/// set on the phone, removal by the account), reports visits, blocked tries and unprotected gaps, and
/// keeps a diary of alive marks. State lives in Store.Dir.
/// </summary>
public sealed class Reporter
{
    private const double DiaryDays = 2;
    private readonly BackendApi _api;
    private readonly BackendConfig _config;
    private readonly ILogger<Reporter> _log;
    private readonly Lock _lock = new();
    private readonly SemaphoreSlim _sending = new(1, 1);
    private readonly string _boot;
    private DeviceCredential? _device;
    private readonly ReporterState _state;
    private readonly List<PendingHit> _hits;
    private readonly List<PendingEvent> _events;
    private readonly List<Interval> _sleeps;
    private double? _sleptAt;
    private Link? _link;
    private string? _linkError;
    private bool _checkinFailed;
    private string? _agentKey;
    private bool _browsersFailed;

    public Reporter(BackendConfig config, ILogger<Reporter> log)
    {
        _config = config;
        _api = new BackendApi(config);
        _log = log;
        _device = Read("device.json", ServiceJson.Default.DeviceCredential);
        _state = Read("reporter.json", ServiceJson.Default.ReporterState) ?? new ReporterState();
        _hits = Read("hits.json", ServiceJson.Default.ListPendingHit) ?? [];
        _events = Read("events.json", ServiceJson.Default.ListPendingEvent) ?? [];
        _sleeps = Read("sleeps.json", ServiceJson.Default.ListInterval) ?? [];
        // The boot this process runs in, to the minute.
        _boot = DateTimeOffset.UtcNow.AddMilliseconds(-Environment.TickCount64).ToString("yyyyMMddHHmm");
    }

    /// <summary>How often a link code is asked about while the phone hasn't entered it.</summary>
    public TimeSpan LinkPoll { get; set; } = TimeSpan.FromSeconds(2);

    /// <summary>Whether the PC's lookups go through Busted.</summary>
    public Func<bool> Protecting { get; set; } = () => false;

    /// <summary>Applies the browser lock; unset in test mode.</summary>
    public BrowserLock? Browsers { get; set; }

    public bool Linked => _device is not null;
    public string? OwnerSid => _device?.OwnerSid;
    public bool ShieldOn => Linked && _state.ShieldOn;

    public ServiceStatus Status(int listCount, string backend)
    {
        lock (_lock)
            return new ServiceStatus(Linked, _device?.OwnerName, Protecting(), ShieldOn, Browsers?.On ?? false,
                _state.BrowserLockOff, _checkinFailed, _link is { } l ? new LinkingStatus(l.Code, l.Expired) : null,
                _linkError, _state.UnlinkedByServer, _device?.DeviceId, _agentKey is not null, listCount, backend);
    }

    /// <summary>Asks the backend for a code; null when one is shown, else the message the window shows.</summary>
    public async Task<string?> StartLink(string name, string sid)
    {
        if (Linked) return "This PC is already linked.";
        CancelLink();
        JsonNode? answer;
        try
        {
            BackendApi.Status status;
            (status, answer) = await _api.Call("link_start", new JsonObject { ["p_name"] = name });
            if (status != BackendApi.Status.Ok) answer = null;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            return "Busted can't reach its server. Check the internet connection and try again.";
        }
        if (answer?["code"]?.GetValue<string>() is not { } code || answer["claim"]?.GetValue<string>() is not { } claim)
            return "The server didn't give a code. Try again in a moment.";

        var link = new Link(code, claim, sid, new CancellationTokenSource(
            TimeSpan.FromSeconds(answer["expires_in"]?.GetValue<double>() ?? 600)));
        lock (_lock) { _link = link; _linkError = null; }
        _ = Task.Run(() => WaitForPhone(link));
        return null;
    }

    public void CancelLink()
    {
        lock (_lock)
        {
            _link?.Stop.Cancel();
            _link = null;
            _linkError = null;
        }
    }

    private async Task WaitForPhone(Link link)
    {
        try
        {
            while (true)
            {
                await Task.Delay(LinkPoll, link.Stop.Token);
                var (status, answer) = await _api.Call("link_poll", new JsonObject { ["p_claim"] = link.Claim }, link.Stop.Token);
                var state = status == BackendApi.Status.Ok ? answer?["state"]?.GetValue<string>() : null;
                if (state == "waiting") continue;
                lock (_lock)
                {
                    if (_link != link) return;
                    if (state == "expired") { link.Expired = true; return; }
                    if (state != "linked")
                    {
                        _link = null;
                        _linkError = "The server stopped answering while linking. Try again.";
                        return;
                    }
                    _device = new DeviceCredential(answer!["device"]!.GetValue<string>(), answer["secret"]!.GetValue<string>(),
                        link.Sid, answer["owner_name"]?.GetValue<string>());
                    _link = null;
                    _state.UnlinkedByServer = false;
                    _state.ShieldOn = answer["shield_on"]?.GetValue<bool>() ?? false;
                    // Gaps from before the link are not this account's to hear about.
                    _state.GapsReportedTo = Now;
                    Write("device.json", _device, ServiceJson.Default.DeviceCredential);
                    Write("reporter.json", _state, ServiceJson.Default.ReporterState);
                }
                _log.LogInformation("Linked to {Owner}'s account", _device.OwnerName);
                await Round(CancellationToken.None);
                return;
            }
        }
        catch (OperationCanceledException)
        {
            // The code ran out, or the link was cancelled.
            lock (_lock) if (_link == link) link.Expired = true;
        }
        catch (HttpRequestException)
        {
            lock (_lock)
                if (_link == link) { _link = null; _linkError = "Busted lost its server while linking. Try again."; }
        }
    }

    /// <summary>A round every minute until the service stops.</summary>
    public async Task Run(CancellationToken stop)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromMinutes(1));
        try
        {
            do await Round(stop);
            while (await timer.WaitForNextTickAsync(stop));
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>One round: an alive mark, then, while linked, check-in, hits, gaps and events.</summary>
    internal async Task Round(CancellationToken stop)
    {
        Note(MarkNote.None);
        ApplyBrowsers();
        if (!Linked) return;
        await _sending.WaitAsync(stop);
        try
        {
            if (!await CheckIn(stop)) return;
            await SendHits(stop);
            QueueGaps();
            await SendEvents(stop);
        }
        catch (Exception e) when (e is HttpRequestException || e is TaskCanceledException && !stop.IsCancellationRequested)
        {
            _checkinFailed = true;
            _log.LogWarning("Couldn't reach the server: {Error}", e.Message);
        }
        // The next round tries again: nothing here may end the hosted loop.
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException)
        {
            _log.LogError("Report round failed: {Error}", e.Message);
        }
        finally { _sending.Release(); }
    }

    private async Task<bool> CheckIn(CancellationToken stop)
    {
        var (status, answer) = await Call("computer_checkin", new JsonObject
        {
            ["p_protecting"] = Protecting(),
            ["p_browser_lock"] = Browsers?.On ?? false,
        }, stop);
        if (status != BackendApi.Status.Ok || answer is not JsonObject) { _checkinFailed = Linked; return false; }
        lock (_lock)
        {
            _checkinFailed = false;
            _state.ShieldOn = answer["shield_on"]?.GetValue<bool>() ?? false;
            // A key whose storing isn't told yet is not taken again.
            if (!_events.Any(e => e.Event == "agent_key_stored")) _agentKey = answer["agent_key"]?.GetValue<string>();
            Write("reporter.json", _state, ServiceJson.Default.ReporterState);
        }
        return true;
    }

    private async Task SendHits(CancellationToken stop)
    {
        List<PendingHit> sending;
        lock (_lock) sending = [.. _hits];
        if (sending.Count == 0) return;
        var hits = new JsonArray(sending.Select(h => (JsonNode)new JsonObject
        {
            ["kind"] = h.Kind, ["domain"] = h.Domain, ["at"] = Iso(h.At),
        }).ToArray());
        var (status, _) = await Call("computer_hits", new JsonObject { ["p_hits"] = hits }, stop);
        if (status != BackendApi.Status.Ok) return;
        lock (_lock)
        {
            // Only what the backend took is dropped; hits recorded meanwhile stay.
            _hits.RemoveAll(sending.Contains);
            Write("hits.json", _hits, ServiceJson.Default.ListPendingHit);
        }
    }

    private async Task SendEvents(CancellationToken stop)
    {
        while (true)
        {
            PendingEvent next;
            lock (_lock)
            {
                if (_events.Count == 0) return;
                next = _events[0];
            }
            var body = new JsonObject { ["p_event"] = next.Event, ["p_at"] = Iso(next.At) };
            if (next.Until is { } until) body["p_until"] = Iso(until);
            if (next.Kind is { } kind) body["p_kind"] = kind;
            var (status, _) = await Call("computer_event", body, stop);
            if (status != BackendApi.Status.Ok) return;
            lock (_lock)
            {
                _events.Remove(next);
                Write("events.json", _events, ServiceJson.Default.ListPendingEvent);
            }
        }
    }

    /// <summary>Sends what waits now, outside the minute's round.</summary>
    private async Task Flush()
    {
        if (!Linked || !await _sending.WaitAsync(TimeSpan.FromSeconds(30))) return;
        try { await SendEvents(CancellationToken.None); }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            _log.LogWarning("Couldn't reach the server: {Error}", e.Message);
        }
        finally { _sending.Release(); }
    }

    /// <summary>A call as this PC. A refused credential means the account removed it.</summary>
    private async Task<(BackendApi.Status, JsonNode?)> Call(string function, JsonObject body, CancellationToken stop)
    {
        if (_device is not { } device) return (BackendApi.Status.Failed, null);
        body["p_device"] = device.DeviceId;
        body["p_secret"] = device.Secret;
        var result = await _api.Call(function, body, stop);
        if (result.Item1 == BackendApi.Status.Unauthorized && _device == device)
        {
            _log.LogWarning("The account removed this PC");
            Forget(byServer: true);
        }
        return result;
    }

    public void RecordVisit(string domain, double at) => Record(new PendingHit("visit", domain, at));

    public void RecordBlocked(string domain, double at) => Record(new PendingHit("blocked", domain, at));

    private void Record(PendingHit hit)
    {
        lock (_lock)
        {
            _hits.Add(hit);
            Write("hits.json", _hits, ServiceJson.Default.ListPendingHit);
        }
    }

    public void WillSleep()
    {
        _sleptAt = Now;
        Note(MarkNote.Asleep);
    }

    public void DidWake()
    {
        if (_sleptAt is { } slept)
            lock (_lock)
            {
                _sleeps.RemoveAll(s => s.End < Now - DiaryDays * 86400);
                _sleeps.Add(new Interval(slept, Now));
                Write("sleeps.json", _sleeps, ServiceJson.Default.ListInterval);
            }
        _sleptAt = null;
        Note(MarkNote.None);
    }

    /// <summary>The last mark: the PC shutting down, an update waiting to install, or the service stopped.</summary>
    public Task Stopping(bool pcShuttingDown)
    {
        Note(pcShuttingDown ? MarkNote.ShuttingDown
            : Directory.Exists(Updater.UpdateDir) && Directory.EnumerateFiles(Updater.UpdateDir, "*.exe").Any() ? MarkNote.Updating
            : MarkNote.Off);
        return Task.CompletedTask;
    }

    /// <summary>Tells the backend "removed", then forgets the link here; true when the backend was told.</summary>
    public async Task<bool> Removing()
    {
        var told = !Linked;
        try
        {
            if (Linked)
                told = (await Call("computer_event", new JsonObject { ["p_event"] = "removed", ["p_at"] = Iso(Now) },
                    CancellationToken.None)).Item1 == BackendApi.Status.Ok;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            _log.LogWarning("Couldn't tell the server: {Error}", e.Message);
        }
        Forget(byServer: false);
        return told;
    }

    /// <summary>The owner's choice, kept; turning it off tells the backend, so friends are told.</summary>
    public void SetBrowserLock(bool on)
    {
        lock (_lock)
        {
            _state.BrowserLockOff = !on;
            Write("reporter.json", _state, ServiceJson.Default.ReporterState);
            if (!on) Queue(new PendingEvent("browser_lock_off", Now));
        }
        ApplyBrowsers();
        _ = Task.Run(Flush);
    }

    /// <summary>The key the backend issued for the window's Agent, until it is stored.</summary>
    public string? AgentKey() => _agentKey;

    public void AgentKeyStored()
    {
        lock (_lock)
        {
            _agentKey = null;
            Queue(new PendingEvent("agent_key_stored", Now));
        }
        _ = Task.Run(Flush);
    }

    private void Queue(PendingEvent e)
    {
        _events.Add(e);
        Write("events.json", _events, ServiceJson.Default.ListPendingEvent);
    }

    private void Forget(bool byServer)
    {
        lock (_lock)
        {
            _device = null;
            _agentKey = null;
            _hits.Clear();
            _events.Clear();
            _state.ShieldOn = false;
            _state.UnlinkedByServer = byServer;
            try { File.Delete(Path.Combine(Store.Dir, "device.json")); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            Write("reporter.json", _state, ServiceJson.Default.ReporterState);
            Write("hits.json", _hits, ServiceJson.Default.ListPendingHit);
            Write("events.json", _events, ServiceJson.Default.ListPendingEvent);
        }
        ApplyBrowsers();
    }

    /// <summary>The lock is on while linked unless the owner turned it off.</summary>
    private void ApplyBrowsers()
    {
        if (Browsers is not { } browsers) return;
        try
        {
            browsers.Set(Linked && !_state.BrowserLockOff);
            _browsersFailed = false;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or PlatformNotSupportedException
                                      or System.Security.SecurityException)
        {
            if (!_browsersFailed) _log.LogWarning("Browser lock couldn't be set: {Error}", e.Message);
            _browsersFailed = true;
        }
    }

    /// <summary>Appends an alive mark to the diary.</summary>
    private void Note(MarkNote note)
    {
        var inUse = _config.CountAlways || (OwnerSid is { } owner && SessionGate.ConsoleUserSid() == owner);
        var line = new DiaryLine(Now, _boot, Protecting(), inUse, note);
        lock (_lock)
        {
            try
            {
                Directory.CreateDirectory(Store.Dir);
                File.AppendAllText(DiaryPath, JsonSerializer.Serialize(line, ServiceJson.Default.DiaryLine) + "\n");
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                _log.LogWarning("Diary not written: {Error}", e.Message);
            }
        }
    }

    private static string DiaryPath => Path.Combine(Store.Dir, "diary.jsonl");

    /// <summary>Each reportable stretch of the diary, over the power evidence, is queued once.</summary>
    private void QueueGaps()
    {
        List<AliveMark> marks;
        lock (_lock)
        {
            var lines = File.Exists(DiaryPath) ? File.ReadAllLines(DiaryPath) : [];
            var kept = lines.Select(l => JsonSerializer.Deserialize(l, ServiceJson.Default.DiaryLine)!)
                .Where(l => l.At >= Now - DiaryDays * 86400).ToList();
            if (kept.Count < lines.Length)
                File.WriteAllLines(DiaryPath, kept.Select(l => JsonSerializer.Serialize(l, ServiceJson.Default.DiaryLine)));
            marks = kept.Select(l => new AliveMark(l.At, l.Boot, l.Protecting, l.InUse, l.Note)).ToList();
        }
        var stretches = GapClassifier.Reportable(GapClassifier.Classify(marks, Evidence(Now - DiaryDays * 86400)));
        lock (_lock)
        {
            var reported = _state.GapsReportedTo;
            foreach (var gap in stretches.Where(s => s.Start >= _state.GapsReportedTo))
            {
                Queue(new PendingEvent("gap", gap.Start, gap.End, gap.Kind.Name()));
                _state.GapsReportedTo = gap.End;
            }
            if (_state.GapsReportedTo != reported) Write("reporter.json", _state, ServiceJson.Default.ReporterState);
        }
    }

    /// <summary>Boots, shutdowns and sleeps from the System event log, plus the sleeps seen here.</summary>
    private PowerEvidence Evidence(double since)
    {
        List<Interval> sleeps;
        lock (_lock) sleeps = [.. _sleeps];
        var boots = new List<double>();
        var shutdowns = new List<double>();
        if (OperatingSystem.IsWindows())
        {
            try
            {
                var query = new EventLogQuery("System", PathType.LogName,
                    $"*[System[(EventID=1 or EventID=12 or EventID=13) and TimeCreated[timediff(@SystemTime) <= {(long)((Now - since) * 1000)}]]]");
                using var reader = new EventLogReader(query);
                for (var record = reader.ReadEvent(); record is not null; record = reader.ReadEvent())
                    using (record)
                    {
                        if (record.TimeCreated is not { } created) continue;
                        var at = new DateTimeOffset(created).ToUnixTimeMilliseconds() / 1000.0;
                        switch (record.ProviderName, record.Id)
                        {
                            case ("Microsoft-Windows-Kernel-General", 12): boots.Add(at); break;
                            case ("Microsoft-Windows-Kernel-General", 13): shutdowns.Add(at); break;
                            case ("Microsoft-Windows-Power-Troubleshooter", 1)
                                when record.Properties is [{ Value: DateTime slept }, { Value: DateTime woke }, ..]:
                                sleeps.Add(new Interval(new DateTimeOffset(slept).ToUnixTimeMilliseconds() / 1000.0,
                                    new DateTimeOffset(woke).ToUnixTimeMilliseconds() / 1000.0));
                                break;
                        }
                    }
            }
            catch (Exception e) when (e is EventLogException or UnauthorizedAccessException or PlatformNotSupportedException)
            {
                _log.LogDebug("No power evidence: {Error}", e.Message);
            }
        }
        return new PowerEvidence(sleeps, boots, shutdowns);
    }

    private static double Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;

    private static string Iso(double unixSeconds) =>
        DateTimeOffset.FromUnixTimeMilliseconds((long)(unixSeconds * 1000)).ToString("O");

    private static T? Read<T>(string name, JsonTypeInfo<T> info)
    {
        try { return JsonSerializer.Deserialize(File.ReadAllText(Path.Combine(Store.Dir, name)), info); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { return default; }
    }

    private void Write<T>(string name, T value, JsonTypeInfo<T> info)
    {
        try
        {
            Directory.CreateDirectory(Store.Dir);
            File.WriteAllText(Path.Combine(Store.Dir, name), JsonSerializer.Serialize(value, info));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _log.LogWarning("{File} not written: {Error}", name, e.Message);
        }
    }

    private sealed record Link(string Code, string Claim, string Sid, CancellationTokenSource Stop)
    {
        public bool Expired { get; set; }
    }
}
