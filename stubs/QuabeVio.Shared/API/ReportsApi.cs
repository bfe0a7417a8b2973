// Stand-in for the backend's report endpoints, answered from the in-process store.
using QuabeVio.Shared.Data.Accounts;
using QuabeVio.Shared.Data.AdminMessages;
using QuabeVio.Shared.Data.Reports;
using QuabeVio.Shared.Data.Replays;

namespace QuabeVio.Shared.API;

public static partial class ReportsApi
{
    internal static List<ReportInfo> Reports => Store.Table<ReportInfo>("reports");

    public static Task<Dictionary<string, ReportInfo>> GetReports(PlayerAuthenticationInfo auth) =>
        Store.Run(auth, new Dictionary<string, ReportInfo>(), caller => Reports.ToDictionary(r => r.Id));

    /// <summary>Per player, how often they played in each arena, counted from the recorded games.</summary>
    public static Task<Dictionary<string, Dictionary<string, int>>> GetMostPlayed(PlayerAuthenticationInfo auth) =>
        Store.Run(auth, new Dictionary<string, Dictionary<string, int>>(), caller =>
        {
            var result = new Dictionary<string, Dictionary<string, int>>();
            foreach (var replay in ReplaysApi.Replays)
                foreach (var player in replay.Players.Where(p => p.IsCompetitor()))
                {
                    if (!result.TryGetValue(player.PlayerAccountUuid, out var counts))
                        result[player.PlayerAccountUuid] = counts = new Dictionary<string, int>();
                    counts[replay.ArenaId] = counts.GetValueOrDefault(replay.ArenaId) + 1;
                }
            return result;
        });

    /// <summary>Stores the edited report; null when it is unknown or refused.</summary>
    public static Task<ReportInfo?> UpdateReport(PlayerAuthenticationInfo auth, ReportInfo report) =>
        Store.Run<ReportInfo?>(auth, null, caller =>
        {
            int index = Reports.FindIndex(r => r.Id == report.Id);
            if (index < 0) return null;
            Reports[index] = Store.Copy(report);
            return Reports[index];
        });

    private static string StatusFor(string verb) => verb == "dismissed" ? "dismissed" : "handled";

    /// <summary>Resolves the anchor and its member reports still in the queue the same way and answers the rows that changed; null on failure.</summary>
    public static Task<List<ReportInfo>?> CloseCase(PlayerAuthenticationInfo auth, string anchorId, string verb, List<string> memberIds, string note, string? groupId) =>
        Store.Run<List<ReportInfo>?>(auth, null, caller =>
        {
            if (!Reports.Any(r => r.Id == anchorId) || !new[] { "sanctioned", "handled", "dismissed", "follow_replay" }.Contains(verb))
                return null;
            var comment = "[" + verb + "] " + note + (string.IsNullOrEmpty(groupId) ? "" : " (sanction " + groupId + ")");
            return Close(caller, memberIds.Prepend(anchorId), StatusFor(verb), comment);
        });

    private static List<ReportInfo> Close(PlayerAccount caller, IEnumerable<string> ids, string status, string comment)
    {
        var changed = new List<ReportInfo>();
        foreach (var id in ids.Distinct())
        {
            int index = Reports.FindIndex(r => r.Id == id);
            if (index < 0 || !ReportQueue.InQueue(Reports[index])) continue;
            var report = Reports[index];
            report.Status = status;
            report.Resolved = true;
            report.Actions.Add(new ReportInfoActionRecord(Store.Now, caller.Uuid, comment));
            Reports[index] = report;
            changed.Add(report);
        }
        return changed;
    }

    /// <summary>Warns the target ("" is the reported player) and closes the case; every refusal is (null, code).</summary>
    public static Task<(List<ReportInfo>? changed, string note)> WarnAndClose(PlayerAuthenticationInfo auth, string anchorId, List<string> memberIds, string warning, string target) =>
        Store.Run<(List<ReportInfo>?, string)>(auth, (null, "unauthorized"), caller =>
        {
            if (string.IsNullOrWhiteSpace(warning)) return (null, "empty_warning");
            if (warning.Length > 2000) return (null, "warning_too_long");
            var anchor = Reports.FirstOrDefault(r => r.Id == anchorId);
            if (anchor.Id == null) return (null, "report_not_found");
            if (anchor.Resolved) return (null, "already_closed");
            string player;
            if (anchor.Type == "replay_report")
            {
                var replay = ReplaysApi.Replays.FirstOrDefault(r => r.ReplayId == anchor.ReferencedObjectId);
                if (replay.ReplayId == null) return (null, "replay_not_found");
                if (string.IsNullOrEmpty(target)) return (null, "pick_a_player");
                if (!replay.Players.Any(p => p.PlayerAccountUuid == target)) return (null, "not_in_this_game");
                player = target;
            }
            else if (anchor.Type is "" or "player_report")
                player = string.IsNullOrEmpty(target) ? anchor.ReferencedObjectId : target;
            else
                return (null, "not_a_player_case");

            Store.Table<AdminMessage>("admin_messages").Add(new AdminMessage(Store.NewId(), Store.Now, caller.Uuid, player, "Warning", warning, false)
            {
                IsWarning = true,
                ReportId = anchorId,
            });
            return (Close(caller, memberIds.Prepend(anchorId), "handled", "[warned] " + warning), "");
        });

    public static Task<ReportInfo?> SetArchived(PlayerAuthenticationInfo auth, string reportId, bool archived) =>
        Store.Run<ReportInfo?>(auth, null, caller =>
        {
            int index = Reports.FindIndex(r => r.Id == reportId);
            if (index < 0) return null;
            var report = Reports[index];
            report.IsArchived = archived;
            Reports[index] = report;
            return report;
        });
}
