// Stand-in for the backend's server management endpoints: the unified game server's state and switches, kicking and
// broadcasting, players online and the game sessions in progress, answered from the in-process store.
using QuabeVio.Shared.Data.Accounts;
using QuabeVio.Shared.Data.Arenas;
using QuabeVio.Shared.Data.Servers;

namespace QuabeVio.Shared.API;

/// <summary>A player connected to the game server: the access token their client used, the relay carrying them, and the session they are in ("" for none).</summary>
internal class OnlinePlayer
{
    public string Uuid { get; set; } = "";
    public string AccessToken { get; set; } = "";
    public string RelayId { get; set; } = "";
    public string SessionId { get; set; } = "";
}

/// <summary>A message pushed to every connected player; Kicked when they were disconnected with it.</summary>
internal class Broadcast
{
    public long AtMs { get; set; }
    public string SenderUuid { get; set; } = "";
    public string Message { get; set; } = "";
    public bool Kicked { get; set; }
}

public static partial class ManagementApi
{
    internal static List<OnlinePlayer> OnlinePlayers => Store.Table<OnlinePlayer>("online_players");
    private static List<LiveGameInfo> Sessions => Store.Table<LiveGameInfo>("live_games");
    private static List<Broadcast> Broadcasts => Store.Table<Broadcast>("broadcasts");

    /// <summary>Run 3 hours or more with fewer than 2 players left, as the live games page flags it.</summary>
    internal static bool IsStuck(LiveGameInfo game, long now) => now - game.StartedAtMs >= 3 * 3600000L && game.StillPlaying < 2;

    /// <summary>Copies of the sessions in progress, with who is still connected and their arena's name.</summary>
    internal static List<LiveGameInfo> LiveGames()
    {
        var arenas = Store.Table<ArenaInfo>("arenas");
        return Sessions.Select(Store.Copy).Select(g =>
        {
            g.StillPlaying = OnlinePlayers.Count(p => p.SessionId == g.SessionId);
            g.ArenaName = arenas.FirstOrDefault(a => a.Id == g.ArenaId).Name ?? "";
            return g;
        }).ToList();
    }

    internal static UnifiedServerInfo ServerInfo() => new()
    {
        PlayersOnlineByAccessToken = OnlinePlayers.GroupBy(p => p.AccessToken).ToDictionary(g => g.Key, g => g.Count()),
        OpenSessions = Sessions.Count,
        NewSessionsDisabled = !SystemConfigApi.Flag("new_sessions_enabled", true),
        MaintenanceModeEnabled = SystemConfigApi.Flag("maintenance_mode", false),
        ShowLiveReplaysOnSite = SystemConfigApi.Flag("show_live_replays_on_site", false),
    };

    public static Task<UnifiedServerInfo> GetServerDiagnosticsInfo(PlayerAuthenticationInfo auth) =>
        Store.Run(auth, new UnifiedServerInfo(), caller => ServerInfo());

    private static Task<bool> Switch(PlayerAuthenticationInfo auth, string key, bool on) =>
        Store.Run(auth, false, caller =>
        {
            SystemConfigApi.Put(key, on ? "true" : "false", caller.Uuid);
            return true;
        });

    public static Task SetNewSessionsEnabled(PlayerAuthenticationInfo auth, bool enabled) => Switch(auth, "new_sessions_enabled", enabled);

    public static Task SetMaintenanceceModeEnabled(PlayerAuthenticationInfo auth, bool enabled) => Switch(auth, "maintenance_mode", enabled);

    public static Task SetShowLiveReplaysOnSite(PlayerAuthenticationInfo auth, bool show) => Switch(auth, "show_live_replays_on_site", show);

    /// <summary>Disconnects everyone with the message; the sessions they were in end with them.</summary>
    public static Task KickAllPlayers(PlayerAuthenticationInfo auth, string message) =>
        Store.Run(auth, false, caller =>
        {
            Broadcasts.Add(new Broadcast { AtMs = Store.Now, SenderUuid = caller.Uuid, Message = message ?? "", Kicked = true });
            OnlinePlayers.Clear();
            Sessions.Clear();
            return true;
        });

    public static Task SendBroadcastMessage(PlayerAuthenticationInfo auth, string message) =>
        Store.Run(auth, false, caller =>
        {
            Broadcasts.Add(new Broadcast { AtMs = Store.Now, SenderUuid = caller.Uuid, Message = message ?? "" });
            return true;
        });

    /// <summary>-1 when refused, which the overview reads as unknown.</summary>
    public static Task<int> GetPlayersOnline(PlayerAuthenticationInfo auth) =>
        Store.Run(auth, -1, caller => OnlinePlayers.Count);

    public static Task<List<LiveGameInfo>> GetLiveGames(PlayerAuthenticationInfo auth) =>
        Store.Run(auth, new List<LiveGameInfo>(), caller => LiveGames());

    /// <summary>Ends the session unscored; whoever was still in it goes back to the lobby. An unknown id is already gone.</summary>
    public static Task EndStuckSession(PlayerAuthenticationInfo auth, string sessionId) =>
        Store.Run(auth, false, caller =>
        {
            Sessions.RemoveAll(g => g.SessionId == sessionId);
            foreach (var player in OnlinePlayers.Where(p => p.SessionId == sessionId))
                player.SessionId = "";
            return true;
        });
}
