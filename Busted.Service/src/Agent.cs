using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace Busted.Service;

/// <summary>The computer's own agent key: lets the service report off-events to the backend by itself
/// while the app does not answer.</summary>
public sealed class Agent
{
    private Saved? _saved;
    private DateTimeOffset? _missedSince;
    private bool _toldOff;
    private bool _busy;

    private static string Dir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Busted");

    private static string FilePath => Path.Combine(Dir, "agent.bin");

    public Agent() => _saved = Load();

    public bool HasKey => _saved != null;

    /// <summary>Handles one check-in's answer. The busy flag keeps a check still in flight from being
    /// stacked by the next one — each check may make two calls of its own.</summary>
    public async Task Seen(JsonObject? answer, Func<JsonObject, JsonObject?> send)
    {
        // Checks that arrive while one is still running are dropped, not queued, so at most one
        // check and its two sends run at a time.
        if (_busy) return;
        _busy = true;
        try
        {
            if (answer?["status"] is JsonNode st)
            {
                // Any answer from the app restarts the grace period and allows a later off-event
                // to be sent again.
                _missedSince = null;
                _toldOff = false;

                bool linked = st["linked"]?.GetValue<bool>() ?? false;
                bool owner = answer["owner"]?.GetValue<bool>() ?? false;
                // A missing or unreadable device id becomes Guid.Empty, so a saved key for a real
                // device no longer matches it and is forgotten.
                var id = Guid.TryParse(st["deviceId"]?.GetValue<string>(), out var g) ? g : Guid.Empty;

                // Held for a computer no longer linked, or a different one than we hold — forget it.
                if (_saved is not null && (!linked || _saved.DeviceId != id)) Forget();

                // A key is fetched only once, by the owner, for a linked computer with none held
                // and only when the app says one is waiting.
                if (linked && owner && _saved is null
                    && (st["agentKeyWaiting"]?.GetValue<bool>() ?? false))
                {
                    // The send call blocks — keep it off the caller's thread.
                    var got = await Task.Run(() => send(new JsonObject { ["cmd"] = "agentkey" }));
                    // The app hears "stored" only after the key is on disk, so a failed write
                    // leaves the app's key waiting for the next check.
                    if (got?["ok"]?.GetValue<bool>() == true
                        && got["key"]?.GetValue<string>() is { } key
                        && got["url"]?.GetValue<string>() is { } url
                        && got["apiKey"]?.GetValue<string>() is { } apiKey
                        && Save(new Saved(id, key, url, apiKey)))
                        await Task.Run(() => send(new JsonObject { ["cmd"] = "agentkeystored" }));
                }
                return;
            }
            else
            {
                // No answer from the app: enforce only with a key held and after the grace.
                var since = _missedSince ??= DateTimeOffset.UtcNow;
                // The first miss starts the clock. With a 60 second grace, misses at 0s and 30s do
                // nothing and a miss at 60s or later goes on to the service check.
                if (_saved is null || DateTimeOffset.UtcNow - since < TimeSpan.FromSeconds(60)) return;
            }

            var (exists, running) = await Task.Run(() => (Installer.ServiceExists, Installer.ServiceRunning()));
            // The key is dropped after a "removed" report, or after a refusal. A failed send keeps
            // it so the next check retries.
            if (!exists) { if (await Report("removed")) Forget(); return; }

            // Told off once; the flag clears only when the app answers again.
            if (running) return;
            // A failed send leaves the flag false, so each later check retries until one succeeds.
            if (!_toldOff) _toldOff = await Report("off");
        }
        finally { _busy = false; }
    }

    /// <summary>Sends one off-event as the agent itself. False when there is no key to send it with.</summary>
    private async Task<bool> Report(string what)
    {
        if (_saved is not { } s) return false;
        // Each report is sent to the URL and key handed over with the agent key, never to
        // backend.json, and with CountAlways off.
        using var backend = new BackendApi(new BackendConfig(new Uri(s.Url), s.ApiKey, false));
        BackendApi.Status status;
        try
        {
            (status, _) = await backend.Call("computer_event", new JsonObject
            {
                ["p_device"] = s.DeviceId.ToString(),
                ["p_secret"] = s.Key,
                ["p_event"] = what,
                ["p_at"] = DateTimeOffset.UtcNow.ToString("O"),
            });
        }
        // An unreachable server or a timeout is a failed send too.
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException) { return false; }
        // The server refused the key. No retrying a key that is dead.
        if (status == BackendApi.Status.Unauthorized) { Forget(); return true; }
        // Any other failure returns false, so the callers keep their state and try again on a
        // later check.
        return status == BackendApi.Status.Ok;
    }

    /// <summary>Drops the key, in memory and on disk. The file is deleted, not emptied.</summary>
    private void Forget()
    {
        _saved = null;
        // A missing file is not an error for File.Delete. Lock or permission failures are ignored,
        // and the in-memory copy is cleared anyway.
        try { File.Delete(FilePath); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private bool Save(Saved saved)
    {
        try
        {
            Directory.CreateDirectory(Dir);
            var store = new JsonObject
            {
                ["deviceId"] = saved.DeviceId.ToString(),
                ["key"] = saved.Key,
                ["url"] = saved.Url,
                ["apiKey"] = saved.ApiKey,
            };
            // The file can be read back only by the same Windows user on this computer, which is
            // the same scope Load uses.
            File.WriteAllBytes(FilePath, ProtectedData.Protect(Encoding.UTF8.GetBytes(store.ToJsonString()), null,
                DataProtectionScope.CurrentUser));
            // Memory is updated only after the write succeeds, so HasKey never claims a key that
            // Load would not find.
            _saved = saved;
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException) { return false; }
    }

    private static Saved? Load()
    {
        try
        {
            var j = JsonNode.Parse(Encoding.UTF8.GetString(ProtectedData.Unprotect(
                File.ReadAllBytes(FilePath), null, DataProtectionScope.CurrentUser)));
            // All four fields must be present or the file counts as holding no key. A missing
            // file, a bad decryption or a wrong type also ends in null.
            if (Guid.TryParse(j?["deviceId"]?.GetValue<string>(), out var id)
                && j?["key"]?.GetValue<string>() is { } key
                && j["url"]?.GetValue<string>() is { } url
                && j["apiKey"]?.GetValue<string>() is { } apiKey)
                return new Saved(id, key, url, apiKey);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException or JsonException or InvalidOperationException) { }
        return null;
    }

    private sealed record Saved(Guid DeviceId, string Key, string Url, string ApiKey);
}
