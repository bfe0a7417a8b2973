// Stand-in for the outside library WorkshopKit's workshop entry: one published version of a patch for one of the games.
using QuabeVio.ObtenoKit.Data;

namespace QuabeVio.WorkshopKit.Data;

public struct ObtenoWorkshopEntry
{
    // 0 OBTENO1, 1 OBTENO2, 2 RotWK.
    public int Game { get; set; }
    public string Guid { get; set; }
    public string Version { get; set; }
    public string? Name { get; set; }
    public List<ObtenoMap>? Maps { get; set; }
    public List<ObtenoFaction>? Factions { get; set; }

    /// <summary>An empty patch for a game: no maps, no armies.</summary>
    public static ObtenoWorkshopEntry MakeNew(int game, string guid, string name) =>
        new ObtenoWorkshopEntry { Game = game, Guid = guid, Version = "", Name = name, Maps = new(), Factions = new() };
}
