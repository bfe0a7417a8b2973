// Stand-in for the backend's event prize endpoints (prizes, their states and their payout conversations), answered
// from the in-process store. No payment is made here: "handled" only records that an admin paid.
using QuabeVio.Shared.Data.Accounts;
using QuabeVio.Shared.Data.Prizes;

namespace QuabeVio.Shared.API;

public static class EventPrizesApi
{
    internal static List<EventPrize> Prizes => Store.Table<EventPrize>("event_prizes");
    private static List<PrizeChatMessage> Messages => Store.Table<PrizeChatMessage>("prize_chat");

    private const int MaxPlayers = 100;

    // General admins only.
    private static bool MayManage(PlayerAccount caller) => caller.GetAdminRank() >= AdminRank.Admin;

    private static bool IsLive(EventPrize p) => p.Status is "open" or "claimed" or "expired";

    /// <summary>Every prize, with open ones past their date marked expired, and the server clock.</summary>
    public static Task<EventPrizeList> GetAll(PlayerAuthenticationInfo auth) =>
        Store.Run(auth, new EventPrizeList(), caller =>
        {
            if (!MayManage(caller)) return new EventPrizeList();
            foreach (var p in Prizes.Where(p => p.Status == "open" && p.ValidUntilMs < Store.Now))
                p.Status = "expired";
            return new EventPrizeList { Prizes = Prizes.OrderByDescending(p => p.CreatedAtMs).ToList(), ServerNowMs = Store.Now };
        });

    private static string Check(EventPrize t)
    {
        if (t.Kind is not ("cash" or "supporter")) return "bad_kind";
        if (string.IsNullOrWhiteSpace(t.EventName)) return "event_required";
        if (!t.IsSupporter && string.IsNullOrWhiteSpace(t.Prize)) return "prize_required";
        if (t.IsSupporter && t.SupporterDays <= 0) return "supporter_days_invalid";
        if (t.ValidUntilMs <= 0) return "valid_until_required";
        if (t.ValidUntilMs < Store.Now) return "valid_until_past";
        if (t.EventName.Length > 100 || t.Prize.Length > 100 || t.Amount.Length > 40 || t.Note.Length > 1000) return "too_long";
        return "";
    }

    /// <summary>Edits a live prize's terms by Id, keeping its player, state, claim and chat: "ok:&lt;id&gt;" or a code.</summary>
    public static Task<string> Save(PlayerAuthenticationInfo auth, EventPrize template) =>
        Store.Run(auth, "unauthorized", caller =>
        {
            if (!MayManage(caller)) return "unauthorized";
            var p = Prizes.FirstOrDefault(x => x.Id == template.Id);
            if (p == null) return "not_found";
            if (!IsLive(p)) return "closed";
            var t = Store.Copy(template);
            t.Kind = p.Kind;
            string error = Check(t);
            if (error != "") return error;
            (p.EventName, p.Prize, p.Amount, p.SupporterDays, p.Note, p.ValidUntilMs) = (t.EventName, t.Prize, t.Amount, t.SupporterDays, t.Note, t.ValidUntilMs);
            // A later date gives an expired prize more time.
            if (p.Status == "expired") p.Status = "open";
            return "ok:" + p.Id;
        });

    /// <summary>Creates the prize for every listed player, or for none when any line fails.</summary>
    public static Task<EventPrizeBatchResult> SaveMany(PlayerAuthenticationInfo auth, EventPrizeBatch batch) =>
        Store.Run(auth, new EventPrizeBatchResult { Result = "unauthorized" }, caller =>
        {
            if (!MayManage(caller)) return new EventPrizeBatchResult { Result = "unauthorized" };
            var t = batch.Template ?? new EventPrize();
            string error = Check(t);
            var players = (batch.Players ?? new()).Select(x => (x ?? "").Trim()).Where(x => x != "").ToList();
            if (error == "" && players.Count == 0) error = "player_required";
            if (error == "" && players.Count > MaxPlayers) error = "too_many_players";
            if (error != "") return new EventPrizeBatchResult { Result = error };

            var accounts = Store.Table<PlayerAccount>("accounts");
            var found = new List<PlayerAccount>();
            var problems = new List<EventPrizeProblem>();
            foreach (var line in players)
            {
                var hits = accounts.Where(a => a.Uuid == line).ToList();
                if (hits.Count == 0) hits = accounts.Where(a => string.Equals(a.DisplayName, line, StringComparison.OrdinalIgnoreCase)).ToList();
                string code = hits.Count == 0 ? "player_not_found" : hits.Count > 1 ? "player_ambiguous"
                    : found.Any(a => a.Uuid == hits[0].Uuid) ? "duplicate" : "";
                if (code != "") problems.Add(new EventPrizeProblem { Player = line, Code = code });
                else found.Add(hits[0]);
            }
            if (problems.Count > 0) return new EventPrizeBatchResult { Result = "players_unresolved", Problems = problems };

            foreach (var account in found)
            {
                var p = Store.Copy(t);
                (p.Id, p.PlayerUuid, p.PlayerName, p.Status, p.ChatState) = (Store.NewId(), account.Uuid, account.DisplayName, "open", "");
                (p.CreatedAtMs, p.CreatedByName) = (Store.Now, caller.DisplayName);
                (p.PaypalEmail, p.OtherMethod, p.PaypalPossible, p.HandledByName) = ("", "", false, "");
                (p.ClaimedAtMs, p.HandledAtMs, p.CancelledAtMs, p.SupporterUntilMs, p.ChatUnread, p.ChatMessageCount) = (0, 0, 0, 0, 0, 0);
                Prizes.Add(p);
            }
            return new EventPrizeBatchResult { Result = "ok", Created = found.Count };
        });

    /// <summary>handled (a cash prize paid), cancel or reopen (a paid one): "ok", or closed, not_handled, wrong_kind, not_found.</summary>
    public static Task<string> SetState(PlayerAuthenticationInfo auth, string id, string action) =>
        Store.Run(auth, "unauthorized", caller =>
        {
            if (!MayManage(caller)) return "unauthorized";
            var p = Prizes.FirstOrDefault(x => x.Id == id);
            if (p == null) return "not_found";
            switch (action)
            {
                case "handled":
                    if (!IsLive(p)) return "closed";
                    if (p.IsSupporter) return "wrong_kind";
                    (p.Status, p.HandledAtMs, p.HandledByName) = ("handled", Store.Now, caller.DisplayName);
                    break;
                case "cancel":
                    if (!IsLive(p)) return "closed";
                    (p.Status, p.CancelledAtMs) = ("cancelled", Store.Now);
                    break;
                case "reopen":
                    if (p.Status != "handled") return "not_handled";
                    if (p.IsSupporter) return "wrong_kind";
                    (p.Status, p.HandledAtMs, p.HandledByName) = (p.ClaimedAtMs > 0 ? "claimed" : p.ValidUntilMs < Store.Now ? "expired" : "open", 0, "");
                    return "ok";
                default:
                    return "bad_action";
            }
            // Paying or cancelling closes the conversation.
            if (p.ChatState == "open") p.ChatState = "closed";
            return "ok";
        });

    public static Task<string> OpenChat(PlayerAuthenticationInfo auth, string id) =>
        Store.Run(auth, "unauthorized", caller =>
        {
            if (!MayManage(caller)) return "unauthorized";
            var p = Prizes.FirstOrDefault(x => x.Id == id);
            if (p == null) return "not_found";
            if (!IsLive(p)) return "prize_closed";
            if (p.ChatState == "open") return "already_open";
            p.ChatState = "open";
            return "ok";
        });

    public static Task<string> CloseChat(PlayerAuthenticationInfo auth, string id) =>
        Store.Run(auth, "unauthorized", caller =>
        {
            if (!MayManage(caller)) return "unauthorized";
            var p = Prizes.FirstOrDefault(x => x.Id == id);
            if (p == null) return "not_found";
            if (p.ChatState != "open") return "not_open";
            p.ChatState = "closed";
            return "ok";
        });

    public static Task MarkChatRead(PlayerAuthenticationInfo auth, string id) =>
        Store.Run(auth, 0, caller =>
        {
            if (MayManage(caller))
                foreach (var p in Prizes.Where(x => x.Id == id)) p.ChatUnread = 0;
            return 0;
        });

    /// <summary>The prize's conversation, oldest message first; null when refused or the prize is gone.</summary>
    public static Task<PrizeChat?> GetChat(PlayerAuthenticationInfo auth, string id) =>
        Store.Run<PrizeChat?>(auth, null, caller =>
        {
            var p = Prizes.FirstOrDefault(x => x.Id == id);
            if (!MayManage(caller) || p == null) return null;
            return new PrizeChat { ChatState = p.ChatState, Messages = Messages.Where(m => m.PrizeId == id).OrderBy(m => m.AtMs).ToList() };
        });

    /// <summary>Adds the caller's message to an open conversation: "ok", or empty, not_open, not_found or unauthorized.</summary>
    public static Task<string> PostChat(PlayerAuthenticationInfo auth, string id, string text) =>
        Store.Run(auth, "unauthorized", caller =>
        {
            if (!MayManage(caller)) return "unauthorized";
            var p = Prizes.FirstOrDefault(x => x.Id == id);
            if (p == null) return "not_found";
            if (p.ChatState != "open") return "not_open";
            if (string.IsNullOrWhiteSpace(text)) return "empty";
            Messages.Add(new PrizeChatMessage { PrizeId = id, AuthorUuid = caller.Uuid, AuthorName = caller.DisplayName, Text = text.Trim(), AtMs = Store.Now });
            p.ChatMessageCount++;
            return "ok";
        });
}
