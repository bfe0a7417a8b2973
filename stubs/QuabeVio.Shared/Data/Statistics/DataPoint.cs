// Stand-in for QuabeVio.Shared's raw statistics records: the measured categories and their points.
namespace QuabeVio.Shared.Data.Statistics;

public class DataPoint
{
    public long Measurement { get; set; }
    // Unix ms.
    public long Date { get; set; }
    public string Comment { get; set; } = "";
}

/// <summary>One measured category, as the list names it.</summary>
public class StatisticsCategory
{
    public string Category { get; set; } = "";
}
