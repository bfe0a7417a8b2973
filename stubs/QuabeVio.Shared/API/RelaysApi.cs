// Stand-in for the backend's relay endpoints: the relay servers carrying players' traffic, answered from the in-process store.
using QuabeVio.Shared.Data.Accounts;
using QuabeVio.Shared.Data.Servers;

namespace QuabeVio.Shared.API;

public static class RelaysApi
{
    internal static List<RelayServerInfo> Relays => Store.Table<RelayServerInfo>("relays");

    /// <summary>The relays keyed by id, each with the players it carries now.</summary>
    internal static Dictionary<string, RelayServerInfo> Active() =>
        Relays.Select(Store.Copy).ToDictionary(r => r.Id, r =>
        {
            r.PlayersConnected = ManagementApi.OnlinePlayers.Count(p => p.RelayId == r.Id);
            return r;
        });

    public static Task<Dictionary<string, RelayServerInfo>> GetActiveRelays(PlayerAuthenticationInfo auth) =>
        Store.Run(auth, new Dictionary<string, RelayServerInfo>(), caller => Active());
}
