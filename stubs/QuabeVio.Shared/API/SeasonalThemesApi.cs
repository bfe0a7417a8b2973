// Stand-in for the backend's seasonal theme endpoints, answered from the in-process store. The schedule is one record;
// a preview is kept as the theme shown to the caller's own Arena for ten minutes.
using QuabeVio.Shared.Data.Accounts;
using QuabeVio.Shared.Data.Seasons;

namespace QuabeVio.Shared.API;

/// <summary>A theme previewed on one account's Arena until UntilMs.</summary>
internal class ThemePreview
{
    public string AccountUuid { get; set; } = "";
    public string ThemeId { get; set; } = "";
    public string Action { get; set; } = "";
    public long UntilMs { get; set; }
}

public static class SeasonalThemesApi
{
    private static List<SeasonalThemeSchedule> Schedule => Store.Table<SeasonalThemeSchedule>("seasonal_themes");
    private static List<ThemePreview> Previews => Store.Table<ThemePreview>("theme_previews");

    private const long PreviewMs = 10 * 60 * 1000;

    // General admins and event organisers.
    private static bool MayManage(PlayerAccount caller) => caller.GetAdminRank() >= AdminRank.EventAdmin;

    /// <summary>The stored schedule, one entry per known theme; throws when refused.</summary>
    public static async Task<SeasonalThemeSchedule> GetSchedule(PlayerAuthenticationInfo auth) =>
        await Store.Run<SeasonalThemeSchedule?>(auth, null, caller => MayManage(caller) ? SeasonalThemeCatalog.Normalize(Schedule.FirstOrDefault()) : null)
        ?? throw new UnauthorizedAccessException("unauthorized");

    /// <summary>"ok", or unauthorized, unknown_theme, bad_date or too_long.</summary>
    public static Task<string> Save(PlayerAuthenticationInfo auth, SeasonalThemeSchedule schedule) =>
        Store.Run(auth, "unauthorized", caller =>
        {
            if (!MayManage(caller)) return "unauthorized";
            var known = SeasonalThemeCatalog.Known.ToList();
            if (schedule.Override is not ("" or "none") && !known.Contains(schedule.Override)) return "unknown_theme";
            var error = schedule.Entries.Select(SeasonalThemeCatalog.Validate).FirstOrDefault(e => e != "") ?? "";
            if (error != "") return error;
            Schedule.Clear();
            Schedule.Add(SeasonalThemeCatalog.Normalize(Store.Copy(schedule)));
            return "ok";
        });

    /// <summary>start, moment, midnight (New Year looks only) or end on the caller's own Arena; "ok:&lt;until ms&gt;" when done.</summary>
    public static Task<string> Preview(PlayerAuthenticationInfo auth, string themeId, string action) =>
        Store.Run(auth, "unauthorized", caller =>
        {
            if (!MayManage(caller)) return "unauthorized";
            if (!SeasonalThemeCatalog.Known.Contains(themeId)) return "unknown_theme";
            if (action is not ("start" or "moment" or "midnight" or "end") || (action == "midnight" && SeasonalThemeCatalog.Look(themeId) != "newyear"))
                return "bad_action";
            Previews.RemoveAll(p => p.AccountUuid == caller.Uuid);
            if (action == "end") return "ok:0";
            var preview = new ThemePreview { AccountUuid = caller.Uuid, ThemeId = themeId, Action = action, UntilMs = Store.Now + PreviewMs };
            Previews.Add(preview);
            return "ok:" + preview.UntilMs;
        });
}
