// Stand-in for the outside library WorkshopKit's workshop queries, answered from the backend stand-in's store.
using QuabeVio.Shared.API;
using QuabeVio.WorkshopKit.Data;

namespace QuabeVio.WorkshopKit.Logic;

public static partial class ObtenoWorkshopQueryManager
{
    /// <summary>The entry for "guid:version", or the newest version of a bare guid; throws for an unknown id.</summary>
    public static Task<ObtenoWorkshopEntry> Get(string id) => Store.Use(() =>
    {
        var parts = (id ?? "").Split(':', 2);
        var versions = Store.Table<ObtenoWorkshopEntry>("workshop").Where(e => e.Guid == parts[0] && (parts.Length == 1 || e.Version == parts[1])).ToList();
        if (versions.Count == 0)
            throw new KeyNotFoundException("No workshop entry " + id);
        return versions.Last();
    });
}
