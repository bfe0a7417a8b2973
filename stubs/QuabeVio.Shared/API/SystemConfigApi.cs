// Stand-in for the backend's system configuration endpoints: key/value settings such as the status banner and the game
// server's switches, answered from the in-process store.
using QuabeVio.Shared.Data.Accounts;

namespace QuabeVio.Shared.API;

public static class SystemConfigApi
{
    /// <summary>A setting, with who set it and when.</summary>
    internal class ConfigEntry
    {
        public string Key { get; set; } = "";
        public string Value { get; set; } = "";
        public string SetBy { get; set; } = "";
        public long SetAtMs { get; set; }
    }

    private static List<ConfigEntry> Entries => Store.Table<ConfigEntry>("system_config");

    internal static string Value(string key, string fallback = "") => Entries.FirstOrDefault(e => e.Key == key)?.Value ?? fallback;

    internal static bool Flag(string key, bool fallback) => Value(key, fallback ? "true" : "false") == "true";

    internal static void Put(string key, string value, string by)
    {
        Entries.RemoveAll(e => e.Key == key);
        Entries.Add(new ConfigEntry { Key = key, Value = value, SetBy = by, SetAtMs = Store.Now });
    }

    public static Task<Dictionary<string, string>> GetAll(PlayerAuthenticationInfo auth) =>
        Store.Run(auth, new Dictionary<string, string>(), caller => Entries.ToDictionary(e => e.Key, e => e.Value));

    /// <summary>"ok" once stored; "banner_held" while another admin's banner is up and has not expired.</summary>
    public static Task<string> Set(PlayerAuthenticationInfo auth, string key, string value) =>
        Store.Run(auth, "unauthorized", caller =>
        {
            if (string.IsNullOrEmpty(key)) return "bad_key";
            if (key == "status_banner" && !string.IsNullOrEmpty(value) && BannerHeldAgainst(caller.Uuid)) return "banner_held";
            Put(key, value ?? "", caller.Uuid);
            return "ok";
        });

    // A banner with no "until" stays up until it is cleared.
    private static bool BannerHeldAgainst(string uuid)
    {
        var banner = Entries.FirstOrDefault(e => e.Key == "status_banner");
        if (banner == null || banner.Value == "" || banner.SetBy == uuid) return false;
        return !long.TryParse(Value("status_banner_until"), out var until) || until > Store.Now;
    }
}
