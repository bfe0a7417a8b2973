// Stand-in for the backend's arena endpoints, answered from the in-process store.
using Newtonsoft.Json.Linq;
using QuabeVio.Shared.Data.Accounts;
using QuabeVio.Shared.Data.Arenas;
using QuabeVio.Shared.Data.Games;

namespace QuabeVio.Shared.API;

public static partial class ArenasApi
{
    private static List<ArenaInfo> Arenas => Store.Table<ArenaInfo>("arenas");
    private static List<ArenaCategory> Categories => Store.Table<ArenaCategory>("arena_categories");

    /// <summary>Every arena, in the order last saved.</summary>
    public static Task<Dictionary<string, ArenaInfo>> GetArenas(PlayerAuthenticationInfo auth) =>
        Store.Run(auth, new Dictionary<string, ArenaInfo>(), caller => Arenas.ToDictionary(a => a.Id));

    public static Task<Dictionary<string, ArenaCategory>> GetArenaCategories(PlayerAuthenticationInfo auth) =>
        Store.Run(auth, new Dictionary<string, ArenaCategory>(), caller => Categories.ToDictionary(c => c.Id));

    // Players are in a game set up from these, so saving a change to one restarts the arena.
    private static readonly string[] RestartFields = { "Class", "Game", "PatchId", "MandatoryPatchAddons", "OptionalPatchAddons", "Config" };

    /// <summary>Whether one of those changed; null counts as "", and an empty config as {}.</summary>
    private static bool NeedsRestart(ArenaInfo before, ArenaInfo after)
    {
        static JToken? Text(JToken? token) => token?.Type == JTokenType.Null ? "" : token;
        static JToken Config(string? json)
        {
            try { return JToken.Parse(string.IsNullOrEmpty(json) ? "{}" : json); }
            catch (Newtonsoft.Json.JsonReaderException) { return new JValue(json); }
        }
        JObject a = JObject.FromObject(before), b = JObject.FromObject(after);
        (a["Config"], b["Config"]) = (Config(before.Config), Config(after.Config));
        return RestartFields.Any(f => !JToken.DeepEquals(Text(a[f]), Text(b[f])));
    }

    /// <summary>Replaces every arena in list order, restarting those whose game setup changed; throws when refused.</summary>
    public static async Task UpdateArenas(PlayerAuthenticationInfo auth, List<ArenaInfo> arenas)
    {
        var copy = Store.Copy(arenas);
        if (!await Store.Run(auth, false, caller =>
            {
                if (caller.ArenaSettingsEditableScope().Count == 0) return false;
                foreach (var arena in copy.Where(a => Arenas.Any(b => b.Id == a.Id && NeedsRestart(b, a))))
                    ManagementApi.Restart(arena.Id, caller.Uuid);
                Arenas.Clear();
                Arenas.AddRange(copy);
                return true;
            }))
            throw new UnauthorizedAccessException("unauthorized");
    }

    /// <summary>Replaces every category; only an account that may edit every arena may; throws when refused.</summary>
    public static async Task UpdateArenaCategories(PlayerAuthenticationInfo auth, List<ArenaCategory> categories)
    {
        var copy = Store.Copy(categories);
        if (!await Store.Run(auth, false, caller =>
            {
                if (!caller.ArenaEditPermissions.Contains("*")) return false;
                Categories.Clear();
                Categories.AddRange(copy);
                return true;
            }))
            throw new UnauthorizedAccessException("unauthorized");
    }
}
