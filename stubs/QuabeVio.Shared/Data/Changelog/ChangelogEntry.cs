// Stand-in for QuabeVio.Shared's changelog entry: one dated note of what changed for players.
namespace QuabeVio.Shared.Data.Changelog;

public struct ChangelogEntry
{
    // "" until the backend has stored it.
    public string Id { get; set; } = "";
    // Unix ms.
    public long Date { get; set; }
    public string Title { get; set; } = "";
    public string Notes { get; set; } = "";

    public ChangelogEntry() { }
}
