// Stand-in for the backend's campaign endpoints, answered from the in-process store. Refusals are thrown, as the callers catch them.
using QuabeVio.Shared.Data.Accounts;
using QuabeVio.Shared.Data.Campaigns;

namespace QuabeVio.Shared.API;

public static partial class CampaignsApi
{
    /// <summary>A player's progress on one campaign, as the store keeps it.</summary>
    internal class StoredProgress : CampaignProgress
    {
        public string Uuid { get; set; } = "";
    }

    /// <summary>A two-player best time on one campaign map.</summary>
    internal class StoredTime
    {
        public string CampaignId { get; set; } = "";
        public string MapId { get; set; } = "";
        public string Player1Uuid { get; set; } = "";
        public string Player2Uuid { get; set; } = "";
        public long BestTimeMs { get; set; }
        public long AchievedAtMs { get; set; }
    }

    internal static List<CampaignInfo> Campaigns => Store.Table<CampaignInfo>("campaigns");
    private static List<StoredProgress> Progress => Store.Table<StoredProgress>("campaign_progress");
    private static List<StoredTime> Times => Store.Table<StoredTime>("campaign_leaderboard");

    private static async Task<T> Read<T>(PlayerAuthenticationInfo auth, Func<T> work) where T : class =>
        await Store.Run<T?>(auth, null, caller => work()) ?? throw new UnauthorizedAccessException("unauthorized");

    /// <summary>Runs a change that answers "" or an error code, and throws the code.</summary>
    private static async Task Change(PlayerAuthenticationInfo auth, Func<string> work)
    {
        var error = await Store.Run(auth, "unauthorized", caller => work());
        if (error != "") throw new InvalidOperationException(error);
    }

    private static CampaignInfo? Find(string campaignId) => Campaigns.FirstOrDefault(c => c.Id == campaignId);

    private static StoredProgress ProgressOf(string uuid, string campaignId)
    {
        var row = Progress.FirstOrDefault(p => p.Uuid == uuid && p.CampaignId == campaignId);
        if (row == null) Progress.Add(row = new StoredProgress { Uuid = uuid, CampaignId = campaignId });
        return row;
    }

    public static Task<Dictionary<string, CampaignInfo>> GetCampaigns(PlayerAuthenticationInfo auth) =>
        Read(auth, () => Campaigns.ToDictionary(c => c.Id));

    public static Task SetEnabled(PlayerAuthenticationInfo auth, string campaignId, bool enabled) =>
        Change(auth, () =>
        {
            var campaign = Find(campaignId);
            if (campaign == null) return "campaign_not_found";
            campaign.Enabled = enabled;
            return "";
        });

    /// <summary>Accounts whose display name contains the query, ignoring case.</summary>
    public static Task<List<CampaignAdminPlayerHit>> SearchPlayers(PlayerAuthenticationInfo auth, string query) =>
        Read(auth, () => Store.Table<PlayerAccount>("accounts")
            .Where(a => (a.DisplayName ?? "").Contains(query, StringComparison.OrdinalIgnoreCase))
            .OrderBy(a => a.DisplayName)
            .Select(a => new CampaignAdminPlayerHit { Uuid = a.Uuid, DisplayName = a.DisplayName })
            .ToList());

    /// <summary>The player's progress on every campaign they started; DisplayName is "" for an unknown uuid.</summary>
    public static Task<CampaignAdminPlayerProgress> GetPlayerProgress(PlayerAuthenticationInfo auth, string uuid) =>
        Read(auth, () => new CampaignAdminPlayerProgress
        {
            DisplayName = AccountsApi.DisplayNameOf(uuid),
            Progress = Progress.Where(p => p.Uuid == uuid).Cast<CampaignProgress>().ToList(),
        });

    /// <summary>Marks the map completed (keeping the best time unless timeMs is above 0), or clears it.</summary>
    public static Task AwardCompletion(PlayerAuthenticationInfo auth, string uuid, string campaignId, string mapId, bool completed, long timeMs) =>
        Change(auth, () =>
        {
            var campaign = Find(campaignId);
            if (campaign == null) return "campaign_not_found";
            if (!campaign.Maps.Any(m => m.MapId == mapId)) return "map_not_found";
            var perMap = ProgressOf(uuid, campaignId).PerMap;
            if (!completed)
                perMap.Remove(mapId);
            else
            {
                var result = perMap.GetValueOrDefault(mapId) ?? new CampaignMapResult();
                result.Completed = true;
                if (timeMs > 0) result.BestTimeMs = timeMs;
                perMap[mapId] = result;
            }
            return "";
        });

    /// <summary>Sets the furthest map the player may start (0 is the first).</summary>
    public static Task SetUnlockIndex(PlayerAuthenticationInfo auth, string uuid, string campaignId, int index) =>
        Change(auth, () =>
        {
            var campaign = Find(campaignId);
            if (campaign == null) return "campaign_not_found";
            if (index < 0 || index >= campaign.Maps.Count) return "index_out_of_range";
            ProgressOf(uuid, campaignId).UnlockedMapIndex = index;
            return "";
        });

    public static Task ResetProgress(PlayerAuthenticationInfo auth, string uuid, string campaignId) =>
        Change(auth, () =>
        {
            if (Find(campaignId) == null) return "campaign_not_found";
            Progress.RemoveAll(p => p.Uuid == uuid && p.CampaignId == campaignId);
            return "";
        });

    /// <summary>The map's two-player times, fastest first.</summary>
    public static Task<List<CampaignLeaderboardEntry>> GetLeaderboard(PlayerAuthenticationInfo auth, string campaignId, string mapId) =>
        Read(auth, () => Times.Where(t => t.CampaignId == campaignId && t.MapId == mapId)
            .OrderBy(t => t.BestTimeMs)
            .Select((t, i) => new CampaignLeaderboardEntry
            {
                Rank = i + 1,
                Player1Uuid = t.Player1Uuid,
                Player2Uuid = t.Player2Uuid,
                Player1Name = AccountsApi.DisplayNameOf(t.Player1Uuid),
                Player2Name = AccountsApi.DisplayNameOf(t.Player2Uuid),
                BestTimeMs = t.BestTimeMs,
            })
            .ToList());

    private static Predicate<StoredTime> Entry(string campaignId, string mapId, string p1Uuid, string p2Uuid) =>
        t => t.CampaignId == campaignId && t.MapId == mapId && t.Player1Uuid == p1Uuid && t.Player2Uuid == p2Uuid;

    /// <summary>Overwrites the pair's time; achievedAtMs 0 keeps the date it was set.</summary>
    public static Task SetLeaderboardTime(PlayerAuthenticationInfo auth, string campaignId, string mapId, string p1Uuid, string p2Uuid, long timeMs, long achievedAtMs) =>
        Change(auth, () =>
        {
            if (timeMs <= 0) return "invalid_time";
            var entry = Times.Find(Entry(campaignId, mapId, p1Uuid, p2Uuid));
            if (entry == null) return "entry_not_found";
            entry.BestTimeMs = timeMs;
            if (achievedAtMs > 0) entry.AchievedAtMs = achievedAtMs;
            return "";
        });

    public static Task DeleteLeaderboardEntry(PlayerAuthenticationInfo auth, string campaignId, string mapId, string p1Uuid, string p2Uuid) =>
        Change(auth, () => Times.RemoveAll(Entry(campaignId, mapId, p1Uuid, p2Uuid)) > 0 ? "" : "entry_not_found");
}
