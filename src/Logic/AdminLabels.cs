using System.Collections.Generic;
using System.Threading.Tasks;
using QuabeVio.MissionControl.Database;
using QuabeVio.Shared.Data.Accounts;
using QuabeVio.Shared.Data.Reports;
using QuabeVio.WorkshopKit.Logic;

namespace QuabeVio.MissionControl.Logic
{
    /// <summary>
    /// Single source of readable labels for admin surfaces, so no UI ever shows a raw uuid, arena id, or map id.
    /// Names come from the cached account/arena databases first, then from names remembered from other rows,
    /// and only then falls back to a short-id label.
    /// </summary>
    public static class AdminLabels
    {
        public const string UnknownArena = "Unknown arena";
        public const string UnknownPatch = "Unknown patch";
        public const string UnknownMap = "Unknown map";

        private static readonly (string key, string value)[] MapIdEscapes =
        {
            ("_5C", "\\"), ("_2E", "."), ("_20", " "), ("_5B", "["), ("_5D", "]"),
            ("_5F", "_"), ("_27", "'"), ("_28", "("), ("_29", ")"), ("_2C", ","),
            ("_26", "&"), ("_21", "!"), ("_2D", "-"),
        };

        /// <summary>Readable map name: the stored name when present, otherwise derived from the map id.</summary>
        public static string MapLabelOf(string? mapName, string? mapId)
        {
            // A stored name is returned untouched. Only a blank or whitespace name falls through
            // to deriving one from the id.
            if (!string.IsNullOrWhiteSpace(mapName))
                return mapName!;
            var fromId = MapNameFromId(mapId);
            // An id that derives to nothing, such as null, blank or just the maps folder, gives
            // UnknownMap rather than an empty label.
            return fromId.Length > 0 ? fromId : UnknownMap;
        }

        /// <summary>
        /// Converts a map-control id into a readable map name. These ids escape characters as "_" plus a hex code
        /// (for example "_5C" for a backslash), and underscores stand for spaces.
        /// </summary>
        public static string MapNameFromId(string? mapId)
        {
            // Returns "" rather than a placeholder so MapLabelOf can choose its own fallback.
            if (string.IsNullOrWhiteSpace(mapId))
                return "";

            // Example: "maps_5Cmap_mp_Desert_20Storm_2Emap" unescapes to "maps\map_mp_Desert
            // Storm.map". Then the segment "map_mp_Desert Storm.map" becomes "map mp Desert Storm"
            // and finally "Desert Storm".
            var name = mapId!.Trim();
            foreach (var (key, value) in MapIdEscapes)
                name = name.Replace(key, value);

            // Keep only the final path segment (ids may carry a folder path).
            var slash = name.LastIndexOfAny(new[] { '\\', '/' });
            // A trailing separator leaves the name whole, because cutting there would leave
            // nothing.
            if (slash >= 0 && slash < name.Length - 1)
                name = name.Substring(slash + 1);

            // Maps are referenced by their file name, so a stray ".map" suffix is not part of the readable name.
            if (name.EndsWith(".map", System.StringComparison.OrdinalIgnoreCase))
                name = name.Substring(0, name.Length - 4);

            name = name.Replace('_', ' ');
            // Repeats until no double space remains, so runs of any length collapse to one space.
            while (name.Contains("  "))
                name = name.Replace("  ", " ");
            name = name.Trim();

            // Reject ids that name only the maps folder.
            if (name.Length == 0 || name.Equals("maps", System.StringComparison.OrdinalIgnoreCase))
                return "";

            // Drop the leading "map mp" / "map pk" marker to keep only the map's own name.
            foreach (var prefix in new[] { "map mp ", "map pk " })
            {
                // Only strips when something follows the marker. The name was already trimmed, so
                // that remainder is never blank.
                if (name.StartsWith(prefix, System.StringComparison.OrdinalIgnoreCase) && name.Length > prefix.Length)
                {
                    name = name.Substring(prefix.Length).TrimStart();
                    // At most one marker is removed.
                    break;
                }
            }
            return name;
        }

        /// <summary>
        /// Process-wide caches; for the same key the last remembered name wins. No member shown
        /// here ever clears them.
        /// </summary>
        private static readonly Dictionary<string, string> _borrowedNames = new();
        private static readonly Dictionary<string, string> _borrowedArenaNames = new();

        /// <summary>First six characters of an id, enough to tell identities and rows apart without the noise.</summary>
        public static string ShortId(string? id)
        {
            if (string.IsNullOrEmpty(id)) return "";
            // Ids shorter than six characters come back whole.
            return id!.Length < 6 ? id : id.Substring(0, 6);
        }

        /// <summary>
        /// Seeds the display-name cache with names a row already carries, before that account's own profile
        /// has been fetched.
        /// </summary>
        public static void RememberNames(Dictionary<string, string>? names)
        {
            if (names == null) return;
            foreach (var kv in names)
            {
                // Empty keys and blank names are skipped, so a blank value never replaces a good
                // remembered name.
                if (!string.IsNullOrEmpty(kv.Key) && !string.IsNullOrWhiteSpace(kv.Value))
                    _borrowedNames[kv.Key] = kv.Value;
            }
        }

        /// <summary>Readable display name for a uuid: the cached account name, a borrowed name, or a "Player-xxxxxx" fallback.</summary>
        public static string DisplayNameOf(string? uuid)
        {
            if (string.IsNullOrEmpty(uuid)) return "(unknown)";
            // The literal uuid "server" always shows the Server identity's name.
            if (uuid == "server") return PlayerAccountPublicInfo.Server.DisplayName;

            // The account database is checked before borrowed names, so a fetched profile always
            // beats a name a row carried.
            var account = AccountDatabase.ByUuid(uuid);
            if (!string.IsNullOrEmpty(account.DisplayName))
                return account.DisplayName;
            // Never fetched: fall back to a name remembered from a row that referenced this uuid.
            if (_borrowedNames.TryGetValue(uuid!, out var borrowed))
                return borrowed;
            // Example: a uuid starting "3f9a1c..." shows as "Player-3f9a1c".
            return "Player-" + ShortId(uuid);
        }

        /// <summary>
        /// The best public identity record for a uuid: the cached account when known, otherwise a clearly
        /// unverified identity built from the uuid alone (short-id name, never verified, no linked identities).
        /// System reporters always resolve to the Server identity.
        /// </summary>
        public static PlayerAccountPublicInfo PublicInfoOf(string? uuid)
        {
            // Unlike DisplayNameOf, an empty uuid resolves to Server here, not to an unknown
            // label.
            if (string.IsNullOrEmpty(uuid) || uuid == "server" || SystemReporter.Is(uuid)) return PlayerAccountPublicInfo.Server;
            var account = AccountDatabase.ByUuid(uuid);
            // A non-empty Uuid marks a cached account.
            if (!string.IsNullOrEmpty(account.Uuid)) return account.PublicInfo();
            // The uuid is kept so the record still identifies the account even though everything
            // else is unknown.
            return new PlayerAccountPublicInfo("Player-" + ShortId(uuid), "", false, uuid!, "", "", new List<string>(), -1);
        }

        /// <summary>
        /// Merges arena id->name pairs into the shared arena label cache.
        /// </summary>
        public static void RememberArenaNames(Dictionary<string, string>? names)
        {
            if (names == null) return;
            foreach (var kv in names)
            {
                if (!string.IsNullOrEmpty(kv.Key) && !string.IsNullOrWhiteSpace(kv.Value))
                    _borrowedArenaNames[kv.Key] = kv.Value;
            }
        }

        /// <summary>Readable arena name for a uuid id, with a clear fallback when nothing is known.</summary>
        public static string ArenaNameOf(string? arenaId)
        {
            if (string.IsNullOrEmpty(arenaId)) return UnknownArena;
            // Linear scan of all arenas on every call. The database name is checked before any
            // borrowed name.
            var arena = System.Linq.Enumerable.FirstOrDefault(ArenaDatabase.Arenas, x => x.Id == arenaId);
            if (!string.IsNullOrEmpty(arena.Name))
                return arena.Name;
            if (_borrowedArenaNames.TryGetValue(arenaId!, out var borrowed))
                return borrowed;
            return UnknownArena;
        }

        /// <summary>Joins several arena ids into readable names for detail lines.</summary>
        public static string ArenaNamesOf(IEnumerable<string>? arenaIds)
        {
            if (arenaIds == null) return "";
            // Builds the label map once per call instead of scanning per id. Output keeps input
            // order and duplicates, and unmatched ids read UnknownArena.
            var names = ArenaLabelMap(withGame: false);
            return string.Join(", ", System.Linq.Enumerable.Select(arenaIds, id => names.TryGetValue(id, out var n) ? n : UnknownArena));
        }

        /// <summary>
        /// Id -> readable label for every known arena. withGame appends the arena's game in parentheses.
        /// </summary>
        public static Dictionary<string, string> ArenaLabelMap(bool withGame = true)
        {
            var map = new Dictionary<string, string>();
            foreach (var a in ArenaDatabase.Arenas)
            {
                // Arenas without an id or a name are left out, so the map never holds an empty
                // label. A repeated id keeps the last arena.
                if (string.IsNullOrEmpty(a.Id) || string.IsNullOrEmpty(a.Name)) continue;
                // Example: name "Dunes" with game "Blitz" gives "Dunes (Blitz)". The game is left
                // off when absent or when withGame is false.
                map[a.Id!] = withGame && !string.IsNullOrEmpty(a.Game) ? $"{a.Name} ({a.Game})" : a.Name!;
            }
            return map;
        }

        /// <summary>Human label for a replay uuid: remembered title, server, or short-id fallback.</summary>
        public static string ReplayLabelOf(string? replayId)
        {
            if (string.IsNullOrEmpty(replayId)) return "Replay";
            if (replayId == "server") return PlayerAccountPublicInfo.Server.DisplayName;
            // Titles are looked up by the raw id, suffix included.
            if (ReplayDatabase.ReplayListTitles.TryGetValue(replayId!, out var t) && !string.IsNullOrWhiteSpace(t))
                return t!;
            // Strips ".rep" before shortening so short ids stay readable. Example: "abc.rep" gives
            // "Replay abc" instead of "Replay abc.re".
            var stem = replayId!.EndsWith(".rep", System.StringComparison.OrdinalIgnoreCase) ? replayId.Substring(0, replayId.Length - 4) : replayId;
            return "Replay " + ShortId(stem);
        }

        /// <summary>
        /// Written from concurrent fetch continuations, so every write and lookup takes a lock on
        /// this dictionary.
        /// </summary>
        private static readonly Dictionary<string, string> _workshopNames = new();

        /// <summary>Caches workshop names for guids so admin surfaces never show raw workshop ids as names.</summary>
        public static async Task PrefetchWorkshopNames(IEnumerable<string>? guids)
        {
            if (guids == null) return;
            var todo = new List<string>();
            // Skips empty and already cached guids, and Distinct stops a guid repeated in the
            // input from being fetched twice in one call.
            foreach (var g in System.Linq.Enumerable.Distinct(System.Linq.Enumerable.Where(guids, g => !string.IsNullOrEmpty(g) && !_workshopNames.ContainsKey(g!))))
                todo.Add(g!);
            if (todo.Count == 0) return;
            // All lookups run at once. Each failure is swallowed, so one bad guid never stops the
            // rest and simply stays uncached.
            await Task.WhenAll(System.Linq.Enumerable.Select(todo, async guid =>
            {
                try
                {
                    var entry = await ObtenoWorkshopQueryManager.Get(guid);
                    // Empty names are not cached, so that guid keeps reading UnknownPatch and is
                    // fetched again on a later prefetch.
                    if (!string.IsNullOrEmpty(entry.Name))
                        lock (_workshopNames) _workshopNames[guid] = entry.Name!;
                }
                catch { }
            }));
        }

        /// <summary>Readable patch name for a workshop guid, with a clear fallback when unknown.</summary>
        public static string WorkshopNameOf(string? guid)
        {
            if (string.IsNullOrEmpty(guid)) return UnknownPatch;
            lock (_workshopNames)
                return _workshopNames.TryGetValue(guid, out var n) ? n : UnknownPatch;
        }
    }
}
