// Stand-in for the outside library WorkshopKit's workshop download: the entry for a patch id, answered from the backend
// stand-in's "workshop" table.
using QuabeVio.Shared.API;
using QuabeVio.WorkshopKit.Data;

namespace QuabeVio.WorkshopKit.Logic;

public static class ObtenoWorkshopDownloadManager
{
    /// <summary>
    /// The entry for "guid:version", or the newest version of a bare guid. A patch the workshop does not have comes back
    /// as an empty entry (no maps, no armies) under the same id, so callers carry on without it.
    /// </summary>
    public static Task<ObtenoWorkshopEntry> Download(string patchId) => Store.Use(() =>
    {
        var parts = (patchId ?? "").Split(':', 2);
        var versions = Store.Table<ObtenoWorkshopEntry>("workshop").Where(e => e.Guid == parts[0] && (parts.Length == 1 || e.Version == parts[1])).ToList();
        if (versions.Count > 0)
            return versions.Last();
        return ObtenoWorkshopEntry.MakeNew(0, parts[0], "") with { Version = parts.Length > 1 ? parts[1] : "" };
    });
}
