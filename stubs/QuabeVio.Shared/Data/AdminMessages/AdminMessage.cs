// Stand-in for QuabeVio.Shared's admin message: a message or warning a moderator sends a player.
namespace QuabeVio.Shared.Data.AdminMessages;

public struct AdminMessage
{
    // "" for a message not yet sent.
    public string Id { get; set; } = "";
    public long Date { get; set; }
    public string FromPlayerAccountUuid { get; set; } = "";
    public string ToPlayerAccountUuid { get; set; } = "";
    public string Subject { get; set; } = "";
    public string Body { get; set; } = "";
    public bool IsBlocking { get; set; }
    public bool IsWarning { get; set; }
    // 0 until the player has seen it.
    public long AcknowledgedDate { get; set; }
    public bool AdminReleased { get; set; }
    public string PlayerReply { get; set; } = "";
    // The report a warning was sent from, if any.
    public string ReportId { get; set; } = "";

    public AdminMessage() { }

    public AdminMessage(string id, long date, string fromUuid, string toUuid, string subject, string body, bool isBlocking)
    {
        Id = id;
        Date = date;
        FromPlayerAccountUuid = fromUuid;
        ToPlayerAccountUuid = toUuid;
        Subject = subject;
        Body = body;
        IsBlocking = isBlocking;
    }
}
