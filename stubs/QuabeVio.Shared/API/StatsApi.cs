// Stand-in for the backend's player search, answered from the in-process store. Other areas add their endpoints to
// this partial class.
using QuabeVio.Shared.Data.Accounts;
using QuabeVio.Shared.Loading.Indexing;

namespace QuabeVio.Shared.API;

public static partial class StatsApi
{
    /// <summary>Rows with "uuid" and "displayName" for players whose name holds every word of the query, or whose uuid it is.</summary>
    public static Task<List<Dictionary<string, string>>?> TrySearchPlayers(PlayerAuthenticationInfo auth, string query) =>
        Store.Run<List<Dictionary<string, string>>?>(auth, null, caller =>
        {
            var words = SearchTokens.Of(query);
            if (words.Count == 0) return new List<Dictionary<string, string>>();
            return Store.Table<PlayerAccount>("accounts")
                .Where(a => a.Uuid == query.Trim() || words.All(w => (a.DisplayName ?? "").ToLowerInvariant().Contains(w)))
                .OrderBy(a => a.DisplayName, StringComparer.OrdinalIgnoreCase).Take(20)
                .Select(a => new Dictionary<string, string> { ["uuid"] = a.Uuid, ["displayName"] = a.DisplayName })
                .ToList();
        });
}
