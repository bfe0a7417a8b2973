// Stand-in for the outside library WorkshopKit's patch sync: installs a workshop patch into the game's mods folder (here
// its manifest, since the patch files themselves live on the workshop's hosts) and makes it the game's active patch.
using Newtonsoft.Json;
using QuabeVio.ObtenoKit.Logic;
using QuabeVio.WorkshopKit.Data;

namespace QuabeVio.WorkshopKit.Logic;

public static class ObtenoWorkshopSyncManager
{
    /// <summary>Installs the entry under modsFolder (null: the game's own) and, with activate, makes it the active patch.</summary>
    public static async Task Sync(ObtenoWorkshopEntry entry, bool activate, string? modsFolder, Action<double, string?> progress)
    {
        var name = string.IsNullOrEmpty(entry.Name) ? entry.Guid : entry.Name;
        if (string.IsNullOrEmpty(entry.Guid))
        {
            progress?.Invoke(100, "This game was played without a patch.");
            return;
        }
        progress?.Invoke(0, "Checking " + name);
        var folder = Path.Combine(modsFolder ?? ObtenoWorkshopManager.ModsFolder(entry.Game), entry.Guid + "_" + entry.Version);
        Directory.CreateDirectory(folder);
        await File.WriteAllTextAsync(Path.Combine(folder, "manifest.json"), JsonConvert.SerializeObject(entry, Formatting.Indented));
        if (activate)
            ObtenoWorkshopManager.SetActive(entry.Game, folder);
        progress?.Invoke(100, name + " is installed.");
    }
}
