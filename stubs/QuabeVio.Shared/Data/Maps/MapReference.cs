// Stand-in for QuabeVio.Shared's map reference: one map of a pool, with the weight it is drawn with.
namespace QuabeVio.Shared.Data.Maps;

public class MapReference
{
    public string MapId { get; set; } = "";
    public int Chance { get; set; }

    public MapReference()
    {
    }

    public MapReference(string mapId, int chance)
    {
        MapId = mapId;
        Chance = chance;
    }
}
