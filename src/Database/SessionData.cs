/*
 * Calls Clear on the ten listed databases one after another; for the replay and report stores,
 * that empties their lists, tags and cached lookups.
 */
namespace QuabeVio.MissionControl.Database;

public static class SessionData
{
    public static void ClearAll()
    {
        AccountDatabase.Clear();
        ApplicationDatabase.Clear();
        ArenaDatabase.Clear();
        ChangelogDatabase.Clear();
        FeaturedStreamersDatabase.Clear();
        IssueDatabase.Clear();
        ReplayDatabase.Clear();
        ReportsDatabase.Clear();
        StatisticsDatabase.Clear();
        TournamentApprovalDatabase.Clear();
    }
}
