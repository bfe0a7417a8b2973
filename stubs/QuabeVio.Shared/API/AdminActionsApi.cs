// Stand-in for the backend's admin action board: the queues waiting on admins, counted from the store's reports, issues,
// tournaments, game sessions, donation link requests, email changes, workshop approvals and event prizes, with each
// admin's saved game and arena filter.
using QuabeVio.Shared.Data.Accounts;
using QuabeVio.Shared.Data.Arenas;
using QuabeVio.Shared.Data.Issues;
using QuabeVio.Shared.Data.Reports;
using QuabeVio.Shared.Data.Tournaments;

namespace QuabeVio.Shared.API;

public static class AdminActionsApi
{
    internal class SavedFilter
    {
        public string Uuid { get; set; } = "";
        public string Game { get; set; } = "";
        public string ArenaId { get; set; } = "";
    }

    /// <summary>An open record in a queue: when it came in, and the arena it concerns ("" for none).</summary>
    private record Open(long AtMs, string ArenaId);

    private record Queue(string Key, string Label, string Hint, string McNavKey, bool Filterable,
        Func<PlayerAccountSystemPermissions, bool> Permitted, Func<IEnumerable<Open>> Items);

    private static List<SavedFilter> Filters => Store.Table<SavedFilter>("admin_filters");
    private static List<ArenaInfo> Arenas => Store.Table<ArenaInfo>("arenas");

    private static IEnumerable<Open> Reports(Func<ReportInfo, bool> kind) =>
        ReportsApi.Reports.Where(r => kind(r) && ReportQueue.AdminToDo(r)).Select(r => new Open(r.Date, ArenaOfReport(r)));

    // A replay report concerns the arena its replay was played in; other reports concern no arena.
    private static string ArenaOfReport(ReportInfo report) =>
        ReportQueue.IsReplayReport(report) ? ReplaysApi.Replays.FirstOrDefault(r => r.ReplayId == report.ReferencedObjectId).ArenaId ?? "" : "";

    private static readonly Queue[] Queues =
    {
        new("player_reports", "Player reports", "Reports about a player's behaviour, waiting for a ruling.", "REPORTS", false,
            p => p.EditReports, () => Reports(ReportQueue.IsPlayerReport)),
        new("replay_reports", "Replay reports", "Disputed game results and cheating claims on recorded games.", "REPLAY REPORTS", true,
            p => p.EditReports, () => Reports(ReportQueue.IsReplayReport)),
        new("appeals", "Appeals", "Players asking for a ban to be lifted or to be featured again.", "APPEALS", false,
            p => p.EditReports, () => Reports(r => r.Type is "ban_appeal" or "featured_appeal")),
        new("feedback", "Feedback", "Suggestions and bug reports sent in by players.", "FEEDBACK", false,
            p => p.EditReports, () => Reports(r => r.Type == "feedback")),
        new("workshop_requests", "Workshop requests", "Players asking for workshop access.", "WORKSHOP REQUESTS", false,
            p => p.WorkshopAdmin, () => Reports(ReportQueue.IsWorkshopRequest)),
        new("tournaments", "Tournament requests", "Tournaments waiting for approval.", "TOURNAMENTS", true,
            p => p.ApproveTournaments, () => Store.Table<Tournament>("tournaments").Where(t => t.Status == "pending").Select(t => new Open(t.CreatedAtMs, t.ArenaId))),
        new("stuck_games", "Stuck games", "Games running for hours with almost nobody left in them.", "LIVE GAMES", true,
            p => p.EditServers, () => ManagementApi.LiveGames().Where(g => ManagementApi.IsStuck(g, Store.Now)).Select(g => new Open(g.StartedAtMs, g.ArenaId))),
        new("issues", "Issues", "Disconnects, dodges, timeouts and errors logged by the servers.", "ISSUES", false,
            p => p.EditIssues, () => Store.Table<IssueInfo>("issues").Select(i => new Open(long.TryParse(i.Date, out var ms) ? ms : 0, ""))),
        new("donation_claims", "Donation links", "Players asking to have a donation put on their account.", "DONATIONS", false,
            p => p.EditAccounts, () => DonationLinksApi.Claims.Where(c => c.Status == "pending").Select(c => new Open(c.CreatedAtMs, ""))),
        new("email_changes", "Email changes", "Address changes waiting for a review.", "EMAIL CHANGES", false,
            p => p.EditAccounts, () => EmailChangeApi.Requests.Where(r => r.State == "awaiting_review").Select(r => new Open(r.RequestedAtMs, ""))),
        new("workshop_approvals", "Workshop approvals", "Workshop versions held for review before they go live.", "WORKSHOP APPROVALS", false,
            p => p.WorkshopAdmin, () => WorkshopApprovalApi.Approvals.Where(a => a.Status == "pending").Select(a => new Open(a.SubmittedAtMs, ""))),
        new("event_prizes", "Event prizes", "Prizes the winner has claimed, waiting to be paid.", "EVENT PRIZES", false,
            p => p.EditAccounts, () => EventPrizesApi.Prizes.Where(p => p.Status == "claimed").Select(p => new Open(p.ClaimedAtMs, ""))),
    };

    private static bool InFilter(Open open, string game, string arenaId)
    {
        if (arenaId != "") return open.ArenaId == arenaId;
        if (game == "") return true;
        return string.Equals(Arenas.FirstOrDefault(a => a.Id == open.ArenaId).Game, game, StringComparison.OrdinalIgnoreCase);
    }

    private static AdminActionSummary Board(PlayerAccount caller, string game, string arenaId, bool fromScope)
    {
        var now = Store.Now;
        var summary = new AdminActionSummary { FilterGame = game, FilterArenaId = arenaId, FilterFromScope = fromScope };
        foreach (var queue in Queues)
        {
            var open = queue.Items().Where(o => !queue.Filterable || InFilter(o, game, arenaId)).ToList();
            long oldest = open.Count == 0 ? 0 : now - open.Min(o => o.AtMs);
            summary.Items.Add(new AdminActionItem
            {
                Key = queue.Key, Label = queue.Label, Hint = queue.Hint, McNavKey = queue.McNavKey, Filterable = queue.Filterable,
                Permitted = queue.Permitted(caller.SystemPermissions ?? new()),
                Count = open.Count,
                OldestAgeMs = Math.Max(0, oldest),
                // A day waiting is getting old; three days is overdue.
                Urgency = oldest >= 3 * 86400000L ? 2 : oldest >= 86400000L ? 1 : 0,
            });
        }
        // The issues queue is worked from its own page, so it does not count as waiting on the admin.
        summary.TotalOpen = summary.Items.Where(i => i.Permitted && i.Key != "issues").Sum(i => i.Count);
        return summary;
    }

    /// <summary>The board with the caller's saved filter; an admin of exactly one arena who saved none gets that arena.</summary>
    public static Task<AdminActionSummary> Get(PlayerAuthenticationInfo auth) =>
        Store.Run(auth, new AdminActionSummary(), caller =>
        {
            var saved = Filters.FirstOrDefault(f => f.Uuid == caller.Uuid);
            if (saved != null) return Board(caller, saved.Game, saved.ArenaId, false);
            var scope = caller.ArenaSettingsEditableScope();
            return scope.Count == 1 && scope[0] != "*" ? Board(caller, "", scope[0], true) : Board(caller, "", "", false);
        });

    /// <summary>The board for this game and arena ("" for none), leaving the saved filter alone.</summary>
    public static Task<AdminActionSummary> GetFiltered(PlayerAuthenticationInfo auth, string game, string arenaId) =>
        Store.Run(auth, new AdminActionSummary(), caller => Board(caller, game ?? "", arenaId ?? "", false));

    public static Task<AdminFilterOptions> GetFilterOptions(PlayerAuthenticationInfo auth) =>
        Store.Run(auth, new AdminFilterOptions(), caller => new AdminFilterOptions
        {
            Games = Arenas.Select(a => a.Game).Where(g => !string.IsNullOrEmpty(g)).Distinct().OrderBy(g => g).ToList(),
            Arenas = Arenas.OrderBy(a => a.Name).Select(a => new AdminFilterArena { ArenaId = a.Id, Game = a.Game, Name = a.Name }).ToList(),
        });

    /// <summary>Saves the caller's filter ("" for none); "ok", or the reason it was refused.</summary>
    public static Task<string> SetFilter(PlayerAuthenticationInfo auth, string game, string arenaId) =>
        Store.Run(auth, "unauthorized", caller =>
        {
            game ??= "";
            arenaId ??= "";
            if (game != "" && !Arenas.Any(a => string.Equals(a.Game, game, StringComparison.OrdinalIgnoreCase))) return "unknown_game";
            if (arenaId != "" && !Arenas.Any(a => a.Id == arenaId)) return "unknown_arena";
            Filters.RemoveAll(f => f.Uuid == caller.Uuid);
            Filters.Add(new SavedFilter { Uuid = caller.Uuid, Game = game, ArenaId = arenaId });
            return "ok";
        });
}
