// Stand-in for the backend, the phone and the update server, which can't be had here. It does the
// real work in memory: link codes are issued and run out, credentials are minted and checked,
// reports are kept. Not the real backend.
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Busted.Stubs;

public sealed class Backend
{
    private readonly Lock _lock = new();
    private readonly List<Code> _codes = [];
    private readonly Dictionary<string, Computer> _computers = [];

    public Backend(string key) => Key = key;

    /// <summary>The apikey every function call must carry.</summary>
    public string Key { get; }

    /// <summary>How long a link code can be entered.</summary>
    public TimeSpan CodeLife { get; set; } = TimeSpan.FromMinutes(10);

    /// <summary>Starts the stand-in on <paramref name="url"/>, serving update files from <paramref name="updates"/>.</summary>
    public static WebApplication Start(Backend backend, string url, string? updates = null)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls(url);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        app.MapPost("/functions/v1/{name}", async (string name, HttpRequest request) =>
        {
            if (request.Headers["apikey"] != backend.Key)
                return Results.Json(new JsonObject { ["message"] = "Invalid API key" }, statusCode: 401);
            var body = await JsonNode.ParseAsync(request.Body) as JsonObject ?? [];
            var answer = backend.Function(name, body);
            return answer is null
                ? Results.Json(new JsonObject { ["message"] = "Unauthorized" }, statusCode: 401)
                : Results.Json(answer, statusCode: answer["message"] is null ? 200 : 404);
        });
        app.MapPost("/phone/{action}", async (string action, HttpRequest request) =>
        {
            var body = await JsonNode.ParseAsync(request.Body) as JsonObject ?? [];
            var answer = backend.Phone(action, body);
            return answer is null ? Results.NotFound(new JsonObject { ["message"] = "No such code or computer" }) : Results.Json(answer);
        });
        app.MapGet("/phone/computers", () => Results.Json(backend.Computers()));
        app.MapGet("/updates/{file}", (string file) =>
        {
            var path = updates is null ? null : Path.Combine(updates, Path.GetFileName(file));
            return path is not null && File.Exists(path) ? Results.File(path) : Results.NotFound();
        });
        app.StartAsync().GetAwaiter().GetResult();
        return app;
    }

    /// <summary>One backend function; null when the computer's credential is refused.</summary>
    public JsonObject? Function(string name, JsonObject body)
    {
        lock (_lock)
        {
            if (name == "link_start")
            {
                var code = new Code(RandomNumberGenerator.GetInt32(100000, 1000000).ToString(), Token(),
                    (string?)body["p_name"] ?? "PC", DateTimeOffset.UtcNow + CodeLife);
                _codes.Add(code);
                return new() { ["code"] = code.Text, ["claim"] = code.Claim, ["expires_in"] = CodeLife.TotalSeconds };
            }
            if (name == "link_poll")
            {
                var code = _codes.FirstOrDefault(c => c.Claim == (string?)body["p_claim"]);
                var pc = code?.Device is { } id ? _computers.GetValueOrDefault(id) : null;
                return new()
                {
                    ["state"] = pc is not null ? "linked" : code is null || code.Expired ? "expired" : "waiting",
                    ["device"] = pc?.Id, ["secret"] = pc?.Secret, ["owner_name"] = pc?.Owner, ["shield_on"] = pc?.ShieldOn ?? false,
                };
            }

            var computer = _computers.GetValueOrDefault((string?)body["p_device"] ?? "");
            var secret = (string?)body["p_secret"];
            // The agent's key may only send events.
            if (computer is null || computer.Removed || secret != computer.Secret && (name != "computer_event" || secret != computer.AgentKey))
                return null;
            switch (name)
            {
                case "computer_checkin":
                    computer.Protecting = (bool?)body["p_protecting"] ?? false;
                    computer.BrowserLock = (bool?)body["p_browser_lock"] ?? false;
                    computer.LastCheckin = DateTimeOffset.UtcNow;
                    return new() { ["shield_on"] = computer.ShieldOn, ["agent_key"] = computer.AgentKeyStored ? null : computer.AgentKey };
                case "computer_hits":
                    var hits = body["p_hits"]?.AsArray() ?? [];
                    computer.Hits.AddRange(hits.Select(h => h!.DeepClone()));
                    return new() { ["accepted"] = hits.Count };
                case "computer_event":
                    var e = (JsonObject)body.DeepClone();
                    e.Remove("p_secret");
                    computer.Events.Add(e);
                    if ((string?)body["p_event"] == "agent_key_stored") computer.AgentKeyStored = true;
                    if ((string?)body["p_event"] == "removed") computer.Removed = true;
                    return new() { ["ok"] = true };
                default:
                    return new() { ["message"] = $"No function {name}" };
            }
        }
    }

    /// <summary>The phone's side: link a code, set a PC's shield, remove a PC.</summary>
    public JsonObject? Phone(string action, JsonObject body)
    {
        lock (_lock)
        {
            if (action == "link")
            {
                var code = _codes.FirstOrDefault(c => c.Text == (string?)body["code"] && !c.Expired && c.Device is null);
                if (code is null) return null;
                var pc = new Computer(Guid.NewGuid().ToString(), code.Name, (string?)body["owner"] ?? "Owner", Token(), Token());
                _computers[pc.Id] = pc;
                code.Device = pc.Id;
                return new() { ["device"] = pc.Id };
            }
            if (!_computers.TryGetValue((string?)body["device"] ?? "", out var computer)) return null;
            if (action == "shield") computer.ShieldOn = (bool?)body["on"] ?? true;
            else if (action == "remove") computer.Removed = true;
            else return null;
            return new() { ["ok"] = true };
        }
    }

    /// <summary>What every PC that was linked reported, for a person or a test.</summary>
    public JsonArray Computers()
    {
        lock (_lock)
            return new JsonArray(_computers.Values.Select(c => (JsonNode)new JsonObject
            {
                ["device"] = c.Id, ["name"] = c.Name, ["owner"] = c.Owner, ["shieldOn"] = c.ShieldOn,
                ["protecting"] = c.Protecting, ["browserLock"] = c.BrowserLock, ["lastCheckin"] = c.LastCheckin,
                ["agentKey"] = c.AgentKey, ["agentKeyStored"] = c.AgentKeyStored, ["removed"] = c.Removed,
                ["hits"] = new JsonArray(c.Hits.Select(h => h.DeepClone()).ToArray()),
                ["events"] = new JsonArray(c.Events.Select(e => e.DeepClone()).ToArray()),
            }).ToArray());
    }

    private static string Token() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));

    private sealed record Code(string Text, string Claim, string Name, DateTimeOffset Expires)
    {
        public string? Device { get; set; }
        public bool Expired => DateTimeOffset.UtcNow > Expires;
    }

    private sealed record Computer(string Id, string Name, string Owner, string Secret, string AgentKey)
    {
        public bool ShieldOn { get; set; }
        public bool Protecting { get; set; }
        public bool BrowserLock { get; set; }
        public DateTimeOffset? LastCheckin { get; set; }
        public bool AgentKeyStored { get; set; }
        public bool Removed { get; set; }
        public List<JsonNode> Hits { get; } = [];
        public List<JsonObject> Events { get; } = [];
    }
}
