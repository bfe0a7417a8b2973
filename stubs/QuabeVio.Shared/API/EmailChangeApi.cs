// Stand-in for the backend's email change review endpoints, answered from the in-process store. A moderator may decide a
// request for any account but their own and those that outrank them; an approval changes the account's sign-in address.
using QuabeVio.Shared.Data.Accounts;
using QuabeVio.Shared.Data.Arenas;

namespace QuabeVio.Shared.API;

public static class EmailChangeApi
{
    /// <summary>A request as the store keeps it, with both addresses in full.</summary>
    internal class StoredRequest
    {
        public string Id { get; set; } = "";
        public string Uuid { get; set; } = "";
        public string OldEmail { get; set; } = "";
        public string NewEmail { get; set; } = "";
        public string State { get; set; } = "";
        public string Mode { get; set; } = "";
        public string Surface { get; set; } = "";
        public long RequestedAtMs { get; set; }
        public long ConfirmedAtMs { get; set; }
        public long GraceEndsAtMs { get; set; }
        public long DecidedAtMs { get; set; }
        public string DecidedByUuid { get; set; } = "";
        public string DecisionNote { get; set; } = "";
    }

    /// <summary>The views the review list offers, by the states each shows.</summary>
    private static readonly Dictionary<string, string[]> Views = new()
    {
        ["waiting"] = new[] { "awaiting_review" },
        ["in_progress"] = new[] { "pending_confirmation", "grace_period" },
        ["decided"] = new[] { "approved", "denied", "disputed" },
    };

    internal static List<StoredRequest> Requests => Store.Table<StoredRequest>("email_changes");
    private static List<PlayerAccount> Accounts => Store.Table<PlayerAccount>("accounts");

    /// <summary>"ana@players.test" as "a***@players.test".</summary>
    private static string Mask(string email)
    {
        int at = email.IndexOf('@');
        return at <= 0 ? "***" : email[0] + "***" + email.Substring(at);
    }

    private static bool MayDecide(PlayerAccount caller, StoredRequest r)
    {
        var account = Accounts.FirstOrDefault(a => a.Uuid == r.Uuid);
        return r.Uuid != caller.Uuid && (account.Uuid == null || account.GetAdminRank() <= caller.GetAdminRank());
    }

    /// <summary>The name of the arena the player has the most recorded games in; "" when none.</summary>
    private static string MostPlayedArena(string uuid)
    {
        var arenaId = ReplaysApi.Replays.Where(r => r.Players.Any(p => p.PlayerAccountUuid == uuid && p.IsCompetitor()))
            .GroupBy(r => r.ArenaId).OrderByDescending(g => g.Count()).Select(g => g.Key).FirstOrDefault();
        return arenaId == null ? "" : Store.Table<ArenaInfo>("arenas").FirstOrDefault(a => a.Id == arenaId).Name ?? "";
    }

    private static EmailChangeAdminRow Row(PlayerAccount caller, StoredRequest r) => new()
    {
        Id = r.Id,
        DisplayName = AccountsApi.DisplayNameOf(r.Uuid),
        OldEmailMasked = Mask(r.OldEmail),
        NewEmailMasked = Mask(r.NewEmail),
        State = r.State,
        Mode = r.Mode,
        Surface = r.Surface,
        MostPlayedArena = MostPlayedArena(r.Uuid),
        RequestedAtMs = r.RequestedAtMs,
        ConfirmedAtMs = r.ConfirmedAtMs,
        GraceEndsAtMs = r.GraceEndsAtMs,
        DecidedAtMs = r.DecidedAtMs,
        DecidedByName = AccountsApi.DisplayNameOf(r.DecidedByUuid),
        DecisionNote = r.DecisionNote,
        MayDecide = r.State == "awaiting_review" && MayDecide(caller, r),
    };

    /// <summary>The requests of one view (waiting, in_progress, decided or all), newest first; null for an unknown view.</summary>
    public static Task<EmailChangeAdminList?> AdminList(PlayerAuthenticationInfo auth, string view) =>
        Store.Run<EmailChangeAdminList?>(auth, null, caller =>
        {
            if (view != "all" && !Views.ContainsKey(view)) return null;
            return new EmailChangeAdminList
            {
                Rows = Requests.Where(r => view == "all" || Views[view].Contains(r.State))
                    .OrderByDescending(r => r.RequestedAtMs).Select(r => Row(caller, r)).ToList(),
            };
        });

    /// <summary>Both addresses in full, for a request the caller may decide; null otherwise.</summary>
    public static Task<(string Old, string New)?> AdminReveal(PlayerAuthenticationInfo auth, string id) =>
        Store.Run<(string Old, string New)?>(auth, null, caller =>
        {
            var r = Requests.FirstOrDefault(x => x.Id == id);
            return r == null || !MayDecide(caller, r) ? null : (r.OldEmail, r.NewEmail);
        });

    /// <summary>Checks a decision on a waiting request; "" when it may go ahead, else the refusal code.</summary>
    private static string Refusal(PlayerAccount caller, StoredRequest? r)
    {
        if (r == null) return "not_found";
        if (r.State != "awaiting_review") return "not_waiting";
        if (!MayDecide(caller, r)) return "unauthorized";
        return Accounts.Any(a => a.Uuid == r.Uuid) ? "" : "no_account";
    }

    private static void Decide(PlayerAccount caller, StoredRequest r, string state, string note)
    {
        r.State = state;
        r.DecidedAtMs = Store.Now;
        r.DecidedByUuid = caller.Uuid;
        r.DecisionNote = note;
    }

    /// <summary>Moves the account to the new address: "ok" or the refusal code.</summary>
    public static Task<string> AdminApprove(PlayerAuthenticationInfo auth, string id, string note) =>
        Store.Run(auth, "unauthorized", caller =>
        {
            var r = Requests.FirstOrDefault(x => x.Id == id);
            var refusal = Refusal(caller, r);
            if (refusal != "") return refusal;
            if (Accounts.Any(a => a.Uuid != r!.Uuid && a.Email.Equals(r.NewEmail, StringComparison.OrdinalIgnoreCase))) return "email_already_in_use";
            int index = Accounts.FindIndex(a => a.Uuid == r!.Uuid);
            var account = Accounts[index];
            account.Email = r!.NewEmail;
            Accounts[index] = account;
            Decide(caller, r, "approved", note);
            return "ok";
        });

    /// <summary>Turns the request down; the account keeps its address. "ok" or the refusal code.</summary>
    public static Task<string> AdminDeny(PlayerAuthenticationInfo auth, string id, string note) =>
        Store.Run(auth, "unauthorized", caller =>
        {
            var r = Requests.FirstOrDefault(x => x.Id == id);
            var refusal = Refusal(caller, r);
            if (refusal != "") return refusal;
            Decide(caller, r!, "denied", note);
            return "ok";
        });
}
