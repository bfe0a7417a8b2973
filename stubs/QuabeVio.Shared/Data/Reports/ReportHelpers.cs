// Stand-in for QuabeVio.Shared's report helpers: where a report stands in the admin queue, how its actions read, and
// the conventions report comments carry (claimed winner, Twitch channel, workshop request body).
using System.Text.RegularExpressions;
using QuabeVio.Shared.API;

namespace QuabeVio.Shared.Data.Reports;

/// <summary>
/// A report's state in the admin queue. Actions carry their kind as a leading "[tag]": an admin asking the reporter
/// writes "[info requested]", the reporter answers with "[reply]", and a closing action is tagged with its ruling.
/// </summary>
public static class ReportQueue
{
    public const long InfoReplyWindowMs = 3L * 86400000;

    /// <summary>The type with "" read as a player report.</summary>
    public static string NormalisedType(ReportInfo r) => string.IsNullOrEmpty(r.Type) ? "player_report" : r.Type;

    /// <summary>The status with a missing one read from the resolved flag.</summary>
    public static string Status(ReportInfo r) => string.IsNullOrEmpty(r.Status) ? (r.Resolved ? "handled" : "open") : r.Status;

    public static bool IsPlayerReport(ReportInfo r) => NormalisedType(r) == "player_report";

    public static bool IsReplayReport(ReportInfo r) => r.Type == "replay_report";

    public static bool IsWorkshopRequest(ReportInfo r) => r.Type == "workshop_request";

    /// <summary>Closed as far as the reporter is concerned: ruled on, expired or withdrawn.</summary>
    public static bool IsClosedToReporter(ReportInfo r) => Status(r) is "handled" or "dismissed" or "expired" or "retracted";

    /// <summary>Still waiting for a decision: open, or on hold for the reporter's answer.</summary>
    public static bool InQueue(ReportInfo r) => Status(r) is "open" or "information_requested";

    /// <summary>Open and in the queue, waiting for an admin to look at it.</summary>
    public static bool NeedsAction(ReportInfo r) => Status(r) == "open" && !r.IsArchived;

    /// <summary>Needs an admin now: open, or on hold with the reporter's answer in.</summary>
    public static bool AdminToDo(ReportInfo r) => NeedsAction(r) || (!r.IsArchived && NewInfoFromReporter(r) != null);

    /// <summary>When an unanswered question to the reporter expires; 0 when none is waiting.</summary>
    public static long InfoReplyDueMs(ReportInfo r)
    {
        var question = LastQuestion(r);
        if (Status(r) != "information_requested" || question < 0 || NewInfoFromReporter(r) != null) return 0;
        return r.Actions[question].Date + InfoReplyWindowMs;
    }

    /// <summary>The last question to the reporter and what they answered since, while the report is in the queue.</summary>
    public static (ReportInfoActionRecord question, IEnumerable<ReportInfoActionRecord> replies)? NewInfoFromReporter(ReportInfo r)
    {
        var question = LastQuestion(r);
        if (!InQueue(r) || question < 0) return null;
        var replies = r.Actions.Skip(question + 1).Where(a => a.ActionTakenByAccountUuid == r.CreatorAccountUuid).ToList();
        return replies.Count == 0 ? null : (r.Actions[question], replies);
    }

    private static int LastQuestion(ReportInfo r) =>
        (r.Actions ?? new()).FindLastIndex(a => ReportActionAuthor.TagOf(a) == "info requested" && a.ActionTakenByAccountUuid != r.CreatorAccountUuid);
}

public static class ReportActionAuthor
{
    /// <summary>The "[tag]" an action starts with, without brackets; "" when it has none.</summary>
    public static string TagOf(ReportInfoActionRecord record)
    {
        var text = record.ActionComment ?? "";
        var end = text.IndexOf(']');
        return text.StartsWith("[") && end > 0 ? text.Substring(1, end - 1) : "";
    }

    /// <summary>The action text without its leading "[tag]".</summary>
    public static string BodyOf(ReportInfoActionRecord record)
    {
        var text = record.ActionComment ?? "";
        return TagOf(record) == "" ? text.Trim() : text.Substring(text.IndexOf(']') + 1).Trim();
    }
}

public static class ReportLinks
{
    private static readonly Dictionary<string, string> RulingLabels = new()
    {
        ["handled"] = "Handled",
        ["dismissed"] = "Dismissed",
        ["finalized"] = "Replay finalized",
        ["invalidated"] = "Replay invalidated",
        ["follow_replay"] = "Closed with the replay's ruling",
        ["sanctioned"] = "Player sanctioned",
        ["warned"] = "Player warned",
    };

    /// <summary>The action that closed the report, while it is closed; null otherwise.</summary>
    public static ReportInfoActionRecord? LastRuling(ReportInfo report)
    {
        if (!ReportQueue.IsClosedToReporter(report)) return null;
        return (report.Actions ?? new()).Where(a => RulingLabels.ContainsKey(ReportActionAuthor.TagOf(a)) && a.ActionTakenByAccountUuid != report.CreatorAccountUuid)
            .Select(a => (ReportInfoActionRecord?)a).LastOrDefault();
    }

    /// <summary>"Dismissed: not enough evidence".</summary>
    public static string RulingText(ReportInfoActionRecord record)
    {
        var label = RulingLabels.GetValueOrDefault(ReportActionAuthor.TagOf(record)) ?? "";
        var body = ReportActionAuthor.BodyOf(record);
        return label == "" ? body : body == "" ? label : label + ": " + body;
    }

    public static string StatusLabel(ReportInfo report) => ReportQueue.Status(report) switch
    {
        "open" => "Open",
        "information_requested" => "Waiting on the reporter",
        "handled" => "Handled",
        "dismissed" => "Dismissed",
        "expired" => "Expired, the reporter did not reply in 3 days",
        "retracted" => "Withdrawn by the reporter",
        var s => s,
    };

    /// <summary>Those of the replay's reports that an admin closed with a ruling other than a dismissal.</summary>
    public static List<ReportInfo> RulingReportsForReplay(List<ReportInfo> reports, string replayId) =>
        (reports ?? new()).Where(r => r.ReferencedObjectId == replayId && LastRuling(r) is { } ruling && ReportActionAuthor.TagOf(ruling) != "dismissed").ToList();
}

public static class ReportAttachmentPaths
{
    /// <summary>A local file URI for the stored screenshot; "" when the bucket holds nothing under its path.</summary>
    public static string UrlFor(ReportAttachment attachment) =>
        string.IsNullOrEmpty(attachment?.Path) ? "" : LocalFiles.ReportAttachmentUri(attachment.Path);
}

public static class ReportCategories
{
    public static bool IsDodgingCategory(string category) => category is "dodging" or "leaving_games";
}

/// <summary>A winner claim's comment starts with "[winner:uuid]" naming the claimed winner.</summary>
public static class WinnerClaimComment
{
    private static readonly Regex Prefix = new(@"^\s*\[winner:([0-9a-fA-F-]{36})\]\s*");

    public static string ExtractUuid(string comment)
    {
        var match = Prefix.Match(comment ?? "");
        return match.Success ? match.Groups[1].Value : "";
    }

    public static string StripPrefix(string comment) => Prefix.Replace(comment ?? "", "", 1);
}

public static class FeaturedAppealComment
{
    private static readonly Regex Channel = new(@"twitch\.tv/([A-Za-z0-9_]{3,25})", RegexOptions.IgnoreCase);

    /// <summary>The channel of the first twitch.tv link in the appeal; "" when there is none.</summary>
    public static string ExtractTwitchChannel(string comment)
    {
        var match = Channel.Match(comment ?? "");
        return match.Success ? match.Groups[1].Value : "";
    }
}

public static class WorkshopRequestBody
{
    /// <summary>The request's first non-empty line, cut to fit a list row.</summary>
    public static string Summary(string comment)
    {
        var line = (comment ?? "").Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0) ?? "";
        if (line.Length == 0) return "Workshop access request";
        return line.Length > 80 ? line.Substring(0, 80) + "…" : line;
    }
}
