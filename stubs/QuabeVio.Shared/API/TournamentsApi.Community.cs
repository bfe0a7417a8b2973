// Stand-in for the backend's arena name lookup the tournament review page uses when it cannot load the arenas itself.
using QuabeVio.Shared.Data.Accounts;
using QuabeVio.Shared.Data.Arenas;

namespace QuabeVio.Shared.API;

public static partial class TournamentsApi
{
    /// <summary>Arena id to name, for the ids that name an arena.</summary>
    public static Task<Dictionary<string, string>> GetArenaNames(PlayerAuthenticationInfo auth, List<string> arenaIds) =>
        Store.Run(auth, new Dictionary<string, string>(), caller => Store.Table<ArenaInfo>("arenas")
            .Where(a => arenaIds.Contains(a.Id)).ToDictionary(a => a.Id, a => a.Name));
}
