// Stand-in for the backend's recent match list behind the dodges page, read from the store's recorded games with the
// match and dodge-case views MatchesApi.cs builds.
using QuabeVio.Shared.Data;
using QuabeVio.Shared.Data.Accounts;
using QuabeVio.Shared.Data.Matches;
using QuabeVio.Shared.Data.Replays;
using QuabeVio.Shared.StatsDisplay;

namespace QuabeVio.Shared.API;

public static partial class MatchesApi
{
    internal static bool IsClanWar(ReplayInfo r) => r.GamemodeName == "Clan War";

    /// <summary>
    /// Quick matches and clan war matches of the last days, newest first. view "todo": the dodges nobody ruled on, as
    /// cases, with every match of their dodgers in the 24 hours before each; "incidents": every dodge and forfeit; "all":
    /// every match. mode "quickmatch" or "clan_war" keeps one kind.
    /// </summary>
    public static Task<MatchListView> GetRecent(PlayerAuthenticationInfo auth, string view, string mode, int days) =>
        Store.Run<MatchListView>(auth, null!, caller =>
        {
            var now = Store.Now;
            var recent = Replays.Where(r => DateOf(r) >= now - days * UnixMs.Day
                    && (mode == "quickmatch" ? r.IsQuickmatchGame() && !IsClanWar(r) : mode == "clan_war" ? IsClanWar(r) : r.IsQuickmatchGame() || IsClanWar(r)))
                .OrderByDescending(DateOf).ToList();
            var shown = recent.Where(r => view == "todo" ? r.IsDodgeRecord() && r.DodgeRuling == "" : view == "incidents" ? Incident(r) != "" : true).ToList();
            var dodges = recent.Count(IsDeliberateDodge);
            var drops = recent.Count(r => Incident(r) == "drop");
            var list = new MatchListView
            {
                Subtitle = "The last " + (days == 1 ? "24 hours" : days + " days") + ".",
                Rates = new()
                {
                    Chip(recent.Count + " matches", ""),
                    Chip(shown.Count + " shown", ""),
                    Chip("dodged " + StatFormat.Percent(dodges, recent.Count), dodges > 0 ? "danger" : "ok"),
                    Chip("forfeited " + StatFormat.Percent(drops, recent.Count), drops > 0 ? "warn" : "ok"),
                },
                Matches = shown.Take(MaxShown).Select(r => View(r, "", "")).ToList(),
                Total = shown.Count,
                EmptyText = view == "todo" ? "Every dodge in this window has a ruling." : view == "incidents" ? "Nobody dropped in this window." : "No matches in this window.",
            };
            if (view == "todo" && shown.Count > 0)
            {
                list.Dodges = shown.Take(MaxShown).Select(r => Case(r, now)).ToList();
                var before = shown.Take(MaxShown).SelectMany(Before).DistinctBy(r => r.ReplayId).OrderByDescending(DateOf).ToList();
                list.Matches = before.Take(MaxShown).Select(r => View(r, "", "")).ToList();
                list.Total = before.Count;
                list.EmptyText = "No other match in the 24 hours before.";
                list.Headline = shown.Count + (shown.Count == 1 ? " dodge needs" : " dodges need") + " a ruling";
                list.HeadlineHelp = "An accident takes the loss and the timeout strike back; a confirmed dodge keeps them.";
                list.HeadlineTone = "danger";
            }
            return list;
        });
}
