// Stand-in for the outside library ObtenoKit's game data: the maps and armies a patch of one of the games holds.
namespace QuabeVio.ObtenoKit.Data;

public struct ObtenoMap
{
    public string Id { get; set; }
    public string? Name { get; set; }
    // Start spots, by number; null when the patch does not say.
    public List<int>? Spots { get; set; }
}

public class ObtenoFaction
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
}
