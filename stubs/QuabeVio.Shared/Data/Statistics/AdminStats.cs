// Stand-in for QuabeVio.Shared's admin statistics snapshots: one per tab of the statistics page, computed by the backend
// from its records.
namespace QuabeVio.Shared.Data.Statistics;

/// <summary>A count for one arena (or, in the workshop list, one workshop guid).</summary>
public class AdminStatsArenaCount
{
    public string ArenaId { get; set; } = "";
    public int Count { get; set; }
}

public class AdminStatsNow
{
    public long AtMs { get; set; }
    public int PlayersOnline { get; set; }
    public int OpenSessions { get; set; }
    // freeplay / quickmatch / clanwar -> sessions open.
    public Dictionary<string, int> SessionsByKind { get; set; } = new();
}

public class AdminStatsPopulation
{
    public int RegisteredAccounts { get; set; }
    public int NewLast30Days { get; set; }
    public int Suspended { get; set; }
    public Dictionary<string, int> AccountsByCountry { get; set; } = new();
}

public class AdminStatsEngagement
{
    public int GamesLast30Days { get; set; }
    public int ActivePlayersLast30Days { get; set; }
    // The games the country breakdown can be narrowed to, and the one it is narrowed to ("" for all).
    public List<string> Games { get; set; } = new();
    public string GameFilter { get; set; } = "";
    public Dictionary<string, int> PlayersByCountry { get; set; } = new();
}

/// <summary>Games in progress and games recorded, per arena of one kind.</summary>
public class AdminStatsArenaGames
{
    public int LiveNow { get; set; }
    public List<AdminStatsArenaCount> GamesByArena { get; set; } = new();
}

public class AdminStatsFreeplay : AdminStatsArenaGames { }

public class AdminStatsQuickmatch : AdminStatsArenaGames { }

public class AdminStatsContent
{
    public int ReplaysTotal { get; set; }
    public int ReplaysLast30Days { get; set; }
    public List<AdminStatsArenaCount> TopArenasByReplays { get; set; } = new();
    // ArenaId holds the workshop guid of the patch the archived replays were played on.
    public List<AdminStatsArenaCount> TopWorkshopGuidsByArchiveCount { get; set; } = new();
}

public class AdminStatsModeration
{
    public Dictionary<string, int> OpenReportsByType { get; set; } = new();
    public int ReportsClosed { get; set; }
    public int ActiveSuspensions { get; set; }
    public int IssuesLogged { get; set; }
}

public class AdminStatsRevenue
{
    public int Supporters { get; set; }
    public int ActiveTier2 { get; set; }
    public long DonatedCents { get; set; }
}

public class AdminStatsServerHealth
{
    public bool MaintenanceMode { get; set; }
    public bool NewSessionsDisabled { get; set; }
    public int OpenSessions { get; set; }
    public int StuckSessions { get; set; }
    public int ServerErrorsLast7Days { get; set; }
    // Relay name -> players connected.
    public Dictionary<string, int> PlayersByRelay { get; set; } = new();
}
