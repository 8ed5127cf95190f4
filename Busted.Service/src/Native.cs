using System.Runtime.InteropServices;

namespace Busted.Service;

/// <summary>The Windows calls NetworkGuard makes: each adapter's DNS servers, the DNS Client's cache
/// and its parameters.</summary>
public static partial class Native
{
    private const ulong SettingIpv6 = 0x1, SettingNameServer = 0x2;
    private const uint ScManagerConnect = 0x1, ServicePauseContinue = 0x40, ControlParamChange = 6;

    /// <summary>The adapter's own server list, comma-separated; empty when it takes them from DHCP.</summary>
    public static string? GetNameServers(string adapterId, bool ipv6)
    {
        var settings = new DnsInterfaceSettings { Version = 1, Flags = SettingNameServer | (ipv6 ? SettingIpv6 : 0) };
        Check(GetInterfaceDnsSettings(Guid.Parse(adapterId), ref settings), "GetInterfaceDnsSettings");
        try { return Marshal.PtrToStringUni(settings.NameServer) ?? ""; }
        finally { FreeInterfaceDnsSettings(ref settings); }
    }

    /// <summary>Sets the adapter's server list; empty gives it back to DHCP.</summary>
    public static void SetNameServers(string adapterId, bool ipv6, string servers)
    {
        var text = Marshal.StringToHGlobalUni(servers);
        try
        {
            var settings = new DnsInterfaceSettings
            {
                Version = 1, Flags = SettingNameServer | (ipv6 ? SettingIpv6 : 0), NameServer = text,
            };
            Check(SetInterfaceDnsSettings(Guid.Parse(adapterId), ref settings), "SetInterfaceDnsSettings");
        }
        finally { Marshal.FreeHGlobal(text); }
    }

    public static void FlushDnsCache() => DnsFlushResolverCache();

    /// <summary>Tells the DNS Client service its parameters changed, so the NRPT entry takes effect.</summary>
    public static void NotifyDnsCacheParamChange()
    {
        var manager = OpenSCManagerW(null, null, ScManagerConnect);
        if (manager == 0) throw new InvalidOperationException($"OpenSCManager failed ({Marshal.GetLastPInvokeError()})");
        try
        {
            var service = OpenServiceW(manager, "Dnscache", ServicePauseContinue);
            if (service == 0) throw new InvalidOperationException($"OpenService failed ({Marshal.GetLastPInvokeError()})");
            try { ControlService(service, ControlParamChange, out _); }
            finally { CloseServiceHandle(service); }
        }
        finally { CloseServiceHandle(manager); }
    }

    private static void Check(uint result, string call)
    {
        if (result != 0) throw new InvalidOperationException($"{call} failed ({result})");
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct DnsInterfaceSettings
    {
        public uint Version;
        public ulong Flags;
        public nint Domain;
        public nint NameServer;
        public nint SearchList;
        public uint RegistrationEnabled;
        public uint RegisterAdapterName;
        public uint EnableLlmnr;
        public uint QueryAdapterName;
        public nint ProfileNameServer;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ServiceStatus
    {
        public uint Type, State, ControlsAccepted, Win32ExitCode, SpecificExitCode, CheckPoint, WaitHint;
    }

    [LibraryImport("iphlpapi.dll")]
    private static partial uint GetInterfaceDnsSettings(Guid adapter, ref DnsInterfaceSettings settings);

    [LibraryImport("iphlpapi.dll")]
    private static partial uint SetInterfaceDnsSettings(Guid adapter, ref DnsInterfaceSettings settings);

    [LibraryImport("iphlpapi.dll")]
    private static partial void FreeInterfaceDnsSettings(ref DnsInterfaceSettings settings);

    [LibraryImport("dnsapi.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool DnsFlushResolverCache();

    [LibraryImport("advapi32.dll", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    internal static partial nint OpenSCManagerW(string? machine, string? database, uint access);

    [LibraryImport("advapi32.dll", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    internal static partial nint OpenServiceW(nint manager, string name, uint access);

    [LibraryImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool ControlService(nint service, uint control, out ServiceStatus status);

    [LibraryImport("advapi32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static partial bool CloseServiceHandle(nint handle);
}
