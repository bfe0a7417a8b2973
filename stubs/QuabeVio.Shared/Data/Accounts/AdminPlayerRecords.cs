// Stand-in for QuabeVio.Shared's admin-only account records: the extras, dodgers, play locations and privacy state
// the player pages read about one account.
namespace QuabeVio.Shared.Data.Accounts;

/// <summary>What only admins see of an account: linked sign-ins, dodges and the social graph.</summary>
public class AdminPlayerExtras
{
    public bool LinkedGoogle { get; set; }
    public bool LinkedDiscord { get; set; }
    public int DodgeTotal { get; set; }
    public int DodgeAcceptedThenLeft { get; set; }
    public int DodgeInGame { get; set; }
    public int DodgeClanWar { get; set; }
    public long DodgeLastMs { get; set; }
    public List<AdminDodgeEntry> RecentDodges { get; set; } = new();
    public List<AdminPlayerLink> Friends { get; set; } = new();
    public List<AdminPlayerLink> OutgoingFriendRequests { get; set; } = new();
    public List<AdminPlayerLink> IncomingFriendRequests { get; set; } = new();
    public List<AdminPlayerLink> Blocking { get; set; } = new();
}

public class AdminDodgeEntry
{
    // in_game, clan_war or game_start.
    public string Kind { get; set; } = "";
    public long AtMs { get; set; }
}

public class AdminPlayerLink
{
    public string Uuid { get; set; } = "";
    public string DisplayName { get; set; } = "";
}

/// <summary>One player on the top-dodgers list.</summary>
public class AdminDodgerRow
{
    public string Uuid { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public int Count { get; set; }
    // 0 when unknown.
    public long LastMs { get; set; }
}

/// <summary>One IP address or device an account signed in from, with how widely it is shared.</summary>
public class PlayLocation
{
    public string Value { get; set; } = "";
    public string CountryIso { get; set; } = "";
    public string CountryName { get; set; } = "";
    // Distinct days this account signed in from it.
    public int Days { get; set; }
    public bool IsLatest { get; set; }
    // Accounts that ever used it, and those that used it inside the link window.
    public int Accounts { get; set; }
    public int AccountsInWindow { get; set; }
    public long FirstSeenMs { get; set; }
    public long LastSeenMs { get; set; }

    public string DaysLabel() => Days == 1 ? "seen on 1 day" : "seen on " + Days + " days";

    public string SharingLabel(int linkWindowDays)
    {
        if (Accounts <= 1)
            return "only this account";
        if (linkWindowDays <= 0)
            return "used by " + Accounts + " accounts";
        return "used by " + AccountsInWindow + " account" + (AccountsInWindow == 1 ? "" : "s") + " in the last " + linkWindowDays + " days, " + Accounts + " in all";
    }
}

public class PlayLocations
{
    public List<PlayLocation> Devices { get; set; } = new();
    public List<PlayLocation> Ips { get; set; } = new();
    public int LinkWindowDays { get; set; }
    // 0 when every login on record is counted.
    public long CountingSinceMs { get; set; }
    public int IpRetentionDays { get; set; }
}

/// <summary>Where an account's deletion stands. Two members are lower-case, as the backend words them.</summary>
public class PrivacyStatus
{
    public string Uuid { get; set; } = "";
    // > 0 once the personal details are gone.
    public long anonymisedAtMs { get; set; }
    public bool DeletionPending { get; set; }
    public long deletionDueAtMs { get; set; }
}
