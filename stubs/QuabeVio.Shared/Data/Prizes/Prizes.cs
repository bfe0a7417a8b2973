// Stand-in for QuabeVio.Shared's event prize models: prizes handed to players after an event, and their payout chat.
namespace QuabeVio.Shared.Data.Prizes;

public class EventPrize
{
    // "" until the backend has stored it.
    public string Id { get; set; } = "";
    // "cash" or "supporter".
    public string Kind { get; set; } = "cash";
    public bool IsSupporter => Kind == "supporter";
    public string EventName { get; set; } = "";
    public string Prize { get; set; } = "";
    public string Amount { get; set; } = "";
    public string Note { get; set; } = "";
    public string PlayerUuid { get; set; } = "";
    public string PlayerName { get; set; } = "";
    // What the winner sent: a PayPal address, or else how they want to be paid.
    public string PaypalEmail { get; set; } = "";
    public string OtherMethod { get; set; } = "";
    public bool PaypalPossible { get; set; }
    public string HandledByName { get; set; } = "";
    public string CreatedByName { get; set; } = "";
    public int SupporterDays { get; set; }
    public long ValidUntilMs { get; set; }
    // open, claimed, expired, handled or cancelled.
    public string Status { get; set; } = "open";
    // "" for a conversation never started, else "open" or "closed".
    public string ChatState { get; set; } = "";
    public int ChatUnread { get; set; }
    public int ChatMessageCount { get; set; }
    // Unix ms; 0 for a step not reached.
    public long CreatedAtMs { get; set; }
    public long ClaimedAtMs { get; set; }
    public long HandledAtMs { get; set; }
    public long CancelledAtMs { get; set; }
    public long SupporterUntilMs { get; set; }
}

/// <summary>One prize template sent to several players at once; each player is an account uuid or an exact display name.</summary>
public class EventPrizeBatch
{
    public EventPrize Template { get; set; } = new();
    public List<string> Players { get; set; } = new();
}

public class EventPrizeList
{
    public List<EventPrize> Prizes { get; set; } = new();
    public long ServerNowMs { get; set; }
}

public class EventPrizeProblem
{
    public string Player { get; set; } = "";
    // player_not_found, player_ambiguous or duplicate.
    public string Code { get; set; } = "";
}

public class EventPrizeBatchResult
{
    // "ok", "players_unresolved" or a validation code.
    public string Result { get; set; } = "";
    public int Created { get; set; }
    public List<EventPrizeProblem> Problems { get; set; } = new();
}

public class PrizeChatMessage
{
    public string PrizeId { get; set; } = "";
    public string AuthorUuid { get; set; } = "";
    public string AuthorName { get; set; } = "";
    public string Text { get; set; } = "";
    // Unix ms.
    public long AtMs { get; set; }
}

/// <summary>A prize's conversation, oldest message first.</summary>
public class PrizeChat
{
    public string ChatState { get; set; } = "";
    public List<PrizeChatMessage> Messages { get; set; } = new();
}
