using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json.Nodes;
using Busted.Core;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Busted.Service;

/// <summary>
/// The named pipe from the UI and the CLI. Local System listens; ordinary
/// accounts connect. The pipe is ACL'd to System and Administrators, plus
/// read/write for Interactive users.
///
/// Identity is the caller's SID, taken by impersonating the client. One request
/// per connection, newline-delimited JSON.
/// </summary>
public sealed class ControlServer(
    Reporter reporter,
    IEngineHost engine,
    BackendConfig config,
    ILogger<ControlServer> log) : BackgroundService
{
    public const string PipeName = "Busted.Control";

    protected override async Task ExecuteAsync(CancellationToken stop)
    {
        try
        {
            // Resolve the service's own identity, SID and role once at start-up, so the first real
            // request's impersonated checks don't pay that first-use cost inside its ten-second
            // budget.
            using var me = WindowsIdentity.GetCurrent(TokenAccessLevels.Duplicate | TokenAccessLevels.Query);
            _ = me.User?.Value;
            _ = new WindowsPrincipal(me).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch (Exception e) { log.LogWarning("Control channel warm-up: {Error}", e.Message); }

        while (!stop.IsCancellationRequested)
        {
            NamedPipeServerStream pipe;
            try { pipe = Create(); }
            catch (Exception e)
            {
                log.LogError("Control channel unavailable: {Error}", e.Message);
                // ContinueWith swallows the cancellation from Delay, so shutdown leaves the wait
                // quietly and the loop condition ends it.
                await Task.Delay(TimeSpan.FromSeconds(30), stop).ContinueWith(_ => { }, TaskScheduler.Default);
                continue;
            }
            // Disposed at the end of each loop pass, so the next Create() can reuse the name,
            // since only one instance is allowed.
            await using var _ = pipe;

            try
            {
                await pipe.WaitForConnectionAsync(stop);
                using var bound = CancellationTokenSource.CreateLinkedTokenSource(stop);
                bound.CancelAfter(TimeSpan.FromSeconds(10));
                // Each request gets ten seconds from connection, so a client that connects and
                // never writes can't hold the only pipe instance and lock everyone else out.
                await Serve(pipe, bound.Token);
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
            catch (Exception e) { log.LogWarning("Control request failed: {Error}", e.ToString()); }
        }
    }

    /// <summary>SYSTEM and Administrators get full control; interactive users may
    /// connect. What each caller may do is checked against its SID in Handle().
    /// FirstPipeInstance makes creation fail if another process already owns the
    /// name.</summary>
    private static NamedPipeServerStream Create()
    {
        var acl = new PipeSecurity();
        acl.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
        acl.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
        acl.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.InteractiveSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
        return NamedPipeServerStreamAcl.Create(PipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte,
                                               PipeOptions.Asynchronous | PipeOptions.FirstPipeInstance,
                                               4096, 4096, acl);
    }

    private async Task Serve(NamedPipeServerStream pipe, CancellationToken token)
    {
        var line = await ReadLine(pipe, token);
        string? sid = null;
        bool admin = false;
        // The SID is read only after a line has arrived, because impersonating a named-pipe client
        // needs data read from it first. If RunAsClient fails, the exception reaches the loop's
        // catch and no reply is sent.
        pipe.RunAsClient(() =>
        {
            using var who = WindowsIdentity.GetCurrent(TokenAccessLevels.Duplicate | TokenAccessLevels.Query);
            sid = who.User?.Value;
            admin = new WindowsPrincipal(who).IsInRole(WindowsBuiltInRole.Administrator);
        });

        // Empty or non-object input gives a null request, which becomes cmd "" and "Unknown
        // command."; malformed JSON throws and the caller gets no reply.
        var request = JsonNode.Parse(line) as JsonObject;
        var response = await Handle(request?["cmd"]?.GetValue<string>() ?? "", request, sid, admin);
        var bytes = Encoding.UTF8.GetBytes(response.ToJsonString() + "\n");
        await pipe.WriteAsync(bytes, token);
        await pipe.FlushAsync(token);
    }

    /// <summary>`sid` is the caller's identity. Some commands check it against the
    /// linked owner; removal and the browser lock also accept an administrator.
    /// BrowserLock lives in the service so its enforcement runs with the
    /// service's privilege.</summary>
    private async Task<JsonObject> Handle(string cmd, JsonObject? request, string? sid, bool admin)
    {
        if (sid is null) return Error("Couldn't tell who is asking.");

        var owner = reporter.OwnerSid;
        // A null owner never matches, so before linking no one counts as owner, and only
        // administrators pass the owner-or-admin checks.
        bool isOwner = owner is not null && owner == sid;

        switch (cmd)
        {
            case "status":
                return Ok(new JsonObject { ["owner"] = isOwner, ["admin"] = admin });

            case "link":
                var name = request?["name"]?.GetValue<string>()?.Trim();
                if (string.IsNullOrEmpty(name)) name = Environment.MachineName;
                var refused = await reporter.StartLink(name, sid);
                return refused is null ? Ok() : Error(refused);

            case "cancel":
                reporter.CancelLink();
                return Ok();

            case "unlink":
                if (!isOwner && !admin)
                    return Error("Only the person who linked this PC, or an administrator, can remove it.");
                log.LogInformation("Removing this PC from Busted");
                bool gone = await reporter.Removing();
                return gone ? Ok() : Error("Removed here, but the server couldn't be told (friends will see it as off).");

            case "browserlock":
                // Only the linked person (or an administrator) may arm/disarm the
                // browser lock. Acts here, where the privilege is.
                if (!isOwner && !admin)
                    return Error("Only the person who linked this PC, or an administrator, can change the browser lock.");
                if (!reporter.Linked) return Error("This PC isn't linked.");
                // A missing "on" arms the lock; only an explicit false disarms it.
                bool on = request?["on"]?.GetValue<bool>() ?? true;
                reporter.SetBrowserLock(on);
                return Ok();

            // Only the account that linked this PC may take the agent key.
            case "agentkey":
                // Administrators are not enough here, since the reply carries the agent key plus
                // the backend URL and API key.
                if (!isOwner) return Error("Only the person who linked this PC can do that.");
                var key = reporter.AgentKey();
                return key is null
                    ? Error("No key waiting.")
                    : Ok(new JsonObject { ["key"] = key, ["url"] = config.BaseUrl.ToString(),
                                          ["apiKey"] = config.Key });

            case "agentkeystored":
                if (!isOwner) return Error("Only the person who linked this PC can do that.");
                reporter.AgentKeyStored();
                return Ok();

            default:
                return Error("Unknown command.");
        }
    }

    private JsonObject Ok(JsonObject? extra = null)
    {
        var status = JsonNode.Parse(System.Text.Json.JsonSerializer.Serialize(
            reporter.Status(engine.ListCount, config.BaseUrl.Host), ServiceJson.Default.ServiceStatus))!;
        var result = new JsonObject
        {
            ["ok"] = true,
            ["status"] = status,
            ["version"] = Installer.Version,
        };
        // Extra fields are copied after the base ones and may overwrite them; DeepClone is needed
        // because a JsonNode can have only one parent.
        foreach (var (key, value) in extra ?? new JsonObject())
            result[key] = value?.DeepClone();
        return result;
    }

    private static JsonObject Error(string message) =>
        new() { ["ok"] = false, ["error"] = message };

    private static async Task<string> ReadLine(Stream stream, CancellationToken token)
    {
        var buffer = new List<byte>();
        var chunk = new byte[256];
        // Requests are capped at about 8 KiB, checked per read, so the buffer can reach 8192 + 255
        // bytes before the loop stops.
        while (buffer.Count < 8192)
        {
            var read = await stream.ReadAsync(chunk, token);
            if (read == 0) break;
            var hit = Array.IndexOf(chunk, (byte)0x0A, 0, read);
            // Bytes after the newline in the same read are dropped, which fits one request per
            // connection.
            buffer.AddRange(chunk.Take(hit >= 0 ? hit : read));
            if (hit >= 0) break;
        }
        return Encoding.UTF8.GetString(buffer.ToArray());
    }

    /// <summary>Client side, for the CLI. Null when the service isn't running, so
    /// the CLI can fall back instead of failing.</summary>
    public static JsonObject? Send(JsonObject request, int timeoutMs = 5000)
    {
        using var client = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut,
                                                     PipeOptions.None, TokenImpersonationLevel.Identification);
        // Only a connect timeout yields null; other failures, such as access denied, propagate to
        // the caller.
        try { client.Connect(timeoutMs); }
        catch (TimeoutException) { return null; }

        var bytes = Encoding.UTF8.GetBytes(request.ToJsonString() + "\n");
        client.Write(bytes);
        client.Flush();

        using var reader = new StreamReader(client, Encoding.UTF8);
        var line = reader.ReadLine();
        return line is null ? null : JsonNode.Parse(line) as JsonObject;
    }
}
