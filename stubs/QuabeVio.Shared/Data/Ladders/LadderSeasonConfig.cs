// Stand-in for QuabeVio.Shared's ladder season schedule: when a ladder is wiped next, once or every few months.
using System.Globalization;

namespace QuabeVio.Shared.Data.Ladders;

public class LadderSeasonConfig
{
    // "none", "date" (one wipe at NextWipeMs) or "recurring" (from NextWipeMs on, every RecurMonths months).
    public string Mode { get; set; } = "none";
    public long NextWipeMs { get; set; }
    public int RecurMonths { get; set; }

    /// <summary>No scheduled wipe; a new instance each time.</summary>
    public static LadderSeasonConfig None => new();

    /// <summary>The schedule as players read it, for example "the ladder resets every 3 months, next on 1 March 2027".</summary>
    public string DescribeForPlayer()
    {
        var day = DateTimeOffset.FromUnixTimeMilliseconds(NextWipeMs).UtcDateTime.ToString("d MMMM yyyy", CultureInfo.InvariantCulture);
        return Mode switch
        {
            "date" => "the ladder resets on " + day,
            "recurring" => "the ladder resets every " + RecurMonths + (RecurMonths == 1 ? " month" : " months") + ", next on " + day,
            _ => "the ladder has no scheduled reset",
        };
    }
}
