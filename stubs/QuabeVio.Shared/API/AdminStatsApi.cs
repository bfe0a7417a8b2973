// Stand-in for the backend's admin statistics endpoints: one snapshot per tab of the statistics page, computed from the
// store's accounts, replays, reports, issues, donor subscriptions, relays and game sessions. null means refused.
using QuabeVio.Shared.Data.Accounts;
using QuabeVio.Shared.Data.Arenas;
using QuabeVio.Shared.Data.Donations;
using QuabeVio.Shared.Data.Issues;
using QuabeVio.Shared.Data.Replays;
using QuabeVio.Shared.Data.Reports;
using QuabeVio.Shared.Data.Statistics;

namespace QuabeVio.Shared.API;

public static class AdminStatsApi
{
    private const long Day = 86400000L;

    private static List<PlayerAccount> Accounts => Store.Table<PlayerAccount>("accounts");
    private static List<ArenaInfo> Arenas => Store.Table<ArenaInfo>("arenas");

    // Games that were played, not dodge records.
    private static IEnumerable<ReplayInfo> Played => ReplaysApi.Replays.Where(r => !r.IsDodgeRecord());

    private static Dictionary<string, int> CountBy<T>(IEnumerable<T> items, Func<T, string?> key) =>
        items.GroupBy(i => string.IsNullOrEmpty(key(i)) ? "Unknown" : key(i)!).OrderByDescending(g => g.Count()).ToDictionary(g => g.Key, g => g.Count());

    private static List<AdminStatsArenaCount> Top(IEnumerable<string> ids) =>
        ids.GroupBy(id => id).Select(g => new AdminStatsArenaCount { ArenaId = g.Key, Count = g.Count() }).OrderByDescending(c => c.Count).Take(10).ToList();

    private static bool IsSuspended(PlayerAccount a, long now) => a.SuspendedUntil == -2 || a.SuspendedUntil > now;

    public static Task<AdminStatsNow?> GetNow(PlayerAuthenticationInfo auth) =>
        Store.Run<AdminStatsNow?>(auth, null, caller =>
        {
            var games = ManagementApi.LiveGames();
            return new AdminStatsNow
            {
                AtMs = Store.Now,
                PlayersOnline = ManagementApi.OnlinePlayers.Count,
                OpenSessions = games.Count,
                SessionsByKind = CountBy(games, g => g.Kind),
            };
        });

    public static Task<AdminStatsPopulation?> GetPopulation(PlayerAuthenticationInfo auth) =>
        Store.Run<AdminStatsPopulation?>(auth, null, caller => new AdminStatsPopulation
        {
            RegisteredAccounts = Accounts.Count,
            NewLast30Days = Accounts.Count(a => a.RegistrationDate >= Store.Now - 30 * Day),
            Suspended = Accounts.Count(a => IsSuspended(a, Store.Now)),
            AccountsByCountry = CountBy(Accounts, a => a.Country),
        });

    /// <summary>Games and players of the last 30 days; the country breakdown is narrowed to gameFilter ("" for every game).</summary>
    public static Task<AdminStatsEngagement?> GetEngagement(PlayerAuthenticationInfo auth, string gameFilter) =>
        Store.Run<AdminStatsEngagement?>(auth, null, caller =>
        {
            var recent = Played.Where(r => MatchesApi.DateOf(r) >= Store.Now - 30 * Day).ToList();
            string GameOf(ReplayInfo r) => Arenas.FirstOrDefault(a => a.Id == r.ArenaId).Game ?? "";
            List<string> PlayersOf(IEnumerable<ReplayInfo> replays) =>
                replays.SelectMany(r => r.Players.Where(p => p.IsCompetitor()).Select(p => p.PlayerAccountUuid)).Distinct().ToList();
            var inGame = string.IsNullOrEmpty(gameFilter) ? recent : recent.Where(r => string.Equals(GameOf(r), gameFilter, StringComparison.OrdinalIgnoreCase));
            return new AdminStatsEngagement
            {
                GamesLast30Days = recent.Count,
                ActivePlayersLast30Days = PlayersOf(recent).Count,
                Games = Arenas.Select(a => a.Game).Where(g => !string.IsNullOrEmpty(g)).Distinct().OrderBy(g => g).ToList(),
                GameFilter = gameFilter ?? "",
                PlayersByCountry = CountBy(PlayersOf(inGame), uuid => Accounts.FirstOrDefault(a => a.Uuid == uuid).Country),
            };
        });

    private static T ArenaGames<T>(string arenaClass, Func<string, bool> kind) where T : AdminStatsArenaGames, new()
    {
        var ids = Arenas.Where(a => a.Class == arenaClass).Select(a => a.Id).ToHashSet();
        var byArena = Played.Where(r => ids.Contains(r.ArenaId)).GroupBy(r => r.ArenaId).ToDictionary(g => g.Key, g => g.Count());
        return new T
        {
            LiveNow = ManagementApi.LiveGames().Count(g => kind(g.Kind)),
            GamesByArena = ids.Select(id => new AdminStatsArenaCount { ArenaId = id, Count = byArena.GetValueOrDefault(id) }).OrderByDescending(c => c.Count).ToList(),
        };
    }

    public static Task<AdminStatsFreeplay?> GetFreeplay(PlayerAuthenticationInfo auth) =>
        Store.Run<AdminStatsFreeplay?>(auth, null, caller => ArenaGames<AdminStatsFreeplay>("FreeplayArena", kind => kind == "freeplay"));

    public static Task<AdminStatsQuickmatch?> GetQuickmatch(PlayerAuthenticationInfo auth) =>
        Store.Run<AdminStatsQuickmatch?>(auth, null, caller => ArenaGames<AdminStatsQuickmatch>("QuickmatchArena", kind => kind is not ("freeplay" or "clanwar")));

    /// <summary>Replays with a file; the workshop list counts them by the patch (guid without its version) they were played on.</summary>
    public static Task<AdminStatsContent?> GetContent(PlayerAuthenticationInfo auth) =>
        Store.Run<AdminStatsContent?>(auth, null, caller =>
        {
            var archived = ReplaysApi.Replays.Where(r => !r.HasNoReplayFile()).ToList();
            string PatchOf(ReplayInfo r) => (r.PatchId != "" ? r.PatchId : Arenas.FirstOrDefault(a => a.Id == r.ArenaId).PatchId ?? "").Split(':')[0];
            return new AdminStatsContent
            {
                ReplaysTotal = archived.Count,
                ReplaysLast30Days = archived.Count(r => MatchesApi.DateOf(r) >= Store.Now - 30 * Day),
                TopArenasByReplays = Top(archived.Select(r => r.ArenaId)),
                TopWorkshopGuidsByArchiveCount = Top(archived.Select(PatchOf).Where(g => g != "")),
            };
        });

    public static Task<AdminStatsModeration?> GetModeration(PlayerAuthenticationInfo auth) =>
        Store.Run<AdminStatsModeration?>(auth, null, caller => new AdminStatsModeration
        {
            OpenReportsByType = CountBy(ReportsApi.Reports.Where(ReportQueue.InQueue), ReportQueue.NormalisedType),
            ReportsClosed = ReportsApi.Reports.Count(ReportQueue.IsClosedToReporter),
            ActiveSuspensions = Accounts.Count(a => IsSuspended(a, Store.Now)),
            IssuesLogged = Store.Table<IssueInfo>("issues").Count,
        });

    /// <summary>From the donor subscriptions; no payment is looked at.</summary>
    public static Task<AdminStatsRevenue?> GetRevenue(PlayerAuthenticationInfo auth) =>
        Store.Run<AdminStatsRevenue?>(auth, null, caller =>
        {
            var subscriptions = Store.Table<DonorSubscription>("donor_subscriptions");
            return new AdminStatsRevenue
            {
                Supporters = subscriptions.Count(s => s.Tier > 0),
                ActiveTier2 = subscriptions.Count(s => s.IsActiveTier2(Store.Now)),
                DonatedCents = subscriptions.Sum(s => s.CumulativeAmountCents),
            };
        });

    public static Task<AdminStatsServerHealth?> GetServerHealth(PlayerAuthenticationInfo auth) =>
        Store.Run<AdminStatsServerHealth?>(auth, null, caller =>
        {
            var server = ManagementApi.ServerInfo();
            return new AdminStatsServerHealth
            {
                MaintenanceMode = server.MaintenanceModeEnabled,
                NewSessionsDisabled = server.NewSessionsDisabled,
                OpenSessions = server.OpenSessions,
                StuckSessions = ManagementApi.LiveGames().Count(g => ManagementApi.IsStuck(g, Store.Now)),
                ServerErrorsLast7Days = Store.Table<IssueInfo>("issues").Count(i => i.IssueType == "internal_server_error"
                    && long.TryParse(i.Date, out var ms) && ms >= Store.Now - 7 * Day),
                PlayersByRelay = RelaysApi.Active().Values.ToDictionary(r => $"{r.ServerName} ({r.ServerAddress})", r => r.PlayersConnected),
            };
        });
}
