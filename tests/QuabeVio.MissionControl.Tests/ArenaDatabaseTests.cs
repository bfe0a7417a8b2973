/*
 * Checks ArenaDatabase against the test backend. Each test signs in through TestSession and
 * reloads the static arena lists. It then acts on them and reads the result back through ArenasApi
 * or ManagementApi, so the checks see what the server holds, not only the local lists. The cases
 * cover the baseline taken at reload, saving in list order, which edits restart a running arena,
 * the merge with changes made on the server, and how ArenaChangeImpact treats empty values.
 */
using QuabeVio.MissionControl.Database;
using QuabeVio.MissionControl.Logic;
using QuabeVio.Shared.API;
using QuabeVio.Shared.Data.Arenas;
using QuabeVio.Shared.Data.Games;
using Xunit;

namespace QuabeVio.MissionControl.Tests;

public class ArenaDatabaseTests
{
    [Fact]
    public async Task ReloadTakesTheArenasInSavedOrderAndADeepCopyAsTheBaseline()
    {
        await TestSession.SignIn();
        // An entry is put into OpenedAs before the reload, and the check below needs OpenedAs to
        // be empty afterwards, so Reload drops whatever was recorded there.
        ArenaDatabase.OpenedAs["arena-ranked-1v1"] = "{}";
        await ArenaDatabase.Reload();

        // The arenas come back in the order the server saved them, not sorted by id or name; the
        // categories likewise keep the server's order.
        Assert.Equal(new[] { "arena-ranked-1v1", "arena-freeplay-o2", "arena-rotwk-open" }, ArenaDatabase.Arenas.Select(a => a.Id));
        Assert.Equal(new[] { "cat-competitive", "cat-casual" }, ArenaDatabase.ArenaCategories.Keys);
        Assert.Empty(ArenaDatabase.OpenedAs);
        // Editing the list in place leaves the server's copy as loaded.
        ArenaDatabase.Arenas[0].MandatoryPatchAddons.Add("hd-textures");
        // If ServerArenas shared its add-on lists with Arenas, the add just above would show up
        // here too, so the baseline has to be a deep copy.
        Assert.Empty(ArenaDatabase.ServerArenas[0].MandatoryPatchAddons);
    }

    [Fact]
    public async Task SaveWritesCategoriesAndArenasInListOrder()
    {
        await TestSession.SignIn();
        await ArenaDatabase.Reload();
        var events = new ArenaCategory { Name = "Events" };
        ArenaDatabase.ArenaCategories[events.Id] = events;
        var renamed = ArenaDatabase.Arenas[2];
        // The rename is made on the local value that is then passed to the save, together with the
        // loaded first arena.
        renamed.Name = "RotWK Open Cup";

        // Moved to the top; the freeplay lobby is left out, so it is deleted.
        await ArenaDatabase.SaveLocalChanges(new List<ArenaInfo> { renamed, ArenaDatabase.Arenas[0] });

        var auth = AuthManager.CurentUser.AuthInfo();
        var stored = await ArenasApi.GetArenas(auth);
        // Only the two arenas passed to the save remain on the server, in the order given rather
        // than the order loaded, so the freeplay lobby that was left out is deleted.
        Assert.Equal(new[] { "arena-rotwk-open", "arena-ranked-1v1" }, stored.Keys);
        Assert.Equal("RotWK Open Cup", stored["arena-rotwk-open"].Name);
        // The category added to ArenaCategories before the save is stored as well, although the
        // save call is handed only arenas.
        Assert.Equal("Events", (await ArenasApi.GetArenaCategories(auth))[events.Id].Name);
        // After the save the local list is rebuilt in the server's new order.
        Assert.Equal(stored.Keys, ArenaDatabase.Arenas.Select(a => a.Id));
    }

    [Fact]
    public async Task SavingAChangedGameSetupRestartsTheArenaAndALiveChangeDoesNot()
    {
        await TestSession.SignIn();
        await ArenaDatabase.Reload();
        var auth = AuthManager.CurentUser.AuthInfo();

        var live = ArenaDatabase.Arenas[0];
        live.JoinMessage = "Welcome back.";
        await ArenaDatabase.SaveLocalChanges(new List<ArenaInfo> { live, ArenaDatabase.Arenas[1], ArenaDatabase.Arenas[2] });
        // A new join message alone is a live change: the queue still reports its two waiting
        // players, so the arena was not restarted.
        Assert.Contains("2 waiting", await ManagementApi.InspectQueue(auth, "arena-ranked-1v1"));

        var repatched = ArenaDatabase.Arenas[0];
        // A new patch changes the game setup, so saving it restarts the arena: the queue empties
        // and the inspection output reports a restart.
        repatched.PatchId = "patch-o1-balance:2";
        await ArenaDatabase.SaveLocalChanges(new List<ArenaInfo> { repatched, ArenaDatabase.Arenas[1], ArenaDatabase.Arenas[2] });
        var queue = await ManagementApi.InspectQueue(auth, "arena-ranked-1v1");
        Assert.Contains("0 waiting", queue);
        Assert.Contains("Last restarted", queue);
    }

    [Fact]
    public async Task MergeKeepsTouchedArenasTakesTheServersOthersAndNamesThoseChangedOnBothSides()
    {
        await TestSession.SignIn();
        await ArenaDatabase.Reload();
        var auth = AuthManager.CurentUser.AuthInfo();

        // Meanwhile, elsewhere: the first two arenas change, the third is deleted and one is added.
        var server = (await ArenasApi.GetArenas(auth)).Values.ToList();
        // The server side is changed through ArenasApi directly, so ArenaDatabase's lists and its
        // baseline still hold what was loaded before.
        for (int i = 0; i < 2; i++)
        {
            var changed = server[i];
            changed.JoinMessage = "Changed on the website";
            server[i] = changed;
        }
        server.RemoveAt(2);
        server.Add(new ArenaInfo { Name = "Winter Cup", CategoryId = "cat-competitive" });
        await ArenasApi.UpdateArenas(auth, server);

        // Here: the first arena is edited, a new one is created.
        var edited = ArenaDatabase.Arenas[0];
        edited.Name = "Ranked Duel";
        ArenaDatabase.Arenas[0] = edited;
        ArenaDatabase.Arenas.Add(new ArenaInfo { Name = "Night League", CategoryId = "cat-competitive" });

        // Only the edited first arena is passed as touched; Night League is new locally, has no
        // server counterpart and is not in the set.
        var (merged, elsewhere) = await ArenaDatabase.MergeWithServer(new HashSet<string> { edited.Id });

        // Traced result: the touched arena keeps the local version, the untouched Freeplay Lobby
        // takes the server's version, and the arena deleted on the server and not touched here is
        // gone. The local new arena follows, then the server's new one.
        Assert.Equal(new[] { "Ranked Duel", "Freeplay Lobby", "Night League", "Winter Cup" }, merged.Select(a => a.Name));
        // The touched arena keeps its loaded join message, so the server's change to it is dropped
        // here and reported through elsewhere instead.
        Assert.Equal("Welcome to Ranked 1v1!", merged[0].JoinMessage);
        Assert.Equal("Changed on the website", merged[1].JoinMessage);
        Assert.Equal(new[] { "Ranked Duel" }, elsewhere);
    }

    [Fact]
    public void ChangeImpactCountsNullAsEmptyTextAndAnEmptyConfigAsEmptyJson()
    {
        var before = new ArenaInfo { Config = "" };
        var after = before;
        after.LadderRules = after.RuleBook = "";
        after.Config = "{}";

        // Compare has to treat an empty Config and "{}" as the same, and unset rule texts as empty
        // ones, so this pair reports no change.
        Assert.False(ArenaChangeImpact.Compare(before, after).Changed);
    }
}
