// Stand-in for QuabeVio.SharedUi's comment thread contract: what a CommentThreadView reads and writes through.
namespace QuabeVio.SharedUi.Elements.Chat;

/// <summary>One conversation, as the program's own source (for example a prize chat) serves it.</summary>
public interface ICommentThreadSource
{
    /// <summary>The whole thread as it stands now, oldest message first.</summary>
    Task<CommentThread> Load();

    /// <summary>Posts a message; answers "ok", or a short reason that the view shows to the writer.</summary>
    Task<string> Post(string text);
}

public class CommentThread
{
    public List<CommentThreadMessage> Messages { get; set; } = new();
    /// <summary>True while the conversation is closed: the messages show, the composer does not.</summary>
    public bool ReadOnly { get; set; }
}

public class CommentThreadMessage
{
    public string AuthorUuid { get; set; } = "";
    public string AuthorName { get; set; } = "";
    public string Text { get; set; } = "";
    /// <summary>Unix milliseconds.</summary>
    public long AtMs { get; set; }
    /// <summary>An attached picture, "" for none; a relative address goes through Options.ResolveUrl.</summary>
    public string ImageUrl { get; set; } = "";
}
