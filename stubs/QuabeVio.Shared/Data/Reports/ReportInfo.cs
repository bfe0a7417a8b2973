// Stand-in for QuabeVio.Shared's report records: a report a player filed, and what moderators did with it.
using QuabeVio.Shared.Data.Chat;

namespace QuabeVio.Shared.Data.Reports;

public struct ReportInfo
{
    public string Id { get; set; } = "";
    // "server" for automatic reports.
    public string CreatorAccountUuid { get; set; } = "";
    // The reported player's uuid, or the replay id of a replay report.
    public string ReferencedObjectId { get; set; } = "";
    public string Type { get; set; } = "";
    public string? Status { get; set; } = "";
    public string? Category { get; set; } = "";
    public string Comment { get; set; } = "";
    public long Date { get; set; }
    public long IncidentAtMs { get; set; }
    public string IncidentZone { get; set; } = "";
    public bool Resolved { get; set; }
    public bool IsArchived { get; set; }
    public List<ReportInfoActionRecord> Actions { get; set; } = new();
    public List<ChatEvidenceLine>? Evidence { get; set; }
    public List<ReportAttachment> Attachments { get; set; } = new();

    public bool HasEvidence => Evidence != null && Evidence.Count > 0;
    public bool HasIncidentTime => IncidentAtMs > 0;
    public bool HasAttachments => Attachments != null && Attachments.Count > 0;

    public ReportInfo() { }
}

public struct ReportInfoActionRecord
{
    public long Date { get; set; }
    public string ActionTakenByAccountUuid { get; set; } = "";
    public string ActionComment { get; set; } = "";

    public ReportInfoActionRecord() { }

    public ReportInfoActionRecord(long dateMs, string actionTakenByAccountUuid, string actionComment)
    {
        Date = dateMs;
        ActionTakenByAccountUuid = actionTakenByAccountUuid;
        ActionComment = actionComment;
    }
}

/// <summary>A screenshot attached to a report, stored under Path in the report bucket.</summary>
public class ReportAttachment
{
    public string Path { get; set; } = "";
    public string ContentType { get; set; } = "";
}

public static class SystemReporter
{
    /// <summary>True for the reporters the server itself files under.</summary>
    public static bool Is(string? uuid) => uuid == "server" || (uuid ?? "").StartsWith("system:");
}
