using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using QuabeVio.MissionControl.Logic;
using QuabeVio.Shared.API;
using QuabeVio.Shared.Data.Tournaments;

namespace QuabeVio.MissionControl.Database;

/// <summary>
/// Live cache of the review queue: pending and info_requested tournaments first,
/// then the rest, oldest first within each status, plus the lazily-loaded review
/// threads keyed by tournament id.
/// We only touch the cache after the server returned the tournament,
/// so the UI only ever shows server-confirmed decisions.
/// </summary>
public static class TournamentApprovalDatabase
{
    public static List<Tournament> Queue = new();

    // Review threads are fetched on demand
    public static Dictionary<string, List<TournamentMessage>> ReviewThreads = new();

    public static async Task Reload()
    {
        var auth = AuthManager.CurentUser.AuthInfo();
        var queue = await TournamentsApi.GetReviewQueue(auth);

        // All tournaments — those not already in the queue are added after it
        var decided = await TournamentsApi.GetAll(auth);

        // The queue's rows are inserted first and never overwritten, so its version wins for any
        // id that appears in both lists.
        var byId = new Dictionary<string, Tournament>();
        foreach (var t in queue) byId[t.Id] = t;
        foreach (var t in decided)
        {
            // Pending/info_requested rows from the full list are the same
            // tournaments the queue already carries — only the decided ones are
            // genuinely new
            if (!byId.ContainsKey(t.Id)) byId[t.Id] = t;
        }

        // A rank of 0 for pending and 1 for info_requested puts the open reviews first. Within a
        // status, a lower CreatedAtMs sorts first, so the oldest come first.
        Queue = byId.Values
            .OrderBy(t => StatusRank(t.Status))
            .ThenBy(t => t.CreatedAtMs)
            .ToList();
    }

    /// <summary>
    /// Any status not listed, including approved, ranks 3, so it sorts after denied.
    /// </summary>
    private static int StatusRank(string status) => status switch
    {
        "pending" => 0,
        "info_requested" => 1,
        "denied" => 2,
        _ => 3
    };

    public static async Task<Tournament?> GetFresh(string id)
    {
        return await TournamentsApi.GetById(AuthManager.CurentUser.AuthInfo(), id);
    }

    public static async Task<List<TournamentMessage>> LoadReviewThread(string id)
    {
        var msgs = await TournamentsApi.GetReviewThread(AuthManager.CurentUser.AuthInfo(), id);
        // Overwrites any cached thread for this id, so a reload after an action replaces older
        // messages.
        ReviewThreads[id] = msgs;
        return msgs;
    }

    private static void UpdateLocal(string id, Tournament saved)
    {
        // A tournament not in the current Queue is not added. The caller still gets the saved copy
        // back.
        var idx = Queue.FindIndex(t => t.Id == id);
        if (idx >= 0) Queue[idx] = saved;
    }

    public static async Task<Tournament?> Approve(string id, string note = "")
    {
        var auth = AuthManager.CurentUser.AuthInfo();
        var saved = await TournamentsApi.Approve(auth, id);
        // A null result means the server did not confirm, so the cache stays untouched.
        if (saved is null) return null;
        UpdateLocal(id, saved);
        // Post the note as an announcement
        if (!string.IsNullOrWhiteSpace(note))
        {
            // The note is trimmed before sending; blank or whitespace-only notes are never posted.
            await TournamentsApi.SendMessage(auth, id, "", note.Trim(), "announcement");
        }
        return saved;
    }

    public static async Task<Tournament?> Deny(string id, string reason)
    {
        var saved = await TournamentsApi.Deny(AuthManager.CurentUser.AuthInfo(), id, reason);
        if (saved is null) return null;
        UpdateLocal(id, saved);
        return saved;
    }

    /// <summary>
    /// Returns the tournament, or null on failure. Reloads its review thread.
    /// </summary>
    public static async Task<Tournament?> RequestInfo(string id, string message)
    {
        var saved = await TournamentsApi.RequestInfo(AuthManager.CurentUser.AuthInfo(), id, message);
        if (saved is null) return null;
        UpdateLocal(id, saved);
        // The thread is reloaded after the cache update, so the message just posted shows
        // alongside the new status.
        await LoadReviewThread(id);
        return saved;
    }

    public static async Task<Tournament?> Reopen(string id, string note)
    {
        var saved = await TournamentsApi.Reopen(AuthManager.CurentUser.AuthInfo(), id, note);
        if (saved is null) return null;
        UpdateLocal(id, saved);
        // Reopening can add to the thread, so it is fetched again, as in RequestInfo.
        await LoadReviewThread(id);
        return saved;
    }

    public static async Task<TournamentPrizePool?> GetPrizePool(string id)
    {
        return await TournamentsApi.GetPrizePool(AuthManager.CurentUser.AuthInfo(), id);
    }

    /// <summary>
    /// The amount is in cents, as an int.
    /// </summary>
    public static async Task<bool> TopUpPrize(string id, int cents, string note = "")
    {
        return await TournamentsApi.TopUpPrize(AuthManager.CurentUser.AuthInfo(), id, cents, note);
    }

    public static async Task<bool> SetPrizeDistribution(string id, List<int> percentages)
    {
        return await TournamentsApi.SetPrizeDistribution(AuthManager.CurentUser.AuthInfo(), id, percentages);
    }

    public static async Task<bool> RemovePrizeContribution(string tournamentId, string contributionId)
    {
        return await TournamentsApi.RemovePrizeContribution(AuthManager.CurentUser.AuthInfo(), tournamentId, contributionId);
    }

    // ── Roster management (admin override) ────────────────────────────

    public static async Task<List<TournamentParticipant>> GetParticipants(string id)
    {
        return await TournamentsApi.GetParticipants(AuthManager.CurentUser.AuthInfo(), id);
    }

    public static async Task<List<TournamentTeam>> GetTeams(string id)
    {
        return await TournamentsApi.GetTeams(AuthManager.CurentUser.AuthInfo(), id);
    }

    /// <summary>
    /// Resolve in-game nicknames for a participant list in one round trip.
    /// </summary>
    public static async Task<Dictionary<string, string>> GetNames(string id, List<string> uuids)
    {
        return await TournamentsApi.GetNames(AuthManager.CurentUser.AuthInfo(), uuids);
    }

    public static async Task<string?> Replace(string id, string teamId, string outU, string inU, string? reason)
    {
        return await TournamentsApi.Replace(AuthManager.CurentUser.AuthInfo(), id, teamId, outU, inU, reason);
    }

    public static async Task<string?> AddReserve(string id, string uuid)
    {
        // The last argument is always an empty string here.
        return await TournamentsApi.AddReserve(AuthManager.CurentUser.AuthInfo(), id, uuid, "");
    }

    public static async Task<string?> RemoveReserve(string id, string uuid)
    {
        return await TournamentsApi.RemoveReserve(AuthManager.CurentUser.AuthInfo(), id, uuid);
    }

    public static async Task<string?> SubFromReserve(string id, string teamId, string outU, string resU, string? reason)
    {
        return await TournamentsApi.SubFromReserve(AuthManager.CurentUser.AuthInfo(), id, teamId, outU, resU, reason);
    }

    /// <summary>
    /// Both caches are emptied together, so no review thread outlives its queue.
    /// </summary>
    public static void Clear()
    {
        Queue.Clear();
        ReviewThreads.Clear();
    }
}
