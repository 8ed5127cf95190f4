// Starts the stand-in for the backend, the phone and the update server (see Backend.cs).
// dotnet run --project stubs/Busted.Stubs -- [--urls http://127.0.0.1:5080] [--key KEY] [--updates DIR]
using Busted.Stubs;

string Option(string name, string fallback) =>
    args.SkipWhile(a => a != name).Skip(1).FirstOrDefault() ?? fallback;

var url = Option("--urls", "http://127.0.0.1:5080");
var backend = new Backend(Option("--key", "local-key"));
var app = Backend.Start(backend, url, Option("--updates", Path.GetFullPath("updates")));
Console.WriteLine($"Backend stand-in on {url} (apikey {backend.Key}); Ctrl+C stops it.");
app.WaitForShutdown();
