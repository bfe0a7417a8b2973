// Stand-in for the backend's account deletion endpoints: a deletion is scheduled for 7 days ahead and can be cancelled
// until then; once due, the account's personal details are removed. Answered from the in-process store.
using QuabeVio.Shared.Data;
using QuabeVio.Shared.Data.Accounts;

namespace QuabeVio.Shared.API;

public static partial class AdminPrivacyApi
{
    public const int DeletionDelayDays = 7;

    private static List<PrivacyStatus> Statuses => Store.Table<PrivacyStatus>("privacy");
    private static List<PlayerAccount> Accounts => Store.Table<PlayerAccount>("accounts");

    /// <summary>The stored status, after carrying out a deletion that has come due; null for an unknown account.</summary>
    private static PrivacyStatus? StatusOf(string uuid)
    {
        int index = Accounts.FindIndex(a => a.Uuid == uuid);
        if (index < 0) return null;
        var status = Statuses.FirstOrDefault(s => s.Uuid == uuid);
        if (status == null)
            Statuses.Add(status = new PrivacyStatus { Uuid = uuid });
        if (status.DeletionPending && status.deletionDueAtMs <= Store.Now)
        {
            var account = Accounts[index];
            account.Email = "";
            account.Password = "";
            account.AboutMe = "";
            account.DiscordHandle = "";
            account.TwitchChannel = "";
            account.HasAvatar = false;
            account.LoginRecords = new List<PlayerAccountLoginRecord>();
            Accounts[index] = account;
            LocalFiles.Avatars.RemoveAll(f => f.Key == uuid);
            status.anonymisedAtMs = Store.Now;
            status.DeletionPending = false;
            AdminAuditApi.Write("system", "account_anonymised", uuid, "");
        }
        return status;
    }

    public static Task<PrivacyStatus?> GetStatusFor(PlayerAuthenticationInfo auth, string uuid) =>
        Store.Run(auth, null, caller => StatusOf(uuid));

    public static Task RequestDeletionFor(PlayerAuthenticationInfo auth, string uuid) =>
        Store.Run(auth, false, caller =>
        {
            var status = StatusOf(uuid);
            if (status == null || status.anonymisedAtMs > 0 || status.DeletionPending) return false;
            status.DeletionPending = true;
            status.deletionDueAtMs = Store.Now + DeletionDelayDays * UnixMs.Day;
            AdminAuditApi.Write(caller.DisplayName, "account_deletion_requested", uuid, "Due " + DateTimeOffset.FromUnixTimeMilliseconds(status.deletionDueAtMs).UtcDateTime.ToString("yyyy-MM-dd HH:mm") + " UTC.");
            return true;
        });

    public static Task CancelDeletionFor(PlayerAuthenticationInfo auth, string uuid) =>
        Store.Run(auth, false, caller =>
        {
            var status = StatusOf(uuid);
            if (status == null || !status.DeletionPending) return false;
            status.DeletionPending = false;
            status.deletionDueAtMs = 0;
            return true;
        });
}
