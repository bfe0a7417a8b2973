// Stand-in for QuabeVio.Shared's chat evidence: the chat lines a reporter attached to a report.
namespace QuabeVio.Shared.Data.Chat;

public class ChatEvidenceLine
{
    // "reported" or "reporter".
    public string Role { get; set; } = "";
    public long AtMs { get; set; }
    public string SenderName { get; set; } = "";
    public string Surface { get; set; } = "";
    public string Body { get; set; } = "";
    public bool Flagged { get; set; }
}
