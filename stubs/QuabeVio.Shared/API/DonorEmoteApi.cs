// Stand-in for the backend's donor emote review endpoints, answered from the in-process store.
using QuabeVio.Shared.Data.Accounts;
using QuabeVio.Shared.Data.Donations;

namespace QuabeVio.Shared.API;

public static class DonorEmoteApi
{
    /// <summary>An emote as the store keeps it, with its review state.</summary>
    internal class StoredEmote : DonorEmote
    {
        // pending, approved, rejected or banned.
        public string Status { get; set; } = "pending";
        public string Note { get; set; } = "";
    }

    private static List<StoredEmote> Emotes => Store.Table<StoredEmote>("donor_emotes");

    private static List<DonorEmote> InState(string status) =>
        Emotes.Where(e => e.Status == status).OrderBy(e => e.UploadedAtMs).Select(e => Store.Copy<DonorEmote>(e)).ToList();

    public static Task<List<DonorEmote>> GetPendingQueue(PlayerAuthenticationInfo auth) =>
        Store.Run(auth, new List<DonorEmote>(), caller => InState("pending"));

    public static Task<List<DonorEmote>> GetApproved(PlayerAuthenticationInfo auth) =>
        Store.Run(auth, new List<DonorEmote>(), caller => InState("approved"));

    public static Task<string> Approve(PlayerAuthenticationInfo auth, string emoteId, string note) =>
        Store.Run(auth, "unauthorized", caller =>
        {
            var emote = Emotes.FirstOrDefault(e => e.Id == emoteId);
            if (emote == null) return "not_found";
            if (emote.Status != "pending") return "not_pending";
            emote.Status = "approved";
            emote.Note = note;
            return "ok";
        });

    /// <summary>Turns down a waiting emote or takes an approved one away; the donor sees the reason.</summary>
    public static Task<string> Reject(PlayerAuthenticationInfo auth, string emoteId, string reason) =>
        Store.Run(auth, "unauthorized", caller =>
        {
            var emote = Emotes.FirstOrDefault(e => e.Id == emoteId);
            if (emote == null) return "not_found";
            if (string.IsNullOrWhiteSpace(reason)) return "reason_required";
            if (emote.Status is not ("pending" or "approved")) return "already_" + emote.Status;
            emote.Status = "rejected";
            emote.Note = reason;
            return "ok";
        });

    /// <summary>Marks every waiting or approved emote of the user banned; answers "banned:" and how many.</summary>
    public static Task<string> BanUploader(PlayerAuthenticationInfo auth, string userUuid) =>
        Store.Run(auth, "unauthorized", caller =>
        {
            if (!AccountsApi.Exists(userUuid)) return "no_account";
            var theirs = Emotes.Where(e => e.UserUuid == userUuid && e.Status is "pending" or "approved").ToList();
            foreach (var e in theirs) e.Status = "banned";
            return "banned:" + theirs.Count;
        });
}
