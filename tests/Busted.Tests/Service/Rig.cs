using System.Text.Json.Nodes;
using Busted.Service;
using Busted.Stubs;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace Busted.Tests.Service;

/// <summary>The service's parts joined as Program joins them, with Store.Dir in a folder of the test's
/// own and backend.json pointing at the stand-in.</summary>
public sealed class Rig : IAsyncDisposable
{
    public const string Key = "test-key";
    private readonly WebApplication _app;

    public Rig(bool test = true)
    {
        // Store.Dir is static, so each Rig points every Store user at a fresh temp folder; the
        // tests that build one must not run in parallel.
        Store.Dir = Directory.CreateTempSubdirectory("busted-").FullName;
        Directory.CreateDirectory(Updates);
        Backend = new Backend(Key);
        // Port 0 lets the OS pick a free port, so Url is read back from the started app rather
        // than fixed.
        _app = Backend.Start(Backend, "http://127.0.0.1:0", Updates);
        Url = _app.Urls.First();
        File.WriteAllText(Path.Combine(Store.Dir, "backend.json"),
            new JsonObject { ["url"] = Url, ["key"] = Key, ["countAlways"] = true, ["updateUrl"] = Url + "/updates/manifest.json" }.ToJsonString());
        var services = new ServiceCollection().AddLogging();
        global::Busted.Service.Program.Register(services, test);
        Provider = services.BuildServiceProvider();
    }

    public Backend Backend { get; }
    public string Url { get; }
    public string Updates => Path.Combine(Store.Dir, "served");
    public ServiceProvider Provider { get; }
    public T Get<T>() where T : notnull => Provider.GetRequiredService<T>();

    /// <summary>Links the reporter with a code the phone enters.</summary>
    public async Task<string> Link(string owner = "Sam")
    {
        var reporter = Get<Reporter>();
        // A short poll keeps the link well inside the roughly five seconds that Until waits.
        reporter.LinkPoll = TimeSpan.FromMilliseconds(50);
        Assert.Null(await reporter.StartLink("Den PC", "S-1-5-21-7"));
        var code = reporter.Status(0, "").Linking!.Code;
        var device = (string)Backend.Phone("link", new JsonObject { ["code"] = code, ["owner"] = owner })!["device"]!;
        await Until(() => reporter.Linked);
        return device;
    }

    public JsonObject Computer(string device) =>
        Backend.Computers().Select(c => c!.AsObject()).Single(c => (string?)c["device"] == device);

    public static async Task Until(Func<bool> done)
    {
        // Up to 100 tries 50 ms apart, about five seconds. The final assert checks once more, so a
        // condition that turns true on the last delay still passes.
        for (var i = 0; i < 100 && !done(); i++) await Task.Delay(50);
        Assert.True(done());
    }

    public async ValueTask DisposeAsync()
    {
        await Provider.DisposeAsync();
        await _app.DisposeAsync();
    }
}
