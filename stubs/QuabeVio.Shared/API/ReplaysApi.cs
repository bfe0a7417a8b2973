// Stand-in for the backend's replay endpoints, answered from the in-process store.
using Newtonsoft.Json;
using QuabeVio.Shared.Data.Accounts;
using QuabeVio.Shared.Data.Replays;

namespace QuabeVio.Shared.API;

public static partial class ReplaysApi
{
    internal static List<ReplayInfo> Replays => Store.Table<ReplayInfo>("replays");

    public static Task<Dictionary<string, ReplayListItem>> GetReplaysList(PlayerAuthenticationInfo auth) =>
        Store.Run(auth, new Dictionary<string, ReplayListItem>(), caller => Replays.ToDictionary(r => r.ReplayId, r => new ReplayListItem
        {
            ReplayId = r.ReplayId,
            ArenaId = r.ArenaId,
            GamemodeName = r.GamemodeName,
            Date = r.Date,
            PatchName = r.PatchName,
            GameName = r.GameName,
            MapName = r.MapName,
            Duration = r.Duration,
            EloDelta = r.EloDelta,
            Downloads = r.Downloads,
            IsValid = r.IsValid,
            IsQualificationRound = r.IsQualificationRound,
            IsForfeit = r.IsForfeit,
            IsUnrecorded = r.IsUnrecorded,
            IsUnranked = r.IsUnranked,
            DodgeReason = r.DodgeReason,
            DodgeRuling = r.DodgeRuling,
            QueueKind = r.QueueKind,
            Players = r.Players.Select(p => new ReplayListPlayer { PlayerAccountUuid = p.PlayerAccountUuid, FactionIndex = p.FactionIndex, Team = p.Team, IsWinner = p.IsWinner }).ToList(),
        }));

    public static Task<ReplayInfo?> GetReplay(PlayerAuthenticationInfo auth, string replayId) =>
        Store.Run<ReplayInfo?>(auth, null, caller =>
        {
            var replay = Replays.FirstOrDefault(r => r.ReplayId == replayId);
            return replay.ReplayId == null ? null : replay;
        });

    /// <summary>
    /// Saves an edited replay and answers it as JSON, or answers why it was refused. Whether a clan war game counts is the
    /// server's: FINALIZE on one that does not count counts it again, for the side marked as winners.
    /// </summary>
    public static Task<string> UpdateReplayRaw(PlayerAuthenticationInfo auth, ReplayInfo replay) =>
        Store.Run(auth, "unauthorized", caller =>
        {
            int index = Replays.FindIndex(r => r.ReplayId == replay.ReplayId);
            if (index < 0) return "clans.errNotFound";
            var stored = Replays[index];
            bool winnersChanged = !stored.Players.Select(p => p.IsWinner).SequenceEqual(replay.Players.Select(p => p.IsWinner));
            if (winnersChanged && stored.GamemodeName == "Tournament") return "tournament_replay";
            if (winnersChanged && stored.IsForfeit) return "forfeit_replay";
            var saved = Store.Copy(replay);
            saved.ClanWarGame = stored.ClanWarGame;
            if (MatchesApi.IsClanWar(stored) && stored.ClanWarGame == "" && !stored.IsValid && saved.IsValid)
            {
                if (!saved.Players.Any(p => p.IsWinner)) return stored.IsUnrecorded ? "clans.errUnrecorded" : "clans.errBadResult";
                saved.ClanWarGame = "cw-" + saved.ReplayId;
            }
            Replays[index] = saved;
            return JsonConvert.SerializeObject(Replays[index]);
        });

    /// <summary>Deletes the replay and its file.</summary>
    public static Task<string> RemoveReplayRaw(PlayerAuthenticationInfo auth, string replayId) =>
        Store.Run(auth, "unauthorized", caller =>
        {
            LocalFiles.ReplayFiles.RemoveAll(f => f.Key == replayId);
            return Replays.RemoveAll(r => r.ReplayId == replayId) > 0 ? "ok" : "not_found";
        });

    /// <summary>Marks the game invalid, so its result no longer counts; a clan war game is struck from its war.</summary>
    public static Task<string> InvalidateReplayRaw(PlayerAuthenticationInfo auth, string replayId) =>
        Store.Run(auth, "unauthorized", caller =>
        {
            int index = Replays.FindIndex(r => r.ReplayId == replayId);
            if (index < 0) return "clans.errNotFound";
            var replay = Replays[index];
            if (MatchesApi.IsClanWar(replay) && replay.ClanWarGame == "") return replay.IsUnrecorded ? "clans.errUnrecorded" : "clans.errNotFound";
            replay.ClanWarGame = "";
            Replays[index] = replay.AsInvalid();
            return "ok";
        });
}
