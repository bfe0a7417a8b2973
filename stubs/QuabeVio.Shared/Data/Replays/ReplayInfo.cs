// Stand-in for QuabeVio.Shared's replay records: a recorded game with its players and comments.
namespace QuabeVio.Shared.Data.Replays;

public struct ReplayInfo
{
    public string ReplayId { get; set; } = "";
    public string ArenaId { get; set; } = "";
    public string PatchId { get; set; } = "";
    public string MapId { get; set; } = "";
    public string GamemodeName { get; set; } = "";
    public string Duration { get; set; } = "";
    // Unix ms as digits.
    public string Date { get; set; } = "";
    public int EloDelta { get; set; }
    public int Downloads { get; set; }
    public List<string> Observers { get; set; } = new();
    public List<ReplayCommentData> Comments { get; set; } = new();
    public bool IsValid { get; set; }
    public List<ReplayPlayerData> Players { get; set; } = new();
    public string PatchName { get; set; } = "";
    // OBTENO1, OBTENO2 or RotWK.
    public string GameName { get; set; } = "";
    public string MapName { get; set; } = "";
    // "" or an absolute URI.
    public string MapPreviewSource { get; set; } = "";
    public bool IsQualificationRound { get; set; }
    public string CastVideoUrl { get; set; } = "";
    public bool CastVideoUrlHidden { get; set; }

    public bool IsForfeit { get; set; }
    public bool IsUnrecorded { get; set; }
    public bool IsUnranked { get; set; }
    public string DodgeReason { get; set; } = "";
    public string DodgeRuling { get; set; } = "";
    // "solo", "party" or "" for games outside quickmatch.
    public string QueueKind { get; set; } = "";
    public string ClanWarGame { get; set; } = "";

    public ReplayInfo() { }

    public ReplayInfo(string replayId, string arenaId, string patchId, string mapId, string gamemodeName, string duration, string date, int eloDelta,
        int downloads, List<string> observers, List<ReplayCommentData> comments, bool isValid, List<ReplayPlayerData> players, string patchName,
        string gameName, string mapName, string mapPreviewSource, bool isQualificationRound, string castVideoUrl, bool castVideoUrlHidden)
    {
        ReplayId = replayId;
        ArenaId = arenaId;
        PatchId = patchId;
        MapId = mapId;
        GamemodeName = gamemodeName;
        Duration = duration;
        Date = date;
        EloDelta = eloDelta;
        Downloads = downloads;
        Observers = observers;
        Comments = comments;
        IsValid = isValid;
        Players = players;
        PatchName = patchName;
        GameName = gameName;
        MapName = mapName;
        MapPreviewSource = mapPreviewSource;
        IsQualificationRound = isQualificationRound;
        CastVideoUrl = castVideoUrl;
        CastVideoUrlHidden = castVideoUrlHidden;
    }

    public bool IsQuickmatchGame() => QueueKind == "solo" || QueueKind == "party";
    public bool IsSoloQueue() => QueueKind == "solo";
    public bool IsPartyQueue() => QueueKind == "party";
    public bool HasNoReplayFile() => IsUnrecorded || IsDodgeRecord();
    public bool IsDodgeRecord() => !string.IsNullOrEmpty(DodgeReason);

    public ReplayInfo WithNewPlayers(List<ReplayPlayerData> players) { var copy = this; copy.Players = players; return copy; }
    public ReplayInfo AsValid() { var copy = this; copy.IsValid = true; return copy; }
    public ReplayInfo AsInvalid() { var copy = this; copy.IsValid = false; return copy; }
    public ReplayInfo WithCastVideoUrl(string url) { var copy = this; copy.CastVideoUrl = url; return copy; }
    public ReplayInfo WithCastVideoUrlHidden(bool hidden) { var copy = this; copy.CastVideoUrlHidden = hidden; return copy; }
}

public class ReplayPlayerData
{
    public string PlayerAccountUuid { get; set; } = "";
    public int FactionIndex { get; set; }
    public int Team { get; set; }
    public bool IsWinner { get; set; }
    public string DisplayName { get; set; } = "";
    public string FactionName { get; set; } = "";
    public int EloBefore { get; set; } = -1;
    public int EloAfter { get; set; } = -1;
    public int Color { get; set; }
    public bool IsObserver { get; set; }
    public string ClanTag { get; set; } = "";

    public ReplayPlayerData() { }

    public ReplayPlayerData(string playerAccountUuid, int factionIndex, int team, bool isWinner, string displayName, string factionName, int eloBefore,
        int eloAfter, int color, bool isObserver, string clanTag)
    {
        PlayerAccountUuid = playerAccountUuid;
        FactionIndex = factionIndex;
        Team = team;
        IsWinner = isWinner;
        DisplayName = displayName;
        FactionName = factionName;
        EloBefore = eloBefore;
        EloAfter = eloAfter;
        Color = color;
        IsObserver = isObserver;
        ClanTag = clanTag;
    }

    public bool IsCompetitor() => !IsObserver;

    public ReplayPlayerData WithNewIsWinner(bool isWinner) =>
        new ReplayPlayerData(PlayerAccountUuid, FactionIndex, Team, isWinner, DisplayName, FactionName, EloBefore, EloAfter, Color, IsObserver, ClanTag);
}

public class ReplayCommentData
{
    public string CommentContent { get; set; } = "";
    public long Date { get; set; }
    public string PlayerAccountUuid { get; set; } = "";
}

/// <summary>One row of the backend's replay list.</summary>
public class ReplayListItem
{
    public string ReplayId { get; set; } = "";
    public string ArenaId { get; set; } = "";
    public string GamemodeName { get; set; } = "";
    public string Date { get; set; } = "";
    public string PatchName { get; set; } = "";
    public string GameName { get; set; } = "";
    public string MapName { get; set; } = "";
    public string Duration { get; set; } = "";
    public int EloDelta { get; set; }
    public int Downloads { get; set; }
    public bool IsValid { get; set; }
    public bool IsQualificationRound { get; set; }
    public bool IsForfeit { get; set; }
    public bool IsUnrecorded { get; set; }
    public bool IsUnranked { get; set; }
    public string? DodgeReason { get; set; }
    public string? DodgeRuling { get; set; }
    public string? QueueKind { get; set; }
    public List<ReplayListPlayer>? Players { get; set; }
}

public class ReplayListPlayer
{
    public string PlayerAccountUuid { get; set; } = "";
    public int FactionIndex { get; set; }
    public int Team { get; set; }
    public bool IsWinner { get; set; }
}

public static class ReplaySides
{
    /// <summary>The players grouped by team, one sequence per side; observers are left out unless asked for.</summary>
    public static IEnumerable<IEnumerable<ReplayPlayerData>> Of(List<ReplayPlayerData> players, bool competitorsOnly) =>
        (players ?? new()).Where(p => !competitorsOnly || p.IsCompetitor()).GroupBy(p => p.Team).OrderBy(g => g.Key).Select(g => (IEnumerable<ReplayPlayerData>)g.ToList()).ToList();
}
