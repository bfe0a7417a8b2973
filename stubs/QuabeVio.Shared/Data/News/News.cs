// Stand-in for QuabeVio.Shared's news models: site articles, mod news posts, their comments and the mods a player owns.
namespace QuabeVio.Shared.Data.News;

public class NewsPost
{
    // "" until the backend has stored it.
    public string Id { get; set; } = "";
    // Unix ms.
    public long Date { get; set; }
    // news, event, upcoming_update, patch_notes or mod_news.
    public string Type { get; set; } = "news";
    public string Title { get; set; } = "";
    public string Summary { get; set; } = "";
    public string Body { get; set; } = "";
    public string AuthorUuid { get; set; } = "";
    public string ImageUrl { get; set; } = "";
    public string MobileImageUrl { get; set; } = "";
    public string CtaUrl { get; set; } = "";
    public string CtaLabel { get; set; } = "";
    public bool Pinned { get; set; }
    public bool Published { get; set; }
    public bool IsFeatured { get; set; }
    public long? ExpiresAtMs { get; set; }
    // Mod news only: the workshop mod and, optionally, the version the post announces.
    public string ModGuid { get; set; } = "";
    public string ModVersion { get; set; } = "";
    public string Changelog { get; set; } = "";
    // Set by the backend for the caller: whether they own the post's mod.
    public bool ViewerOwnsMod { get; set; }
}

public class NewsReaction
{
    public string Emoji { get; set; } = "";
    public int Count { get; set; }
}

public class NewsComment
{
    public string Id { get; set; } = "";
    public string Body { get; set; } = "";
    public string UserUuid { get; set; } = "";
    public string AuthorDisplayName { get; set; } = "";
    public string PostTitle { get; set; } = "";
    // "" for a top-level comment.
    public string ParentId { get; set; } = "";
    public string ParentAuthorName { get; set; } = "";
    public string ParentSnippet { get; set; } = "";
    public string ModerationNote { get; set; } = "";
    public bool Hidden { get; set; }
    // Unix ms.
    public long CreatedAt { get; set; }
    public List<NewsReaction>? Reactions { get; set; } = new();
}

public class OwnedMod
{
    public string Guid { get; set; } = "";
    public string Name { get; set; } = "";
    public List<string>? Versions { get; set; } = new();
}
