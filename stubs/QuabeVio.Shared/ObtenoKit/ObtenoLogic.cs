// Stand-in for the outside library ObtenoKit's game helpers: which game a name means, where a game reads its replays,
// and which workshop patch it runs with. The games' folders are kept under the user's application data.
using QuabeVio.Shared;

namespace QuabeVio.ObtenoKit.Logic;

public static class ObtenoRegistryManager
{
    /// <summary>0 OBTENO1, 1 OBTENO2, 2 RotWK; -1 for any other name.</summary>
    public static int GameNameToInt(string gameName) => GameNames.IndexOf(gameName);

    internal static string GameFolder(int game) => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "QuabeVio", "ObtenoKit",
        game >= 0 && game < GameNames.All.Count ? GameNames.All[game] : "Other");
}

public static class ObtenoReplayHelper
{
    /// <summary>The file the game plays a replay from.</summary>
    public static string GetReplayFilePath(int game) => Path.Combine(ObtenoRegistryManager.GameFolder(game), "Replays", "Last Replay.rep");
}

public static class ObtenoWorkshopManager
{
    private static readonly Dictionary<int, string> ActiveMods = new();

    internal static string ModsFolder(int game) => Path.Combine(ObtenoRegistryManager.GameFolder(game), "Mods");

    internal static void SetActive(int game, string modPath)
    {
        lock (ActiveMods) ActiveMods[game] = modPath;
    }

    /// <summary>The folder of the patch the game runs with; "" for the unpatched game.</summary>
    public static string GetActiveModPath(int game)
    {
        lock (ActiveMods) return ActiveMods.GetValueOrDefault(game) ?? "";
    }
}
