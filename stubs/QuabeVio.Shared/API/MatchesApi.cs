// Stand-in for the backend's match timeline endpoints: it reads the store's recorded games (a dodge record is a quick
// match the dodger left before it was played) into the match and dodge-case views, and records dodge rulings.
// Other areas add their endpoints to this partial class.
using QuabeVio.Shared.Data;
using QuabeVio.Shared.Data.Accounts;
using QuabeVio.Shared.Data.Arenas;
using QuabeVio.Shared.Data.Matches;
using QuabeVio.Shared.Data.Replays;
using QuabeVio.Shared.Data.Reports;
using QuabeVio.Shared.StatsDisplay;

namespace QuabeVio.Shared.API;

public static partial class MatchesApi
{
    private const int HistoryDays = 90;
    private const int MaxShown = 50;
    private static List<ReplayInfo> Replays => ReplaysApi.Replays;

    internal static long DateOf(ReplayInfo r) => long.TryParse(r.Date, out var ms) ? ms : 0;

    internal static bool IsDeliberateDodge(ReplayInfo r) => r.IsDodgeRecord() && r.DodgeRuling != "accidental";

    /// <summary>clan_war, in_game, or game_start for a match left after accepting it.</summary>
    internal static string DodgeKind(ReplayInfo r) => r.GamemodeName == "Clan War" ? "clan_war" : r.DodgeReason == "left_in_game" ? "in_game" : "game_start";

    internal static IEnumerable<ReplayInfo> DodgesOf(string uuid) => Replays.Where(r => IsDeliberateDodge(r) && r.Players.Any(p => p.PlayerAccountUuid == uuid));

    private static bool Played(ReplayInfo r, string uuid) => r.Players.Any(p => p.PlayerAccountUuid == uuid && p.IsCompetitor());

    private static string Incident(ReplayInfo r) => r.IsDodgeRecord() ? "dodge" : r.IsForfeit ? "drop" : "";

    private static string When(ReplayInfo r) => DateTimeOffset.FromUnixTimeMilliseconds(DateOf(r)).UtcDateTime.ToString("yyyy-MM-dd HH:mm") + " UTC";

    private static string Mode(ReplayInfo r) =>
        (r.IsSoloQueue() ? "Solo queue · " : r.IsPartyQueue() ? "Party queue · " : "") + r.GamemodeName + (r.IsUnranked ? " · unranked" : "");

    private static string ArenaLabel(ReplayInfo r)
    {
        var arena = Store.Table<ArenaInfo>("arenas").FirstOrDefault(a => a.Id == r.ArenaId);
        return string.IsNullOrEmpty(arena.Name) ? "Unknown arena" : arena.Name + " (" + arena.Game + ")";
    }

    private static string NameOf(ReplayPlayerData p)
    {
        var name = AccountsApi.DisplayNameOf(p.PlayerAccountUuid);
        return name != "" ? name : p.DisplayName != "" ? p.DisplayName : "(deleted account)";
    }

    private static MatchChip Chip(string text, string tone) => new(text, tone);

    private static MatchStep Step(string label, string value, string tone) => new() { Label = label, Value = value, Tone = tone };

    private static MatchPlayerRow Row(ReplayInfo r, ReplayPlayerData p, string focus, string highlight)
    {
        var anyWinner = r.Players.Any(x => x.IsWinner);
        var row = new MatchPlayerRow
        {
            Name = NameOf(p),
            TeamText = "team " + (p.Team + 1),
            IsFocus = p.PlayerAccountUuid == focus,
            IsHighlight = p.PlayerAccountUuid == highlight,
        };
        if (r.IsDodgeRecord())
        {
            row.Steps = new() { Step("accepted", "yes", "ok"), Step("lobby", "left", "bad"), Step("result", "loss", "bad") };
            row.Happenings.Add(Chip("dodged", r.DodgeRuling == "accidental" ? "ok" : "danger"));
            return row;
        }
        row.Steps = new()
        {
            Step("played", r.Duration == "" ? "yes" : r.Duration, "ok"),
            Step("result", p.IsWinner ? "won" : anyWinner ? "lost" : "none", p.IsWinner ? "ok" : anyWinner ? "bad" : ""),
            new MatchStep { Label = "elo", Value = p.EloBefore >= 0 && p.EloAfter >= 0 ? p.EloBefore + " → " + p.EloAfter : "—" },
        };
        if (r.IsForfeit && !p.IsWinner)
            row.Happenings.Add(Chip("forfeited", "warn"));
        return row;
    }

    private static List<List<MatchPlayerRow>> Teams(ReplayInfo r, string focus, string highlight) =>
        ReplaySides.Of(r.Players, true).Select(side => side.Select(p => Row(r, p, focus, highlight)).ToList()).ToList();

    private static MatchRuling Ruling(ReplayInfo r) => new()
    {
        State = r.DodgeRuling switch
        {
            "accidental" => Chip("ACCIDENTAL", "ok"),
            "confirmed" => Chip("CONFIRMED", "danger"),
            _ => Chip("NOT RULED", "warn"),
        },
        StateText = r.DodgeRuling switch
        {
            "accidental" => "Ruled an accident: the loss and the timeout strike were taken back.",
            "confirmed" => "Confirmed as a dodge: the loss and the timeout strike stand.",
            _ => "The loss and the timeout strike stand until someone rules.",
        },
        CanRule = r.DodgeRuling == "",
        AccidentalLabel = "It was an accident",
        AccidentalConfirmText = "Take the loss and the timeout strike back? The dodge no longer counts against the player.",
        ConfirmLabel = "Confirm the dodge",
        Help = "Rule it an accident when the game or the connection failed the player; confirm it when they left on purpose.",
        TargetKind = "replay",
        TargetId = r.ReplayId,
    };

    private static MatchView View(ReplayInfo r, string focus, string highlight)
    {
        var incident = Incident(r);
        var teams = Teams(r, focus, highlight);
        var winners = r.Players.Where(p => p.IsWinner && p.IsCompetitor()).Select(NameOf).ToList();
        var view = new MatchView
        {
            Incident = incident,
            HasIncident = incident != "",
            WhenText = When(r),
            ModeLabel = Mode(r),
            ArenaLabel = ArenaLabel(r),
            ReplayId = r.ReplayId,
            Teams = teams,
            Attempts = new() { new MatchAttempt { Rows = teams.SelectMany(t => t).ToList() } },
            Ruling = r.IsDodgeRecord() ? Ruling(r) : null,
            VerdictTone = r.IsValid && incident == "" ? "ok" : "warn",
            VerdictTail = incident == "dodge" ? (r.DodgeRuling == "accidental" ? "Ruled an accident, so the loss no longer counts." : "")
                : !r.IsValid ? "The game was invalidated, so it does not count."
                : r.EloDelta != 0 && !r.IsUnranked ? r.EloDelta + " Elo changed hands." : "",
        };
        if (r.IsSoloQueue() || r.IsPartyQueue()) view.Badges.Add(Chip(r.IsSoloQueue() ? "SOLO" : "PARTY", "info"));
        if (r.IsUnranked) view.Badges.Add(Chip("UNRANKED", ""));
        if (incident == "dodge") view.Badges.Add(Chip("DODGE", r.DodgeRuling == "accidental" ? "ok" : "danger"));
        if (incident == "drop") view.Badges.Add(Chip("FORFEIT", "warn"));
        if (!r.IsValid) view.Badges.Add(Chip("INVALID", "warn"));

        if (incident == "dodge")
        {
            var dodger = r.Players.FirstOrDefault(p => p.IsCompetitor());
            var who = dodger == null ? "The dodger" : NameOf(dodger);
            view.Verdict.Add(new MatchVerdictPart { Who = who, Text = "left before the game started and took a loss." });
            view.Signals.Add(new MatchSignal { Who = who, Chips = new() { Chip(ReplayDodgeStatus.ReasonText(r.DodgeReason).Replace("The player ", ""), "danger") } });
        }
        else if (winners.Count > 0)
            view.Verdict.Add(new MatchVerdictPart { Who = string.Join(", ", winners), Text = (incident == "drop" ? "won by forfeit." : "won.") });
        else
            view.Verdict.Add(new MatchVerdictPart { Who = "No winner", Text = "was recorded." });

        view.Log.Add(When(r) + "  recorded on " + (r.MapName == "" ? "an unknown map" : r.MapName) + (r.Duration == "" ? "" : ", lasted " + r.Duration));
        foreach (var c in r.Comments)
            view.Log.Add(DateTimeOffset.FromUnixTimeMilliseconds(c.Date).UtcDateTime.ToString("yyyy-MM-dd HH:mm") + " UTC  "
                + (AccountsApi.DisplayNameOf(c.PlayerAccountUuid) is var n && n != "" ? n : "(unknown)") + ": " + c.CommentContent);
        return view;
    }

    private static DodgeCaseView Case(ReplayInfo r, long now)
    {
        var dodger = r.Players.FirstOrDefault(p => p.IsCompetitor())?.PlayerAccountUuid ?? "";
        var account = Store.Table<PlayerAccount>("accounts").FirstOrDefault(a => a.Uuid == dodger);
        var recent = DodgesOf(dodger).Count(d => DateOf(d) >= now - 30 * UnixMs.Day);
        return new DodgeCaseView
        {
            Tone = r.DodgeRuling == "accidental" ? "ok" : "danger",
            WhenText = When(r),
            ModeLabel = Mode(r),
            ArenaLabel = ArenaLabel(r),
            Label = r.DodgeRuling switch { "accidental" => "RULED ACCIDENTAL", "confirmed" => "CONFIRMED DODGE", _ => "DODGE" },
            Why = ReplayDodgeStatus.ReasonText(r.DodgeReason) + ".",
            Teams = Teams(r, dodger, ""),
            Facts = new()
            {
                recent + (recent == 1 ? " deliberate dodge" : " deliberate dodges") + " in the last 30 days",
                account.TimeoutStrikes + (account.TimeoutStrikes == 1 ? " timeout strike" : " timeout strikes"),
            },
            Ruling = Ruling(r),
        };
    }

    /// <summary>The player's incidents (dodges and forfeits), or with all every match of the last 90 days, newest first.</summary>
    public static Task<MatchListView> GetForPlayer(PlayerAuthenticationInfo auth, string uuid, bool all) =>
        Store.Run<MatchListView>(auth, null!, caller =>
        {
            var now = Store.Now;
            var mine = Replays.Where(r => Played(r, uuid)).OrderByDescending(DateOf).ToList();
            var shown = (all ? mine.Where(r => DateOf(r) >= now - HistoryDays * UnixMs.Day) : mine.Where(r => Incident(r) != "")).ToList();
            var dodges = mine.Count(IsDeliberateDodge);
            var drops = mine.Count(r => Incident(r) == "drop");
            return new MatchListView
            {
                Subtitle = all ? "Every match of the last " + HistoryDays + " days." : "Only the matches where something went wrong: dodges and forfeits.",
                Rates = new()
                {
                    Chip(mine.Count + " matches", ""),
                    Chip(mine.Count(r => r.Players.Any(p => p.PlayerAccountUuid == uuid && p.IsWinner)) + " won", ""),
                    Chip("dodged " + StatFormat.Percent(dodges, mine.Count), dodges > 0 ? "danger" : "ok"),
                    Chip("forfeited " + StatFormat.Percent(drops, mine.Count), drops > 0 ? "warn" : "ok"),
                },
                Matches = shown.Take(MaxShown).Select(r => View(r, uuid, "")).ToList(),
                Total = shown.Count,
                EmptyText = all ? "No matches in the last " + HistoryDays + " days." : "No dodges or forfeits on record.",
            };
        });

    /// <summary>Every match the dodger played in the 24 hours up to the dodge, newest first.</summary>
    private static List<ReplayInfo> Before(ReplayInfo dodge)
    {
        var uuid = dodge.Players.FirstOrDefault(p => p.IsCompetitor())?.PlayerAccountUuid ?? "";
        var at = DateOf(dodge);
        return Replays.Where(r => Played(r, uuid) && DateOf(r) <= at && DateOf(r) >= at - UnixMs.Day).OrderByDescending(DateOf).ToList();
    }

    /// <summary>A dodge record as its case, with every match of the dodger in the 24 hours before; any other game as itself.</summary>
    public static Task<MatchListView> GetForReplay(PlayerAuthenticationInfo auth, string replayId) =>
        Store.Run<MatchListView>(auth, null!, caller =>
        {
            var replay = Replays.FirstOrDefault(r => r.ReplayId == replayId);
            if (replay.ReplayId == null) return null!;
            if (!replay.IsDodgeRecord())
                return new MatchListView { Matches = new() { View(replay, "", "") }, Total = 1, EmptyText = "No match." };
            var dodger = replay.Players.FirstOrDefault(p => p.IsCompetitor());
            var uuid = dodger?.PlayerAccountUuid ?? "";
            var before = Before(replay);
            return new MatchListView
            {
                Dodges = new() { Case(replay, Store.Now) },
                Headline = (dodger == null ? "The player" : NameOf(dodger)) + " left this quick match before it started",
                HeadlineHelp = "A dodge costs the dodger a loss and a timeout strike. Rule it an accident to take both back, or confirm it.",
                HeadlineTone = replay.DodgeRuling == "accidental" ? "ok" : "danger",
                Matches = before.Take(MaxShown).Select(r => View(r, uuid, "")).ToList(),
                Total = before.Count,
                EmptyText = "No other match in the 24 hours before.",
            };
        });

    /// <summary>The reported player's matches in the 24 hours before the incident, with their dodges as cases.</summary>
    public static Task<MatchListView> GetForReport(PlayerAuthenticationInfo auth, string reportId) =>
        Store.Run<MatchListView>(auth, null!, caller =>
        {
            var report = ReportsApi.Reports.FirstOrDefault(r => r.Id == reportId);
            if (report.Id == null) return null!;
            var uuid = report.ReferencedObjectId;
            var at = report.HasIncidentTime ? report.IncidentAtMs : report.Date;
            var around = Replays.Where(r => Played(r, uuid) && DateOf(r) <= at && DateOf(r) >= at - UnixMs.Day).OrderByDescending(DateOf).ToList();
            var cases = around.Where(r => r.IsDodgeRecord()).ToList();
            var name = AccountsApi.DisplayNameOf(uuid);
            var view = new MatchListView
            {
                Matches = around.Take(MaxShown).Select(r => View(r, uuid, SystemReporter.Is(report.CreatorAccountUuid) ? "" : report.CreatorAccountUuid)).ToList(),
                Total = around.Count,
                EmptyText = "The player played no match in the 24 hours before this report.",
            };
            if (cases.Count == 0)
                view.Subtitle = "No dodge on record in the 24 hours before this report. These are every match the player played in that time.";
            else
            {
                view.Dodges = cases.Select(r => Case(r, Store.Now)).ToList();
                view.Headline = (name == "" ? "The player" : name) + " dodged " + cases.Count + (cases.Count == 1 ? " match" : " matches") + " in the 24 hours before this report";
                view.HeadlineHelp = "Each dodge is ruled on its own. An accident takes the loss and the timeout strike back; a confirmed dodge keeps them.";
                view.HeadlineTone = cases.Any(IsDeliberateDodge) ? "danger" : "ok";
            }
            return view;
        });

    /// <summary>Rules a dodge record accidental (the loss no longer counts and the strike is taken back) or confirmed.</summary>
    public static Task<(bool ok, string error)> Rule(PlayerAuthenticationInfo auth, string targetKind, string targetId, string ruling, string? note) =>
        Store.Run<(bool, string)>(auth, (false, "You are not signed in."), caller =>
        {
            if (targetKind != "replay") return (false, "Only a quick match dodge can be ruled here.");
            if (ruling != "accidental" && ruling != "confirmed") return (false, "Unknown ruling \"" + ruling + "\".");
            int index = Replays.FindIndex(r => r.ReplayId == targetId);
            if (index < 0) return (false, "That match is no longer stored.");
            var replay = Replays[index];
            if (!replay.IsDodgeRecord()) return (false, "That match is not a dodge.");
            if (replay.DodgeRuling != "") return (false, "This dodge was already ruled " + replay.DodgeRuling + ".");
            replay.DodgeRuling = ruling;
            if (ruling == "accidental")
            {
                replay.IsValid = false;
                foreach (var p in replay.Players.Where(p => p.IsCompetitor()))
                {
                    int a = Store.Table<PlayerAccount>("accounts").FindIndex(x => x.Uuid == p.PlayerAccountUuid);
                    if (a < 0) continue;
                    var account = Store.Table<PlayerAccount>("accounts")[a];
                    account.TimeoutStrikes = Math.Max(0, account.TimeoutStrikes - 1);
                    Store.Table<PlayerAccount>("accounts")[a] = account;
                }
            }
            replay.Comments.Add(new ReplayCommentData
            {
                CommentContent = "Dodge ruled " + ruling + (string.IsNullOrWhiteSpace(note) ? "." : ": " + note.Trim()),
                Date = Store.Now,
                PlayerAccountUuid = caller.Uuid,
            });
            Replays[index] = replay;
            return (true, "");
        });
}
