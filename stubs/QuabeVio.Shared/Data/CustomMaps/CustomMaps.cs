// Stand-in for QuabeVio.Shared's custom map records: the maps players can queue for outside the campaigns, what a
// patch offers to set one up, and their leaderboards.
namespace QuabeVio.Shared.Data.CustomMaps;

public class CustomMap
{
    public string Id { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string Author { get; set; } = "";
    public string SourceUrl { get; set; } = "";
    public string Description { get; set; } = "";
    // OBTENO1, OBTENO2 or RotWK.
    public string Game { get; set; } = "OBTENO1";
    // coop, versus or ffa.
    public string Mode { get; set; } = "coop";
    // completion, survival or versus.
    public string WinMetric { get; set; } = "completion";
    // free, random, pick, distinct or fixed.
    public string FactionRule { get; set; } = "free";
    public int Players { get; set; }
    public int MinPlayers { get; set; }
    public int MaxPlayers { get; set; }
    public int SortIndex { get; set; }
    // Paths in the file store.
    public string ImageUrl { get; set; } = "";
    public string PicUrl { get; set; } = "";
    public string PatchGuid { get; set; } = "";
    public string PatchVersion { get; set; } = "";
    public string EngineMapId { get; set; } = "";
    // "" when the map ships in the patch.
    public string AddonGuid { get; set; } = "";
    public bool Enabled { get; set; }
    public bool HasScoring { get; set; }
}

public class CustomMapSetupOptions
{
    public List<CustomMapPatchMap> PatchMaps { get; set; } = new();
    public List<CustomMapAddonOption> Addons { get; set; } = new();
}

public class CustomMapPatchMap
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
}

public class CustomMapAddonOption
{
    public string Guid { get; set; } = "";
    public string Name { get; set; } = "";
    // "guid:version" or a bare patch guid.
    public List<string> Dependencies { get; set; } = new();
}

/// <summary>A team's best time on a scored map.</summary>
public class CustomMapLeaderboardEntry
{
    public int Rank { get; set; }
    public List<string> MemberUuids { get; set; } = new();
    public List<string> MemberNames { get; set; } = new();
    public long BestTimeMs { get; set; }
}

/// <summary>A player's wins and losses on a versus map.</summary>
public class CustomMapVersusEntry
{
    public int Rank { get; set; }
    public string DisplayName { get; set; } = "";
    public int Wins { get; set; }
    public int Losses { get; set; }
}
