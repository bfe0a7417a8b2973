// Stand-in for QuabeVio.Shared's XP event models: announced multiplier events (double XP weekends, faction days ...),
// their status on the server clock and the presets a new one starts from.
using System.Globalization;

namespace QuabeVio.Shared.Data.XpEvents;

public enum XpEventStatus
{
    Scheduled,
    Announced,
    Live,
    Ended,
    Cancelled,
}

public struct XpEvent
{
    public const long HourMs = 3600000;

    // "" until the backend has stored it.
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Tagline { get; set; } = "";
    // gold, ember or frost; null reads as gold.
    public string? Theme { get; set; } = "gold";
    // 150, 200 or 300.
    public int MultiplierPct { get; set; } = 200;
    public bool ScopeLadder { get; set; }
    public bool ScopeClanWars { get; set; }
    public bool ScopeCustom { get; set; }
    public bool NotifyDiscord { get; set; }
    public bool NotifyInApp { get; set; }
    public bool NotifyRecap { get; set; }
    // Empty lists mean any. Games: OBTENO1, OBTENO2, RotWK; Factions and Rotation: "game:side", Rotation in turn order.
    public List<string> Games { get; set; } = new();
    public List<string> Factions { get; set; } = new();
    public List<string> Rotation { get; set; } = new();
    public List<string> Arenas { get; set; } = new();
    // Unix ms, server clock.
    public long StartsAtMs { get; set; }
    public long EndsAtMs { get; set; }
    public long AnnounceLeadMs { get; set; }
    public long CreatedAtMs { get; set; }
    public string CreatedByName { get; set; } = "";
    public long UpdatedAtMs { get; set; }
    public string UpdatedByName { get; set; } = "";
    // 0 unless cancelled before it started.
    public long CancelledAtMs { get; set; }
    // What it paid out, counted by the backend.
    public long StatPlayers { get; set; }
    public long StatGames { get; set; }
    public long StatBonusXp { get; set; }

    public XpEvent() { }

    public string MultiplierLabel => FormatMultiplier(MultiplierPct);

    public bool HasScope => ScopeLadder || ScopeClanWars || ScopeCustom;

    public XpEventStatus StatusAt(long nowMs) =>
        CancelledAtMs > 0 ? XpEventStatus.Cancelled
        : nowMs >= EndsAtMs ? XpEventStatus.Ended
        : nowMs >= StartsAtMs ? XpEventStatus.Live
        : nowMs >= StartsAtMs - AnnounceLeadMs ? XpEventStatus.Announced
        : XpEventStatus.Scheduled;

    public bool IsLastHourAt(long nowMs) => StatusAt(nowMs) == XpEventStatus.Live && EndsAtMs - nowMs <= HourMs;

    /// <summary>The kinds of game that count, as the start of a sentence: "Ranked and clan war games".</summary>
    public string ScopeEnglish()
    {
        var kinds = new List<string>();
        if (ScopeLadder) kinds.Add("ranked");
        if (ScopeClanWars) kinds.Add("clan war");
        if (ScopeCustom) kinds.Add("custom");
        if (kinds.Count == 0) return "No games";
        string joined = kinds.Count == 1 ? kinds[0] : string.Join(", ", kinds.Take(kinds.Count - 1)) + " and " + kinds[^1];
        return char.ToUpperInvariant(joined[0]) + joined[1..] + " games";
    }

    public static XpEvent Blank() => new();

    /// <summary>"x2", "x1.5".</summary>
    public static string FormatMultiplier(int pct) => "x" + (pct / 100.0).ToString("0.##", CultureInfo.InvariantCulture);

    public static string FactionGame(string entry) => entry.Contains(':') ? entry[..entry.IndexOf(':')] : "";

    public static string FactionName(string entry) => entry[(entry.IndexOf(':') + 1)..];
}

public static class XpEventPresets
{
    /// <summary>A new, unsaved event for the preset (weekend, clanwars, factionday, happyhour, customgames, blank).</summary>
    public static XpEvent Make(string preset, long nowMs)
    {
        var now = DateTimeOffset.FromUnixTimeMilliseconds(nowMs).UtcDateTime;
        var nextHour = new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0, DateTimeKind.Utc).AddHours(1);
        // Friday 17:00 UTC, at least a day away.
        var friday = now.Date.AddDays(((int)DayOfWeek.Friday - (int)now.DayOfWeek + 7) % 7).AddHours(17);
        if (friday < now.AddDays(1)) friday = friday.AddDays(7);
        long Ms(DateTime t) => new DateTimeOffset(t, TimeSpan.Zero).ToUnixTimeMilliseconds();
        const long Day = 24 * XpEvent.HourMs;

        var e = new XpEvent { NotifyDiscord = true, NotifyInApp = true, NotifyRecap = true };
        switch (preset)
        {
            case "weekend":
                e.Name = "Double XP Weekend";
                e.Tagline = "Every ranked and clan war game pays double.";
                e.ScopeLadder = e.ScopeClanWars = true;
                (e.StartsAtMs, e.EndsAtMs, e.AnnounceLeadMs) = (Ms(friday), Ms(friday) + 53 * XpEvent.HourMs, 2 * Day);
                break;
            case "clanwars":
                e.Name = "Clan Wars Launch";
                e.Tagline = "A week of double XP for every clan war.";
                e.ScopeClanWars = true;
                (e.StartsAtMs, e.EndsAtMs, e.AnnounceLeadMs) = (Ms(now.Date.AddDays(2).AddHours(18)), Ms(now.Date.AddDays(9).AddHours(18)), 2 * Day);
                break;
            case "factionday":
                e.Name = "Faction of the Day";
                e.Tagline = "One army a day earns more.";
                e.MultiplierPct = 150;
                e.ScopeLadder = true;
                e.Games = new() { "OBTENO1" };
                e.Rotation = new() { "OBTENO1:Rohan", "OBTENO1:Gondor", "OBTENO1:Isengard", "OBTENO1:Mordor" };
                (e.StartsAtMs, e.EndsAtMs, e.AnnounceLeadMs) = (Ms(now.Date.AddDays(2)), Ms(now.Date.AddDays(9)), Day);
                break;
            case "happyhour":
                e.Name = "Happy Hour";
                e.Tagline = "Two hours of double XP.";
                e.ScopeLadder = true;
                e.NotifyDiscord = e.NotifyRecap = false;
                (e.StartsAtMs, e.EndsAtMs, e.AnnounceLeadMs) = (Ms(nextHour.AddHours(6)), Ms(nextHour.AddHours(8)), 6 * XpEvent.HourMs);
                break;
            case "customgames":
                e.Name = "Custom Games Weekend";
                e.Tagline = "Custom games pay double all weekend.";
                e.ScopeCustom = true;
                (e.StartsAtMs, e.EndsAtMs, e.AnnounceLeadMs) = (Ms(friday), Ms(friday) + 53 * XpEvent.HourMs, Day);
                break;
            default:
                e = XpEvent.Blank();
                (e.StartsAtMs, e.EndsAtMs, e.AnnounceLeadMs) = (Ms(nextHour.AddDays(1)), Ms(nextHour.AddDays(2)), Day);
                break;
        }
        return e;
    }
}

public class XpEventsSnapshot
{
    public long ServerNowMs { get; set; }
    public List<XpEvent>? Events { get; set; } = new();
}
