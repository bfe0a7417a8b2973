// Stand-in for QuabeVio.Shared's PlayerAccount: the account record the backend keeps for each player.
namespace QuabeVio.Shared.Data.Accounts;

public struct PlayerAccount
{
    public string DisplayName { get; set; } = "";
    public string LastDisplayName { get; set; } = "";
    public long DisplayNameChanged { get; set; }
    public bool HasAvatar { get; set; }
    public string Uuid { get; set; } = "";
    public string Email { get; set; } = "";
    // The SHA-256 hash the client sends at sign-in; blank in payloads about other accounts.
    public string Password { get; set; } = "";
    public string Country { get; set; } = "";
    public string TwitchChannel { get; set; } = "";
    public bool TwitchChannelVerified { get; set; }
    public long RegistrationDate { get; set; }

    // -1 none, -2 forever, otherwise Unix ms.
    public long SuspendedUntil { get; set; } = -1;
    public string SuspendedFor { get; set; } = "";
    public int TimeoutStrikes { get; set; }
    public long TimeoutUntil { get; set; } = -1;
    public int HostPriority { get; set; }

    // "*" grants every arena or app.
    public List<string> ArenaEditPermissions { get; set; } = new();
    public List<string> ArenaSettingsPermissions { get; set; } = new();
    public List<string> AppEditPermissions { get; set; } = new();
    public List<string> SpecialBadges { get; set; } = new();
    public PlayerAccountSystemPermissions SystemPermissions { get; set; } = new();
    public bool IsTester { get; set; }
    public bool IsAltImmune { get; set; }

    public PlayerAccountSettings Settings { get; set; } = new();
    public List<PlayerAccountLoginRecord> LoginRecords { get; set; } = new();
    public List<PlayerAccountPenaltyRecord> PenaltyRecords { get; set; } = new();
    public List<string> Friends { get; set; } = new();
    public List<string> Blocking { get; set; } = new();
    public List<string> AltAccountUuids { get; set; } = new();

    public string AboutMe { get; set; } = "";
    public string DiscordHandle { get; set; } = "";
    public string StreamingGame { get; set; } = "";
    public List<string> FavoriteGames { get; set; } = new();

    public static PlayerAccount Empty => new PlayerAccount();

    public PlayerAccount() { }

    public PlayerAccount(string displayName, string lastDisplayName, long displayNameChanged, bool hasAvatar, string uuid, string email, string password,
        string country, string twitchChannel, long registrationDate, long suspendedUntil, string suspendedFor, int timeoutStrikes, long timeoutUntil,
        int hostPriority, List<string> arenaEditPermissions, List<string> appEditPermissions, List<string> specialBadges,
        PlayerAccountSystemPermissions systemPermissions, PlayerAccountSettings settings, List<PlayerAccountLoginRecord> loginRecords,
        List<PlayerAccountPenaltyRecord> penaltyRecords, List<string> friends, List<string> blocking, List<string>? altAccountUuids)
    {
        DisplayName = displayName;
        LastDisplayName = lastDisplayName;
        DisplayNameChanged = displayNameChanged;
        HasAvatar = hasAvatar;
        Uuid = uuid;
        Email = email;
        Password = password;
        Country = country;
        TwitchChannel = twitchChannel;
        RegistrationDate = registrationDate;
        SuspendedUntil = suspendedUntil;
        SuspendedFor = suspendedFor;
        TimeoutStrikes = timeoutStrikes;
        TimeoutUntil = timeoutUntil;
        HostPriority = hostPriority;
        ArenaEditPermissions = arenaEditPermissions ?? new();
        AppEditPermissions = appEditPermissions ?? new();
        SpecialBadges = specialBadges ?? new();
        SystemPermissions = systemPermissions ?? new();
        Settings = settings ?? new();
        LoginRecords = loginRecords ?? new();
        PenaltyRecords = penaltyRecords ?? new();
        Friends = friends ?? new();
        Blocking = blocking ?? new();
        AltAccountUuids = altAccountUuids ?? new();
    }

    public PlayerAuthenticationInfo AuthInfo() => new PlayerAuthenticationInfo { AccountUuid = Uuid ?? "", AccountPassword = Password ?? "" };

    public PlayerAccountPublicInfo PublicInfo() =>
        new PlayerAccountPublicInfo(DisplayName ?? "", Country ?? "", TwitchChannelVerified, Uuid ?? "", TwitchChannel ?? "", DiscordHandle ?? "", new List<string>(), HostPriority);

    private PlayerAccountSystemPermissions Permissions => SystemPermissions ?? new();

    private static bool Has(List<string>? list) => list != null && list.Count > 0;

    /// <summary>True for any right that one of Mission Control's pages serves.</summary>
    public bool HasPermissionsForMissionControl()
    {
        var p = Permissions;
        return p.WorkshopAdmin || p.EditAccounts || p.EditReplays || p.EditIssues || p.EditReports || p.EditServers || p.ViewStats
            || p.EditCampaigns || p.ApproveTournaments || p.ViewChatLogs
            || Has(ArenaEditPermissions) || Has(ArenaSettingsPermissions) || Has(AppEditPermissions);
    }

    public bool MayOrganizeTournaments() => Permissions.OrganizeTournaments || Permissions.ApproveTournaments;

    /// <summary>The arenas whose settings this account may edit: its edit and settings scopes together, or just "*".</summary>
    public List<string> ArenaSettingsEditableScope()
    {
        var edit = ArenaEditPermissions ?? new();
        var settings = ArenaSettingsPermissions ?? new();
        if (edit.Contains("*") || settings.Contains("*"))
            return new List<string> { "*" };
        return edit.Concat(settings).Distinct().ToList();
    }

    public List<string> ArenaSettingsScope() => ArenaSettingsEditableScope();

    public AdminRank GetAdminRank()
    {
        var p = Permissions;
        if ((ArenaEditPermissions ?? new()).Contains("*") && p.EditAccounts)
            return AdminRank.Admin;
        if (p.ApproveTournaments || p.EditCampaigns)
            return AdminRank.EventAdmin;
        return HasPermissionsForMissionControl() ? AdminRank.Moderator : AdminRank.Standard;
    }

    public bool CanManageAllModNews() => Permissions.WorkshopAdmin;

    public bool CanAuthorSiteNews() => GetAdminRank() == AdminRank.Admin;

    /// <summary>Whether this account may write a post of this type; null authorUuid means a new post.</summary>
    public bool MayAuthorNewsPost(string type, string? authorUuid)
    {
        if (CanAuthorSiteNews())
            return true;
        bool own = authorUuid == null || authorUuid == "" || authorUuid == Uuid;
        return type switch
        {
            "event" => own && GetAdminRank() >= AdminRank.EventAdmin,
            "patch_notes" => own && Permissions.EditServers,
            _ => false,
        };
    }
}
