/*
 * Covers the smaller caches and the tournament and custom-game helpers against the test backend.
 * These are the changelog, featured streamers, issues, statistics, campaign progress and
 * leaderboards, the tournament review queue, prize pools and rosters, and SessionData.ClearAll.
 * Each test signs in through TestSession and reloads the static cache it reads, then checks both
 * what a call answers and what the cache holds afterwards. Refusals take three forms: a null
 * answer, an exception carrying the server's code, or the code returned as a string. Where the
 * cache is checked after a refusal, it is left as it was.
 */
using QuabeVio.MissionControl.Database;
using QuabeVio.MissionControl.Logic;
using QuabeVio.Shared.Data.Changelog;
using QuabeVio.Shared.Data.Streamers;
using Xunit;

namespace QuabeVio.MissionControl.Tests;

public class DataLayerTests
{
    /// <summary>
    /// UUIDs of three fixture accounts, for calls that take account ids rather than names.
    /// </summary>
    private const string Ana = "b03aa467-77de-5b62-b336-208711cde2e5";
    private const string Bjorn = "bbd34ea9-a677-5916-9593-27755db2e76a";
    private const string Chen = "da1795b9-87ee-5dc5-bd5c-cc4b3e220224";
    /// <summary>
    /// Campaign and map keys, written as the backend uses them.
    /// </summary>
    private const string Fellowship = "camp-fellowship";
    private const string Helms = "maps_5Cmap_20mp_20helms_20deep";

    [Fact]
    public async Task ChangelogLoadsNewestFirstSavesUnderANewIdAndDeletes()
    {
        await TestSession.SignIn();
        await ChangelogDatabase.Reload();
        // Entries load newest first.
        Assert.Equal(new[] { "chg-0002", "chg-0003", "chg-0001" }, ChangelogDatabase.Entries.Select(e => e.Id));

        // The new entry is dated an hour (3600000 ms) after the newest one, yet Save appends it at
        // the end of Entries instead of sorting it in; only the reload below puts it first.
        var saved = await ChangelogDatabase.Save(new ChangelogEntry { Id = "", Date = ChangelogDatabase.Entries[0].Date + 3600000, Title = "Clan wars", Notes = "" });
        Assert.NotEqual("", saved!.Value.Id);
        Assert.Equal(saved.Value.Id, ChangelogDatabase.Entries.Last().Id);

        await ChangelogDatabase.Delete("chg-0003");
        await ChangelogDatabase.Reload();
        // The deleted entry is gone from the server, as the reload shows.
        Assert.Equal(new[] { saved.Value.Id, "chg-0002", "chg-0001" }, ChangelogDatabase.Entries.Select(e => e.Id));
    }

    [Fact]
    public async Task StreamerSaveReplacesTheRowAndARefusedSaveAnswersNull()
    {
        await TestSession.SignIn();
        await FeaturedStreamersDatabase.Reload();
        Assert.Equal(new[] { "Bjorn_Iron", "DaraNight", "TheWhiteRider" }, FeaturedStreamersDatabase.Streamers.Select(s => s.DisplayName));

        var edited = FeaturedStreamersDatabase.Streamers[0];
        edited.Game = "OBTENO2";
        // Save answers the stored streamer and puts it into the same row, so the count stays at
        // three.
        Assert.Equal("OBTENO2", (await FeaturedStreamersDatabase.Save(edited))!.Value.Game);
        Assert.Equal(3, FeaturedStreamersDatabase.Streamers.Count);
        Assert.Equal("OBTENO2", FeaturedStreamersDatabase.Streamers[0].Game);

        var user = AuthManager.CurentUser;
        // With a wrong password on the signed-in user the save is refused: Save answers null and
        // adds no row.
        user.Password = "stale";
        AuthManager.CurentUser = user;
        Assert.Null(await FeaturedStreamersDatabase.Save(new FeaturedStreamer { DisplayName = "Nobody" }));
        Assert.Equal(3, FeaturedStreamersDatabase.Streamers.Count);
    }

    [Fact]
    public async Task IssuesLoadNewestFirstWithSearchTagsAndClear()
    {
        await TestSession.SignIn();
        await AccountDatabase.Reload();
        // Accounts are loaded before the issues; the tags checked below include an account's
        // display name in lower case.
        await IssueDatabase.EnsureLoaded();
        // Issues load newest first.
        Assert.Equal(new[] { "iss-0006", "iss-0005", "iss-0002", "iss-0004", "iss-0001", "iss-0003" }, IssueDatabase.Issues.Select(i => i.Id));
        Assert.Contains("bjorn_iron", IssueDatabase.IssueQueryTags["iss-0001"]);
        Assert.Contains("dodged_match_lobby", IssueDatabase.IssueQueryTags["iss-0001"]);

        // ClearIssues empties the server's list and not just the cache, as the reload afterwards
        // shows.
        await IssueDatabase.ClearIssues();
        await IssueDatabase.Reload();
        Assert.Empty(IssueDatabase.Issues);
    }

    [Fact]
    public async Task StatisticsListMainCategoriesFirstAndFetchASeriesOnDemand()
    {
        await TestSession.SignIn();
        await StatisticsDatabase.Reload();
        // Reload lists the categories without any points; a series is fetched only by
        // EnsureSeries, and only for the index it is given.
        Assert.Equal(new[] { "games_processed", "players_online", "chat_messages", "replays_uploaded" }, StatisticsDatabase.DataSet.Select(d => d.Category));
        Assert.All(StatisticsDatabase.DataSet, d => Assert.Empty(d.Points));

        await StatisticsDatabase.EnsureSeries(1);
        Assert.Equal(new long[] { 97, 231, 254 }, StatisticsDatabase.DataSet[1].Points.Select(p => p.Measurement));

        // A sign-out while a series is fetched leaves the emptied list as it is.
        var release = TestSession.HoldBackend();
        var pending = StatisticsDatabase.EnsureSeries(2);
        StatisticsDatabase.Clear();
        await release();
        // The fetch finishes after Clear but writes nothing back into the emptied DataSet.
        await pending;
        Assert.Empty(StatisticsDatabase.DataSet);
    }

    [Fact]
    public async Task CampaignProgressChangesAndARefusalReachesThePageAsAnException()
    {
        await TestSession.SignIn();
        // Part of a name is enough: "anas" finds Ana and no one else.
        Assert.Equal(new[] { Ana }, (await CustomGamesDatabase.SearchPlayers("anas")).Select(h => h.Uuid));

        // The completion time, 1500000 ms, is stored as the best time in the campaign's per-map
        // progress for that map.
        await CustomGamesDatabase.AwardCompletion(Ana, Fellowship, Helms, true, 1500000);
        var progress = (await CustomGamesDatabase.GetPlayerProgress(Ana)).Progress.Single();
        Assert.Equal(1500000, progress.PerMap[Helms].BestTimeMs);

        // An unlock index the server rejects throws InvalidOperationException, and its message is
        // the server's refusal code, which is how the refusal reaches the calling page.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => CustomGamesDatabase.SetUnlockIndex(Ana, Fellowship, 2));
        Assert.Equal("index_out_of_range", refused.Message);
        await CustomGamesDatabase.ResetProgress(Ana, Fellowship);
        // ResetProgress removes the campaign from the player's progress entirely, rather than
        // leaving an empty entry.
        Assert.Empty((await CustomGamesDatabase.GetPlayerProgress(Ana)).Progress);
    }

    [Fact]
    public async Task LeaderboardRanksByTimeAndFollowsASetTime()
    {
        await TestSession.SignIn();
        var fords = "maps_5Cmap_20mp_20fords_20of_20isen";
        var board = await CustomGamesDatabase.GetLeaderboard(Fellowship, fords);
        // Ranked by time, AnaStorm's entry starts ahead of ChenLi's.
        Assert.Equal(new[] { "AnaStorm", "ChenLi" }, board.Select(r => r.Player1Name));

        // Setting ChenLi's pair to 1200000 ms moves them to rank 1, so their new time is below
        // AnaStorm's.
        await CustomGamesDatabase.SetLeaderboardTime(Fellowship, fords, Chen, board[1].Player2Uuid, 1200000, 0);
        board = await CustomGamesDatabase.GetLeaderboard(Fellowship, fords);
        Assert.Equal((1, "ChenLi"), (board[0].Rank, board[0].Player1Name));
    }

    [Fact]
    public async Task ReviewQueueComesFirstOldestFirstThenTheDecided()
    {
        await TestSession.SignIn();
        await TournamentApprovalDatabase.Reload();
        // Tournaments still waiting for review come first, oldest first, then the decided ones;
        // this is not id order.
        Assert.Equal(new[] { "tour-0001", "tour-0003", "tour-0002", "tour-0004", "tour-0005" }, TournamentApprovalDatabase.Queue.Select(t => t.Id));
    }

    [Fact]
    public async Task ReviewDecisionsUpdateTheQueueOnlyWhenTheServerConfirms()
    {
        await TestSession.SignIn();
        await TournamentApprovalDatabase.Reload();

        // On success RequestInfo answers the updated tournament, sets the status of the cached
        // queue row and adds the question to the cached review thread.
        var asked = await TournamentApprovalDatabase.RequestInfo("tour-0001", "Which maps?");
        Assert.Equal("info_requested", asked!.Status);
        Assert.Equal("info_requested", TournamentApprovalDatabase.Queue[0].Status);
        Assert.Equal("Which maps?", TournamentApprovalDatabase.ReviewThreads["tour-0001"].Single().Body);

        // tour-0005 is already approved, so the denial is refused: Deny answers null and the
        // cached row keeps its status.
        Assert.Null(await TournamentApprovalDatabase.Deny("tour-0005", "Too late"));
        Assert.Equal("approved", TournamentApprovalDatabase.Queue[4].Status);
    }

    [Fact]
    public async Task PrizeTopUpAddsToThePotAndAnUnknownPoolIsEmpty()
    {
        await TestSession.SignIn();
        // The 1250-cent top-up brings the pot to 8250, so it held 7000 before; the top-up is
        // listed as a virtual contribution with that net amount.
        Assert.True(await TournamentApprovalDatabase.TopUpPrize("tour-0005", 1250));
        var pool = await TournamentApprovalDatabase.GetPrizePool("tour-0005");
        Assert.Equal(8250, pool!.TotalCents);
        Assert.Contains(pool.Contributions, c => c.IsVirtual && c.NetCents == 1250);
        // An unknown tournament answers a pool with no contributions, not null.
        Assert.Empty((await TournamentApprovalDatabase.GetPrizePool("tour-9999"))!.Contributions);
    }

    [Fact]
    public async Task RosterChangesAnswerJsonOrTheRefusalCode()
    {
        await TestSession.SignIn();
        // On success SubFromReserve answers the server's JSON; afterwards the participants show
        // Chen in Bjorn's place.
        Assert.StartsWith("{", await TournamentApprovalDatabase.SubFromReserve("tour-0005", "team-bjorn", Bjorn, Chen, ""));
        var parts = await TournamentApprovalDatabase.GetParticipants("tour-0005");
        Assert.Equal(new[] { Ana, Chen }, parts.Select(p => p.AccountUuid));

        // A refusal answers the bare code, here because the player is already entered.
        Assert.Equal("already_entered", await TournamentApprovalDatabase.AddReserve("tour-0005", Ana));
    }

    [Fact]
    public async Task ClearAllLeavesEveryCacheEmpty()
    {
        // Every cache is filled first, including one review thread, so that ClearAll has something
        // to empty in each of them.
        await TestSession.SignIn();
        await AccountDatabase.Reload();
        await ApplicationDatabase.Reload();
        await ArenaDatabase.Reload();
        await ChangelogDatabase.Reload();
        await FeaturedStreamersDatabase.Reload();
        await IssueDatabase.Reload();
        await ReplayDatabase.Reload();
        await ReportsDatabase.Reload();
        await StatisticsDatabase.Reload();
        await TournamentApprovalDatabase.Reload();
        await TournamentApprovalDatabase.LoadReviewThread("tour-0002");

        SessionData.ClearAll();

        Assert.Empty(AccountDatabase.Accounts);
        Assert.Empty(AccountDatabase.AccountQueryTags);
        Assert.Empty(ApplicationDatabase.Applications);
        Assert.Empty(ArenaDatabase.Arenas);
        Assert.Empty(ChangelogDatabase.Entries);
        Assert.Empty(FeaturedStreamersDatabase.Streamers);
        Assert.Empty(IssueDatabase.Issues);
        Assert.Empty(IssueDatabase.IssueQueryTags);
        Assert.Empty(ReplayDatabase.Replays);
        Assert.Empty(ReportsDatabase.Reports);
        Assert.Empty(StatisticsDatabase.DataSet);
        Assert.Empty(TournamentApprovalDatabase.Queue);
        Assert.Empty(TournamentApprovalDatabase.ReviewThreads);
    }
}
