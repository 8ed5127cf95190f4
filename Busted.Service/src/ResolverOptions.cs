using System.Net;

namespace Busted.Service;

public sealed class ResolverOptions
{
    /// <summary>
    /// The default IPv4 listen address is a loopback address other than 127.0.0.1.
    /// </summary>
    public IPAddress Listen { get; set; } = IPAddress.Parse("127.83.84.1");
    /// <summary>
    /// Set to null when the IPv6 bind fails.
    /// </summary>
    public IPAddress? ListenV6 { get; set; } = IPAddress.IPv6Loopback;

    /// Injectable for tests; the deployed forwarder asks the OS.
    public Func<List<IPAddress>>? UpstreamProvider { get; set; }
    /// Explicit upstream set (tests against a fake server).
    public IReadOnlyList<IPAddress>? Upstreams { get; set; }
}
