// Stand-in for the backend's report endpoints the report pages use beyond the report list: the bans a ban appeal is
// about, the in-game chat around a report and the warnings a player already had. Answered from the in-process store.
using QuabeVio.Shared.Data.Accounts;
using QuabeVio.Shared.Data.AdminMessages;
using QuabeVio.Shared.Data.Chat;
using QuabeVio.Shared.Data.Moderation;
using QuabeVio.Shared.Data.Reports;

namespace QuabeVio.Shared.API;

public static partial class ReportsApi
{
    /// <summary>Earlier warnings to the target ("" is the reported player), newest first; null for an unknown report.</summary>
    public static Task<List<AdminMessage>?> PlayerWarnings(PlayerAuthenticationInfo auth, string reportId, string targetUuid) =>
        Store.Run<List<AdminMessage>?>(auth, null, caller =>
        {
            var report = Reports.FirstOrDefault(r => r.Id == reportId);
            if (report.Id == null) return null;
            var target = !string.IsNullOrEmpty(targetUuid) ? targetUuid : ReportQueue.IsPlayerReport(report) ? report.ReferencedObjectId : "";
            return AdminMessagesApi.Messages.Where(m => m.IsWarning && m.ToPlayerAccountUuid == target).OrderByDescending(m => m.Date).ToList();
        });

    /// <summary>
    /// The ban groups that kept the appellant out when they appealed or keep them out now: bans on their account and on
    /// the addresses and devices they sign in from, and their clan war bans. Throws for anything but a ban appeal.
    /// </summary>
    public static async Task<List<AppealedBan>> GetAppealedBans(PlayerAuthenticationInfo auth, string reportId)
    {
        var bans = await Store.Run<List<AppealedBan>?>(auth, null, caller =>
        {
            var report = Reports.FirstOrDefault(r => r.Id == reportId);
            if (report.Id == null || report.Type != "ban_appeal") return null;
            var uuid = report.CreatorAccountUuid;
            var logins = Store.Table<PlayerAccount>("accounts").FirstOrDefault(a => a.Uuid == uuid).LoginRecords ?? new();
            var now = Store.Now;
            bool Touches(ModerationAction a) => a.SubjectType switch
            {
                "account" => a.SubjectValue == uuid,
                "ip" => logins.Any(r => r.IpAddress == a.SubjectValue),
                "device" => logins.Any(r => r.DeviceId == a.SubjectValue),
                _ => false,
            };
            bool InForceAt(ModerationAction a, long t) => a.IssuedAt <= t && (a.IsPermanent || a.ExpiresAt > t) && (a.Active || a.LiftedAt > t);
            bool Own(ModerationAction a) => a.SubjectType == "account" && a.SubjectValue == uuid;

            var groups = ManagementApi.Actions.Where(Touches).GroupBy(a => a.GroupId)
                .Where(g => g.Any(a => InForceAt(a, report.Date) || a.IsActiveAt(now))).ToList();
            var result = groups.Select(g =>
            {
                var all = ManagementApi.Actions.Where(a => a.GroupId == g.Key).ToList();
                // The row on their own account when there is one, else the address or device that blocks them.
                var sanction = g.FirstOrDefault(Own) ?? g.First();
                return new AppealedBan
                {
                    Sanction = sanction,
                    StillActive = sanction.IsActiveAt(now),
                    IssuedByName = AccountsApi.DisplayNameOf(sanction.IssuedBy),
                    LiftedAt = sanction.Active ? 0 : sanction.LiftedAt,
                    LiftedByName = sanction.Active ? "" : AccountsApi.DisplayNameOf(sanction.LiftedBy),
                    Subjects = all.Select(a => a.SubjectType).Distinct().ToList(),
                    ViaSharedIdentity = !g.Any(Own),
                    BannedAccountName = g.Any(Own) ? "" : AccountsApi.DisplayNameOf(sanction.AccountUuid),
                    OtherActiveBans = ManagementApi.Actions.Where(a => a.GroupId != g.Key && Own(a) && a.IsActiveAt(now)).Select(a => a.GroupId).Distinct().Count(),
                };
            }).ToList();

            var clanWars = ClansApi.Records.FirstOrDefault(r => r.Uuid == uuid)?.ActiveBans.Where(b => b.UntilMs > now) ?? Enumerable.Empty<Data.Clans.ClanWarBan>();
            result.AddRange(clanWars.Select(b => new AppealedBan
            {
                Sanction = new ModerationAction
                {
                    Kind = "ban", SubjectType = "account", SubjectValue = uuid, AccountUuid = uuid, Scope = "arena", ArenaIds = new() { b.ArenaId },
                    ReasonText = b.Text, IssuedBy = b.IssuedBy, IssuedAt = b.IssuedAt, ExpiresAt = b.UntilMs,
                },
                StillActive = true,
                ClanWarArenaId = b.ArenaId,
                ClanWarArenaName = b.ArenaName,
                IssuedByName = AccountsApi.DisplayNameOf(b.IssuedBy),
                Subjects = new() { "account" },
            }));
            return result;
        });
        return bans ?? throw new InvalidOperationException("This is not a ban appeal the server knows.");
    }

    /// <summary>
    /// For a replay report, the chat of that game; for a player report, the chat of the games the reported player was in
    /// within a day of the incident. Newest game first; null for an unknown report.
    /// </summary>
    public static Task<GameChatView?> GetGameChat(PlayerAuthenticationInfo auth, string reportId) =>
        Store.Run<GameChatView?>(auth, null, caller =>
        {
            var report = Reports.FirstOrDefault(r => r.Id == reportId);
            if (report.Id == null) return null;
            if (ReportQueue.IsReplayReport(report))
            {
                var replay = ReplaysApi.Replays.FirstOrDefault(r => r.ReplayId == report.ReferencedObjectId);
                return new GameChatView
                {
                    Logs = ChatApi.Logs.Where(l => l.ReplayId == report.ReferencedObjectId).OrderByDescending(l => l.StartedAtMs).ToList(),
                    Supported = replay.ReplayId != null && !replay.IsDodgeRecord(),
                };
            }
            if (!ReportQueue.IsPlayerReport(report))
                return new GameChatView { Logs = new(), Supported = false };
            var who = report.ReferencedObjectId;
            var at = report.HasIncidentTime ? report.IncidentAtMs : report.Date;
            return new GameChatView
            {
                Logs = ChatApi.Logs.Where(l => Math.Abs(l.StartedAtMs - at) <= Data.UnixMs.Day
                        && (l.Lines.Any(x => x.SenderUuid == who) || ReplaysApi.Replays.Any(r => r.ReplayId == l.ReplayId && r.Players.Any(p => p.PlayerAccountUuid == who))))
                    .OrderByDescending(l => l.StartedAtMs).ToList(),
                Supported = true,
            };
        });
}
