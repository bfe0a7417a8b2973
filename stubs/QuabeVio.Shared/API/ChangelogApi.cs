// Stand-in for the backend's changelog endpoints, answered from the in-process store.
using QuabeVio.Shared.Data.Accounts;
using QuabeVio.Shared.Data.Changelog;

namespace QuabeVio.Shared.API;

public static class ChangelogApi
{
    private static List<ChangelogEntry> Entries => Store.Table<ChangelogEntry>("changelog");

    public static Task<List<ChangelogEntry>> GetEntries(PlayerAuthenticationInfo auth) =>
        Store.Run(auth, new List<ChangelogEntry>(), caller => Entries);

    /// <summary>Stores the entry under its Id (a new one when Id is ""); null when refused.</summary>
    public static Task<ChangelogEntry?> Save(PlayerAuthenticationInfo auth, ChangelogEntry entry) =>
        Store.Run<ChangelogEntry?>(auth, null, caller =>
        {
            entry = Store.Copy(entry);
            if (string.IsNullOrEmpty(entry.Id)) entry.Id = Store.NewId();
            Entries.RemoveAll(e => e.Id == entry.Id);
            Entries.Add(entry);
            return entry;
        });

    public static Task Delete(PlayerAuthenticationInfo auth, string id) =>
        Store.Run(auth, 0, caller => Entries.RemoveAll(e => e.Id == id));
}
