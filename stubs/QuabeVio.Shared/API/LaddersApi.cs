// Stand-in for the backend's ladder endpoints (wiping a quickmatch arena's ladders, their season schedules), answered
// from the in-process store.
using QuabeVio.Shared.Data.Accounts;
using QuabeVio.Shared.Data.Ladders;

namespace QuabeVio.Shared.API;

public static class LaddersApi
{
    /// <summary>A player's standing on the ladder of one gamemode of an arena.</summary>
    internal class LadderRow
    {
        public string ArenaId { get; set; } = "";
        public string Gamemode { get; set; } = "";
        public string Uuid { get; set; } = "";
        public int Rating { get; set; }
        public int Wins { get; set; }
        public int Losses { get; set; }
    }

    internal class StoredSeason
    {
        public string ArenaId { get; set; } = "";
        public string Gamemode { get; set; } = "";
        public LadderSeasonConfig Config { get; set; } = new();
    }

    internal static List<LadderRow> Ladders => Store.Table<LadderRow>("ladders");
    private static List<StoredSeason> Seasons => Store.Table<StoredSeason>("ladder_seasons");

    /// <summary>Empties the ladder of one gamemode, or of every gamemode of the arena for ""; "" on success, else the error.</summary>
    public static Task<string> WipeLadder(PlayerAuthenticationInfo auth, string arenaId, string gamemodeName) =>
        Store.Run(auth, "unauthorized", caller =>
        {
            if (!ArenasApi.MayEdit(caller, arenaId)) return "forbidden";
            if (!ArenasApi.Exists(arenaId)) return "arena_not_found";
            Ladders.RemoveAll(r => r.ArenaId == arenaId && (gamemodeName == "" || r.Gamemode == gamemodeName));
            return "";
        });

    /// <summary>The gamemode's schedule, None when it has none; null when refused.</summary>
    public static Task<LadderSeasonConfig?> GetSeasonConfig(PlayerAuthenticationInfo auth, string arenaId, string gamemodeName) =>
        Store.Run<LadderSeasonConfig?>(auth, null, caller =>
            Seasons.FirstOrDefault(s => s.ArenaId == arenaId && s.Gamemode == gamemodeName)?.Config ?? LadderSeasonConfig.None);

    /// <summary>"" on success; bad_request for a past or missing date, or fewer than 1 month for a recurring season.</summary>
    public static Task<string> SetSeasonConfig(PlayerAuthenticationInfo auth, string arenaId, string gamemodeName, LadderSeasonConfig config)
    {
        var copy = Store.Copy(config);
        return Store.Run(auth, "unauthorized", caller =>
        {
            if (!ArenasApi.MayEdit(caller, arenaId)) return "forbidden";
            if (!ArenasApi.Exists(arenaId)) return "arena_not_found";
            bool none = copy == null || copy.Mode == "none";
            if (!none && (copy!.Mode is not ("date" or "recurring") || copy.NextWipeMs <= Store.Now || (copy.Mode == "recurring" && copy.RecurMonths < 1)))
                return "bad_request";
            Seasons.RemoveAll(s => s.ArenaId == arenaId && s.Gamemode == gamemodeName);
            if (!none)
                Seasons.Add(new StoredSeason { ArenaId = arenaId, Gamemode = gamemodeName, Config = copy! });
            return "";
        });
    }
}
