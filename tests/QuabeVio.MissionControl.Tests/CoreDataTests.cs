/*
 * Exercises the account, replay, report, application and update caches, and the Trello helper,
 * against the test backend. Each test signs in first and reloads the static databases it reads,
 * and the replay and report tests load accounts before their own lists. Two tests hold a backend
 * answer with TestSession.HoldBackend while the cache is cleared, to see what a late answer does
 * to an emptied list. The update test undoes its upload in a finally block.
 */
using QuabeVio.MissionControl.Database;
using QuabeVio.MissionControl.Logic;
using QuabeVio.Shared.API;
using QuabeVio.Shared.Data.Accounts;
using Xunit;

namespace QuabeVio.MissionControl.Tests;

public class CoreDataTests
{
    /// <summary>
    /// First throws when no loaded account has that display name, so AccountDatabase must be
    /// reloaded before this helper is used.
    /// </summary>
    private static string Uuid(string name) => AccountDatabase.Accounts.First(a => a.DisplayName == name).Uuid;

    [Fact]
    public async Task SignInLoadsAccountsInOrderWithSearchTagsAndAlts()
    {
        // SignIn answers an empty string when the sign-in succeeds.
        Assert.Equal("", await TestSession.SignIn());
        await AccountDatabase.Reload();

        // Accounts with login records first, then by display name.
        Assert.Equal(new[] { "AnaStorm", "Bjorn_Iron", "ChenLi", "DaraNight", "Moderator", "EmilTO" }, AccountDatabase.Accounts.Select(a => a.DisplayName));
        var bjorn = Uuid("Bjorn_Iron");
        // Index 1 matches Bjorn_Iron's place in the ordered list checked above.
        Assert.Equal(1, AccountDatabase.IndexOfUuid(bjorn));
        Assert.Contains("bjornthebold", AccountDatabase.AccountQueryTags[bjorn]);
        // The alt list holds account UUIDs, not display names.
        Assert.Equal(new[] { Uuid("DaraNight") }, AccountDatabase.AccountAltAccounts[bjorn]);
        // A device last shared longer ago than the link window is an older link, not an alt.
        Assert.Empty(AccountDatabase.AccountAltAccounts[Uuid("AnaStorm")]);
    }

    [Fact]
    public async Task APlayerSuspendedFromThisProgramListsAsSuspended()
    {
        await TestSession.SignIn();
        await AccountDatabase.Reload();
        var chen = Uuid("ChenLi");
        // -1 is what an account with no suspension shows here.
        Assert.Equal(-1, AccountDatabase.ByUuid(chen).SuspendedUntil);

        // What SuspendPlayerPopup sends for a 24-hour app-wide ban on the account alone.
        await ManagementApi.IssueModerationAction(AuthManager.CurentUser.AuthInfo(), chen, new() { "account" }, "app", new(), "cheating", "Cheating.", "",
            "ban", 24, new() { chen }, null, null, null);
        await AccountDatabase.Reload();
        // After the reload, SuspendedUntil is a Unix time in milliseconds that lies after the
        // current time.
        Assert.True(AccountDatabase.ByUuid(chen).SuspendedUntil > DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    }

    [Fact]
    public async Task FullDetailReplacesTheListEntryOnce()
    {
        await TestSession.SignIn();
        await AccountDatabase.Reload();
        var ana = Uuid("AnaStorm");
        // The list entry starts without login records; only the full detail carries them.
        Assert.Empty(AccountDatabase.ByUuid(ana).LoginRecords);

        var full = await AccountDatabase.EnsureFullDetail(ana);
        Assert.Equal(2, full.LoginRecords.Count);
        // The fetched detail replaces the list entry in place: that entry now holds the two
        // records, and the count stays at six with no duplicate added.
        Assert.Equal(2, AccountDatabase.ByUuid(ana).LoginRecords.Count);
        Assert.Equal(6, AccountDatabase.Accounts.Count);

        // A hydrated account is served from the list, not fetched again.
        var changed = full;
        changed.DisplayName = "AnaRenamed";
        // The rename goes to the server only, so getting the old name back below shows that the
        // cached entry was served.
        await AccountsApi.UpdateAccountDetailed(AuthManager.CurentUser.AuthInfo(), changed);
        Assert.Equal("AnaStorm", (await AccountDatabase.EnsureFullDetail(ana)).DisplayName);

        // A sign-out while a detail fetch waits for its answer leaves the emptied list as it is.
        var chen = Uuid("ChenLi");
        // HoldBackend keeps backend answers back until the returned release is awaited, so the
        // fetch is still waiting when Clear runs.
        var release = TestSession.HoldBackend();
        var pending = AccountDatabase.EnsureFullDetail(chen);
        AccountDatabase.Clear();
        await release();
        // The pending call still answers the account, but it does not put it back into the cleared
        // list.
        Assert.Equal(chen, (await pending).Uuid);
        Assert.Empty(AccountDatabase.Accounts);
    }

    [Fact]
    public async Task ReplaysOfArenasNotLoadedAreLeftOut()
    {
        await TestSession.SignIn();
        await AccountDatabase.Reload();
        await ArenaDatabase.Reload();
        // The freeplay arena is removed only from the local list, which is enough for
        // ReplayDatabase to treat its replays as belonging to an arena that is not loaded.
        ArenaDatabase.Arenas.RemoveAll(a => a.Id == "arena-freeplay-o2");
        await ReplayDatabase.Reload();

        Assert.Equal(new[] { "rep-0004", "rep-0006", "rep-0002", "rep-0001" }, ReplayDatabase.Replays.Select(r => r.ReplayId));
        // The list title for rep-0001 names its two players with vs between them.
        Assert.Equal("AnaStorm vs Bjorn_Iron", ReplayDatabase.ReplayListTitles["rep-0001"]);
    }

    [Fact]
    public async Task ReportSearchTagsKeepTypeAndCommentApart()
    {
        await TestSession.SignIn();
        await AccountDatabase.Reload();
        await ReportsDatabase.Reload();

        // The tags hold the player names, the report type and the comment as separate lower-case
        // entries; a single tag that ran the type and the comment together would fail the last
        // check.
        var tags = ReportsDatabase.ReportQueryTags["rpt-0001"];
        Assert.Contains("anastorm", tags);
        Assert.Contains("bjorn_iron", tags);
        Assert.Contains("player_report", tags);
        Assert.Contains("he insulted my team the whole game.", tags);
    }

    [Fact]
    public async Task UpdateCheckAnswersWhetherThePublishedBuildDiffers()
    {
        await TestSession.SignIn();
        await ApplicationDatabase.Reload();
        // Nothing uploaded: the published build is the installed one.
        Assert.False(await UpdateManager.CheckForUpdates());

        var app = ApplicationDatabase.Applications.First(a => a.Id == "mission-control");
        try
        {
            // Uploads this test assembly as a new build of the main branch, so the published build
            // no longer matches the installed one.
            await ApplicationDatabase.UploadApplicationVersion(app, app.Branches["main"], typeof(TestSession).Assembly.Location, _ => { });
            Assert.True(await UpdateManager.CheckForUpdates());
        }
        finally
        {
            // Store.Reset sits in finally, so it runs even when the assertion above fails.
            Store.Reset();
        }
    }

    [Fact]
    public async Task TrelloCardAnswersItsShortUrl()
    {
        await TestSession.SignIn();
        var url = await TrelloApi.CreateCard(AuthManager.CurentUser.AuthInfo(), "Feedback", "Add a dark mode");
        Assert.StartsWith("https://", url);
        // Auth info that carries only the account UUID, without the rest of the signed-in user's
        // details, makes CreateCard answer null instead of a URL.
        Assert.Null(await TrelloApi.CreateCard(new PlayerAuthenticationInfo { AccountUuid = AuthManager.CurentUser.Uuid }, "Feedback", "x"));
    }
}
