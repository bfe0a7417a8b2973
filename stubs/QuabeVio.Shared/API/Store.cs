// Stand-in for the game's backend server, which can't be had here: its records live in this process, as lists of the
// QuabeVio.Shared.Data models, seeded once from backend.json beside the assembly. Every *Api class works on them, and
// answers on a worker thread, as a call to the server would.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QuabeVio.Shared.Data.Accounts;

namespace QuabeVio.Shared.API;

internal static class Store
{
    private static readonly object Gate = new();
    private static readonly Dictionary<string, object> Tables = new();
    private static JObject Seed = LoadSeed();

    /// <summary>
    /// The seed, with every time in it (epoch ms, as a number or as text) moved on by the whole days since the day it was
    /// written, so the pages show what they showed that day.
    /// </summary>
    private static JObject LoadSeed()
    {
        var seed = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "backend.json")));
        var shift = (DateTime.UtcNow.Date - DateTime.Parse((string)seed["SeedWrittenOn"]!)).Days * 86400000L;
        foreach (var value in seed.Descendants().OfType<JValue>().ToList())
            if (long.TryParse(value.ToString(), out var ms) && ms >= 1_000_000_000_000 && ms < 10_000_000_000_000)
                value.Value = value.Type == JTokenType.String ? (ms + shift).ToString() : ms + shift;
        return seed;
    }

    /// <summary>Starts over from the seed file, with no build uploaded.</summary>
    internal static void Reset()
    {
        lock (Gate)
        {
            Tables.Clear();
            LocalFiles.ClearBuilds();
            Seed = LoadSeed();
        }
    }

    /// <summary>The live list behind a table; only touch it inside <see cref="Run{T}"/> or <see cref="Use{T}"/>.</summary>
    public static List<T> Table<T>(string name)
    {
        if (!Tables.TryGetValue(name, out var table))
            Tables[name] = table = Seed[name]?.ToObject<List<T>>() ?? new List<T>();
        return (List<T>)table;
    }

    /// <summary>A deep copy, so neither the caller nor the store holds the other's instance.</summary>
    public static T Copy<T>(T value) => JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(value))!;

    /// <summary>Runs the work under the lock when auth names a stored account with that password hash, else answers refused.</summary>
    public static Task<T> Run<T>(PlayerAuthenticationInfo auth, T refused, Func<PlayerAccount, T> work) => Task.Run(() =>
    {
        lock (Gate)
        {
            var caller = Table<PlayerAccount>("accounts").FirstOrDefault(a => a.Uuid == auth?.AccountUuid && a.Password == auth?.AccountPassword);
            return caller.Uuid == null ? refused : Copy(work(caller));
        }
    });

    /// <summary>Runs work that needs no signed-in caller.</summary>
    public static Task<T> Use<T>(Func<T> work) => Task.Run(() =>
    {
        lock (Gate)
            return Copy(work());
    });

    public static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    public static string NewId() => Guid.NewGuid().ToString();
}
