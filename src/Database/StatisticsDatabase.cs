/*
 * Keeps statistics categories, each paired with a list of data points that starts empty. Reload
 * fetches the categories and resets every series, and EnsureSeries fetches one category's points
 * by index the first time it is asked for. _hydrated records which categories hold points, so
 * Reload and Clear empty it with DataSet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using QuabeVio.MissionControl.Logic;
using QuabeVio.Shared.API;
using QuabeVio.Shared.Data.Statistics;

namespace QuabeVio.MissionControl.Database;

public static class StatisticsDatabase
{
    public static List<(string Category, List<DataPoint> Points)> DataSet = new();

    // Each category's time series is fetched on demand.
    private static HashSet<string> _hydrated = new();

    public static async Task Reload()
    {
        var list = await StatisticsApi.GetStatisticsList(AuthManager.CurentUser.AuthInfo());

        // The five main categories come first, then everything by name.
        DataSet = list
            .OrderByDescending(x => x.Category is "players_online" or "active_sessions" or "games_processed"
                or "registered_accounts" or "outgoing_requests")
            .ThenBy(x => x.Category)
            .Select(x => (x.Category, new List<DataPoint>()))
            .ToList();

        // Without this, categories would stay marked as fetched while their new point lists are
        // empty.
        _hydrated.Clear();
    }

    public static async Task EnsureSeries(int idx)
    {
        if (idx < 0 || idx >= DataSet.Count) return;
        // Holding this list instance lets the check after the await notice Reload swapping
        // DataSet; Clear empties the same list, which the count check catches.
        var set = DataSet;
        var category = set[idx].Category;
        if (_hydrated.Contains(category)) return;

        var points = await StatisticsApi.GetStatisticsSeries(AuthManager.CurentUser.AuthInfo(), category);
        // A Reload or Clear during the fetch makes this result stale.
        if (!ReferenceEquals(set, DataSet) || idx >= set.Count || set[idx].Category != category) return;
        DataSet[idx] = (category, points);
        _hydrated.Add(category);
    }

    public static void Clear()
    {
        DataSet.Clear();
        _hydrated.Clear();
    }
}
