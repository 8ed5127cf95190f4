using System.Text.Json;
using Microsoft.Win32;

namespace Busted.Service;

/// <summary>The HKLM browser policies that keep Chrome, Edge, Brave and Firefox from resolving
/// through their own encrypted DNS. What it changes is saved first, and off puts exactly that back.</summary>
public sealed class BrowserLock
{
    private static readonly (string Key, string Name, RegistryValueKind Kind, object Value)[] Policies =
    [
        (@"SOFTWARE\Policies\Google\Chrome", "DnsOverHttpsMode", RegistryValueKind.String, "off"),
        (@"SOFTWARE\Policies\Microsoft\Edge", "DnsOverHttpsMode", RegistryValueKind.String, "off"),
        (@"SOFTWARE\Policies\BraveSoftware\Brave", "DnsOverHttpsMode", RegistryValueKind.String, "off"),
        (@"SOFTWARE\Policies\Mozilla\Firefox\DNSOverHTTPS", "Enabled", RegistryValueKind.DWord, 0),
        (@"SOFTWARE\Policies\Mozilla\Firefox\DNSOverHTTPS", "Locked", RegistryValueKind.DWord, 1),
    ];

    private static string SavedPath => Path.Combine(Store.Dir, "browserlock.json");

    /// <summary>On while what it changed is saved.</summary>
    public bool On => File.Exists(SavedPath);

    public void Set(bool on)
    {
        if (on) Lock();
        else if (On) Unlock();
    }

    private static void Lock()
    {
        var saved = Load() ?? new BrowserLockSaved([], []);
        foreach (var (path, name, kind, value) in Policies)
        {
            var parts = path.Split('\\');
            for (var i = 1; i <= parts.Length; i++)
            {
                var key = string.Join('\\', parts[..i]);
                using var existing = Registry.LocalMachine.OpenSubKey(key);
                if (existing is not null) continue;
                saved.CreatedKeys.Add(key);
                Save(saved);
                Registry.LocalMachine.CreateSubKey(key).Dispose();
            }

            using var policy = Registry.LocalMachine.OpenSubKey(path, writable: true)!;
            var current = policy.GetValue(name);
            if (Equals(current, value)) continue;
            if (!saved.Values.Any(v => v.Key == path && v.Name == name))
            {
                saved.Values.Add(current is null
                    ? new SavedValue(path, name, false, nameof(RegistryValueKind.Unknown), null)
                    : new SavedValue(path, name, true, policy.GetValueKind(name).ToString(),
                        current is string[] many ? string.Join('\n', many) : Convert.ToString(current)));
                Save(saved);
            }
            policy.SetValue(name, value, kind);
        }
        // Saved even when nothing had to change, so On says the lock is applied.
        if (!File.Exists(SavedPath)) Save(saved);
    }

    private static void Unlock()
    {
        var saved = Load();
        if (saved is null) return;
        foreach (var value in Enumerable.Reverse(saved.Values))
        {
            using var key = Registry.LocalMachine.OpenSubKey(value.Key, writable: true);
            if (key is null) continue;
            if (!value.Existed) { key.DeleteValue(value.Name, throwOnMissingValue: false); continue; }
            var kind = Enum.Parse<RegistryValueKind>(value.Kind);
            object data = kind switch
            {
                RegistryValueKind.DWord => int.Parse(value.Data!),
                RegistryValueKind.QWord => long.Parse(value.Data!),
                RegistryValueKind.MultiString => value.Data!.Split('\n'),
                _ => value.Data ?? "",
            };
            key.SetValue(value.Name, data, kind);
        }
        foreach (var created in Enumerable.Reverse(saved.CreatedKeys))
        {
            // A key that something else filled since is left in place.
            using (var key = Registry.LocalMachine.OpenSubKey(created))
                if (key is null || key.ValueCount > 0 || key.SubKeyCount > 0) continue;
            Registry.LocalMachine.DeleteSubKey(created, throwOnMissingSubKey: false);
        }
        File.Delete(SavedPath);
    }

    private static BrowserLockSaved? Load()
    {
        try { return JsonSerializer.Deserialize(File.ReadAllText(SavedPath), BrowserLockJson.Default.BrowserLockSaved); }
        catch (Exception e) when (e is IOException or JsonException) { return null; }
    }

    private static void Save(BrowserLockSaved saved)
    {
        Directory.CreateDirectory(Store.Dir);
        File.WriteAllText(SavedPath, JsonSerializer.Serialize(saved, BrowserLockJson.Default.BrowserLockSaved));
    }
}
