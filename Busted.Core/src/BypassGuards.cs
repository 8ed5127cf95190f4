using System.Collections.Generic;

namespace Busted.Core;

/// <summary>What a bypass guard does with one query.</summary>
public enum GuardAction { Pass, NoData, NameError }

public static class BypassGuards
{
    /// <summary>Firefox's DNS-over-HTTPS canary domain; answered NXDOMAIN.</summary>
    public const string FirefoxCanary = "use-application-dns.net";

    /// <summary>The designated-resolver discovery name; answered NODATA.</summary>
    public const string ResolverDiscovery = "_dns.resolver.arpa";

    /// <summary>Guard decision for <paramref name="name"/>; only class IN queries are matched.</summary>
    public static GuardAction Decide(string name, ushort qtype, ushort qclass)
    {
        // Queries of any class other than IN always pass.
        if (qclass != ShieldPolicy.ClassIN) return GuardAction.Pass;
        // NXDOMAIN on this canary name tells Firefox not to turn on its own DNS-over-HTTPS.
        if (name == FirefoxCanary) return GuardAction.NameError;
        // Covers the discovery name itself and any name under it, such as _dns names for a
        // specific resolver.
        if (name == ResolverDiscovery || name.EndsWith("._dns.resolver.arpa", System.StringComparison.Ordinal))
            return GuardAction.NoData;
        if (ShieldPolicy.RelayNames.Contains(name)) return GuardAction.NoData;
        if (IsEncryptedDnsHost(name)) return GuardAction.NoData;
        return GuardAction.Pass;
    }

    /// <summary>Named encrypted-DNS (DoH/DoT/DoQ) provider hosts.</summary>
    public static readonly HashSet<string> EncryptedDnsHosts = new(System.StringComparer.Ordinal)
    {
        "dns.google", "dns.google.com", "dns64.dns.google",
        "cloudflare-dns.com", "one.one.one.one", "1dot1dot1dot1.cloudflare-dns.com",
        "dns.quad9.net", "dns9.quad9.net", "dns10.quad9.net", "dns11.quad9.net",
        "doh.opendns.com", "doh.familyshield.opendns.com", "dns.umbrella.com",
        "doh.cleanbrowsing.org", "doh.cira.ca", "canadianshield.cira.ca",
        "dns.nextdns.io", "nextdns.io",
        "dns.adguard.com", "dns.adguard-dns.com", "adguard-dns.io",
        "dns.controld.com", "freedns.controld.com",
        "doh.dns.sb", "dns.mullvad.net", "doh.mullvad.net", "doh.xfinity.com",
        "dns0.eu", "zero.dns0.eu", "kids.dns0.eu",
        "ordns.he.net", "dns.alidns.com", "doh.pub", "dns.switch.ch", "doh.libredns.gr",
        "dns.digitale-gesellschaft.ch",
    };

    /// <summary>True when <paramref name="name"/> is a subdomain-closed member of
    /// <see cref="EncryptedDnsHosts"/>; empty labels (trailing dots) are never members.</summary>
    public static bool IsEncryptedDnsHost(string name)
    {
        // Strips one leading label per pass, so a.dns.google is checked as a.dns.google, then
        // dns.google (a match).
        var n = name;
        while (true)
        {
            // An empty string, left after a trailing dot, is never in the set, so the walk ends
            // false.
            if (EncryptedDnsHosts.Contains(n)) return true;
            int dot = n.IndexOf('.');
            // A last label with no dot ("google") ends the walk; bare top-level names are never
            // matched.
            if (dot < 0) return false;
            n = n[(dot + 1)..];
        }
    }
}
