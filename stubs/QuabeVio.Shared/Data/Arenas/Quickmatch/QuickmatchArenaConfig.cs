// Stand-in for QuabeVio.Shared's quickmatch arena config (an arena's Config JSON when its class is QuickmatchArena):
// its gamemodes with their map pools, and its clan wars settings.
using QuabeVio.Shared.Data.Ladders;
using QuabeVio.Shared.Data.Maps;

namespace QuabeVio.Shared.Data.Arenas.Quickmatch;

public class QuickmatchArenaConfig
{
    public bool IsCompetetitive { get; set; }
    public string Timeouts { get; set; } = "";
    public List<QuickmatchGamemode> Gamemodes { get; set; } = new();
    public IEnumerable<string> TipsAndRules { get; set; } = new List<string>();
    // Seconds between two tips.
    public int TipsAndRulesCycleInterval { get; set; }
    public bool NoSmurfs { get; set; }
    // null when the arena never had clan wars set up.
    public ClanWarsArenaConfig? ClanWars { get; set; }

    public QuickmatchArenaConfig()
    {
    }

    public QuickmatchArenaConfig(bool isCompetitive, string timeouts, List<QuickmatchGamemode> gamemodes, List<string> tipsAndRules, int tipsAndRulesCycleInterval)
    {
        IsCompetetitive = isCompetitive;
        Timeouts = timeouts;
        Gamemodes = gamemodes;
        TipsAndRules = tipsAndRules;
        TipsAndRulesCycleInterval = tipsAndRulesCycleInterval;
    }
}

/// <summary>One way to be matched in a quickmatch arena, with its own ladder (named by Name).</summary>
public class QuickmatchGamemode
{
    public int Id { get; set; }
    public string Name { get; set; } = "New gamemode";
    // "balanced" (close ratings first, widening from the min to the max search offset) or "random".
    public string MatchingMode { get; set; } = "balanced";
    // The name of another gamemode whose ladder this one counts on; "" for its own.
    public string LadderTarget { get; set; } = "";
    public bool FreeForAll { get; set; }
    // Free for all only: the map pool for each player count a game may start with.
    public List<FfaPerCountConfig> FfaPerCount { get; set; } = new();
    public List<MapReference> MapPool { get; set; } = new();
    public int BalancedMatchingModeMinSearchOffset { get; set; } = 50;
    public int BalancedMatchingModeMaxSearchOffset { get; set; } = 300;
    public int PlayersNeeded { get; set; } = 2;

    public QuickmatchGamemode WithNewId(int id)
    {
        var copy = (QuickmatchGamemode)MemberwiseClone();
        copy.Id = id;
        return copy;
    }
}

public class FfaPerCountConfig
{
    public int PlayerCount { get; set; }
    public List<MapReference> MapPool { get; set; } = new();
}

public class ClanWarsArenaConfig
{
    public bool Enabled { get; set; }
    public bool OfferInQuickmatch { get; set; }
    public bool ReduceRepeats { get; set; }
    public bool RandomArmiesOnly { get; set; }
    public List<int> TeamSizes { get; set; } = new();
    // null: the quickmatch armies.
    public List<int>? AllowedArmies { get; set; }
    public int ArmySeconds { get; set; }
    public int MaxRatingGap { get; set; }
    public int VetoSeconds { get; set; }
    public int SpotSeconds { get; set; }
    public int GraceSeconds { get; set; }
    public int PauseSeconds { get; set; }
    public int PreseasonDays { get; set; }
    public int MinSeriesRanked { get; set; }
    public int MedalMinSeries { get; set; }
    public int MinUniquePlayers { get; set; }
    public LadderSeasonConfig Season { get; set; } = new();
    public Dictionary<int, List<MapReference>> MapPoolBySize { get; set; } = new();
    // The pool from before pools were kept per team size.
    public List<MapReference> MapPool { get; set; } = new();

    /// <summary>
    /// The pool for a team size: its own when pools are kept per size, else the old flat pool. With the maps' start spots
    /// known, only maps with at least two spots per team member are kept.
    /// </summary>
    public List<MapReference> PoolFor(int size, Dictionary<string, int>? spotsByMapId)
    {
        var pool = MapPoolBySize?.Count > 0 ? MapPoolBySize.GetValueOrDefault(size) ?? new() : MapPool ?? new();
        return spotsByMapId == null ? pool.ToList() : pool.Where(m => spotsByMapId.GetValueOrDefault(m.MapId) >= size * 2).ToList();
    }
}
