// Stand-in for the backend's audit log endpoint: sensitive admin actions on accounts, answered from the in-process store.
using QuabeVio.Shared.Data.Accounts;

namespace QuabeVio.Shared.API;

public static class AdminAuditApi
{
    private static List<AdminAuditRow> Rows => Store.Table<AdminAuditRow>("admin_audit");

    /// <summary>Newest first, at most 200; "" leaves the action or the subject unfiltered.</summary>
    public static Task<List<AdminAuditRow>> Get(PlayerAuthenticationInfo auth, string action, string subject) =>
        Store.Run(auth, new List<AdminAuditRow>(), caller => Rows
            .Where(r => (string.IsNullOrEmpty(action) || r.Action == action) && (string.IsNullOrEmpty(subject) || r.SubjectValue == subject))
            .OrderByDescending(r => r.AtMs).Take(200).ToList());

    /// <summary>Records an action on an account where it is done, with the account's name at that time.</summary>
    internal static void Write(string actorName, string action, string uuid, string detail) =>
        Rows.Add(new AdminAuditRow { AtMs = Store.Now, ActorName = actorName, Action = action, SubjectValue = uuid, SubjectName = AccountsApi.DisplayNameOf(uuid), Detail = detail });
}
