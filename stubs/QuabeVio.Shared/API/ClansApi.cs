// Stand-in for the backend's admin clan war endpoints the player page uses: a player's clan war record, the season's
// clan war arenas, clan war bans, medals and the clan founding waiver. Answered from the in-process store; other areas
// add their endpoints to this partial class.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QuabeVio.Shared.Data;
using QuabeVio.Shared.Data.Accounts;
using QuabeVio.Shared.Data.Arenas;
using QuabeVio.Shared.Data.Clans;

namespace QuabeVio.Shared.API;

public static partial class ClansApi
{
    /// <summary>Ok, or an Error of the form "code|detail".</summary>
    public class ClanResult
    {
        public bool Ok { get; set; }
        public string Error { get; set; } = "";

        internal static ClanResult Done() => new() { Ok = true };
        internal static ClanResult Fail(string code, string detail = "") => new() { Error = code + "|" + detail };
    }

    public class SeasonArena
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
    }

    public const int StrikeWindowDays = 30;
    public const int StrikesForBan = 3;

    internal static List<ClanWarPlayerRecord> Records => Store.Table<ClanWarPlayerRecord>("clan_war_records");

    /// <summary>The player's stored record, made when there is none yet.</summary>
    private static ClanWarPlayerRecord RecordOf(string uuid)
    {
        var record = Records.FirstOrDefault(r => r.Uuid == uuid);
        if (record == null)
            Records.Add(record = new ClanWarPlayerRecord { Uuid = uuid });
        return record;
    }

    /// <summary>The arenas whose config sets up clan wars.</summary>
    private static List<SeasonArena> ClanWarArenas() => Store.Table<ArenaInfo>("arenas").Where(a =>
    {
        try { return JObject.Parse(string.IsNullOrEmpty(a.Config) ? "{}" : a.Config)["ClanWars"] is JObject clanWars && (bool?)clanWars["Enabled"] == true; }
        catch (JsonException) { return false; }
    }).Select(a => new SeasonArena { Id = a.Id, Name = a.Name }).ToList();

    /// <summary>The record with only the bans in force and the strikes counted; null for an unknown player.</summary>
    public static Task<ClanWarPlayerRecord?> AdminPlayerRecord(PlayerAuthenticationInfo auth, string uuid) =>
        Store.Run<ClanWarPlayerRecord?>(auth, null, caller =>
        {
            if (!AccountsApi.Exists(uuid)) return null;
            var now = Store.Now;
            var record = Store.Copy(Records.FirstOrDefault(r => r.Uuid == uuid) ?? new ClanWarPlayerRecord { Uuid = uuid });
            record.ActiveBans = record.ActiveBans.Where(b => b.UntilMs > now).ToList();
            record.Entries = record.Entries.OrderByDescending(e => e.AtMs).ToList();
            record.StrikeWindowDays = StrikeWindowDays;
            record.StrikesForBan = StrikesForBan;
            record.StrikesInWindow = record.Entries.Count(e => e.Kind == "strike" && e.AtMs >= now - StrikeWindowDays * UnixMs.Day);
            return record;
        });

    public static Task<List<SeasonArena>> AdminSeasonArenas(PlayerAuthenticationInfo auth) =>
        Store.Run(auth, new List<SeasonArena>(), caller => ClanWarArenas());

    /// <summary>Bans the player from clan wars in the arena for the hours; 0 hours with no reason lifts the ban.</summary>
    public static Task<ClanResult> AdminBan(PlayerAuthenticationInfo auth, string arenaId, string uuid, int hours, string reason) =>
        Store.Run(auth, ClanResult.Fail("clans.errNoPermission"), caller =>
        {
            if (!AccountsApi.Exists(uuid)) return ClanResult.Fail("clans.errNotFound", uuid);
            var record = RecordOf(uuid);
            var now = Store.Now;
            if (hours == 0 && string.IsNullOrEmpty(reason))
            {
                var lifted = record.ActiveBans.Where(b => b.ArenaId == arenaId && b.UntilMs > now).ToList();
                if (lifted.Count == 0) return ClanResult.Fail("clans.errNoBan", arenaId);
                record.ActiveBans.RemoveAll(lifted.Contains);
                record.Entries.Add(new ClanWarEntry { AtMs = now, Kind = "unban", ArenaName = lifted[0].ArenaName, ActorName = caller.DisplayName });
                return ClanResult.Done();
            }
            var arena = ClanWarArenas().FirstOrDefault(a => a.Id == arenaId);
            if (arena == null) return ClanResult.Fail("clans.errNotClanWarArena", arenaId);
            if (hours <= 0 || string.IsNullOrWhiteSpace(reason)) return ClanResult.Fail("clans.errReasonRequired");
            var until = now + hours * UnixMs.Hour;
            record.ActiveBans.RemoveAll(b => b.ArenaId == arenaId);
            record.ActiveBans.Add(new ClanWarBan { ArenaId = arenaId, ArenaName = arena.Name, UntilMs = until, Text = reason.Trim(), IssuedAt = now, IssuedBy = caller.Uuid });
            record.Entries.Add(new ClanWarEntry { AtMs = now, Kind = "ban", Text = reason.Trim(), UntilMs = until, ArenaName = arena.Name, ActorName = caller.DisplayName });
            return ClanResult.Done();
        });

    /// <summary>Gives the medal, or takes it away when on is false.</summary>
    public static Task<ClanResult> AdminSetMedal(PlayerAuthenticationInfo auth, string uuid, string badge, string source, bool on) =>
        Store.Run(auth, ClanResult.Fail("clans.errNoPermission"), caller =>
        {
            if (!AccountsApi.Exists(uuid)) return ClanResult.Fail("clans.errNotFound", uuid);
            var record = RecordOf(uuid);
            if (!on)
                return record.Medals.RemoveAll(m => m.Badge == badge && m.Source == source) > 0 ? ClanResult.Done() : ClanResult.Fail("clans.errNoMedal", badge);
            if (!record.Medals.Any(m => m.Badge == badge && m.Source == source))
                record.Medals.Add(new ClanWarMedal { Badge = badge, Source = source, Text = badge });
            return ClanResult.Done();
        });

    /// <summary>Lets the player found a clan without the ladder games, or takes that back.</summary>
    public static Task<ClanResult> AdminSetCreateWaived(PlayerAuthenticationInfo auth, string uuid, bool waived) =>
        Store.Run(auth, ClanResult.Fail("clans.errNoPermission"), caller =>
        {
            if (!AccountsApi.Exists(uuid)) return ClanResult.Fail("clans.errNotFound", uuid);
            RecordOf(uuid).CreateWaived = waived;
            return ClanResult.Done();
        });
}
