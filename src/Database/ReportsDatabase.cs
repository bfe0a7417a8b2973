/*
 * Keeps an in-memory copy of the moderation reports fetched from the API, newest first, along with
 * a lowercase search tag list per report id and a cached per-player most-played table. Loading
 * goes through Reload, which the gate serializes so that two refreshes never interleave their list
 * and tag rebuilds. Each edit method sends its change to the API and, when the API answers, writes
 * the returned records back into Reports by id, so the list shows the server's state without a
 * full reload.
 */
using System.Linq;
using QuabeVio.MissionControl.Logic;
using QuabeVio.Shared.API;
using QuabeVio.Shared.Data.Reports;

namespace QuabeVio.MissionControl.Database;

public static class ReportsDatabase
{
    public static List<ReportInfo> Reports = new List<ReportInfo>();
    public static Dictionary<string, List<string>> ReportQueryTags = new Dictionary<string, List<string>>();
    /// <summary>
    /// Allows one Reload at a time; a second caller waits until the first has finished rebuilding
    /// Reports and the tags.
    /// </summary>
    private static readonly SemaphoreSlim reloadGate = new SemaphoreSlim(1, 1);
    
    public static async Task EnsureLoaded()
    {
        if (Reports.Count > 0)
            return;
        await Reload();
    }
    
    public static async Task Reload()
    {
        await reloadGate.WaitAsync();
        try
        {
            var reports = await ReportsApi.GetReports(AuthManager.CurentUser.AuthInfo());
            // Date is compared as a number, so newer millisecond timestamps come first.
            Reports = reports.Values.OrderByDescending(r => r.Date).ToList();
            await UpdateQueryTags();
        }
        finally
        {
            reloadGate.Release();
        }
    }

    // Fetched once and cached.
    public static Dictionary<string, Dictionary<string, int>> MostPlayedByPlayer = new();

    public static async Task EnsureMostPlayedLoaded()
    {
        // Emptiness is the only sign that the table hasn't loaded, so an empty answer from the API
        // is fetched again on the next call.
        if (MostPlayedByPlayer.Count > 0) return;
        await ReloadMostPlayed();
    }

    public static async Task ReloadMostPlayed()
    {
        MostPlayedByPlayer = await ReportsApi.GetMostPlayed(AuthManager.CurentUser.AuthInfo());
    }
    
    public static async Task<bool> UpdateReport(ReportInfo report)
    {
        var updated = await ReportsApi.UpdateReport(AuthManager.CurentUser.AuthInfo(), report);
        if (updated == null)
            return false;
        
        var index = Reports.FindIndex(x => x.Id == report.Id);
        Reports[index] = updated.Value;
        return true;
    }
    
    // Resolve every report of a case at once, returning how many rows moved.
    public static async Task<int> CloseCase(string anchorId, string verb, List<string> memberIds, string note, string? groupId = null)
    {
        var changed = await ReportsApi.CloseCase(AuthManager.CurentUser.AuthInfo(), anchorId, verb,
            memberIds, note, groupId);
        // -1 marks a failed call, which keeps it apart from a successful call that changed no rows
        // (0).
        if (changed == null)
            return -1;

        // Returned reports that aren't in the local list are skipped here, but they are still
        // counted in the returned total.
        foreach (var report in changed)
        {
            var index = Reports.FindIndex(x => x.Id == report.Id);
            if (index >= 0) Reports[index] = report;
        }
        return changed.Count;
    }
    
    // Warning and closing as one action. The second value is why the case stayed open, when it did.
    public static async Task<(int Closed, string Note)> WarnAndClose(string anchorId, List<string> memberIds,
        string warning, string target = "")
    {
        var (changed, note) = await ReportsApi.WarnAndClose(AuthManager.CurentUser.AuthInfo(), anchorId, memberIds,
            warning, target);
        if (changed == null)
            return (-1, note);

        foreach (var report in changed)
        {
            var index = Reports.FindIndex(x => x.Id == report.Id);
            if (index >= 0) Reports[index] = report;
        }
        return (changed.Count, "");
    }

    public static async Task<bool> SetArchived(string reportId, bool archived)
    {
        var updated = await ReportsApi.SetArchived(AuthManager.CurentUser.AuthInfo(), reportId, archived);
        if (updated == null)
            return false;
        
        var index = Reports.FindIndex(x => x.Id == reportId);
        if (index >= 0)
            Reports[index] = updated.Value;
        return true;
    }
    
    private static async Task UpdateQueryTags()
    {
        await Task.Run(() =>
        {
            ReportQueryTags.Clear();
            foreach (var report in Reports)
            {
                var creator = AdminLabels.DisplayNameOf(report.CreatorAccountUuid);
                // Replay reports point at a replay, so they get a replay label; every other type
                // is treated as pointing at an account.
                var target = report.Type == "replay_report"
                    ? AdminLabels.ReplayLabelOf(report.ReferencedObjectId)
                    : AdminLabels.DisplayNameOf(report.ReferencedObjectId);
                var category = report.Category ?? "";
                // Rows with no status set fall back to the resolved flag.
                var state = string.IsNullOrEmpty(report.Status) ? (report.Resolved ? "handled" : "open") : report.Status;
                // The whole line is lowercased and then split on commas, so a name or comment that
                // contains commas becomes several tags. For example, a row with an empty Status
                // and Resolved true gets the tag "handled".
                ReportQueryTags.Add(report.Id,
                    $"{creator},{report.CreatorAccountUuid},{target},{report.ReferencedObjectId},{category},{state},{report.Type},{report.Comment},{DateTimeOffset.FromUnixTimeMilliseconds(report.Date).DateTime.ToLocalTime():yyyy-MM-dd HH:mm}"
                        .ToLower().Split(',').ToList());
            }
        });
    }
    
    public static void Clear()
    {
        Reports.Clear();
        ReportQueryTags.Clear();
        MostPlayedByPlayer.Clear();
    }
}
