// Stand-in for QuabeVio.Shared's admin action board and audit records: the queues waiting on admins, the board's
// game and arena filter, and the log of sensitive admin actions.
namespace QuabeVio.Shared.Data.Accounts;

/// <summary>One queue on the board.</summary>
public class AdminActionItem
{
    public string Key { get; set; } = "";
    public string Label { get; set; } = "";
    public string Hint { get; set; } = "";
    // The Mission Control page that works this queue.
    public string McNavKey { get; set; } = "";
    // The caller holds the right to work it.
    public bool Permitted { get; set; }
    // The game and arena filter narrows its count.
    public bool Filterable { get; set; }
    public int Count { get; set; }
    // 0 fine, 1 getting old, 2 overdue.
    public int Urgency { get; set; }
    public long OldestAgeMs { get; set; }
}

public class AdminActionSummary
{
    // "" means no filter.
    public string FilterGame { get; set; } = "";
    public string FilterArenaId { get; set; } = "";
    // The filter was not saved but taken from the one arena the caller administers.
    public bool FilterFromScope { get; set; }
    public List<AdminActionItem> Items { get; set; } = new();
    public int TotalOpen { get; set; }
}

public class AdminFilterArena
{
    public string ArenaId { get; set; } = "";
    public string Game { get; set; } = "";
    public string Name { get; set; } = "";

    public string Label() => string.IsNullOrEmpty(Game) ? Name : Name + " (" + Game + ")";
}

public class AdminFilterOptions
{
    public List<string> Games { get; set; } = new();
    public List<AdminFilterArena> Arenas { get; set; } = new();
}

/// <summary>One admin action on an account, as the audit log keeps it.</summary>
public class AdminAuditRow
{
    public long AtMs { get; set; }
    public string ActorName { get; set; } = "";
    // reveal_email, reveal_ip, account_deletion_requested, account_anonymised, account_data_exported, account_renamed, login_records_cleared.
    public string Action { get; set; } = "";
    // The account's uuid, and its name at the time.
    public string SubjectValue { get; set; } = "";
    public string SubjectName { get; set; } = "";
    public string Detail { get; set; } = "";
}
