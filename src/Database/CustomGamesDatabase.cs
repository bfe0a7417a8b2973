/*
 * Forwards each campaign administration call to CampaignsApi with the current user's credentials
 * attached. Nothing is cached, so every call reaches the server and returns the API's task
 * directly.
 */
using QuabeVio.MissionControl.Logic;
using QuabeVio.Shared.API;
using QuabeVio.Shared.Data.Accounts;
using QuabeVio.Shared.Data.Campaigns;
using System.Collections.Generic;

namespace QuabeVio.MissionControl.Database
{
    // Campaign administration: campaigns, player progress and leaderboards.
    public static class CustomGamesDatabase
    {
        /// <summary>
        /// Re-evaluated on each access, so every call uses whoever is the current user at that
        /// moment.
        /// </summary>
        private static PlayerAuthenticationInfo Auth => AuthManager.CurentUser.AuthInfo();

        public static Task<Dictionary<string, CampaignInfo>> GetCampaigns() => CampaignsApi.GetCampaigns(Auth);

        public static Task SetEnabled(string campaignId, bool enabled) => CampaignsApi.SetEnabled(Auth, campaignId, enabled);

        public static Task<List<CampaignAdminPlayerHit>> SearchPlayers(string query) => CampaignsApi.SearchPlayers(Auth, query);

        public static Task<CampaignAdminPlayerProgress> GetPlayerProgress(string uuid) => CampaignsApi.GetPlayerProgress(Auth, uuid);

        /// <summary>
        /// The completion time defaults to 0 when the caller gives none, for example when only the
        /// completed flag is being set.
        /// </summary>
        public static Task AwardCompletion(string uuid, string campaignId, string mapId, bool completed, long timeMs = 0)
            => CampaignsApi.AwardCompletion(Auth, uuid, campaignId, mapId, completed, timeMs);

        public static Task SetUnlockIndex(string uuid, string campaignId, int index) => CampaignsApi.SetUnlockIndex(Auth, uuid, campaignId, index);

        public static Task ResetProgress(string uuid, string campaignId) => CampaignsApi.ResetProgress(Auth, uuid, campaignId);

        public static Task<List<CampaignLeaderboardEntry>> GetLeaderboard(string campaignId, string mapId)
            => CampaignsApi.GetLeaderboard(Auth, campaignId, mapId);

        /// <summary>
        /// A leaderboard row is addressed by campaign, map and a pair of player uuids;
        /// DeleteLeaderboardEntry uses the same four keys. The time and the moment it was achieved
        /// are both given as long millisecond values.
        /// </summary>
        public static Task SetLeaderboardTime(string campaignId, string mapId, string p1Uuid, string p2Uuid, long timeMs, long achievedAtMs)
            => CampaignsApi.SetLeaderboardTime(Auth, campaignId, mapId, p1Uuid, p2Uuid, timeMs, achievedAtMs);

        public static Task DeleteLeaderboardEntry(string campaignId, string mapId, string p1Uuid, string p2Uuid)
            => CampaignsApi.DeleteLeaderboardEntry(Auth, campaignId, mapId, p1Uuid, p2Uuid);
    }
}
