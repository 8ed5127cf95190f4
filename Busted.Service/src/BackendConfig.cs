using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Busted.Service;

/// <summary>Where the backend lives: read from <c>backend.json</c> in the store folder on every call,
/// with a built-in default when the file is missing or incomplete.</summary>
public sealed record BackendConfig(Uri BaseUrl, string Key, bool CountAlways, string? UpdateUrl = null)
{
    public static BackendConfig Load()
    {
        try
        {
            // The file is read fresh on every call, so edits take effect without a restart.
            var j = JsonNode.Parse(File.ReadAllText(Path.Combine(Store.Dir, "backend.json")));
            if (j?["url"]?.GetValue<string>() is { } url && j["key"]?.GetValue<string>() is { } key)
                return new BackendConfig(new Uri(url), key,
                    j["countAlways"]?.GetValue<bool>() ?? false, j["updateUrl"]?.GetValue<string>());
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException
            or InvalidOperationException or UriFormatException) { }
        // Used when the file is missing, unreadable, has a bad URL, or lacks "url" or "key". Both
        // of those are required and read together.
        return new BackendConfig(
            new Uri("https://backend.example"),
            "YOUR_SUPABASE_PUBLISHABLE_KEY",
            false,
            Updater.ManifestUrl);
    }
}

/// <summary>Calls the backend's functions, one POST each. An answer that is not JSON is a failure; a
/// recognised refusal is <c>Unauthorized</c>; a single non-object value is unwrapped.</summary>
public sealed class BackendApi : IDisposable
{
    public enum Status { Ok, Unauthorized, Failed }

    /// <summary>
    /// One client per instance, and a 20 second limit covers each whole request.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private BackendConfig _config;

    public BackendApi(BackendConfig config) => _config = config;

    public void Dispose() => _http.Dispose();

    public async Task<(Status, JsonNode?)> Call(string function, JsonObject body, CancellationToken token = default)
    {
        // The path is rooted, so any path in BaseUrl is replaced by /functions/v1/ plus the
        // function name.
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_config.BaseUrl, "/functions/v1/" + function))
        { Content = new StringContent(BackendAuth.ForBody(body, _config.Key, _config.CountAlways).ToJsonString()) };
        request.Headers.TryAddWithoutValidation("apikey", _config.Key);

        using var response = await _http.SendAsync(request, token);
        var text = await response.Content.ReadAsStringAsync(token);
        JsonNode? json;
        // An empty or non-JSON body fails whatever the HTTP status is. A network error or timeout
        // from SendAsync is thrown, not returned as Failed.
        try { json = JsonNode.Parse(text); }
        catch (JsonException) { return (Status.Failed, null); }

        // The gateway's own 401 and the function's 401 are separate, unmistakable shapes.
        if (json is JsonObject obj && obj["message"] is JsonValue message
            && message.GetValue<string>() is "invalid jwt" or "Invalid API key" or "Unauthorized")
            return (Status.Unauthorized, null);

        // A successful reply holding exactly one non-object property is unwrapped. For example,
        // {"n":5} yields 5.
        if (response.IsSuccessStatusCode && json is JsonObject { Count: 1 } rows
            && rows.FirstOrDefault().Value is { } only && only is not JsonObject)
            return (Status.Ok, only);

        // Any other object counts as Ok on a success status. An error status, arrays, plain values
        // and a null body fail.
        return response.IsSuccessStatusCode && json is JsonObject ? (Status.Ok, json) : (Status.Failed, null);
    }
}
