// Stand-in for QuabeVio.Shared's moderation records: sanctions (bans and timeouts on accounts, IPs and devices),
// the accounts and addresses a ban can reach, and the outcomes of appeals and access requests.
namespace QuabeVio.Shared.Data.Moderation;

/// <summary>Which identity links a ban target list includes. Recent is the default.</summary>
public enum IdentityLinkScope
{
    // Links inside the link window only.
    Recent,
    // Every link on record.
    All,
    // Every link on record, as the app-wide alt view reads them.
    App,
}

/// <summary>One sanction row. A ban on several subjects is one row per subject, sharing a GroupId.</summary>
public class ModerationAction
{
    public string Id { get; set; } = "";
    public string GroupId { get; set; } = "";
    // ban or timeout.
    public string Kind { get; set; } = "";
    // account, ip or device, and the uuid, address or device id it names.
    public string SubjectType { get; set; } = "";
    public string SubjectValue { get; set; } = "";
    // The player the sanction was issued against.
    public string AccountUuid { get; set; } = "";
    // app or arena.
    public string Scope { get; set; } = "app";
    public List<string>? ArenaIds { get; set; } = new();
    public string ReasonCode { get; set; } = "";
    public string ReasonText { get; set; } = "";
    public string? AdminComment { get; set; } = "";
    // An admin's uuid, or "system".
    public string IssuedBy { get; set; } = "";
    public long IssuedAt { get; set; }
    public long ExpiresAt { get; set; }
    public bool IsPermanent { get; set; }
    // False once lifted.
    public bool Active { get; set; } = true;
    public long LiftedAt { get; set; }
    public string LiftedBy { get; set; } = "";
    public List<string>? SourceReportIds { get; set; } = new();
    public bool SourceReportsDerived { get; set; }

    public bool IsActiveAt(long nowMs) => Active && (IsPermanent || ExpiresAt > nowMs);
}

/// <summary>The subjects a ban group covers right now.</summary>
public class ModerationGroupSubjects
{
    public List<string> Accounts { get; set; } = new();
    public List<string> Ips { get; set; } = new();
    public List<string> Devices { get; set; } = new();
}

/// <summary>An account a ban can reach, and how it is linked to the player.</summary>
public class BanTargetAccount
{
    public string Uuid { get; set; } = "";
    public string DisplayName { get; set; } = "";
    // device, ip, or "" for the player and accounts further away.
    public string LinkType { get; set; } = "";
    // The shared device id or address.
    public string LinkVia { get; set; } = "";
    // "" when not sanctioned.
    public string ActiveSanctionLabel { get; set; } = "";
    public bool IsTarget { get; set; }
    // The player, or an account that signed in on the player's own machine.
    public bool IsDirect { get; set; }
    public bool IsInWindow { get; set; }
    public int Hops { get; set; }
}

/// <summary>An IP address or device a ban can reach.</summary>
public class BanTargetValue
{
    public string Value { get; set; } = "";
    public string ActiveSanctionLabel { get; set; } = "";
    public bool BelongsToTarget { get; set; }
    public bool IsLatestForTarget { get; set; }
    public int Accounts { get; set; }
    public int AccountsInWindow { get; set; }
    public int WindowDays { get; set; }
    public int Logins { get; set; }
    public long LastSeenMs { get; set; }

    public string SharedByLabel(bool windowed) => windowed
        ? AccountsInWindow + (AccountsInWindow == 1 ? " account" : " accounts") + " in " + WindowDays + " days"
        : Accounts + (Accounts == 1 ? " account" : " accounts");

    public string UsageLabel() => Logins + (Logins == 1 ? " login" : " logins")
        + (LastSeenMs > 0 ? ", last " + DateTimeOffset.FromUnixTimeMilliseconds(LastSeenMs).UtcDateTime.ToString("yyyy-MM-dd") : "");
}

public class BanTargets
{
    public List<BanTargetAccount> Accounts { get; set; } = new();
}

/// <summary>Everything a ban on one player can reach: the account ring and the addresses and devices in it.</summary>
public class BanTargetOptions : BanTargets
{
    public int LinkWindowDays { get; set; }
    public int DirectAccountCount { get; set; }
    public int DirectAllAccountCount { get; set; }
    public int DirectIpCount { get; set; }
    public int DirectDeviceCount { get; set; }
    public bool IncludesExpiredLinks { get; set; }
    public bool RingTruncated { get; set; }
    public List<BanTargetValue> Ips { get; set; } = new();
    public List<BanTargetValue> Devices { get; set; } = new();
}

public static class BanTargetOptionsText
{
    public const int CrowdedAt = 4;

    /// <summary>A warning when the player's own addresses or devices are shared by many accounts; "" otherwise.</summary>
    public static string SharedDirectWarning(BanTargetOptions options)
    {
        var crowded = options.Ips.Where(i => i.BelongsToTarget && i.Accounts >= CrowdedAt).Select(i => "IP " + i.Value)
            .Concat(options.Devices.Where(d => d.BelongsToTarget && d.Accounts >= CrowdedAt).Select(d => "device " + d.Value)).ToList();
        if (crowded.Count == 0)
            return "";
        return string.Join(", ", crowded) + (crowded.Count == 1 ? " is" : " are") + " used by " + CrowdedAt
            + " or more accounts. Banning " + (crowded.Count == 1 ? "it" : "them") + " also blocks players who may have nothing to do with this one.";
    }
}

/// <summary>One ban a ban appeal is about.</summary>
public class AppealedBan
{
    public ModerationAction Sanction { get; set; } = new();
    public bool StillActive { get; set; }
    public string ClanWarArenaId { get; set; } = "";
    public string ClanWarArenaName { get; set; } = "";
    public string IssuedByName { get; set; } = "";
    public string LiftedByName { get; set; } = "";
    public long LiftedAt { get; set; }
    // The subject types the ban covers (account, ip, device).
    public List<string> Subjects { get; set; } = new();
    // Blocked only through an IP address or device another banned account used.
    public bool ViaSharedIdentity { get; set; }
    public string BannedAccountName { get; set; } = "";
    public int OtherActiveBans { get; set; }
}

public class BanAppealAcceptOutcome
{
    public bool AccountFound { get; set; }
    public int RowsLifted { get; set; }
    // Why the player is still blocked after the lift, or "".
    public string ResidualBlock { get; set; } = "";
}

public class WorkshopAccessGrantOutcome
{
    public bool Granted { get; set; }
    public bool AlreadyHad { get; set; }
    public string FailureReason { get; set; } = "";
}
