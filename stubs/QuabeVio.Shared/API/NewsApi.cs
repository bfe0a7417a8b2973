// Stand-in for the backend's news endpoints (site articles, mod news, comment moderation), answered from the
// in-process store.
using QuabeVio.Shared.Data.Accounts;
using QuabeVio.Shared.Data.News;

namespace QuabeVio.Shared.API;

/// <summary>A workshop mod as the backend lists it, with the account that owns it.</summary>
internal class ListedMod
{
    public string Guid { get; set; } = "";
    public string Name { get; set; } = "";
    public string OwnerUuid { get; set; } = "";
    public List<string> Versions { get; set; } = new();
}

public static class NewsApi
{
    private static List<NewsPost> Posts => Store.Table<NewsPost>("news");
    private static List<NewsComment> Comments => Store.Table<NewsComment>("news_comments");
    private static List<ListedMod> Mods => Store.Table<ListedMod>("workshop_mods");

    private static readonly string[] ImageTypes = { "png", "jpg", "jpeg", "webp", "gif" };

    public static Task<List<NewsPost>> GetAllForAdmin(PlayerAuthenticationInfo auth) =>
        Store.Run(auth, new List<NewsPost>(), caller => Posts);

    /// <summary>Creates the post when Id is "", else updates it; throws when refused, as the page reads refusals.</summary>
    public static async Task Save(PlayerAuthenticationInfo auth, NewsPost post)
    {
        string error = await Store.Run(auth, "unauthorized", caller =>
        {
            var stored = Posts.FirstOrDefault(p => p.Id == post.Id && post.Id != "");
            if (post.Id != "" && stored == null) return "not_found";
            if (!caller.MayAuthorNewsPost(post.Type, stored?.AuthorUuid) || (stored != null && !caller.MayAuthorNewsPost(stored.Type, stored.AuthorUuid)))
                return "unauthorized";
            var copy = Store.Copy(post);
            if (stored == null)
            {
                copy.Id = Store.NewId();
                copy.AuthorUuid = caller.Uuid;
            }
            else
            {
                // Kept from the stored post: what the article form does not send.
                (copy.AuthorUuid, copy.ModGuid, copy.ModVersion, copy.Changelog) = (stored.AuthorUuid, stored.ModGuid, stored.ModVersion, stored.Changelog);
                Posts.Remove(stored);
            }
            Posts.Add(copy);
            return "";
        });
        if (error != "") throw new InvalidOperationException(error);
    }

    public static async Task Delete(PlayerAuthenticationInfo auth, string postId)
    {
        string error = await Store.Run(auth, "unauthorized", caller =>
        {
            var stored = Posts.FirstOrDefault(p => p.Id == postId);
            if (stored != null && !caller.MayAuthorNewsPost(stored.Type, stored.AuthorUuid)) return "unauthorized";
            Posts.RemoveAll(p => p.Id == postId);
            return "";
        });
        if (error != "") throw new InvalidOperationException(error);
    }

    /// <summary>Keeps the picture and answers its absolute address; "" when refused or not a picture.</summary>
    public static Task<string> UploadImage(PlayerAuthenticationInfo auth, string extNoDotLower, byte[] bytes) =>
        Store.Run(auth, "", caller =>
        {
            if (!ImageTypes.Contains(extNoDotLower) || bytes.Length == 0 || bytes.Length > 8 * 1024 * 1024) return "";
            var path = Path.Combine(Path.GetTempPath(), "QuabeVio.MissionControl", "news-images", Store.NewId() + "." + extNoDotLower);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllBytes(path, bytes);
            return new Uri(path).AbsoluteUri;
        });

    public static Task<List<NewsComment>> GetCommentsForModeration(PlayerAuthenticationInfo auth) =>
        Store.Run(auth, new List<NewsComment>(), caller => Comments.OrderByDescending(c => c.CreatedAt).ToList());

    public static Task HideComment(PlayerAuthenticationInfo auth, string commentId, bool hidden, string reason) =>
        Store.Run(auth, 0, caller =>
        {
            foreach (var comment in Comments.Where(c => c.Id == commentId))
                (comment.Hidden, comment.ModerationNote) = (hidden, hidden ? reason ?? "" : "");
            return 0;
        });

    public static Task DeleteComment(PlayerAuthenticationInfo auth, string commentId) =>
        Store.Run(auth, 0, caller => Comments.RemoveAll(c => c.Id == commentId));

    // ---- Mod news: posts about workshop mods, by their owners (or anyone who may manage every mod's news) ----

    private static List<ListedMod> ModsOf(PlayerAccount caller) =>
        caller.CanManageAllModNews() ? Mods : Mods.Where(m => m.OwnerUuid == caller.Uuid).ToList();

    public static Task<List<OwnedMod>> GetMyMods(PlayerAuthenticationInfo auth) =>
        Store.Run(auth, new List<OwnedMod>(), caller =>
            ModsOf(caller).Select(m => new OwnedMod { Guid = m.Guid, Name = m.Name, Versions = m.Versions }).ToList());

    /// <summary>The mod news of the caller's mods, newest first, each marked with whether the caller owns its mod.</summary>
    public static Task<List<NewsPost>> GetMyModNews(PlayerAuthenticationInfo auth) =>
        Store.Run(auth, new List<NewsPost>(), caller =>
        {
            var mods = ModsOf(caller);
            var posts = Posts.Where(p => p.Type == "mod_news" && mods.Any(m => m.Guid == p.ModGuid)).OrderByDescending(p => p.Date).ToList();
            return posts.Select(p => WithOwner(p, caller)).ToList();
        });

    private static NewsPost WithOwner(NewsPost post, PlayerAccount caller)
    {
        var copy = Store.Copy(post);
        copy.ViewerOwnsMod = Mods.Any(m => m.Guid == post.ModGuid && m.OwnerUuid == caller.Uuid);
        return copy;
    }

    private static bool MayPostFor(PlayerAccount caller, string modGuid) =>
        Mods.Any(m => m.Guid == modGuid && (m.OwnerUuid == caller.Uuid || caller.CanManageAllModNews()));

    /// <summary>Creates (Id "") or updates a mod news post; null when the caller may not post for that mod.</summary>
    public static Task<NewsPost?> SaveModNews(PlayerAuthenticationInfo auth, NewsPost post) =>
        Store.Run<NewsPost?>(auth, null, caller =>
        {
            var stored = Posts.FirstOrDefault(p => p.Id == post.Id && post.Id != "");
            if (!MayPostFor(caller, post.ModGuid) || (post.Id != "" && (stored?.Type != "mod_news" || !MayPostFor(caller, stored.ModGuid))))
                return null;
            var copy = Store.Copy(post);
            copy.Type = "mod_news";
            copy.ViewerOwnsMod = false;
            if (stored == null) (copy.Id, copy.AuthorUuid) = (Store.NewId(), caller.Uuid);
            else
            {
                copy.AuthorUuid = stored.AuthorUuid;
                Posts.Remove(stored);
            }
            Posts.Add(copy);
            return WithOwner(copy, caller);
        });

    public static Task DeleteModNews(PlayerAuthenticationInfo auth, string postId) =>
        Store.Run(auth, 0, caller => Posts.RemoveAll(p => p.Id == postId && p.Type == "mod_news" && MayPostFor(caller, p.ModGuid)));
}
