// Stand-in for QuabeVio.Shared's chat archive search models: what a moderator asks the archive and the page it answers.
namespace QuabeVio.Shared.Data.Chat;

public class ChatSearchQuery
{
    // A display name or an account uuid; "" for anyone.
    public string Player { get; set; } = "";
    public string Text { get; set; } = "";
    // "" for anywhere.
    public string Surface { get; set; } = "";
    public string ArenaId { get; set; } = "";
    // Unix ms; 0 for no bound.
    public long FromMs { get; set; }
    public long ToMs { get; set; }
    public bool FlaggedOnly { get; set; }
    // 0-based.
    public int Page { get; set; }
}

public class ChatArchiveRow
{
    public long SentAtMs { get; set; }
    // "" for a deleted account.
    public string SenderName { get; set; } = "";
    // arena, party, freeplay_room, dm, clan, tournament or in_game.
    public string Surface { get; set; } = "";
    // "allies" for an in-game message to allies only.
    public string Audience { get; set; } = "";
    public bool Flagged { get; set; }
    // Where it was said: the arena, room or clan, or for in-game chat the game's session.
    public string ScopeLabel { get; set; } = "";
    public string ScopeId { get; set; } = "";
    public string Body { get; set; } = "";
}

public class ChatSearchResult
{
    public int Page { get; set; }
    public int PageSize { get; set; }
    public List<ChatArchiveRow> Rows { get; set; } = new();
    public int TotalMatched { get; set; }
    // True when counting stopped early, so TotalMatched is a lower bound.
    public bool TotalIsCapped { get; set; }
}
