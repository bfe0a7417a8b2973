/*
 * Round-trips application edits through ApplicationDatabase. After signing in and reloading, the
 * test replaces one row of the static Applications list and appends a new app. It then saves the
 * whole list, reloads, and checks what the server kept.
 */
using QuabeVio.MissionControl.Database;
using QuabeVio.Shared.Data.Applications;
using Xunit;

namespace QuabeVio.MissionControl.Tests;

public class CommunityTests
{
    [Fact]
    public async Task AppEditsSaveAsOneListAndComeBackOnReload()
    {
        await TestSession.SignIn();
        await ApplicationDatabase.Reload();

        // As AppsPage does: the open editor's value replaces its row, a new app is added locally, then the whole list is saved.
        var arena = ApplicationDatabase.Applications.First(a => a.Id == "online-arena");
        // The replacement keeps the main branch and adds a beta branch; its last argument, an
        // empty collection, comes back as empty AccessTokens.
        ApplicationDatabase.Applications[ApplicationDatabase.Applications.IndexOf(arena)] = new ApplicationInfo(arena.Id, arena.Name,
            new() { ["main"] = arena.Branches["main"], ["beta"] = new ApplicationBranch("beta", "", "1.5.0.0") }, new());
        ApplicationDatabase.Applications.Add(new ApplicationInfo { Name = "Replay Runner" });
        await ApplicationDatabase.SaveLocalChanges();

        await ApplicationDatabase.Reload();
        var saved = ApplicationDatabase.Applications.First(a => a.Id == "online-arena");
        Assert.Equal(new[] { "main", "beta" }, saved.Branches.Keys);
        Assert.Empty(saved.AccessTokens);
        // The app added with only a Name comes back from the save with a non-empty Id.
        Assert.Contains(ApplicationDatabase.Applications, a => a.Name == "Replay Runner" && a.Id != "");
    }
}
