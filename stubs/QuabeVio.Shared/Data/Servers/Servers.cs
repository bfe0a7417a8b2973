// Stand-in for QuabeVio.Shared's server records: the unified game server's state, its relays and the games in progress.
namespace QuabeVio.Shared.Data.Servers;

public class UnifiedServerInfo
{
    // Access token the game client connected with -> players online through it.
    public Dictionary<string, int> PlayersOnlineByAccessToken { get; set; } = new();
    public int OpenSessions { get; set; }
    public bool NewSessionsDisabled { get; set; }
    public bool MaintenanceModeEnabled { get; set; }
    public bool ShowLiveReplaysOnSite { get; set; }
}

public class RelayServerInfo
{
    public string Id { get; set; } = "";
    public string ServerAddress { get; set; } = "";
    public string ServerName { get; set; } = "";
    public int PlayersConnected { get; set; }
}

/// <summary>A game session in progress.</summary>
public class LiveGameInfo
{
    public string SessionId { get; set; } = "";
    // "freeplay", "clanwar" or "quickmatch".
    public string Kind { get; set; } = "";
    public string ArenaId { get; set; } = "";
    public string ArenaName { get; set; } = "";
    public string Label { get; set; } = "";
    public string Map { get; set; } = "";
    public long StartedAtMs { get; set; }
    // Players still connected to the session.
    public int StillPlaying { get; set; }
    // Display names of the players who started it.
    public List<string>? Players { get; set; } = new();
}
