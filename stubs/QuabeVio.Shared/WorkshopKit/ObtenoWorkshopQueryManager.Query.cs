// Stand-in for the outside library WorkshopKit's workshop search, answered from the backend stand-in's "workshop" table.
using QuabeVio.Shared.API;
using QuabeVio.WorkshopKit.Data;

namespace QuabeVio.WorkshopKit.Logic;

public static partial class ObtenoWorkshopQueryManager
{
    /// <summary>
    /// Every published version of the game's patches whose name contains search (any case). The program calls it as
    /// ("", game, -2, 0, 0, ""); the other arguments narrow nothing here.
    /// </summary>
    public static Task<IEnumerable<ObtenoWorkshopEntry>> Query(string search, int game, int sort, int page, int pageSize, string author) =>
        Store.Use<IEnumerable<ObtenoWorkshopEntry>>(() => Store.Table<ObtenoWorkshopEntry>("workshop")
            .Where(e => e.Game == game && (e.Name ?? "").Contains(search ?? "", StringComparison.OrdinalIgnoreCase)).ToList());
}
