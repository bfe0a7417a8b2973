using QuabeVio.MissionControl.Logic;
using QuabeVio.Shared.API;
using QuabeVio.Shared.Utils;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace QuabeVio.MissionControl.Tests;

/// <summary>Signs in over a fresh copy of the backend stand-in's seed, as AuthManager.Authenticate does up to opening the window.</summary>
internal static class TestSession
{
    public const string ModeratorEmail = "moderator@missioncontrol.test";
    public const string ModeratorPassword = "mission-control";

    /// <summary>Returns the backend's refusal, or "" once the account is the signed-in user.</summary>
    public static async Task<string> SignIn()
    {
        Store.Reset();
        AuthManager.IsAuthenticated = false;
        AuthManager.CurentUser = Shared.Data.Accounts.PlayerAccount.Empty;
        var (error, account) = await AuthApi.Authenticate(ModeratorEmail, SecurityUtils.GetStringSha256Hash(SecurityUtils.GetStringSha256Hash(ModeratorPassword)));
        if (error != "" || account == null)
            return error;
        AuthManager.CurentUser = account.Value;
        AuthManager.IsAuthenticated = true;
        return "";
    }

    /// <summary>Keeps the backend busy until the returned release runs, so a call made meanwhile waits for its answer.</summary>
    public static Func<Task> HoldBackend()
    {
        var held = new ManualResetEventSlim();
        var release = new ManualResetEventSlim();
        var holder = Store.Use(() => { held.Set(); release.Wait(); return 0; });
        held.Wait();
        return () => { release.Set(); return holder; };
    }
}
