// Stand-in for QuabeVio.Shared's email change requests as the review list shows them: addresses masked, names resolved.
namespace QuabeVio.Shared.Data.Accounts;

public class EmailChangeAdminList
{
    public List<EmailChangeAdminRow> Rows { get; set; } = new();
}

public class EmailChangeAdminRow
{
    public string Id { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string OldEmailMasked { get; set; } = "";
    public string NewEmailMasked { get; set; } = "";
    // awaiting_review, pending_confirmation, grace_period, approved, denied or disputed.
    public string State { get; set; } = "";
    // grace (the old address is lost), both (both addresses confirm) or review.
    public string Mode { get; set; } = "";
    // arena or website.
    public string Surface { get; set; } = "";
    public string MostPlayedArena { get; set; } = "";
    public long RequestedAtMs { get; set; }
    public long ConfirmedAtMs { get; set; }
    public long GraceEndsAtMs { get; set; }
    public long DecidedAtMs { get; set; }
    public string DecidedByName { get; set; } = "";
    public string DecisionNote { get; set; } = "";
    // Whether the caller may reveal and decide this one.
    public bool MayDecide { get; set; }
}
