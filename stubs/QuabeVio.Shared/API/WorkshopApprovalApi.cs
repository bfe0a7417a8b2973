// Stand-in for the backend's workshop approval endpoints, answered from the in-process store. Approving a held version
// publishes it: it joins the workshop's versions of that package.
using QuabeVio.Shared.Data.Accounts;
using QuabeVio.Shared.Data.Workshop;
using QuabeVio.WorkshopKit.Data;

namespace QuabeVio.Shared.API;

public static class WorkshopApprovalApi
{
    /// <summary>A held version as the store keeps it: which package, and who published it.</summary>
    internal class StoredApproval : WorkshopApprovalRow
    {
        public string EntryGuid { get; set; } = "";
        public string SubmittedByUuid { get; set; } = "";
    }

    internal static List<StoredApproval> Approvals => Store.Table<StoredApproval>("workshop_approvals");
    private static List<ObtenoWorkshopEntry> Workshop => Store.Table<ObtenoWorkshopEntry>("workshop");

    private static string LiveVersion(string guid) => Workshop.Where(e => e.Guid == guid).Select(e => e.Version).LastOrDefault() ?? "";

    /// <summary>The versions of one status (pending, approved or rejected), newest first; null for an unknown view.</summary>
    public static Task<WorkshopApprovalList?> List(PlayerAuthenticationInfo auth, string view) =>
        Store.Run<WorkshopApprovalList?>(auth, null, caller =>
        {
            if (view is not ("pending" or "approved" or "rejected")) return null;
            var rows = Approvals.Where(a => a.Status == view).OrderByDescending(a => a.SubmittedAtMs).Select(a =>
            {
                var row = Store.Copy<WorkshopApprovalRow>(a);
                row.LiveVersion = LiveVersion(a.EntryGuid);
                row.SubmittedByName = AccountsApi.DisplayNameOf(a.SubmittedByUuid);
                return row;
            });
            return new WorkshopApprovalList { Rows = rows.ToList() };
        });

    /// <summary>Checks a decision on a held version; "" when it may go ahead, else the refusal code.</summary>
    private static string Refusal(PlayerAccount caller, StoredApproval? a)
    {
        if (!caller.SystemPermissions.WorkshopAdmin) return "unauthorized";
        if (a == null) return "not_found";
        return a.Status == "pending" ? "" : "not_pending";
    }

    private static void Decide(PlayerAccount caller, StoredApproval a, string status, string note)
    {
        a.Status = status;
        a.ReviewedByName = caller.DisplayName;
        a.ReviewedAtMs = Store.Now;
        a.Note = note;
    }

    /// <summary>Publishes the held version as the package's newest: "ok" or the refusal code.</summary>
    public static Task<string> Approve(PlayerAuthenticationInfo auth, string id, string note) =>
        Store.Run(auth, "unauthorized", caller =>
        {
            var a = Approvals.FirstOrDefault(x => x.Id == id);
            var refusal = Refusal(caller, a);
            if (refusal != "") return refusal;
            var versions = Workshop.Where(e => e.Guid == a!.EntryGuid).ToList();
            if (versions.Count == 0) return "bad_entry";
            if (versions.Any(e => e.Version == a!.Version)) return "version_already_exists";
            var published = Store.Copy(versions.Last());
            published.Version = a!.Version;
            Workshop.Add(published);
            Decide(caller, a, "approved", note);
            return "ok";
        });

    /// <summary>Turns the held version down with the reason the author sees: "ok" or the refusal code.</summary>
    public static Task<string> Reject(PlayerAuthenticationInfo auth, string id, string note) =>
        Store.Run(auth, "unauthorized", caller =>
        {
            var a = Approvals.FirstOrDefault(x => x.Id == id);
            var refusal = Refusal(caller, a);
            if (refusal != "") return refusal;
            if (string.IsNullOrWhiteSpace(note)) return "note_required";
            Decide(caller, a!, "rejected", note);
            return "ok";
        });
}
