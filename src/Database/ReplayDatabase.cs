using System.Linq;
using System.Windows;
using QuabeVio.MissionControl.Logic;
using QuabeVio.Shared.API;
using QuabeVio.Shared.Data.Accounts;
using QuabeVio.Shared.Data.Arenas;
using QuabeVio.Shared.Data.Replays;
using Newtonsoft.Json;

namespace QuabeVio.MissionControl.Database;

/// <summary>
/// Local cache of replays and their search data. Every method reads and writes the shared static
/// fields, so callers are expected to stay on one thread or serialize these calls.
/// </summary>
public static class ReplayDatabase
{
    public static List<ReplayInfo> Replays = new List<ReplayInfo>();
    // Replays whose full detail has been fetched, so reopening one doesn't refetch it.
    private static HashSet<string> _hydrated = new HashSet<string>();
    public static Dictionary<string, List<string>> ReplayQueryTags = new Dictionary<string, List<string>>();
    public static Dictionary<string, string> ReplayListTitles = new Dictionary<string, string>();
    
    /// <summary>
    /// A non-empty list counts as loaded, so an empty server result triggers a fresh fetch each
    /// time this is called.
    /// </summary>
    public static async Task EnsureLoaded()
    {
        if (Replays.Count > 0)
            return;
        await Reload();
    }
    
    public static async Task Reload()
    {
        // Arenas are read from ArenaDatabase at this moment, so loading it later does not bring
        // back replays filtered out here.
        var arenas = ArenaDatabase.Arenas.Select(x => x.Id).ToList();
        var all = await ReplaysApi.GetReplaysList(AuthManager.CurentUser.AuthInfo());
        // Slim records, newest first, limited to the known arenas.
        Replays = all.Values
            .OrderByDescending(v => v.Date, StringComparer.Ordinal)
            .Where(x => arenas.Contains(x.ArenaId))
            .Select(x => StubFromSlim(x))
            .ToList();

        // The list now holds only stubs, so every replay has to be fetched in full again before it
        // can count as hydrated.
        _hydrated.Clear();
        await UpdateQueryTags();
    }

    // A tile's worth of replay: no per player _data_, no caption, no comments. Win and lose is
    // all the list shows, so each player carries just uuid, faction, side and the win flag.
    private static ReplayInfo StubFromSlim(ReplayListItem s)
    {
        var players = new List<ReplayPlayerData>(s.Players?.Count ?? 0);
        if (s.Players != null)
            foreach (var p in s.Players)
                players.Add(new ReplayPlayerData(p.PlayerAccountUuid, p.FactionIndex, p.Team, p.IsWinner,
                    "", "", -1, -1, 0, false, ""));

        // Empty strings and empty lists fill the detail fields, so the list view never has to
        // handle null for them.
        var info = new ReplayInfo(s.ReplayId, s.ArenaId, "", "", s.GamemodeName, s.Duration,
            s.Date, s.EloDelta, s.Downloads, new List<string>(), new List<ReplayCommentData>(),
            s.IsValid, players, s.PatchName, s.GameName, s.MapName, "", s.IsQualificationRound, "", false)
        {
            IsForfeit = s.IsForfeit,
            IsUnrecorded = s.IsUnrecorded,
            DodgeReason = s.DodgeReason ?? "",
            DodgeRuling = s.DodgeRuling ?? "",
            QueueKind = s.QueueKind ?? "",
            IsUnranked = s.IsUnranked,
        };
        return info;
    }
    
    public static async Task<ReplayInfo?> EnsureFullDetail(string replayId)
    {
        var idx = Replays.FindIndex(x => x.ReplayId == replayId);
        if (idx < 0)
            return null;
        // A hydrated id returns the stored row, which by then may hold edits put there by
        // StashEditorEdits.
        if (_hydrated.Contains(replayId))
            return Replays[idx];
        
        var full = await ReplaysApi.GetReplay(AuthManager.CurentUser.AuthInfo(), replayId);
        // When the fetch fails, the stub comes back and the id stays unhydrated, so the next call
        // tries the fetch again.
        if (full != null)
        {
            Replays[idx] = full.Value;
            _hydrated.Add(replayId);
            return full;
        }
        return Replays[idx];
    }
    
    // Keeps the local copy in step with what the editor has put on screen, so closing the ruling
    // and reopening it shows the new value instead of the one the list held.
    public static void StashEditorEdits(ReplayInfo replay)
    {
        var index = Replays.FindIndex(x => x.ReplayId == replay.ReplayId);
        if (index >= 0) Replays[index] = replay;
    }

    // Returns an empty string on success, otherwise the reason the edit was refused.
    public static async Task<string> UpdateReplay(ReplayInfo replay)
    {
        var answer = await ReplaysApi.UpdateReplayRaw(AuthManager.CurentUser.AuthInfo(), replay);
        // A JSON object means success. Any other text, including null or empty, is treated as a
        // refusal.
        if (!(answer ?? "").StartsWith("{"))
        {
            var message = Refusal(answer);
            // A refusal with no known wording still shows the raw answer, or "no answer" when the
            // server sent nothing.
            return message != "" ? message : "The replay was not updated (" + (string.IsNullOrEmpty(answer) ? "no answer" : answer) + ").";
        }
        
        var index = Replays.FindIndex(x => x.ReplayId == replay.ReplayId);
        var updated = JsonConvert.DeserializeObject<ReplayInfo>(answer);
        // This assumes the edited replay is still in the list. If it was removed meanwhile, the
        // index is -1 and this throws.
        Replays[index] = updated;
        // The server's answer is the full record, so it counts as hydrated without another fetch.
        _hydrated.Add(replay.ReplayId);
        return "";
    }
    
    // Empty on success, otherwise the API's reason worded for the admin, or a generic refusal.
    public static async Task<string> RemoveReplay(string gameId)
    {
        // Only the exact text "ok" counts as a deletion.
        var answer = await ReplaysApi.RemoveReplayRaw(AuthManager.CurentUser.AuthInfo(), gameId);
        if (answer != "ok")
        {
            var message = Refusal(answer);
            return message != "" ? message : "The replay was not deleted (" + (string.IsNullOrEmpty(answer) ? "no answer" : answer) + ").";
        }

        var index = Replays.FindIndex(x => x.ReplayId == gameId);
        if (index >= 0)
            Replays.RemoveAt(index);
        // The search tags, title and hydration mark are dropped too, so no search result points to
        // a row that is gone.
        ReplayQueryTags.Remove(gameId);
        ReplayListTitles.Remove(gameId);
        _hydrated.Remove(gameId);
        return "";
    }

    // Nulls the game's outcome on the server and mirrors it onto the row, so the grid flips
    // without waiting on a full reload. A clan war game is fetched again in full instead.
    public static async Task<string> InvalidateReplay(string gameId)
    {
        // Success here means the answer matched no known refusal and no "clans." prefix. Any other
        // text, even an unexpected one, is taken as success.
        var answer = Refusal(await ReplaysApi.InvalidateReplayRaw(AuthManager.CurentUser.AuthInfo(), gameId));
        if (answer != "")
            return answer;
        
        var index = Replays.FindIndex(x => x.ReplayId == gameId);
        if (index >= 0)
        {
            // A clan war row is fetched again in full, since its outcome goes beyond the flag
            // AsInvalid flips. If the fetch returns null, the local invalid copy is used instead.
            var full = IsClanWar(Replays[index])
                ? await ReplaysApi.GetReplay(AuthManager.CurentUser.AuthInfo(), gameId)
                : null;
            Replays[index] = full ?? Replays[index].AsInvalid();
        }
        return "";
    }
    
    // The expected refusals get a sentence worth reading, other clan war refusals are worded
    // for the admin. Anything else gives an empty string.
    private static string Refusal(string? text) => (text ?? "") switch
    {
        "tournament_replay" => "This game belongs to a tournament match. Set its result from the tournament, where the bracket and the score change with it.",
        "forfeit_replay" => "This game is a quick match dodge. Only the dodger is on it, with a loss, so it cannot be given a winner. Invalidate it to take the loss off the dodger.",
        "clans.errInLiveSeries" => "This clan war is still being played. Rule on its games once it has finished, or void it from the Clans page.",
        "clans.errNoPermission" => "Clan war rulings need full admin rights in the war's arena.",
        "clans.errNotFound" => "This replay is not linked to a finished clan war game, so nothing was changed.",
        "clans.errBadResult" => "That game has no recorded winner to count. Switch the winner instead.",
        "clans.errUnrecorded" => "This clan war game was not recorded, so it has no result to count. Use SWITCH WINNERS to mark the side that won, then FINALIZE.",
        var s when s.StartsWith("clans.") => "The clan war ruling was refused (" + s + ").",
        _ => ""
    };
    
    private static async Task UpdateQueryTags()
    {
        // Runs on a worker thread, so a search running during this call can see the tag maps half
        // filled.
        await Task.Run(() =>
        {
            var accounts = AccountDatabase.Accounts
                .ToDictionary(x => x.Uuid, x => x.DisplayName);

            ReplayQueryTags.Clear();
            foreach (var replay in Replays)
            {
                // Players with no known account give an empty name, which turns into an empty tag.
                var player_ids = string.Join(",", replay.Players.Select(x => accounts.TryGetValue(x.PlayerAccountUuid, out var n) ? n : ""));
                var player_uuids = string.Join(",", replay.Players.Select(x => x.PlayerAccountUuid));
                // The whole string is split on commas, so every comma inside a name or map becomes
                // a tag boundary. Spaces in the gamemode become underscores so it stays one search
                // token. A Date that is not a number makes long.Parse throw.
                ReplayQueryTags.Add(replay.ReplayId, $"{player_ids},{player_uuids},{replay.GameName},{replay.PatchName},{replay.ReplayId},{replay.MapName},{AdminLabels.MapNameFromId(replay.MapId)},{replay.MapId},{replay.GamemodeName.Replace(" ", "_")},{replay.Duration},{DateTimeOffset.FromUnixTimeMilliseconds(long.Parse(replay.Date)).DateTime.ToLocalTime():yyyy-MM-dd HH:mm}".ToLower().Split(',').ToList());
            }
            
            ReplayListTitles.Clear();
            foreach (var replay in Replays)
            {
                // The winning side comes first, so a title reads "winners vs losers".
                var teams = string.Join(" vs ", QuabeVio.Shared.Data.Replays.ReplaySides.Of(replay.Players, true).OrderBy(side => side.Any(x => x.IsWinner) ? 0 : 1).Select(side => string.Join(", ", side.Select(x => accounts.TryGetValue(x.PlayerAccountUuid, out var n) ? n : ""))));
                ReplayListTitles.Add(replay.ReplayId, (IsClanWar(replay) ? "CLAN WAR · " : replay.IsUnranked ? "UNRANKED · " : "") + teams);
            }
        });
    }

    public static bool IsClanWar(ReplayInfo r) => r.GamemodeName == "Clan War";

    // Where a clan war game stands right now.
    // "" for anything that is not one.
    public static string ClanWarState(ReplayInfo r)
    {
        if (!IsClanWar(r)) return "";
        // When ClanWarGame is set, the game counts, whatever its recorded flag says.
        if (!string.IsNullOrEmpty(r.ClanWarGame)) return "counts";
        return r.IsUnrecorded ? "unrecorded" : "struck";
    }

    public static void Clear()
    {
        Replays.Clear();
        _hydrated.Clear();
        ReplayQueryTags.Clear();
        ReplayListTitles.Clear();
    }
}
