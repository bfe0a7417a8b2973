// Stand-in for the small QuabeVio.Shared types of namespaces the program imports without naming anything in them:
// the game names, Unix-millisecond time, load states, search tokens and number formatting the stand-ins use.
namespace QuabeVio.Shared
{
    /// <summary>The three games, in the order the game numbers follow.</summary>
    public static class GameNames
    {
        public static readonly IReadOnlyList<string> All = new[] { "OBTENO1", "OBTENO2", "RotWK" };

        /// <summary>0, 1 or 2; -1 for a name that is none of the games.</summary>
        public static int IndexOf(string? name)
        {
            for (int i = 0; i < All.Count; i++)
                if (string.Equals(All[i], name, StringComparison.OrdinalIgnoreCase)) return i;
            return -1;
        }
    }
}

namespace QuabeVio.Shared.Data
{
    /// <summary>Times on records are Unix milliseconds.</summary>
    public static class UnixMs
    {
        public const long Hour = 3600000;
        public const long Day = 24 * Hour;

        public static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    }
}

namespace QuabeVio.Shared.Loading
{
    public enum LoadState
    {
        NotLoaded,
        Loading,
        Loaded,
        Failed,
    }
}

namespace QuabeVio.Shared.Loading.Indexing
{
    public static class SearchTokens
    {
        /// <summary>The lower-case words of a search text.</summary>
        public static List<string> Of(string? text) =>
            (text ?? "").ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
    }
}

namespace QuabeVio.Shared.Loading.Indexing.Models
{
    /// <summary>A record found by a search, with the text it was found by.</summary>
    public class SearchHit
    {
        public string Key { get; set; } = "";
        public string Text { get; set; } = "";
    }
}

namespace QuabeVio.Shared.StatsDisplay
{
    public static class StatFormat
    {
        /// <summary>"30%"; "0%" when there is nothing to divide by.</summary>
        public static string Percent(int part, int whole) => whole <= 0 ? "0%" : Math.Round(100.0 * part / whole) + "%";
    }
}
