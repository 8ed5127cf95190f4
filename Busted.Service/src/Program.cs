using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics.Eventing.Reader;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text.Json;
using Busted.Core;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.EventLog;
using Microsoft.Win32;

namespace Busted.Service;

/// <summary>The decision logic, independent of the listeners and the OS plumbing.</summary>
public interface IEngineHost
{
    int ListCount { get; }
    /// <summary>
    /// overTcp says whether the query came in over TCP rather than UDP. The answer is left to the
    /// implementation.
    /// </summary>
    EngineResult Decide(byte[] query, bool overTcp);
}

/// <summary>The start: <c>Busted service [--test]</c> runs the service; <c>setup-install</c> and
/// <c>uninstall</c> are the installer's verbs; no argument opens the window, <c>--hidden</c> on the tray.</summary>
public static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        switch (args.FirstOrDefault())
        {
            case "service":
                BuildHost(args.Contains("--test")).Run();
                return 0;
            case "setup-install":
                return Installer.SetupInstall();
            case "uninstall":
                return Installer.Uninstall();
#if WINDOWS
            case null or "--hidden":
                // One window per user: a second start shows the first one.
                using (var show = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\Busted.Show", out var first))
                {
                    if (!first) { show.Set(); return 0; }
                    System.Windows.Forms.Application.EnableVisualStyles();
                    System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
                    System.Windows.Forms.Application.Run(new MainForm(args.Contains("--hidden"), show));
                }
                return 0;
#endif
            default:
                Console.Error.WriteLine("Usage: Busted [--hidden] | service [--test] | setup-install | uninstall");
                return 2;
        }
    }

    internal static IHost BuildHost(bool test)
    {
        var builder = Host.CreateApplicationBuilder();
        // Started by the service manager: its power, session and shutdown notes reach ServiceEvents.
        if (Microsoft.Extensions.Hosting.WindowsServices.WindowsServiceHelpers.IsWindowsService())
        {
            builder.Services.AddWindowsService(o => o.ServiceName = Installer.ServiceName);
            builder.Services.AddSingleton<IHostLifetime, BustedLifetime>();
            builder.Services.Configure<EventLogSettings>(s => s.SourceName = Installer.ServiceName);
        }
        Register(builder.Services, test);
        return builder.Build();
    }

    internal static void Register(IServiceCollection services, bool test)
    {
        services.AddSingleton<ServiceEvents>();
        services.AddSingleton(new RunMode(test));
        services.AddSingleton<ResolverOptions>();
        services.AddSingleton(_ => BackendConfig.Load());
        services.AddSingleton<EngineHost>();
        services.AddSingleton<IEngineHost>(p => p.GetRequiredService<EngineHost>());
        services.AddSingleton<SessionGate>();
        services.AddSingleton<Reporter>();
        services.AddSingleton<NetworkGuard>();
        services.AddSingleton<WfpGuard>();
        services.AddSingleton<BrowserLock>();
        // One resolver, hosted too: GuardService waits until it listens.
        services.AddSingleton<Resolver>();
        services.AddHostedService(p => p.GetRequiredService<Resolver>());
        services.AddHostedService<GuardService>();
        services.AddHostedService<ReporterService>();
        services.AddHostedService<ControlServer>();
        services.AddHostedService<Updater>();
    }
}
