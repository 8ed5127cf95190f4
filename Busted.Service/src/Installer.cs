using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text.Json.Nodes;
using Microsoft.Win32;

namespace Busted.Service;

/// <summary>The program's version, the Windows service it installs, and the installer's verbs.</summary>
public static partial class Installer
{
    public const string ServiceName = "Busted";
    private const string RunKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
    private const uint ManagerAllAccess = 0xF003F, ServiceAllAccess = 0xF01FF, NoChange = 0xFFFFFFFF;
    private const uint OwnProcess = 0x10, AutoStart = 2, ErrorNormal = 1;

    private static string InstallDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), ServiceName);

    /// <summary>A first install, and what the Updater runs: the program into Program Files, the service
    /// pointed at it and started, and the window started hidden at every user's logon.</summary>
    public static int SetupInstall()
    {
        if (!OperatingSystem.IsWindows()) return Fail("setup-install is for Windows.");
        try
        {
            var exe = Path.Combine(InstallDir, "Busted.exe");
            if (!string.Equals(Path.GetFullPath(Environment.ProcessPath!), exe, StringComparison.OrdinalIgnoreCase))
            {
                // The service's files can't be replaced while it runs.
                StopService();
                Directory.CreateDirectory(InstallDir);
                File.Copy(Environment.ProcessPath!, exe, overwrite: true);
            }

            var manager = Manager();
            try
            {
                var command = $"\"{exe}\" service";
                var service = Native.OpenServiceW(manager, ServiceName, ServiceAllAccess);
                if (service == 0)
                    service = CreateServiceW(manager, ServiceName, ServiceName, ServiceAllAccess, OwnProcess, AutoStart,
                        ErrorNormal, command, null, 0, null, null, null);
                else if (!ChangeServiceConfigW(service, NoChange, AutoStart, NoChange, command, null, 0, null,
                             "LocalSystem", null, null))
                    throw new Win32Exception();
                if (service == 0) throw new Win32Exception();
                Native.CloseServiceHandle(service);
            }
            finally { Native.CloseServiceHandle(manager); }

            using (var controller = new ServiceController(ServiceName))
                if (controller.Status != ServiceControllerStatus.Running)
                {
                    controller.Start();
                    controller.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                }
            using (var run = Registry.LocalMachine.CreateSubKey(RunKey))
                run.SetValue(ServiceName, $"\"{exe}\" --hidden");
            Console.WriteLine($"Busted {Version} is installed and running.");
            return 0;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException
                                      or Win32Exception or System.ServiceProcess.TimeoutException)
        {
            return Fail($"Busted couldn't be installed: {e.Message}");
        }
    }

    /// <summary>Unlinks through the service when it runs, then stops and deletes it and removes the autostart.</summary>
    public static int Uninstall()
    {
        if (!OperatingSystem.IsWindows()) return Fail("uninstall is for Windows.");
        try
        {
            // Null when the service isn't running: then it goes on without.
            if (ControlServer.Send(new JsonObject { ["cmd"] = "unlink" }) is { } reply && reply["ok"]?.GetValue<bool>() != true)
                Console.Error.WriteLine(reply["error"]?.GetValue<string>());
            StopService();
            var manager = Manager();
            try
            {
                var service = Native.OpenServiceW(manager, ServiceName, ServiceAllAccess);
                if (service != 0)
                {
                    var deleted = DeleteService(service);
                    Native.CloseServiceHandle(service);
                    if (!deleted) throw new Win32Exception();
                }
            }
            finally { Native.CloseServiceHandle(manager); }
            using (var run = Registry.LocalMachine.OpenSubKey(RunKey, writable: true))
                run?.DeleteValue(ServiceName, throwOnMissingValue: false);
            Console.WriteLine("Busted is removed from this PC.");
            return 0;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException
                                      or Win32Exception or System.ServiceProcess.TimeoutException)
        {
            return Fail($"Busted couldn't be removed: {e.Message}");
        }
    }

    private static nint Manager()
    {
        var manager = Native.OpenSCManagerW(null, null, ManagerAllAccess);
        return manager != 0 ? manager : throw new Win32Exception();
    }

    private static void StopService()
    {
        if (!ServiceExists) return;
        using var service = new ServiceController(ServiceName);
        if (service.Status == ServiceControllerStatus.Stopped) return;
        service.Stop();
        service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
    }

    private static int Fail(string message)
    {
        Console.Error.WriteLine(message);
        return 1;
    }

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

    [LibraryImport("advapi32.dll", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    private static partial nint CreateServiceW(nint manager, string name, string display, uint access, uint type,
        uint start, uint error, string command, string? group, nint tag, string? dependencies, string? account,
        string? password);

    [LibraryImport("advapi32.dll", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool ChangeServiceConfigW(nint service, uint type, uint start, uint error, string command,
        string? group, nint tag, string? dependencies, string? account, string? password, string? display);

    [LibraryImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool DeleteService(nint service);

    [LibraryImport("kernel32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool SetProcessWorkingSetSize(nint process, nint minimum, nint maximum);
}
