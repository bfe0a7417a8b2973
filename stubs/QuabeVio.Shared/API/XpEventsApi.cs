// Stand-in for the backend's XP event endpoints, answered from the in-process store on the server clock.
using QuabeVio.Shared.Data.Accounts;
using QuabeVio.Shared.Data.XpEvents;

namespace QuabeVio.Shared.API;

public static class XpEventsApi
{
    private static List<XpEvent> Events => Store.Table<XpEvent>("xp_events");

    private static readonly Dictionary<string, string[]> Sides = new()
    {
        ["OBTENO1"] = new[] { "Rohan", "Gondor", "Isengard", "Mordor" },
        ["OBTENO2"] = new[] { "Men", "Elves", "Dwarves", "Isengard", "Mordor", "Goblins" },
        ["RotWK"] = new[] { "Men", "Elves", "Dwarves", "Isengard", "Mordor", "Goblins", "Angmar" },
    };

    private const long GraceMs = 5 * 60 * 1000;
    private const long MaxLengthMs = 31L * 24 * XpEvent.HourMs;

    private static bool MayManage(PlayerAccount caller) => caller.GetAdminRank() >= AdminRank.Moderator;

    // Event admins may back-date an event and change the rules of one that has started.
    private static bool IsEventAdmin(PlayerAccount caller) => caller.GetAdminRank() >= AdminRank.EventAdmin;

    public static Task<XpEventsSnapshot> GetAll(PlayerAuthenticationInfo auth) =>
        Store.Run(auth, new XpEventsSnapshot(), caller =>
            MayManage(caller) ? new XpEventsSnapshot { ServerNowMs = Store.Now, Events = Events } : new XpEventsSnapshot());

    /// <summary>"ok:&lt;id&gt;" (a new event when Id is ""), else the first rule the draft breaks.</summary>
    public static Task<string> Save(PlayerAuthenticationInfo auth, XpEvent draft) =>
        Store.Run(auth, "unauthorized", caller =>
        {
            if (!MayManage(caller)) return "unauthorized";
            var e = Store.Copy(draft);
            string error = Check(e);
            if (error != "") return error;
            long now = Store.Now;
            int index = e.Id == "" ? -1 : Events.FindIndex(x => x.Id == e.Id);
            if (e.Id != "" && index < 0) return "not_found";
            if (index < 0 || Events[index].StatusAt(now) is XpEventStatus.Scheduled or XpEventStatus.Announced)
            {
                if (e.StartsAtMs < now - GraceMs && !IsEventAdmin(caller) && (index < 0 || e.StartsAtMs != Events[index].StartsAtMs))
                    return "backdated_needs_admin";
            }
            else
            {
                var stored = Events[index];
                switch (stored.StatusAt(now))
                {
                    case XpEventStatus.Cancelled:
                        return "cancelled";
                    case XpEventStatus.Ended:
                        if (e.StartsAtMs != stored.StartsAtMs || e.EndsAtMs != stored.EndsAtMs || RulesDiffer(e, stored)) return "ended";
                        break;
                    default:
                        if ((e.StartsAtMs != stored.StartsAtMs || RulesDiffer(e, stored)) && !IsEventAdmin(caller)) return "locked";
                        if (e.EndsAtMs < now) return "end_in_past";
                        break;
                }
            }

            if (index < 0)
            {
                (e.Id, e.CreatedAtMs, e.CreatedByName, e.CancelledAtMs) = (Store.NewId(), now, caller.DisplayName, 0);
                (e.StatPlayers, e.StatGames, e.StatBonusXp) = (0, 0, 0);
                Events.Add(e);
            }
            else
            {
                var stored = Events[index];
                // Kept from the stored event: who made it, whether it was cancelled, and what it paid.
                (e.CreatedAtMs, e.CreatedByName, e.CancelledAtMs) = (stored.CreatedAtMs, stored.CreatedByName, stored.CancelledAtMs);
                (e.StatPlayers, e.StatGames, e.StatBonusXp) = (stored.StatPlayers, stored.StatGames, stored.StatBonusXp);
                (e.UpdatedAtMs, e.UpdatedByName) = (now, caller.DisplayName);
                Events[index] = e;
            }
            return "ok:" + e.Id;
        });

    private static string Check(XpEvent e)
    {
        (e.Games, e.Factions, e.Rotation, e.Arenas) = (e.Games ?? new(), e.Factions ?? new(), e.Rotation ?? new(), e.Arenas ?? new());
        if (string.IsNullOrWhiteSpace(e.Name)) return "name_required";
        if (e.Name.Length > 60) return "name_too_long";
        if ((e.Tagline ?? "").Length > 140) return "tagline_too_long";
        if (e.MultiplierPct is not (150 or 200 or 300)) return "bad_multiplier";
        if (e.Games.Any(g => !Sides.ContainsKey(g))) return "bad_game";
        if (!e.HasScope) return "scope_required";
        if (e.EndsAtMs <= e.StartsAtMs) return "end_before_start";
        if (e.EndsAtMs - e.StartsAtMs > MaxLengthMs) return "too_long";
        foreach (var entry in e.Factions.Concat(e.Rotation))
        {
            string game = XpEvent.FactionGame(entry);
            if (!Sides.TryGetValue(game, out var sides) || !sides.Contains(XpEvent.FactionName(entry)) || (e.Games.Count > 0 && !e.Games.Contains(game)))
                return "bad_faction";
        }
        return e.Factions.Count > 0 && e.Rotation.Count > 0 ? "rotation_and_factions" : "";
    }

    // What decides which games pay and how much.
    private static bool RulesDiffer(XpEvent a, XpEvent b) =>
        a.MultiplierPct != b.MultiplierPct || a.ScopeLadder != b.ScopeLadder || a.ScopeClanWars != b.ScopeClanWars || a.ScopeCustom != b.ScopeCustom
        || !(a.Games ?? new()).SequenceEqual(b.Games ?? new()) || !(a.Factions ?? new()).SequenceEqual(b.Factions ?? new())
        || !(a.Rotation ?? new()).SequenceEqual(b.Rotation ?? new()) || !(a.Arenas ?? new()).SequenceEqual(b.Arenas ?? new());

    /// <summary>Ends a live event now or cancels a future one: "ok", or already_over, cancelled, not_found or unauthorized.</summary>
    public static Task<string> End(PlayerAuthenticationInfo auth, string id) =>
        Store.Run(auth, "unauthorized", caller =>
        {
            if (!MayManage(caller)) return "unauthorized";
            int index = Events.FindIndex(x => x.Id == id);
            if (index < 0) return "not_found";
            var e = Events[index];
            long now = Store.Now;
            switch (e.StatusAt(now))
            {
                case XpEventStatus.Cancelled: return "cancelled";
                case XpEventStatus.Ended: return "already_over";
                // On the minute, as the page's time fields read it back.
                case XpEventStatus.Live: e.EndsAtMs = now - now % 60000; break;
                default: e.CancelledAtMs = now; break;
            }
            (e.UpdatedAtMs, e.UpdatedByName) = (now, caller.DisplayName);
            Events[index] = e;
            return "ok";
        });
}
