/*
 * Keeps a static working copy of arenas and arena categories, plus a JSON deep copy of what the
 * server held at the last load or MarkSaved. Reload fetches both collections and then snapshots
 * them, and DiscardLocalChanges copies the snapshot back. To save, MergeWithServer refetches the
 * server's arenas and compares each one's JSON with the snapshot to choose between the local and
 * the server version. SaveLocalChanges then uploads that merged list and swaps in the server's
 * returned copies. Clear empties every collection, including the snapshot.
 */
using QuabeVio.MissionControl.Logic;
using QuabeVio.Shared.API;
using QuabeVio.Shared.Data.Arenas;
using QuabeVio.Shared.Data.Games;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace QuabeVio.MissionControl.Database
{
    public static class ArenaDatabase
    {
        public static List<ArenaInfo> Arenas = new List<ArenaInfo>();
        public static Dictionary<string, ArenaCategory> ArenaCategories = new Dictionary<string, ArenaCategory>();

        // The server's copy as of the last load / save.
        public static List<ArenaInfo> ServerArenas = new List<ArenaInfo>();
        public static Dictionary<string, ArenaCategory> ServerCategories = new Dictionary<string, ArenaCategory>();
        /// <summary>
        /// Emptied whenever the working copy is reset from or snapshotted to the server state, and
        /// by Clear.
        /// </summary>
        public static Dictionary<string, string> OpenedAs = new Dictionary<string, string>();

        public static async Task EnsureLoaded()
        {
            // An empty arena list counts as not loaded, so with zero arenas every call reloads;
            // categories are not checked.
            if (Arenas.Count > 0)
                return;

            await Reload();
        }

        public static bool CanLoad()
        {
            // Both conditions are needed: a signed-in user with an empty editable arena scope
            // cannot load either.
            return AuthManager.IsAuthenticated && AuthManager.CurentUser.ArenaSettingsEditableScope().Count > 0;
        }

        public static async Task Reload()
        {
            // Returns without touching the existing lists, so stale data stays in place when
            // loading is not allowed.
            if (!CanLoad())
                return;

            ArenaCategories = await ArenasApi.GetArenaCategories(AuthManager.CurentUser.AuthInfo());
            Arenas = (await ArenasApi.GetArenas(AuthManager.CurentUser.AuthInfo())).Values.ToList();
            // Snapshots only after both fetches succeed; if either throws, the old snapshot
            // remains.
            MarkSaved();
        }

        public static void MarkSaved()
        {
            OpenedAs.Clear();
            ServerArenas = Copy(Arenas);
            ServerCategories = Copy(ArenaCategories);
        }

        public static void DiscardLocalChanges()
        {
            OpenedAs.Clear();
            Arenas = Copy(ServerArenas);
            ArenaCategories = Copy(ServerCategories);
        }

        private static T Copy<T>(T value)
        {
            // The round trip through Newtonsoft JSON gives the snapshot its own objects, so edits
            // to the working copy do not reach it.
            return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(value));
        }

        // Build the set to save: local arenas plus any the server gained since load.
        // Returns (merged, deleted) where deleted names the local arenas that were
        // changed here while the server's copy also changed since load.
        public static async Task<(List<ArenaInfo> Merged, List<string> Deleted)> MergeWithServer(ISet<string> touchedIds)
        {
            List<ArenaInfo> serverArenas = (await ArenasApi.GetArenas(AuthManager.CurentUser.AuthInfo())).Values.ToList();
            // Arenas without an id are dropped, and duplicate ids keep the first occurrence.
            Dictionary<string, ArenaInfo> serverById = serverArenas.Where(x => x.Id != null).GroupBy(x => x.Id).ToDictionary(g => g.Key, g => g.First());
            // The snapshot is stored as JSON strings, so checking whether the server changed an
            // arena is a plain string comparison.
            Dictionary<string, string> loadedById = ServerArenas.Where(x => x.Id != null).GroupBy(x => x.Id).ToDictionary(g => g.Key, g => JsonConvert.SerializeObject(g.First()));

            List<ArenaInfo> merged = new List<ArenaInfo>();
            List<string> deleted = new List<string>();
            HashSet<string> localIds = new HashSet<string>();

            foreach (ArenaInfo arena in Arenas)
            {
                localIds.Add(arena.Id);

                // Example: A was in the snapshot and is untouched, so the server's current A is
                // taken; B is touched and the server also changed it, so the local B is kept and
                // its name reported; C is absent from the snapshot, so the local C is kept.
                if (touchedIds.Contains(arena.Id) || !loadedById.ContainsKey(arena.Id))
                {
                    // We changed it, or it didn't exist at load time. Ours is kept; note it if the server's copy changed meanwhile.
                    if (loadedById.TryGetValue(arena.Id, out string loadedJson) && serverById.TryGetValue(arena.Id, out ArenaInfo current) && JsonConvert.SerializeObject(current) != loadedJson)
                        deleted.Add(string.IsNullOrEmpty(arena.Name) ? "An unnamed arena" : arena.Name);

                    merged.Add(arena);
                    // From here on the arena is untouched and existed at load time; if the server
                    // no longer has it, nothing is added and it drops out.
                    continue;
                }

                // Untouched. Take whatever the server has now.
                if (serverById.TryGetValue(arena.Id, out ArenaInfo fresh))
                    merged.Add(fresh);
            }

            // Arenas someone else added meanwhile, which we don't know about.
            merged.AddRange(serverArenas.Where(x => !localIds.Contains(x.Id) && !loadedById.ContainsKey(x.Id)));

            // Arenas in the snapshot but removed locally are neither in localIds nor re-added, so
            // local deletions carry into the merged list.
            return (merged, deleted);
        }

        public static async Task SaveLocalChanges(List<ArenaInfo> merged)
        {
            // Categories are only uploaded for users whose edit permissions include the "*" entry.
            if (AuthManager.CurentUser.ArenaEditPermissions.Contains("*"))
                await ArenasApi.UpdateArenaCategories(AuthManager.CurentUser.AuthInfo(), ArenaCategories.Values.ToList());

            await ArenasApi.UpdateArenas(AuthManager.CurentUser.AuthInfo(), merged);
            // ServerArenas is left unchanged here; only MarkSaved refreshes the snapshot.
            Arenas = merged;

            // Pick up the server's copies of the arenas just saved.
            try
            {
                // Any failure in this refresh is swallowed, and Arenas keeps the merged versions
                // that were just uploaded.
                Dictionary<string, ArenaInfo> serverById = await ArenasApi.GetArenas(AuthManager.CurentUser.AuthInfo());

                // Replaces entries in place to keep order; arenas without an id, or missing on the
                // server, keep the local copy.
                for (int i = 0; i < Arenas.Count; i++)
                    if (Arenas[i].Id != null && serverById.TryGetValue(Arenas[i].Id, out ArenaInfo saved))
                        Arenas[i] = saved;
            }
            catch { }
        }

        public static void Clear()
        {
            Arenas.Clear();
            ArenaCategories.Clear();
            ServerArenas.Clear();
            ServerCategories.Clear();
            OpenedAs.Clear();
        }
    }
}
