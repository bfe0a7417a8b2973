// Stand-in for QuabeVio.Shared's clan records as admins see them per player: membership, clan war bans and strikes,
// medals and the record of what happened, plus the clan limits.
namespace QuabeVio.Shared.Data.Clans;

public static class ClanLimits
{
    public const int MaxMembers = 50;
    // Ladder games a player needs before founding a clan.
    public const int GamesToCreate = 20;
}

/// <summary>One player's clan war standing.</summary>
public class ClanWarPlayerRecord
{
    public string Uuid { get; set; } = "";
    // null when not in a clan.
    public ClanWarClan? Clan { get; set; }
    public string Role { get; set; } = "";
    public long JoinedAtMs { get; set; }
    // An admin let the player found a clan without the ladder games.
    public bool CreateWaived { get; set; }
    public List<ClanWarBan> ActiveBans { get; set; } = new();
    public int StrikeWindowDays { get; set; }
    public int StrikesInWindow { get; set; }
    public int StrikesForBan { get; set; }
    public List<ClanWarMedal> Medals { get; set; } = new();
    // Newest first.
    public List<ClanWarEntry> Entries { get; set; } = new();
}

public class ClanWarClan
{
    public string Tag { get; set; } = "";
    public string Name { get; set; } = "";
}

public class ClanWarBan
{
    public string ArenaId { get; set; } = "";
    public string ArenaName { get; set; } = "";
    public long UntilMs { get; set; }
    // The reason the player sees.
    public string Text { get; set; } = "";
    public long IssuedAt { get; set; }
    public string IssuedBy { get; set; } = "";
}

public class ClanWarMedal
{
    public string Badge { get; set; } = "";
    // What earned it, for example the season it was won in.
    public string Source { get; set; } = "";
    public string Text { get; set; } = "";
    public string ArenaName { get; set; } = "";
}

public class ClanWarEntry
{
    public long AtMs { get; set; }
    // strike, forfeit, ban, autoban, unban, joined, left, founded ...
    public string Kind { get; set; } = "";
    public string Text { get; set; } = "";
    public long UntilMs { get; set; }
    public string ArenaName { get; set; } = "";
    public string ActorName { get; set; } = "";
}
