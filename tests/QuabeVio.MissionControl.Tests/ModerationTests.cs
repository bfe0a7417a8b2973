/*
 * Each test starts from LoadReports or LoadReplays, acts through the database, and checks the
 * answer and the cached row; some also check the row again after another reload. Report calls
 * answer true or false, a count, or a (count, code) pair, and the counts use -1 for a refusal.
 * Replay calls answer an empty string on success and a sentence giving the reason otherwise.
 */
using QuabeVio.MissionControl.Database;
using QuabeVio.Shared.Data.Replays;
using QuabeVio.Shared.Data.Reports;
using Xunit;

namespace QuabeVio.MissionControl.Tests;

/// <summary>The report and replay actions the moderation editors call, through ReportsDatabase and ReplayDatabase.</summary>
public class ModerationTests
{
    /// <summary>
    /// Reads the cached row, so it shows what the database wrote back after a call; First throws if
    /// the id is not loaded.
    /// </summary>
    private static ReportInfo Report(string id) => ReportsDatabase.Reports.First(r => r.Id == id);

    private static async Task LoadReports()
    {
        await TestSession.SignIn();
        // Accounts are loaded before the reports.
        await AccountDatabase.Reload();
        await ReportsDatabase.Reload();
    }

    private static async Task LoadReplays()
    {
        await TestSession.SignIn();
        await AccountDatabase.Reload();
        // Arenas are loaded too, because replays of arenas missing from the local list are left
        // out of ReplayDatabase.
        await ArenaDatabase.Reload();
        await ReplayDatabase.Reload();
    }

    [Fact]
    public async Task UpdatedReportIsStoredAndReplacesTheListRow()
    {
        await LoadReports();
        var report = Report("rpt-0010");
        report.Status = "open";

        // UpdateReport answers true and writes the row into the cache; the reload then shows that
        // the server stored it too.
        Assert.True(await ReportsDatabase.UpdateReport(report));
        Assert.Equal("open", Report("rpt-0010").Status);
        await ReportsDatabase.Reload();
        Assert.Equal("open", Report("rpt-0010").Status);
    }

    [Fact]
    public async Task WarnAndCloseClosesTheCaseAndARefusalsCodeReachesTheCaller()
    {
        await LoadReports();

        // Warning rpt-0001 with rpt-0007 as a member closes both, so the count is 2 and the code
        // is empty; the warning text ends up in the anchor's last action with a [warned] prefix.
        Assert.Equal((2, ""), await ReportsDatabase.WarnAndClose("rpt-0001", new() { "rpt-0007" }, "Keep the chat civil."));
        Assert.All(new[] { "rpt-0001", "rpt-0007" }, id => Assert.Equal("handled", Report(id).Status));
        Assert.StartsWith("[warned] ", Report("rpt-0001").Actions.Last().ActionComment);

        // Warning a case that is already closed answers -1 with the server's code instead of
        // throwing.
        Assert.Equal((-1, "already_closed"), await ReportsDatabase.WarnAndClose("rpt-0001", new(), "Again."));
    }

    [Fact]
    public async Task ArchivedReportStaysArchived()
    {
        await LoadReports();

        Assert.True(await ReportsDatabase.SetArchived("rpt-0002", true));
        Assert.True(Report("rpt-0002").IsArchived);
        await ReportsDatabase.Reload();
        Assert.True(Report("rpt-0002").IsArchived);
    }

    [Fact]
    public async Task ClosingACaseResolvesTheAnchorAndItsMembersStillInTheQueue()
    {
        await LoadReports();

        // Closing rpt-0003 with rpt-0008 as a member resolves both, so the answer is 2; a ruling
        // the server does not accept, shrugged in the next call, answers -1.
        Assert.Equal(2, await ReportsDatabase.CloseCase("rpt-0003", "dismissed", new() { "rpt-0008" }, "Nothing found."));
        Assert.All(new[] { "rpt-0003", "rpt-0008" }, id => Assert.True(Report(id).Resolved));
        Assert.Equal("dismissed", Report("rpt-0008").Status);
        Assert.Equal(-1, await ReportsDatabase.CloseCase("rpt-0004", "shrugged", new(), ""));

        // A ruling already made stays as it is: only the open member changes, then nothing is left to close.
        Assert.Equal(1, await ReportsDatabase.CloseCase("rpt-0003", "handled", new() { "rpt-0008", "rpt-0009" }, ""));
        Assert.Equal("dismissed", Report("rpt-0008").Status);
        // The anchor keeps its single action, so closing it a second time adds no new action to
        // it.
        Assert.Single(Report("rpt-0003").Actions);
        // With every member already decided nothing is left to close, and the answer is 0.
        Assert.Equal(0, await ReportsDatabase.CloseCase("rpt-0003", "handled", new() { "rpt-0009" }, ""));
    }

    [Fact]
    public async Task ReplayUpdateIsSavedAndAWinnerOnADodgeIsRefusedInWords()
    {
        await LoadReplays();
        // The edited detail reaches the cached row only through UpdateReplay, as the check that
        // follows it shows.
        var replay = (await ReplayDatabase.EnsureFullDetail("rep-0001"))!.Value;
        replay.Comments = new List<ReplayCommentData>();

        Assert.Equal("", await ReplayDatabase.UpdateReplay(replay));
        Assert.Empty(ReplayDatabase.Replays.First(r => r.ReplayId == "rep-0001").Comments);

        var dodge = (await ReplayDatabase.EnsureFullDetail("rep-0004"))!.Value;
        dodge.Players[0].IsWinner = true;
        // Marking a winner on a quick-match dodge is refused, with a sentence that first names the
        // game as a dodge.
        Assert.StartsWith("This game is a quick match dodge.", await ReplayDatabase.UpdateReplay(dodge));
    }

    [Fact]
    public async Task RemovedReplayLeavesTheListAndTheSearch()
    {
        await LoadReplays();

        // Success answers an empty string and drops the replay from both the list and its search
        // tags; removing it again answers a sentence around the server's not_found code.
        Assert.Equal("", await ReplayDatabase.RemoveReplay("rep-0003"));
        Assert.DoesNotContain(ReplayDatabase.Replays, r => r.ReplayId == "rep-0003");
        Assert.False(ReplayDatabase.ReplayQueryTags.ContainsKey("rep-0003"));
        Assert.Equal("The replay was not deleted (not_found).", await ReplayDatabase.RemoveReplay("rep-0003"));
    }

    [Fact]
    public async Task StruckClanWarGameNoLongerCountsUntilFinalizedAgain()
    {
        await LoadReplays();
        Assert.Equal("counts", ReplayDatabase.ClanWarState((await ReplayDatabase.EnsureFullDetail("rep-0006"))!.Value));

        // Invalidating a clan war game strikes it, so ClanWarState reads struck, and a second call
        // is refused in words.
        Assert.Equal("", await ReplayDatabase.InvalidateReplay("rep-0006"));
        var struck = ReplayDatabase.Replays.First(r => r.ReplayId == "rep-0006");
        Assert.Equal("struck", ReplayDatabase.ClanWarState(struck));
        Assert.StartsWith("This replay is not linked", await ReplayDatabase.InvalidateReplay("rep-0006"));

        // Saving the replay that AsValid returns makes the game count again.
        Assert.Equal("", await ReplayDatabase.UpdateReplay(struck.AsValid()));
        Assert.Equal("counts", ReplayDatabase.ClanWarState(ReplayDatabase.Replays.First(r => r.ReplayId == "rep-0006")));
    }

    [Fact]
    public async Task InvalidatedReplayIsMarkedInvalidAtOnce()
    {
        await LoadReplays();

        // The cached row is marked invalid at once, before any reload; the reload afterwards shows
        // that the server stored the change.
        Assert.Equal("", await ReplayDatabase.InvalidateReplay("rep-0002"));
        Assert.False(ReplayDatabase.Replays.First(r => r.ReplayId == "rep-0002").IsValid);
        await ReplayDatabase.Reload();
        Assert.False(ReplayDatabase.Replays.First(r => r.ReplayId == "rep-0002").IsValid);
    }
}
