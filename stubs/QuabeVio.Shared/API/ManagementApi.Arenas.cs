// Stand-in for the backend's arena operations (restarting an arena, dumping its matchmaking queue), answered from the
// in-process store.
using QuabeVio.Shared.Data.Accounts;
using QuabeVio.Shared.Data.Arenas;

namespace QuabeVio.Shared.API;

public static partial class ManagementApi
{
    /// <summary>A player waiting in an arena's matchmaking queue.</summary>
    internal class QueuedPlayer
    {
        public string ArenaId { get; set; } = "";
        public string Gamemode { get; set; } = "";
        public string Uuid { get; set; } = "";
        public int Rating { get; set; }
        public long JoinedAtMs { get; set; }
    }

    internal class ArenaRestart
    {
        public string ArenaId { get; set; } = "";
        public string By { get; set; } = "";
        public long AtMs { get; set; }
    }

    private static List<QueuedPlayer> Queue => Store.Table<QueuedPlayer>("arena_queue");
    private static List<ArenaRestart> Restarts => Store.Table<ArenaRestart>("arena_restarts");

    private static string Time(long ms) => DateTimeOffset.FromUnixTimeMilliseconds(ms).UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss") + " UTC";

    /// <summary>Restarts the arena: every session in it ends, so its queue empties.</summary>
    public static Task RestartArena(PlayerAuthenticationInfo auth, string arenaId) =>
        Store.Run(auth, false, caller =>
        {
            if (!ArenasApi.MayEdit(caller, arenaId) || !ArenasApi.Exists(arenaId)) return false;
            Restart(arenaId, caller.Uuid);
            return true;
        });

    internal static void Restart(string arenaId, string by)
    {
        Queue.RemoveAll(q => q.ArenaId == arenaId);
        Restarts.Add(new ArenaRestart { ArenaId = arenaId, By = by, AtMs = Store.Now });
    }

    /// <summary>The arena's queue as plain text, one waiting player a line; an explanation when refused.</summary>
    public static Task<string> InspectQueue(PlayerAuthenticationInfo auth, string arenaId) =>
        Store.Run(auth, "Not signed in: the queue can't be read.", caller =>
        {
            if (!ArenasApi.MayEdit(caller, arenaId)) return "You may not inspect the queue of this arena.";
            var arena = Store.Table<ArenaInfo>("arenas").FirstOrDefault(a => a.Id == arenaId);
            if (arena.Id == null) return "No arena " + arenaId + ".";
            var names = Store.Table<PlayerAccount>("accounts").ToDictionary(a => a.Uuid, a => a.DisplayName);
            var waiting = Queue.Where(q => q.ArenaId == arenaId).OrderBy(q => q.Gamemode).ThenBy(q => q.JoinedAtMs).ToList();
            var lines = new List<string> { $"Queue of {arena.Name} ({arena.Id}) at {Time(Store.Now)}", $"{waiting.Count} waiting", "" };
            lines.AddRange(waiting.Select(q => $"{q.Gamemode,-12} {names.GetValueOrDefault(q.Uuid, q.Uuid),-20} rating {q.Rating,5}  since {Time(q.JoinedAtMs)}"));
            var last = Restarts.LastOrDefault(r => r.ArenaId == arenaId);
            if (last != null)
                lines.Add($"{Environment.NewLine}Last restarted {Time(last.AtMs)} by {names.GetValueOrDefault(last.By, last.By)}");
            return string.Join(Environment.NewLine, lines);
        });
}
