// Stand-in for QuabeVio.Shared's most-played reading: which game and arena a player plays most, from per-arena counts.
namespace QuabeVio.Shared.Data.Statistics;

public static class MostPlayed
{
    /// <summary>The game with the most plays over all its arenas; "" when there are none. Ties go to the first game by name.</summary>
    public static string TopGame(Dictionary<string, int> countsByArenaId, Func<string, string> gameOfArena) =>
        (countsByArenaId ?? new()).Where(kv => kv.Value > 0)
            .GroupBy(kv => gameOfArena(kv.Key) ?? "").Where(g => g.Key != "")
            .OrderByDescending(g => g.Sum(kv => kv.Value)).ThenBy(g => g.Key, StringComparer.Ordinal)
            .Select(g => g.Key).FirstOrDefault() ?? "";

    /// <summary>The arena id with the most plays; "" when there are none. Ties go to the first id.</summary>
    public static string TopArena(Dictionary<string, int> countsByArenaId) =>
        (countsByArenaId ?? new()).Where(kv => kv.Value > 0)
            .OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key, StringComparer.Ordinal)
            .Select(kv => kv.Key).FirstOrDefault() ?? "";
}
