// Stand-in for QuabeVio.Shared's workshop approval records: a new version of a listed package that adds or changes an
// .exe or .dll is held until an admin approves it.
namespace QuabeVio.Shared.Data.Workshop;

public class WorkshopApprovalList
{
    public List<WorkshopApprovalRow> Rows { get; set; } = new();
}

public class WorkshopApprovalRow
{
    public string Id { get; set; } = "";
    public string EntryName { get; set; } = "";
    public string Version { get; set; } = "";
    // The version players have now; "" when none is published.
    public string LiveVersion { get; set; } = "";
    // pending, approved, rejected or superseded.
    public string Status { get; set; } = "pending";
    public string SubmittedByName { get; set; } = "";
    public long SubmittedAtMs { get; set; }
    public string ReviewedByName { get; set; } = "";
    public long ReviewedAtMs { get; set; }
    public string Note { get; set; } = "";
    public List<WorkshopHeldFile> Files { get; set; } = new();
}

public class WorkshopHeldFile
{
    public string Name { get; set; } = "";
    // "new", "changed", or "" when unchanged.
    public string Change { get; set; } = "";
    public long Size { get; set; }
    public string Md5 { get; set; } = "";
    public string Url { get; set; } = "";
}
