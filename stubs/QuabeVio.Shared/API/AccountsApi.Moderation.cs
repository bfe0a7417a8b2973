// Stand-in for the backend's admin account endpoints the player pages use (notes, sanctions, name history, extras,
// dodgers, email reveal, Discord handle, avatar upload), answered from the in-process store.
using QuabeVio.Shared.Data;
using QuabeVio.Shared.Data.Accounts;
using QuabeVio.Shared.Data.Moderation;

namespace QuabeVio.Shared.API;

public static partial class AccountsApi
{
    /// <summary>A moderator's private note on an account.</summary>
    internal class AdminNote
    {
        public string Uuid { get; set; } = "";
        public string Note { get; set; } = "";
        public long UpdatedAt { get; set; }
        public string UpdatedBy { get; set; } = "";
    }

    /// <summary>A sign-in provider linked to an account (google, discord).</summary>
    internal class LinkedIdentity
    {
        public string Uuid { get; set; } = "";
        public string Provider { get; set; } = "";
    }

    internal class FriendRequest
    {
        public string FromUuid { get; set; } = "";
        public string ToUuid { get; set; } = "";
        public long SentAt { get; set; }
    }

    public const int DiscordHandleMaxLength = 64;

    private static List<AdminNote> Notes => Store.Table<AdminNote>("admin_notes");
    private static List<LinkedIdentity> LinkedIdentities => Store.Table<LinkedIdentity>("linked_identities");
    private static List<FriendRequest> FriendRequests => Store.Table<FriendRequest>("friend_requests");

    private static AdminPlayerLink LinkTo(string uuid) => new() { Uuid = uuid, DisplayName = DisplayNameOf(uuid) };

    /// <summary>Every sanction on the account and on the addresses and devices it signed in from, newest first.</summary>
    public static Task<List<ModerationAction>> GetModerationHistory(PlayerAuthenticationInfo auth, string uuid) =>
        Store.Run(auth, new List<ModerationAction>(), caller =>
        {
            var account = Accounts.FirstOrDefault(a => a.Uuid == uuid);
            if (account.Uuid == null) return new List<ModerationAction>();
            var ips = account.LoginRecords.Select(r => r.IpAddress).Where(v => v != "").ToHashSet();
            var devices = account.LoginRecords.Select(r => r.DeviceId).Where(v => v != "").ToHashSet();
            return ManagementApi.Actions.Where(a => a.SubjectType == "account" ? a.SubjectValue == uuid
                    : a.SubjectType == "ip" ? ips.Contains(a.SubjectValue) : a.SubjectType == "device" && devices.Contains(a.SubjectValue))
                .OrderByDescending(a => a.IssuedAt).ToList();
        });

    /// <summary>The account's earlier display names, newest first.</summary>
    public static Task<List<UserNameHistoryEntry>> GetNameHistory(PlayerAuthenticationInfo auth, string uuid) =>
        Store.Run(auth, new List<UserNameHistoryEntry>(), caller => NameHistory.Where(h => h.Uuid == uuid).OrderByDescending(h => h.ChangedAt).ToList());

    public static Task<string> GetAdminNote(PlayerAuthenticationInfo auth, string uuid) =>
        Store.Run(auth, "", caller => Notes.FirstOrDefault(n => n.Uuid == uuid)?.Note ?? "");

    public static Task SetAdminNote(PlayerAuthenticationInfo auth, string uuid, string note) =>
        Store.Run(auth, false, caller =>
        {
            if (!Exists(uuid)) return false;
            Notes.RemoveAll(n => n.Uuid == uuid);
            if ((note ?? "").Trim() != "")
                Notes.Add(new AdminNote { Uuid = uuid, Note = note!, UpdatedAt = Store.Now, UpdatedBy = caller.Uuid });
            return true;
        });

    /// <summary>The full address, read into the audit log; "" when the account is unknown.</summary>
    public static Task<string> RevealEmail(PlayerAuthenticationInfo auth, string uuid) =>
        Store.Run(auth, "", caller =>
        {
            var email = Accounts.FirstOrDefault(a => a.Uuid == uuid).Email ?? "";
            if (email != "") AdminAuditApi.Write(caller.DisplayName, "reveal_email", uuid, "");
            return email;
        });

    /// <summary>"ok", or why the handle was not saved. "" clears it.</summary>
    public static Task<string> SetDiscordHandle(PlayerAuthenticationInfo auth, string uuid, string handle) =>
        Store.Run(auth, "unauthorized", caller =>
        {
            handle = (handle ?? "").Trim();
            if (handle.Length > DiscordHandleMaxLength) return "discord_handle_too_long";
            int index = Accounts.FindIndex(a => a.Uuid == uuid);
            if (index < 0) return "user_not_found";
            var account = Accounts[index];
            account.DiscordHandle = handle;
            Accounts[index] = account;
            return "ok";
        });

    /// <summary>
    /// Stores the PNG as the account's avatar. The first argument names the account the avatar is for: admin payloads
    /// carry it with a blank password, so a known account uuid is enough.
    /// </summary>
    public static async Task UploadAccountAvatar(PlayerAuthenticationInfo account, string pngPath, Action<int> progress)
    {
        progress?.Invoke(0);
        byte[] content;
        try
        {
            content = await File.ReadAllBytesAsync(pngPath);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return;
        }
        await Store.Use(() =>
        {
            int index = Accounts.FindIndex(a => a.Uuid == account?.AccountUuid);
            if (index < 0) return false;
            LocalFiles.Avatars.RemoveAll(f => f.Key == account!.AccountUuid);
            LocalFiles.Avatars.Add(new StoredFile { Key = account!.AccountUuid, Content = content });
            var stored = Accounts[index];
            stored.HasAvatar = true;
            Accounts[index] = stored;
            return true;
        });
        progress?.Invoke(100);
    }

    /// <summary>Linked sign-ins, dodges counted from the dodge records, and the social graph; null for an unknown account.</summary>
    public static Task<AdminPlayerExtras?> GetAdminExtras(PlayerAuthenticationInfo auth, string uuid) =>
        Store.Run<AdminPlayerExtras?>(auth, null, caller =>
        {
            var account = Accounts.FirstOrDefault(a => a.Uuid == uuid);
            if (account.Uuid == null) return null;
            var dodges = MatchesApi.DodgesOf(uuid).OrderByDescending(MatchesApi.DateOf).ToList();
            var kinds = dodges.Select(MatchesApi.DodgeKind).ToList();
            return new AdminPlayerExtras
            {
                LinkedGoogle = LinkedIdentities.Any(l => l.Uuid == uuid && l.Provider == "google"),
                LinkedDiscord = LinkedIdentities.Any(l => l.Uuid == uuid && l.Provider == "discord"),
                DodgeTotal = dodges.Count,
                DodgeAcceptedThenLeft = kinds.Count(k => k == "game_start"),
                DodgeInGame = kinds.Count(k => k == "in_game"),
                DodgeClanWar = kinds.Count(k => k == "clan_war"),
                DodgeLastMs = dodges.Count > 0 ? MatchesApi.DateOf(dodges[0]) : 0,
                RecentDodges = dodges.Take(5).Select(d => new AdminDodgeEntry { Kind = MatchesApi.DodgeKind(d), AtMs = MatchesApi.DateOf(d) }).ToList(),
                Friends = account.Friends.Select(LinkTo).ToList(),
                OutgoingFriendRequests = FriendRequests.Where(f => f.FromUuid == uuid).Select(f => LinkTo(f.ToUuid)).ToList(),
                IncomingFriendRequests = FriendRequests.Where(f => f.ToUuid == uuid).Select(f => LinkTo(f.FromUuid)).ToList(),
                Blocking = account.Blocking.Select(LinkTo).ToList(),
            };
        });

    /// <summary>The players with the most deliberate dodges, highest first.</summary>
    public static Task<List<AdminDodgerRow>> GetTopDodgers(PlayerAuthenticationInfo auth) =>
        Store.Run(auth, new List<AdminDodgerRow>(), caller => ReplaysApi.Replays.Where(MatchesApi.IsDeliberateDodge)
            .SelectMany(r => r.Players.Where(p => p.IsCompetitor()).Select(p => (p.PlayerAccountUuid, At: MatchesApi.DateOf(r))))
            .GroupBy(d => d.PlayerAccountUuid)
            .Select(g => new AdminDodgerRow { Uuid = g.Key, DisplayName = DisplayNameOf(g.Key), Count = g.Count(), LastMs = g.Max(d => d.At) })
            .OrderByDescending(r => r.Count).ThenByDescending(r => r.LastMs).Take(10).ToList());
}
