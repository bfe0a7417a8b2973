// Stand-in for the backend's tournament review endpoints, answered from the in-process store.
using Newtonsoft.Json;
using QuabeVio.Shared.Data.Accounts;
using QuabeVio.Shared.Data.Tournaments;

namespace QuabeVio.Shared.API;

public static partial class TournamentsApi
{
    /// <summary>What the store keeps beside a tournament: its teams, entrants, messages and prize contributions.</summary>
    internal class Details
    {
        public string TournamentId { get; set; } = "";
        public List<TournamentTeam> Teams { get; set; } = new();
        public List<TournamentParticipant> Participants { get; set; } = new();
        public List<TournamentMessage> ReviewThread { get; set; } = new();
        public List<TournamentMessage> Announcements { get; set; } = new();
        public List<TournamentPrizeContribution> Contributions { get; set; } = new();
    }

    internal static List<Tournament> Tournaments => Store.Table<Tournament>("tournaments");
    private static List<Details> AllDetails => Store.Table<Details>("tournament_details");

    private static Tournament? Find(string id) => Tournaments.FirstOrDefault(t => t.Id == id);

    /// <summary>The tournament's details to read; empty when nothing is stored.</summary>
    private static Details Read(string id) => AllDetails.FirstOrDefault(d => d.TournamentId == id) ?? new Details();

    /// <summary>The tournament's stored details to change, added when missing.</summary>
    private static Details Write(string id)
    {
        var details = AllDetails.FirstOrDefault(d => d.TournamentId == id);
        if (details == null) AllDetails.Add(details = new Details { TournamentId = id });
        return details;
    }

    /// <summary>The tournament, when the caller administers its arena (the only right the page's refusals name).</summary>
    private static Tournament? Administered(PlayerAccount caller, string id)
    {
        var t = Find(id);
        return t != null && (caller.ArenaEditPermissions.Contains("*") || caller.ArenaEditPermissions.Contains(t.ArenaId)) ? t : null;
    }

    private static TournamentMessage Message(PlayerAccount caller, string body) =>
        new() { AuthorUuid = caller.Uuid, AuthorName = caller.DisplayName, CreatedAtMs = Store.Now, Body = body };

    public static Task<List<Tournament>> GetAll(PlayerAuthenticationInfo auth) =>
        Store.Run(auth, new List<Tournament>(), caller => Tournaments);

    /// <summary>The tournaments waiting for a reviewer.</summary>
    public static Task<List<Tournament>> GetReviewQueue(PlayerAuthenticationInfo auth) =>
        Store.Run(auth, new List<Tournament>(), caller => Tournaments.Where(t => TournamentStatus.IsAwaitingReview(t.Status)).ToList());

    public static Task<Tournament?> GetById(PlayerAuthenticationInfo auth, string id) =>
        Store.Run<Tournament?>(auth, null, caller => Find(id));

    public static Task<List<TournamentMessage>> GetReviewThread(PlayerAuthenticationInfo auth, string id) =>
        Store.Run(auth, new List<TournamentMessage>(), caller => Read(id).ReviewThread);

    /// <summary>Moves the tournament from one of the given states to the next; a note that is not blank joins the review thread.</summary>
    private static Task<Tournament?> Decide(PlayerAuthenticationInfo auth, string id, string[] from, string to, string note) =>
        Store.Run<Tournament?>(auth, null, caller =>
        {
            var t = Administered(caller, id);
            if (t == null || !from.Contains(t.Status)) return null;
            t.Status = to;
            if (!string.IsNullOrWhiteSpace(note)) Write(id).ReviewThread.Add(Message(caller, note.Trim()));
            return t;
        });

    public static Task<Tournament?> Approve(PlayerAuthenticationInfo auth, string id) =>
        Decide(auth, id, new[] { "pending", "info_requested", "denied" }, "approved", "");

    public static Task<Tournament?> Deny(PlayerAuthenticationInfo auth, string id, string reason) =>
        Decide(auth, id, new[] { "pending", "info_requested" }, "denied", reason);

    public static Task<Tournament?> RequestInfo(PlayerAuthenticationInfo auth, string id, string message) =>
        Decide(auth, id, new[] { "pending", "info_requested" }, "info_requested", message);

    public static Task<Tournament?> Reopen(PlayerAuthenticationInfo auth, string id, string note) =>
        Decide(auth, id, new[] { "denied" }, "pending", note);

    /// <summary>Posts to the tournament: kind "announcement" to its page, anything else to the review thread. The callers always send "" as toUuid.</summary>
    public static Task SendMessage(PlayerAuthenticationInfo auth, string tournamentId, string toUuid, string text, string kind) =>
        Store.Run(auth, false, caller =>
        {
            if (Find(tournamentId) == null || string.IsNullOrWhiteSpace(text)) return false;
            var details = Write(tournamentId);
            (kind == "announcement" ? details.Announcements : details.ReviewThread).Add(Message(caller, text));
            return true;
        });

    /// <summary>The pot and what went into it; an empty pool when there is nothing or the call is refused.</summary>
    public static Task<TournamentPrizePool?> GetPrizePool(PlayerAuthenticationInfo auth, string id) =>
        Store.Run<TournamentPrizePool?>(auth, new TournamentPrizePool(), caller =>
        {
            var contributions = Read(id).Contributions;
            return new TournamentPrizePool { TotalCents = contributions.Sum(c => c.NetCents), Contributions = contributions };
        });

    /// <summary>Adds a virtual contribution in the caller's name; the note has no place in a contribution and is not kept.</summary>
    public static Task<bool> TopUpPrize(PlayerAuthenticationInfo auth, string id, int cents, string note) =>
        Store.Run(auth, false, caller =>
        {
            if (cents <= 0 || Administered(caller, id) == null) return false;
            Write(id).Contributions.Add(new TournamentPrizeContribution
            {
                Id = Store.NewId(),
                CreatedAtMs = Store.Now,
                ContributorName = caller.DisplayName,
                NetCents = cents,
                IsVirtual = true,
                Source = "admin_top_up",
            });
            return true;
        });

    /// <summary>Stores the percent per place; refused when one is not positive or they add up to more than 100.</summary>
    public static Task<bool> SetPrizeDistribution(PlayerAuthenticationInfo auth, string id, List<int> percentages) =>
        Store.Run(auth, false, caller =>
        {
            var t = Administered(caller, id);
            if (t == null || percentages.Any(p => p <= 0) || percentages.Sum() > 100) return false;
            (t.MatchSettings ??= new TournamentMatchSettings()).PrizeDistribution = percentages.ToList();
            return true;
        });

    public static Task<bool> RemovePrizeContribution(PlayerAuthenticationInfo auth, string tournamentId, string contributionId) =>
        Store.Run(auth, false, caller =>
            Administered(caller, tournamentId) != null && Read(tournamentId).Contributions.RemoveAll(c => c.Id == contributionId) > 0);

    public static Task<List<TournamentParticipant>> GetParticipants(PlayerAuthenticationInfo auth, string id) =>
        Store.Run(auth, new List<TournamentParticipant>(), caller => Read(id).Participants);

    public static Task<List<TournamentTeam>> GetTeams(PlayerAuthenticationInfo auth, string id) =>
        Store.Run(auth, new List<TournamentTeam>(), caller => Read(id).Teams);

    /// <summary>uuid to display name, for the uuids that name an account.</summary>
    public static Task<Dictionary<string, string>> GetNames(PlayerAuthenticationInfo auth, List<string> uuids) =>
        Store.Run(auth, new Dictionary<string, string>(), caller =>
            uuids.Distinct().Where(AccountsApi.Exists).ToDictionary(u => u, AccountsApi.DisplayNameOf));

    /// <summary>Runs a roster change on a tournament the caller administers: the changed entrant as JSON, or an error code.</summary>
    private static Task<string?> Roster(PlayerAuthenticationInfo auth, string id, Func<List<TournamentParticipant>, object> change) =>
        Store.Run<string?>(auth, null, caller =>
        {
            if (Find(id) == null) return "tournament_not_found";
            if (Administered(caller, id) == null) return "not_arena_admin";
            var answer = change(Write(id).Participants);
            return answer as string ?? JsonConvert.SerializeObject(answer);
        });

    private static TournamentParticipant? OnTeam(List<TournamentParticipant> entrants, string teamId, string uuid) =>
        entrants.FirstOrDefault(p => p.AccountUuid == uuid && p.TeamId == teamId && p.Status == "confirmed");

    /// <summary>Puts a player who has not entered into the leaving player's place. The reason is not kept.</summary>
    public static Task<string?> Replace(PlayerAuthenticationInfo auth, string id, string teamId, string outUuid, string inUuid, string? reason) =>
        Roster(auth, id, entrants =>
        {
            var leaving = OnTeam(entrants, teamId, outUuid);
            if (leaving == null) return "not_on_team";
            if (!AccountsApi.Exists(inUuid)) return "user_not_found";
            if (entrants.Any(p => p.AccountUuid == inUuid)) return "already_entered";
            entrants.Remove(leaving);
            var incoming = new TournamentParticipant { AccountUuid = inUuid, TeamId = teamId, Status = "confirmed" };
            entrants.Add(incoming);
            return incoming;
        });

    public static Task<string?> AddReserve(PlayerAuthenticationInfo auth, string id, string uuid, string teamId) =>
        Roster(auth, id, entrants =>
        {
            if (!AccountsApi.Exists(uuid)) return "user_not_found";
            if (entrants.Any(p => p.AccountUuid == uuid)) return "already_entered";
            var reserve = new TournamentParticipant { AccountUuid = uuid, TeamId = teamId, Status = "reserve" };
            entrants.Add(reserve);
            return reserve;
        });

    public static Task<string?> RemoveReserve(PlayerAuthenticationInfo auth, string id, string uuid) =>
        Roster(auth, id, entrants =>
        {
            var reserve = entrants.FirstOrDefault(p => p.AccountUuid == uuid && p.Status == "reserve");
            if (reserve == null) return "not_a_reserve";
            entrants.Remove(reserve);
            return reserve;
        });

    /// <summary>Moves a reserve into the leaving player's place. The reason is not kept.</summary>
    public static Task<string?> SubFromReserve(PlayerAuthenticationInfo auth, string id, string teamId, string outUuid, string reserveUuid, string? reason) =>
        Roster(auth, id, entrants =>
        {
            var leaving = OnTeam(entrants, teamId, outUuid);
            if (leaving == null) return "not_on_team";
            var reserve = entrants.FirstOrDefault(p => p.AccountUuid == reserveUuid && p.Status == "reserve");
            if (reserve == null) return "not_a_reserve";
            entrants.Remove(leaving);
            reserve.TeamId = teamId;
            reserve.Status = "confirmed";
            return reserve;
        });
}
