// Stand-in for QuabeVio.Shared's account records: the parts of an account that the backend sends.
namespace QuabeVio.Shared.Data.Accounts;

public class PlayerAuthenticationInfo
{
    public string AccountUuid { get; set; } = "";
    public string AccountPassword { get; set; } = "";
}

public class PlayerAccountSystemPermissions
{
    public bool WorkshopAccess { get; set; }
    public bool WorkshopAdmin { get; set; }
    public bool EditAccounts { get; set; }
    public bool EditReplays { get; set; }
    public bool EditIssues { get; set; }
    public bool EditReports { get; set; }
    public bool EditServers { get; set; }
    public bool ViewStats { get; set; }
    public bool EditCampaigns { get; set; }
    public bool ApproveTournaments { get; set; }
    public bool ViewChatLogs { get; set; }
    public bool OrganizeTournaments { get; set; }

    public PlayerAccountSystemPermissions() { }

    public PlayerAccountSystemPermissions(bool workshopAccess, bool workshopAdmin, bool editAccounts, bool editReplays, bool editIssues, bool editReports,
        bool editServers, bool viewStats, bool editCampaigns, bool approveTournaments, bool viewChatLogs, bool organizeTournaments)
    {
        WorkshopAccess = workshopAccess;
        WorkshopAdmin = workshopAdmin;
        EditAccounts = editAccounts;
        EditReplays = editReplays;
        EditIssues = editIssues;
        EditReports = editReports;
        EditServers = editServers;
        ViewStats = viewStats;
        EditCampaigns = editCampaigns;
        ApproveTournaments = approveTournaments;
        ViewChatLogs = viewChatLogs;
        OrganizeTournaments = organizeTournaments;
    }
}

public class PlayerAccountSettings
{
    public Dictionary<string, string> Values { get; set; } = new();
}

public class PlayerAccountLoginRecord
{
    public long Date { get; set; }
    public string IpAddress { get; set; } = "";
    public string DeviceId { get; set; } = "";
    public string CountryIso { get; set; } = "";
    public string CountryName { get; set; } = "";
}

public class PlayerAccountPenaltyRecord
{
    public long Date { get; set; }
    public string Penalty { get; set; } = "";
    public string AdminComment { get; set; } = "";

    public PlayerAccountPenaltyRecord() { }

    public PlayerAccountPenaltyRecord(long date, string penalty, string adminComment = "")
    {
        Date = date;
        Penalty = penalty;
        AdminComment = adminComment;
    }
}

/// <summary>What anyone may see of an account.</summary>
public class PlayerAccountPublicInfo
{
    public string DisplayName { get; set; } = "";
    public string Country { get; set; } = "";
    public bool IsVerified { get; set; }
    public string Uuid { get; set; } = "";
    public string TwitchChannel { get; set; } = "";
    public string DiscordHandle { get; set; } = "";
    public List<string> LinkedIdentities { get; set; } = new();
    public int HostPriority { get; set; }

    public static PlayerAccountPublicInfo Server => new PlayerAccountPublicInfo("Server", "", true, "server", "", "", new List<string>(), -1);

    public PlayerAccountPublicInfo() { }

    public PlayerAccountPublicInfo(string displayName, string country, bool isVerified, string uuid, string twitchChannel, string discordHandle,
        List<string> linkedIdentities, int hostPriority)
    {
        DisplayName = displayName;
        Country = country;
        IsVerified = isVerified;
        Uuid = uuid;
        TwitchChannel = twitchChannel;
        DiscordHandle = discordHandle;
        LinkedIdentities = linkedIdentities;
        HostPriority = hostPriority;
    }
}

/// <summary>One row of the backend's account list: just enough to list, search and link alts.</summary>
public class AccountListItem
{
    public string Uuid { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string Email { get; set; } = "";
    public bool HasAvatar { get; set; }
    public long SuspendedUntil { get; set; } = -1;
    public PlayerAccountSystemPermissions SystemPermissions { get; set; } = new();
    public bool HasLoginRecords { get; set; }
    public List<string>? PreviousNames { get; set; }
    public List<string>? AltAccountUuids { get; set; }
}

public static class DisplayNameRules
{
    public const int MinLength = 3;
    public const int MaxLength = 24;
}

/// <summary>Higher values carry more rights.</summary>
public enum AdminRank
{
    Standard,
    Moderator,
    EventAdmin,
    Admin,
}

public static class AdminRanks
{
    public static bool OutranksForManagement(AdminRank actor, AdminRank target) => actor > target;
}

/// <summary>One earlier display name of an account.</summary>
public class UserNameHistoryEntry
{
    // The account that carried the name.
    public string Uuid { get; set; } = "";
    public string OldName { get; set; } = "";
    public long ChangedAt { get; set; }
    // self, admin, system or backfill.
    public string Source { get; set; } = "";
    // The uuid of whoever renamed it.
    public string ChangedBy { get; set; } = "";
}
