// Stand-in for QuabeVio.Shared's seasonal themes: the holiday looks the Arena puts on by itself each year, their
// schedule and the calendar rules that decide which one is on.
namespace QuabeVio.Shared.Data.Seasons;

public class SeasonalThemeEntry
{
    public string Id { get; set; } = "";
    public bool Enabled { get; set; }
    public bool Sounds { get; set; }
    // The yearly window, first and last day included; a window may run over New Year. Unused for computed themes.
    public int StartDay { get; set; }
    public int StartMonth { get; set; }
    public int EndDay { get; set; }
    public int EndMonth { get; set; }
}

public class SeasonalThemeSchedule
{
    // "" follows the calendar, "none" switches every theme off, a theme id forces that theme on.
    public string Override { get; set; } = "";
    public List<SeasonalThemeEntry> Entries { get; set; } = new();
}

public static class SeasonalThemeCatalog
{
    public const int MaxDays = 45;

    // id, name, holiday, default window (start day, month, end day, month); the look is the id.
    private static readonly (string Id, string Name, string Holiday, int Sd, int Sm, int Ed, int Em)[] Themes =
    {
        ("anniversary", "Banners and Gold", "Arena anniversary", 1, 3, 7, 3),
        ("ring", "Fire of the Mountain", "Ring Day", 22, 3, 28, 3),
        ("easter", "Spring Blossom", "Easter", 0, 0, 0, 0),
        ("party", "Long-Expected Party", "Hobbit Day", 20, 9, 24, 9),
        ("yule", "Snow over the Shire", "Yule", 15, 12, 28, 12),
        ("newyear", "Fireworks", "New Year", 29, 12, 2, 1),
    };

    public static IEnumerable<string> Known => Themes.Select(t => t.Id);

    private static bool IsKnown(string id) => Themes.Any(t => t.Id == id);

    public static string Name(string id) => Themes.FirstOrDefault(t => t.Id == id).Name ?? id;

    public static string Holiday(string id) => Themes.FirstOrDefault(t => t.Id == id).Holiday ?? id;

    public static string Look(string id) => IsKnown(id) ? id : "";

    /// <summary>True for a window worked out anew each year (Easter), which has no dates to edit.</summary>
    public static bool IsComputed(string id) => id == "easter";

    /// <summary>The schedule with one entry per known theme, in catalogue order; the defaults when null.</summary>
    public static SeasonalThemeSchedule Normalize(SeasonalThemeSchedule? schedule)
    {
        var result = new SeasonalThemeSchedule { Override = schedule?.Override ?? "" };
        foreach (var t in Themes)
            result.Entries.Add(schedule?.Entries?.FirstOrDefault(e => e?.Id == t.Id)
                ?? new SeasonalThemeEntry { Id = t.Id, Enabled = true, Sounds = true, StartDay = t.Sd, StartMonth = t.Sm, EndDay = t.Ed, EndMonth = t.Em });
        return result;
    }

    /// <summary>"" when the entry is fine, else unknown_theme, bad_date or too_long.</summary>
    public static string Validate(SeasonalThemeEntry entry)
    {
        if (!IsKnown(entry.Id)) return "unknown_theme";
        if (IsComputed(entry.Id)) return "";
        // Checked in a year without 29 February, so a window exists every year.
        if (!ValidDay(2001, entry.StartMonth, entry.StartDay) || !ValidDay(2001, entry.EndMonth, entry.EndDay)) return "bad_date";
        return WindowDays(entry) > MaxDays ? "too_long" : "";
    }

    private static bool ValidDay(int year, int month, int day) => month >= 1 && month <= 12 && day >= 1 && day <= DateTime.DaysInMonth(year, month);

    public static int WindowDays(SeasonalThemeEntry entry)
    {
        if (!IsComputed(entry.Id) && (!ValidDay(2001, entry.StartMonth, entry.StartDay) || !ValidDay(2001, entry.EndMonth, entry.EndDay))) return 0;
        var (from, to) = WindowStartingIn(entry, 2001);
        return (to - from).Days + 1;
    }

    /// <summary>The window that opens in that year; the last day is included.</summary>
    public static (DateTime from, DateTime to) WindowStartingIn(SeasonalThemeEntry entry, int year)
    {
        if (IsComputed(entry.Id))
        {
            // Good Friday to the Sunday after Easter.
            var easter = EasterSunday(year);
            return (easter.AddDays(-2), easter.AddDays(7));
        }
        var from = Day(year, entry.StartMonth, entry.StartDay);
        var to = Day(year, entry.EndMonth, entry.EndDay);
        if (to < from) to = Day(year + 1, entry.EndMonth, entry.EndDay);
        return (from, to);
    }

    private static DateTime Day(int year, int month, int day)
    {
        month = Math.Clamp(month, 1, 12);
        return new DateTime(year, month, Math.Clamp(day, 1, DateTime.DaysInMonth(year, month)));
    }

    // The Gregorian Easter Sunday (anonymous Gregorian algorithm).
    private static DateTime EasterSunday(int year)
    {
        int a = year % 19, b = year / 100, c = year % 100, d = b / 4, e = b % 4, f = (b + 8) / 25, g = (b - f + 1) / 3;
        int h = (19 * a + b - d - g + 15) % 30, i = c / 4, k = c % 4, l = (32 + 2 * e + 2 * i - h - k) % 7, m = (a + 11 * h + 22 * l) / 451;
        int month = (h + l - 7 * m + 114) / 31, day = (h + l - 7 * m + 114) % 31 + 1;
        return new DateTime(year, month, day);
    }

    /// <summary>
    /// The theme players see on that day and the last day it runs (DateTime.MaxValue while the override forces it); null
    /// for none. ignoreOverride asks what the calendar alone says.
    /// </summary>
    public static (string Theme, DateTime To)? Resolve(SeasonalThemeSchedule schedule, DateTime day, bool ignoreOverride)
    {
        if (!ignoreOverride && schedule.Override == "none") return null;
        if (!ignoreOverride && IsKnown(schedule.Override)) return (schedule.Override, DateTime.MaxValue);
        foreach (var entry in Usable(schedule))
            foreach (var year in new[] { day.Year - 1, day.Year })
            {
                var (from, to) = WindowStartingIn(entry, year);
                if (day.Date >= from && day.Date <= to) return (entry.Id, to);
            }
        return null;
    }

    /// <summary>The next window to open after that day, by the calendar; null when every theme is off.</summary>
    public static (string Theme, DateTime On)? NextStart(SeasonalThemeSchedule schedule, DateTime day)
    {
        (string Theme, DateTime On)? next = null;
        foreach (var entry in Usable(schedule))
            foreach (var year in new[] { day.Year, day.Year + 1 })
            {
                var from = WindowStartingIn(entry, year).from;
                if (from > day.Date && (next == null || from < next.Value.On)) next = (entry.Id, from);
            }
        return next;
    }

    private static IEnumerable<SeasonalThemeEntry> Usable(SeasonalThemeSchedule schedule) =>
        schedule.Entries.Where(e => e.Enabled && Validate(e) == "");
}
