using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace Busted.Service;

/// <summary>
/// Sets every adapter's DNS server to Busted's listen address, saving the previous settings
/// to disk first so they can be put back on shut down.
///
/// Also applied: a Name Resolution Policy Table entry pointing at Busted's listen address.
/// </summary>
public sealed class NetworkGuard
{
    /// <summary>Where settings Busted changed are recorded so they can survive a restart.</summary>
    private static readonly string StatePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "Busted", "network.json");

    // SYSTEM\CurrentControlSet\Services\Dnscache\Parameters\DnsPolicyConfig\{...}
    public const string NrptKey = @"SYSTEM\CurrentControlSet\Services\Dnscache\Parameters\DnsPolicyConfig\{B05EED00-0000-4000-8000-0000B0573ED1}";

    private readonly ResolverOptions _options;
    private readonly ILogger<NetworkGuard> _log;
    private readonly Lock _lock = new();

    public NetworkGuard(ResolverOptions options, ILogger<NetworkGuard> log)
    {
        _options = options;
        _log = log;
    }

    public bool Applied { get; private set; }

    public void Apply()
    {
        using Lock.Scope _ = _lock.EnterScope();

        // A missing, unreadable or malformed state file counts as empty, so a first run records
        // every candidate adapter's originals.
        var state = Load() ?? new SavedState([]);
        var v4 = _options.Listen.ToString();
        var v6 = _options.ListenV6?.ToString();

        foreach (var nic in Candidates())
        {
            var id = nic.Id;
            var saved = state.Adapters.FirstOrDefault(a => a.Id == id);
            if (saved is null)
            {
                var originalV4 = Native.GetNameServers(id, ipv6: false) ?? "";
                var originalV6 = Native.GetNameServers(id, ipv6: true) ?? "";

                // IPv6 is only managed when the adapter already has a non-site-local IPv6 server
                // and a v6 listen address is configured; restore touches IPv6 only under the same
                // flag.
                var managesV6 = nic.GetIPProperties().DnsAddresses
                    .Any(a => a.AddressFamily == AddressFamily.InterNetworkV6 && !a.IsIPv6SiteLocal) && v6 is not null;

                saved = new AdapterState(id, nic.Name, originalV4, originalV6, managesV6);
                state.Adapters.Add(saved);
                // Saving per adapter before the set means a crash mid-loop still leaves the
                // original servers on disk; a restart then finds the entry and never overwrites
                // the original with Busted's own address.
                Save(state);      // record the original before changing anything, not after
            }

            // Setting only on difference keeps repeated Apply calls from rewriting unchanged
            // settings.
            if (Native.GetNameServers(id, ipv6: false) != v4)
            {
                Native.SetNameServers(id, ipv6: false, v4);
            }
            if (saved.ManageV6 && v6 is not null && Native.GetNameServers(id, ipv6: true) != v6)
            {
                Native.SetNameServers(id, ipv6: true, v6);
            }
        }

        EnsureNrpt();
        Native.FlushDnsCache();
        Applied = true;
    }

    /// <summary>Puts everything back.</summary>
    public void Restore()
    {
        using Lock.Scope _ = _lock.EnterScope();

        var state = Load();
        var failed = new List<AdapterState>();
        // With no state file there is nothing to put back, but the policy entry is still removed.
        foreach (var saved in state?.Adapters ?? [])
        {
            try
            {
                Native.SetNameServers(saved.Id, ipv6: false, saved.OriginalV4);
                if (saved.ManageV6)
                {
                    Native.SetNameServers(saved.Id, ipv6: true, saved.OriginalV6);
                }
            }
            catch (Exception ex)
            {
                // Keep going: a removed adapter shouldn't block the rest of the restore. Its
                // originals stay on disk for a later restore.
                _log.LogWarning("Couldn't restore {Adapter}: {Error}", saved.Name, ex.Message);
                failed.Add(saved);
            }
        }

        // Missing keys are ignored, so Restore also works when Apply never ran or ran partly.
        Registry.LocalMachine.DeleteSubKeyTree(NrptKey, throwOnMissingSubKey: false);
        // Notifying before the flush makes the cache service drop the policy before it resolves
        // anew.
        Native.NotifyDnsCacheParamChange();
        Native.FlushDnsCache();

        try
        {
            // The state file goes only after restoring, and keeps the adapters that weren't put
            // back; a failed delete leaves it, and a later Apply then reuses the recorded
            // originals rather than the current, Busted-pointed servers.
            if (failed.Count == 0) File.Delete(StatePath); else Save(new SavedState(failed));
        }
        catch (IOException)
        {
        }

        Applied = false;
    }

    /// <summary>
    /// The resolvers the active adapters used before Busted took over, so it can forward what it can't answer.
    /// </summary>
    public List<IPAddress> Upstreams()
    {
        var servers = new List<IPAddress>();
        var state = Load();

        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces()
                     .Where(n => n.OperationalStatus == OperationalStatus.Up))
        {
            // A saved original is what the user had; what's now set there may be Busted.
            var saved = state?.Adapters.FirstOrDefault(s => s.Id == nic.Id);

            var sources = new List<string?>();
            if (saved is null)
            {
                // An adapter never recorded still has its own servers, so the live list is used.
                sources.Add(string.Join(',', nic.GetIPProperties().DnsAddresses.Select(d => d.ToString())));
            }
            else
            {
                // An empty recorded original means the adapter took servers from DHCP, so those
                // are read from the registry instead.
                sources.Add(saved.OriginalV4.Length > 0 ? saved.OriginalV4 : DhcpServers(nic.Id, ipv6: false));
                if (saved.ManageV6)
                {
                    sources.Add(saved.OriginalV6.Length > 0 ? saved.OriginalV6 : DhcpServers(nic.Id, ipv6: true));
                }
            }

            foreach (var text in sources.SelectMany(l => (l ?? "").Split([',', ' '], StringSplitOptions.RemoveEmptyEntries)))
            {
                if (!IPAddress.TryParse(text, out var address)) continue;
                // Loopback, site-local and the listen address itself are dropped so forwarding
                // never loops back into Busted.
                if (IPAddress.IsLoopback(address) || address.IsIPv6SiteLocal) continue;
                if (address.Equals(_options.Listen)) continue;
                // Duplicates across adapters are kept once, in first-seen order.
                if (!servers.Contains(address)) servers.Add(address);
            }
        }

        return servers;
    }

    private IEnumerable<NetworkInterface> Candidates() =>
        NetworkInterface.GetAllNetworkInterfaces().Where(n =>
        {
            if (n.OperationalStatus != OperationalStatus.Up) return false;
            if (n.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel) return false;

            // An adapter already recorded stays managed whatever servers it currently has.
            var state = Load();
            // Checking the state first keeps an adapter whose only server is now Busted's loopback
            // address from being dropped by the filter below.
            if (state is not null && state.Adapters.Any(a => a.Id == n.Id)) return true;

            return n.GetIPProperties().DnsAddresses.Any(d => !d.IsIPv6SiteLocal && !IPAddress.IsLoopback(d));
        });

    private void EnsureNrpt()
    {
        using var key = Registry.LocalMachine.OpenSubKey(NrptKey);
        // Returns early when the entry already points at the listen address, so the cache service
        // is not notified again.
        if (key?.GetValue("GenericDNSServers") as string == _options.Listen.ToString()) return;

        using var create = Registry.LocalMachine.CreateSubKey(NrptKey)!;
        create.SetValue("Version", 2, RegistryValueKind.DWord);
        // The single name "." makes the policy cover every namespace.
        create.SetValue("Name", new[] { "." }, RegistryValueKind.MultiString);
        create.SetValue("ConfigOptions", 8, RegistryValueKind.DWord);          // DNS server option
        create.SetValue("GenericDNSServers", _options.Listen.ToString(), RegistryValueKind.String);
        create.SetValue("IPSECCARestriction", "", RegistryValueKind.String);
        Native.NotifyDnsCacheParamChange();
    }

    private static string? DhcpServers(string id, bool ipv6)
    {
        var path = ipv6
            ? $@"SYSTEM\CurrentControlSet\Services\Tcpip6\Parameters\Interfaces\{id}"
            : $@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\{id}";
        using var key = Registry.LocalMachine.OpenSubKey(path);
        return key?.GetValue("DhcpNameServer") as string;
    }

    private static SavedState? Load()
    {
        try
        {
            return System.Text.Json.JsonSerializer.Deserialize(File.ReadAllText(StatePath), StateJson.Default.SavedState);
        }
        catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static void Save(SavedState state)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(StatePath)!);
        File.WriteAllText(StatePath, System.Text.Json.JsonSerializer.Serialize(state, StateJson.Default.SavedState));
    }

    public sealed record SavedState(List<AdapterState> Adapters);

    public sealed record AdapterState(string Id, string Name, string OriginalV4, string OriginalV6, bool ManageV6);
}
