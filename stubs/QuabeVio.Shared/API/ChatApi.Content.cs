// Stand-in for the backend's chat archive search, answered from the in-process store. Other areas add their chat
// endpoints to this partial class.
using QuabeVio.Shared.Data.Accounts;
using QuabeVio.Shared.Data.Chat;

namespace QuabeVio.Shared.API;

public static partial class ChatApi
{
    private static List<ChatArchiveRow> Archive => Store.Table<ChatArchiveRow>("chat_archive");

    private const int PageSize = 50;
    private const int CountCap = 1000;
    private const long KeptMs = 180L * 24 * 3600 * 1000;

    /// <summary>One page of the matching messages, newest first; the archive keeps 180 days.</summary>
    public static Task<ChatSearchResult> Search(PlayerAuthenticationInfo auth, ChatSearchQuery query) =>
        Store.Run(auth, new ChatSearchResult { PageSize = PageSize }, caller =>
        {
            // A player is asked for by display name or account uuid; rows carry the name.
            var names = Store.Table<PlayerAccount>("accounts").Where(a => a.Uuid == query.Player).Select(a => a.DisplayName).Append(query.Player).ToList();
            var matches = Archive.Where(r =>
                    r.SentAtMs >= Store.Now - KeptMs
                    && (query.Player == "" || names.Contains(r.SenderName, StringComparer.OrdinalIgnoreCase))
                    && (query.Text == "" || r.Body.Contains(query.Text, StringComparison.OrdinalIgnoreCase))
                    && (query.Surface == "" || r.Surface == query.Surface)
                    && (query.ArenaId == "" || r.ScopeId == query.ArenaId)
                    && (query.FromMs == 0 || r.SentAtMs >= query.FromMs)
                    && (query.ToMs == 0 || r.SentAtMs <= query.ToMs)
                    && (!query.FlaggedOnly || r.Flagged))
                .OrderByDescending(r => r.SentAtMs).ToList();
            int page = Math.Max(0, query.Page);
            return new ChatSearchResult
            {
                Page = page,
                PageSize = PageSize,
                Rows = matches.Skip(page * PageSize).Take(PageSize).ToList(),
                TotalMatched = Math.Min(matches.Count, CountCap),
                TotalIsCapped = matches.Count > CountCap,
            };
        });
}
