using System.Diagnostics;
using System.Runtime.InteropServices;
using System.ServiceProcess;

namespace Busted.Service;

/// <summary>The program's version and the Windows service it installs.</summary>
public static partial class Installer
{
    public const string ServiceName = "Busted";

    public static string Version => typeof(Installer).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>Empties the working set on Windows; a long-running service gives back what a burst took.</summary>
    public static void TrimMemory()
    {
        if (OperatingSystem.IsWindows())
            SetProcessWorkingSetSize(Process.GetCurrentProcess().Handle, -1, -1);
    }

    public static bool ServiceExists =>
        OperatingSystem.IsWindows() && ServiceController.GetServices().Any(s => s.ServiceName == ServiceName);

    public static bool ServiceRunning()
    {
        if (!OperatingSystem.IsWindows()) return false;
        try
        {
            using var service = new ServiceController(ServiceName);
            return service.Status == ServiceControllerStatus.Running;
        }
        catch (InvalidOperationException) { return false; }
    }

    [LibraryImport("kernel32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool SetProcessWorkingSetSize(nint process, nint minimum, nint maximum);
}
