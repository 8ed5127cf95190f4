namespace Busted.Service;

/// <summary>The service's data folder: backend.json, the reporter's state, the diary and updates.</summary>
public static class Store
{
    /// <summary>CommonApplicationData\Busted, the folder network.json is kept in; tests may point it elsewhere.</summary>
    public static string Dir { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Busted");
}
