// Stand-in for QuabeVio.Shared's arena category: a group the arena list is sorted into.
namespace QuabeVio.Shared.Data.Games;

public struct ArenaCategory
{
    public string Id { get; set; }
    public string Name { get; set; } = "";
    // visible, disabled or hidden.
    public string Visibility { get; set; } = "visible";

    /// <summary>A new category with a fresh id.</summary>
    public ArenaCategory()
    {
        Id = System.Guid.NewGuid().ToString();
    }

    public ArenaCategory(string id, string name, string visibility)
    {
        Id = id;
        Name = name;
        Visibility = visibility;
    }
}
