// Stand-in for the backend's replay endpoint the suspend popup uses: invalidating every game a cheater played.
using QuabeVio.Shared.Data.Accounts;

namespace QuabeVio.Shared.API;

public static partial class ReplaysApi
{
    /// <summary>Marks every valid game the player competed in invalid and answers how many changed.</summary>
    public static Task<int> InvalidateReplaysByPlayer(PlayerAuthenticationInfo auth, string playerUuid) =>
        Store.Run(auth, 0, caller =>
        {
            int changed = 0;
            for (int i = 0; i < Replays.Count; i++)
            {
                if (!Replays[i].IsValid || !Replays[i].Players.Any(p => p.PlayerAccountUuid == playerUuid && p.IsCompetitor())) continue;
                Replays[i] = Replays[i].AsInvalid();
                changed++;
            }
            return changed;
        });
}
