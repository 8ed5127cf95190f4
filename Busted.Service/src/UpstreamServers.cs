using System.Net;
using System.Net.NetworkInformation;

namespace Busted.Service;

/// The forwarder's upstreams are the machine's current DNS servers,
/// asked of the OS at each use: picked once at startup, a laptop that
/// spent the night suspended would forward into a network it left
/// hours earlier.
public static class UpstreamServers
{
    public static List<IPAddress> Current(IPAddress self)
    {
        var found = new List<IPAddress>();
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            // Interfaces that are down, loopback or tunnel do not supply upstreams.
            if (nic.OperationalStatus != OperationalStatus.Up ||
                nic.NetworkInterfaceType is NetworkInterfaceType.Loopback
                    or NetworkInterfaceType.Tunnel)
                continue;
            foreach (var dns in nic.GetIPProperties().DnsAddresses)
            {
                // The forwarder's own address and loopback servers are skipped, so queries are
                // never sent back to this resolver.
                if (dns.Equals(self) || IPAddress.IsLoopback(dns)) continue;
                if (dns.IsIPv6SiteLocal) continue;
                // Each server appears once, in the order found across interfaces.
                if (!found.Contains(dns)) found.Add(dns);
            }
        }
        return found;
    }
}
