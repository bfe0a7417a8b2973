/*
 * Keeps a newest-first list of changelog entries and applies each save or delete made through
 * ChangelogApi to that list as well.
 */
using QuabeVio.MissionControl.Logic;
using QuabeVio.Shared.API;
using QuabeVio.Shared.Data.Changelog;

namespace QuabeVio.MissionControl.Database
{
    public static class ChangelogDatabase
    {
        public static List<ChangelogEntry> Entries = new List<ChangelogEntry>();

        public static async Task Reload()
        {
            // Sorted by Date descending only here; later saves do not re-sort.
            Entries = (await ChangelogApi.GetEntries(AuthManager.CurentUser.AuthInfo())).OrderByDescending(e => e.Date).ToList();
        }

        public static async Task<ChangelogEntry?> Save(ChangelogEntry entry)
        {
            ChangelogEntry? saved = await ChangelogApi.Save(AuthManager.CurentUser.AuthInfo(), entry);

            // A null result leaves the list untouched and is passed back to the caller.
            if (saved == null)
                return null;

            int index = Entries.FindIndex(e => e.Id == saved.Value.Id);

            // An existing id is replaced in place, and a new entry is appended at the end until
            // the next Reload.
            if (index >= 0)
                Entries[index] = saved.Value;
            else
                Entries.Add(saved.Value);

            return saved;
        }

        public static async Task Delete(string id)
        {
            await ChangelogApi.Delete(AuthManager.CurentUser.AuthInfo(), id);
            // Removal happens only after the API call returns, so if it throws, the list is
            // unchanged.
            Entries.RemoveAll(e => e.Id == id);
        }

        public static void Clear()
        {
            Entries.Clear();
        }
    }
}
