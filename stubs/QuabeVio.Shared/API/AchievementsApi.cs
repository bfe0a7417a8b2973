// Stand-in for the backend's admin achievement endpoints: the catalogue with what a player earned, and granting or
// revoking one. Answered from the in-process store; other areas add their endpoints to this partial class.
using QuabeVio.Shared.Data.Accounts;

namespace QuabeVio.Shared.API;

public static partial class AchievementsApi
{
    /// <summary>One achievement of the catalogue, and whether the player earned it.</summary>
    public class AdminAchievementRow
    {
        public string Id { get; set; } = "";
        public string Family { get; set; } = "";
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public string IconKey { get; set; } = "";
        // 1 bronze, 2 silver, 3 gold.
        public int Tier { get; set; }
        public bool Earned { get; set; }
        public bool IsHidden { get; set; }
        // False once retired: kept by those who earned it, no longer awarded.
        public bool IsActive { get; set; } = true;
    }

    internal class EarnedAchievement
    {
        public string Uuid { get; set; } = "";
        public string AchievementId { get; set; } = "";
        public long EarnedAt { get; set; }
    }

    private static List<AdminAchievementRow> Catalogue => Store.Table<AdminAchievementRow>("achievements");
    private static List<EarnedAchievement> Earned => Store.Table<EarnedAchievement>("achievements_earned");

    private static bool Known(string uuid, string achievementId) =>
        AccountsApi.Exists(uuid) && Catalogue.Any(a => a.Id == achievementId);

    /// <summary>The whole catalogue, grouped by family in catalogue order, marked with what the player earned.</summary>
    public static Task<List<AdminAchievementRow>> GetAdminForPlayer(PlayerAuthenticationInfo auth, string uuid) =>
        Store.Run(auth, new List<AdminAchievementRow>(), caller => Catalogue.GroupBy(a => a.Family).SelectMany(g => g).Select(a =>
        {
            var row = Store.Copy(a);
            row.Earned = Earned.Any(e => e.Uuid == uuid && e.AchievementId == a.Id);
            return row;
        }).ToList());

    public static Task<bool> Grant(PlayerAuthenticationInfo auth, string uuid, string achievementId) =>
        Store.Run(auth, false, caller =>
        {
            if (!Known(uuid, achievementId)) return false;
            if (!Earned.Any(e => e.Uuid == uuid && e.AchievementId == achievementId))
                Earned.Add(new EarnedAchievement { Uuid = uuid, AchievementId = achievementId, EarnedAt = Store.Now });
            return true;
        });

    public static Task<bool> Revoke(PlayerAuthenticationInfo auth, string uuid, string achievementId) =>
        Store.Run(auth, false, caller =>
        {
            if (!Known(uuid, achievementId)) return false;
            Earned.RemoveAll(e => e.Uuid == uuid && e.AchievementId == achievementId);
            return true;
        });
}
