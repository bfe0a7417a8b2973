// Stand-in for the backend's raw statistics endpoints, answered from the in-process store.
using QuabeVio.Shared.Data.Accounts;
using QuabeVio.Shared.Data.Statistics;

namespace QuabeVio.Shared.API;

public static class StatisticsApi
{
    /// <summary>A measured category with its points, as the store keeps it.</summary>
    internal class Series
    {
        public string Category { get; set; } = "";
        public List<DataPoint> Points { get; set; } = new();
    }

    private static List<Series> Statistics => Store.Table<Series>("statistics");

    public static Task<IEnumerable<StatisticsCategory>> GetStatisticsList(PlayerAuthenticationInfo auth) =>
        Store.Run<IEnumerable<StatisticsCategory>>(auth, new List<StatisticsCategory>(), caller =>
            Statistics.Select(s => new StatisticsCategory { Category = s.Category }).ToList());

    /// <summary>The category's points, oldest first; empty when it is unknown or refused.</summary>
    public static Task<List<DataPoint>> GetStatisticsSeries(PlayerAuthenticationInfo auth, string category) =>
        Store.Run(auth, new List<DataPoint>(), caller =>
            Statistics.FirstOrDefault(s => s.Category == category)?.Points.OrderBy(p => p.Date).ToList() ?? new List<DataPoint>());
}
