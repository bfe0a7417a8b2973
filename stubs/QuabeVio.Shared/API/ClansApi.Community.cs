// Stand-in for the backend's clan media review endpoints the donations page uses: the emblems, badges and banners clans
// uploaded, waiting for a moderator. Answered from the in-process store.
using QuabeVio.Shared.Data.Accounts;
using QuabeVio.Shared.Data.Clans;

namespace QuabeVio.Shared.API;

public static partial class ClansApi
{
    /// <summary>An upload as the store keeps it, with its review state.</summary>
    internal class StoredMedia : ClanMediaReview
    {
        // pending, approved or rejected.
        public string Status { get; set; } = "pending";
        public string Reason { get; set; } = "";
    }

    private static List<StoredMedia> Media => Store.Table<StoredMedia>("clan_media");

    /// <summary>The uploads waiting for review, oldest first.</summary>
    public static Task<List<ClanMediaReview>> AdminMediaQueue(PlayerAuthenticationInfo auth) =>
        Store.Run(auth, new List<ClanMediaReview>(), caller =>
            Media.Where(m => m.Status == "pending").OrderBy(m => m.UploadedAtMs).Select(m => Store.Copy<ClanMediaReview>(m)).ToList());

    /// <summary>Approves the upload or turns it down with the reason the clan's officers see.</summary>
    public static Task<ClanResult> AdminModerateMedia(PlayerAuthenticationInfo auth, string id, bool approve, string reason) =>
        Store.Run(auth, ClanResult.Fail("clans.errNoPermission"), caller =>
        {
            var media = Media.FirstOrDefault(m => m.Id == id);
            if (media == null) return ClanResult.Fail("clans.errNotFound", id);
            if (media.Status != "pending") return ClanResult.Fail("clans.errAlreadyReviewed", media.Status);
            if (!approve && string.IsNullOrWhiteSpace(reason)) return ClanResult.Fail("clans.errReasonRequired");
            media.Status = approve ? "approved" : "rejected";
            media.Reason = approve ? "" : reason.Trim();
            return ClanResult.Done();
        });
}
