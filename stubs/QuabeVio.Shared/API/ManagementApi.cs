// Stand-in for the backend's management endpoints: sanctions on accounts, IPs and devices, the identity ring a ban can
// reach, login records, play locations, and accepting ban appeals and workshop access requests. Answered from the
// in-process store; other areas add their endpoints to this partial class.
using Newtonsoft.Json;
using QuabeVio.Shared.Data;
using QuabeVio.Shared.Data.Accounts;
using QuabeVio.Shared.Data.Moderation;
using QuabeVio.Shared.Data.Reports;

namespace QuabeVio.Shared.API;

public static partial class ManagementApi
{
    // Accounts stop counting as linked after this long without a sign-in on the shared address or device.
    internal const int LinkWindowDays = 90;
    internal const int IpRetentionDays = 90;
    // How far and how wide the ring of linked accounts is followed.
    private const int MaxHops = 3;
    private const int RingCap = 40;
    private const string MissingReason = "error: category and reason required";

    internal static List<ModerationAction> Actions => Store.Table<ModerationAction>("moderation_actions");
    private static List<PlayerAccount> Accounts => Store.Table<PlayerAccount>("accounts");

    private static string Day(long ms) => DateTimeOffset.FromUnixTimeMilliseconds(ms).UtcDateTime.ToString("yyyy-MM-dd");

    private static void Lift(ModerationAction action, string by, long now)
    {
        action.Active = false;
        action.LiftedAt = now;
        action.LiftedBy = by;
    }

    /// <summary>"banned until 2027-01-15" while a sanction on the subject is in force; "" otherwise.</summary>
    internal static string SanctionLabel(string type, string value, long now)
    {
        var live = Actions.Where(a => a.SubjectType == type && a.SubjectValue == value && a.IsActiveAt(now)).ToList();
        if (live.Count == 0) return "";
        var kind = live.Any(a => a.Kind == "ban") ? "banned" : "timed out";
        return live.Any(a => a.IsPermanent) ? kind + " for good" : kind + " until " + Day(live.Max(a => a.ExpiresAt));
    }

    private static ModerationAction NewAction(string groupId, string kind, string type, string value, string accountUuid, string scope,
        List<string> arenaIds, string reasonCode, string reasonText, string adminComment, string issuedBy, long now, long hours, List<string>? sources) => new()
    {
        Id = Store.NewId(),
        GroupId = groupId,
        Kind = kind,
        SubjectType = type,
        SubjectValue = value,
        AccountUuid = accountUuid,
        Scope = scope == "arena" ? "arena" : "app",
        ArenaIds = scope == "arena" ? arenaIds.ToList() : new List<string>(),
        ReasonCode = reasonCode,
        ReasonText = reasonText,
        AdminComment = adminComment,
        IssuedBy = issuedBy,
        IssuedAt = now,
        IsPermanent = hours <= 0,
        ExpiresAt = hours > 0 ? now + hours * UnixMs.Hour : 0,
        SourceReportIds = sources?.ToList() ?? new List<string>(),
    };

    private static string? LatestOf(PlayerAccount account, Func<PlayerAccountLoginRecord, string> value) =>
        account.LoginRecords.Where(r => value(r) != "").OrderByDescending(r => r.Date).Select(value).FirstOrDefault();

    /// <summary>
    /// Issues one sanction row per ticked account, IP and device under a new group. A null list was not shown, so the
    /// usual rule applies: the player and their linked accounts, their latest IP and their latest device.
    /// </summary>
    public static Task<string> IssueModerationAction(PlayerAuthenticationInfo auth, string targetUuid, List<string> subjects, string scope,
        List<string> arenaIds, string reasonCode, string reasonText, string adminComment, string action, int hours,
        List<string>? accountUuids, List<string>? ips, List<string>? deviceIds, List<string>? sourceReportIds) =>
        Store.Run(auth, "error: unauthorized", caller =>
        {
            if (string.IsNullOrWhiteSpace(reasonCode) || string.IsNullOrWhiteSpace(reasonText)) return MissingReason + ", nothing was issued";
            var target = Accounts.FirstOrDefault(a => a.Uuid == targetUuid);
            if (target.Uuid == null) return "error: player not found";
            subjects ??= new List<string>();
            var picked = new List<(string type, string value)>();
            if (subjects.Contains("account"))
                picked.AddRange((accountUuids ?? AccountsApi.AltsOf(target).Prepend(target.Uuid).ToList())
                    .Where(u => Accounts.Any(a => a.Uuid == u)).Select(u => ("account", u)));
            if (subjects.Contains("ip"))
                picked.AddRange((ips ?? new List<string?> { LatestOf(target, r => r.IpAddress) }.OfType<string>().ToList()).Select(v => ("ip", v)));
            if (subjects.Contains("device"))
                picked.AddRange((deviceIds ?? new List<string?> { LatestOf(target, r => r.DeviceId) }.OfType<string>().ToList()).Select(v => ("device", v)));
            picked = picked.Where(p => p.value != "").Distinct().ToList();

            var groupId = Store.NewId();
            var now = Store.Now;
            foreach (var (type, value) in picked)
            {
                Actions.Add(NewAction(groupId, action, type, value, target.Uuid, scope, arenaIds ?? new(), reasonCode, reasonText, adminComment ?? "",
                    caller.Uuid, now, hours, sourceReportIds));
                int index = type == "account" ? Accounts.FindIndex(a => a.Uuid == value) : -1;
                if (index < 0) continue;
                var account = Accounts[index];
                var verb = action == "timeout" ? " was timed out by " : " was suspended by ";
                account.PenaltyRecords.Add(new PlayerAccountPenaltyRecord(now, account.DisplayName + verb + caller.DisplayName + " for " + reasonText, adminComment ?? ""));
                Accounts[index] = account;
            }
            return JsonConvert.SerializeObject(new { groupId = picked.Count > 0 ? groupId : "", created = picked.Count });
        });

    /// <summary>
    /// Changes the reason, scope and remaining time of a ban group in force. With the selection loaded, the ticked accounts
    /// replace the group's accounts, and the ticked IPs and devices replace its IPs and devices when their toggle is on.
    /// </summary>
    public static Task<string> EditModerationAction(PlayerAuthenticationInfo auth, string groupId, string targetUuid, List<string> subjects,
        string scope, List<string> arenaIds, string reasonCode, string reasonText, string adminComment, int hours, bool selectionLoaded,
        List<string>? accounts, List<string>? ips, List<string>? devices) =>
        Store.Run(auth, "error: unauthorized", caller =>
        {
            if (string.IsNullOrWhiteSpace(reasonCode) || string.IsNullOrWhiteSpace(reasonText)) return MissingReason + ", nothing was changed";
            var now = Store.Now;
            var live = Actions.Where(a => a.GroupId == groupId && a.IsActiveAt(now)).ToList();
            if (live.Count == 0) return "error: the sanction was already lifted or has run out";
            var wanted = live.Select(a => (type: a.SubjectType, value: a.SubjectValue)).ToList();
            void Replace(string type, List<string>? values)
            {
                if (values == null) return;
                wanted.RemoveAll(w => w.type == type);
                wanted.AddRange(values.Where(v => !string.IsNullOrEmpty(v)).Select(v => (type, v)));
            }
            if (selectionLoaded)
            {
                Replace("account", accounts);
                if (subjects?.Contains("ip") == true) Replace("ip", ips);
                if (subjects?.Contains("device") == true) Replace("device", devices);
            }
            wanted = wanted.Distinct().ToList();
            if (wanted.Count == 0) return "error: no account, IP or device would remain";

            var first = live[0];
            foreach (var row in live)
            {
                if (!wanted.Contains((row.SubjectType, row.SubjectValue)))
                {
                    Lift(row, caller.Uuid, now);
                    continue;
                }
                row.Scope = scope == "arena" ? "arena" : "app";
                row.ArenaIds = row.Scope == "arena" ? (arenaIds ?? new()).ToList() : new List<string>();
                row.ReasonCode = reasonCode;
                row.ReasonText = reasonText;
                row.AdminComment = adminComment ?? "";
                row.IsPermanent = hours <= 0;
                row.ExpiresAt = hours > 0 ? now + hours * UnixMs.Hour : 0;
            }
            foreach (var (type, value) in wanted.Where(w => !live.Any(a => a.SubjectType == w.type && a.SubjectValue == w.value)))
                Actions.Add(NewAction(groupId, first.Kind, type, value, string.IsNullOrEmpty(targetUuid) ? first.AccountUuid : targetUuid, scope,
                    arenaIds ?? new(), reasonCode, reasonText, adminComment ?? "", caller.Uuid, now, hours, first.SourceReportIds));
            return "ok";
        });

    /// <summary>Lifts every row of the group; throws when the group is unknown or the call is refused.</summary>
    public static async Task LiftModerationAction(PlayerAuthenticationInfo auth, string groupId)
    {
        var error = await Store.Run(auth, "unauthorized", caller =>
        {
            var group = Actions.Where(a => a.GroupId == groupId).ToList();
            if (group.Count == 0) return "not_found";
            foreach (var row in group.Where(a => a.Active))
                Lift(row, caller.Uuid, Store.Now);
            return "";
        });
        if (error != "")
            throw new InvalidOperationException("The sanction was not lifted (" + error + ").");
    }

    /// <summary>The subjects the group holds in force; null for an unknown group.</summary>
    public static Task<ModerationGroupSubjects?> GetModerationGroup(PlayerAuthenticationInfo auth, string groupId) =>
        Store.Run<ModerationGroupSubjects?>(auth, null, caller =>
        {
            var live = Actions.Where(a => a.GroupId == groupId && a.IsActiveAt(Store.Now)).ToList();
            if (!Actions.Any(a => a.GroupId == groupId)) return null;
            List<string> Of(string type) => live.Where(a => a.SubjectType == type).Select(a => a.SubjectValue).Distinct().ToList();
            return new ModerationGroupSubjects { Accounts = Of("account"), Ips = Of("ip"), Devices = Of("device") };
        });

    /// <summary>
    /// The accounts linked to the player through shared devices (followed up to three machines away) and shared IPs, with
    /// the addresses and devices they used. Recent leaves out links older than the link window; All and App keep them and
    /// mark them. Throws for an unknown player or a refused call.
    /// </summary>
    public static async Task<BanTargetOptions> GetBanTargets(PlayerAuthenticationInfo auth, string targetUuid, string groupId, IdentityLinkScope scope)
    {
        var options = await Store.Run<BanTargetOptions?>(auth, null, caller =>
        {
            var target = Accounts.FirstOrDefault(a => a.Uuid == targetUuid);
            if (target.Uuid == null) return null;
            var now = Store.Now;
            var windowStart = now - LinkWindowDays * UnixMs.Day;
            var all = scope != IdentityLinkScope.Recent;
            // Alt-immune accounts are never linked, either way round.
            var records = Accounts.Where(a => a.Uuid == target.Uuid || (!a.IsAltImmune && !target.IsAltImmune))
                .ToDictionary(a => a.Uuid, a => a.LoginRecords.Where(r => all || r.Date >= windowStart).ToList());
            bool Recent(string uuid, Func<PlayerAccountLoginRecord, string> key, string value) =>
                records[uuid].Any(r => key(r) == value && r.Date >= windowStart);

            var rows = new List<BanTargetAccount>
            {
                new() { Uuid = target.Uuid, DisplayName = target.DisplayName, IsTarget = true, IsDirect = true, IsInWindow = true, Hops = 0 },
            };
            var queue = new Queue<BanTargetAccount>(rows);
            var truncated = false;
            while (queue.Count > 0 && !truncated)
            {
                var from = queue.Dequeue();
                if (from.Hops >= MaxHops) continue;
                foreach (var (uuid, theirs) in records)
                {
                    if (rows.Any(r => r.Uuid == uuid)) continue;
                    var device = records[from.Uuid].Select(r => r.DeviceId).Where(v => v != "").Intersect(theirs.Select(r => r.DeviceId)).FirstOrDefault();
                    var ip = records[from.Uuid].Select(r => r.IpAddress).Where(v => v != "").Intersect(theirs.Select(r => r.IpAddress)).FirstOrDefault();
                    if (device == null && ip == null) continue;
                    if (rows.Count >= RingCap) { truncated = true; break; }
                    var type = device != null ? "device" : "ip";
                    var via = device ?? ip!;
                    Func<PlayerAccountLoginRecord, string> key = device != null ? r => r.DeviceId : r => r.IpAddress;
                    var row = new BanTargetAccount
                    {
                        Uuid = uuid,
                        DisplayName = AccountsApi.DisplayNameOf(uuid),
                        LinkType = from.Hops == 0 ? type : "",
                        LinkVia = via,
                        Hops = from.Hops + 1,
                        IsDirect = from.Hops == 0 && type == "device",
                        IsInWindow = from.IsInWindow && Recent(from.Uuid, key, via) && Recent(uuid, key, via),
                    };
                    rows.Add(row);
                    // Only a shared machine leads further: a shared address alone says little about who sits behind it.
                    if (type == "device") queue.Enqueue(row);
                }
            }
            foreach (var row in rows)
                row.ActiveSanctionLabel = SanctionLabel("account", row.Uuid, now);

            // The subjects of the ban being edited are listed even when they no longer link.
            var editing = Actions.Where(a => a.GroupId == groupId && groupId != "" && a.IsActiveAt(now)).ToList();
            foreach (var uuid in editing.Where(a => a.SubjectType == "account" && !rows.Any(r => r.Uuid == a.SubjectValue)).Select(a => a.SubjectValue).Distinct())
                rows.Add(new BanTargetAccount { Uuid = uuid, DisplayName = AccountsApi.DisplayNameOf(uuid), LinkVia = "in this ban", Hops = MaxHops, ActiveSanctionLabel = SanctionLabel("account", uuid, now) });

            List<BanTargetValue> Values(string type, Func<PlayerAccountLoginRecord, string> key)
            {
                var mine = records[target.Uuid];
                var latest = mine.OrderByDescending(r => r.Date).Select(key).FirstOrDefault(v => v != "");
                var seen = rows.Where(r => records.ContainsKey(r.Uuid)).SelectMany(r => records[r.Uuid]).Select(key)
                    .Concat(editing.Where(a => a.SubjectType == type).Select(a => a.SubjectValue)).Where(v => v != "").Distinct();
                return seen.Select(value =>
                {
                    var uses = Accounts.SelectMany(a => a.LoginRecords.Where(r => key(r) == value).Select(r => (a.Uuid, r.Date))).ToList();
                    return new BanTargetValue
                    {
                        Value = value,
                        BelongsToTarget = mine.Any(r => key(r) == value),
                        IsLatestForTarget = value == latest,
                        Accounts = uses.Select(u => u.Uuid).Distinct().Count(),
                        AccountsInWindow = uses.Where(u => u.Date >= windowStart).Select(u => u.Uuid).Distinct().Count(),
                        WindowDays = LinkWindowDays,
                        Logins = uses.Count,
                        LastSeenMs = uses.Count > 0 ? uses.Max(u => u.Date) : 0,
                        ActiveSanctionLabel = SanctionLabel(type, value, now),
                    };
                }).OrderByDescending(v => v.BelongsToTarget).ThenByDescending(v => v.IsLatestForTarget).ThenByDescending(v => v.LastSeenMs).ToList();
            }

            var options = new BanTargetOptions
            {
                Accounts = rows,
                Ips = Values("ip", r => r.IpAddress),
                Devices = Values("device", r => r.DeviceId),
                LinkWindowDays = LinkWindowDays,
                IncludesExpiredLinks = all,
                RingTruncated = truncated,
                DirectAccountCount = rows.Count(r => r.IsDirect && r.IsInWindow),
                DirectAllAccountCount = rows.Count(r => r.IsDirect),
            };
            options.DirectIpCount = options.Ips.Count(i => i.BelongsToTarget);
            options.DirectDeviceCount = options.Devices.Count(d => d.BelongsToTarget);
            return options;
        });
        return options ?? throw new InvalidOperationException("No ban targets for this player.");
    }

    private static bool BanValue(PlayerAccount caller, string type, string value, long untilMs, string reason)
    {
        if (string.IsNullOrWhiteSpace(value)) return false;
        var now = Store.Now;
        var row = NewAction(Store.NewId(), "ban", type, value, "", "app", new(), "custom", reason ?? "", "", caller.Uuid, now, 0, null);
        row.IsPermanent = untilMs == -2;
        row.ExpiresAt = untilMs == -2 ? 0 : untilMs;
        Actions.Add(row);
        return true;
    }

    private static bool UnbanValue(PlayerAccount caller, string type, string value)
    {
        var now = Store.Now;
        var live = Actions.Where(a => a.SubjectType == type && a.SubjectValue == value && a.IsActiveAt(now)).ToList();
        foreach (var row in live)
            Lift(row, caller.Uuid, now);
        return live.Count > 0;
    }

    /// <summary>Bans the address until untilMs (epoch ms), or for good with -2.</summary>
    public static Task BanIp(PlayerAuthenticationInfo auth, string ip, long untilMs, string reason) =>
        Store.Run(auth, false, caller => BanValue(caller, "ip", ip, untilMs, reason));

    public static Task UnbanIp(PlayerAuthenticationInfo auth, string ip) => Store.Run(auth, false, caller => UnbanValue(caller, "ip", ip));

    public static Task BanDevice(PlayerAuthenticationInfo auth, string deviceId, long untilMs, string reason) =>
        Store.Run(auth, false, caller => BanValue(caller, "device", deviceId, untilMs, reason));

    public static Task UnbanDevice(PlayerAuthenticationInfo auth, string deviceId) => Store.Run(auth, false, caller => UnbanValue(caller, "device", deviceId));

    /// <summary>Empties the account's login records; alsoFromRelated also takes its devices off the accounts linked to it.</summary>
    public static Task ClearLoginRecords(PlayerAuthenticationInfo auth, string uuid, bool alsoFromRelated) =>
        Store.Run(auth, false, caller =>
        {
            int index = Accounts.FindIndex(a => a.Uuid == uuid);
            if (index < 0) return false;
            var account = Accounts[index];
            if (alsoFromRelated)
            {
                var devices = account.LoginRecords.Select(r => r.DeviceId).Where(d => d != "").ToHashSet();
                foreach (var alt in AccountsApi.AltsOf(account))
                {
                    int altIndex = Accounts.FindIndex(a => a.Uuid == alt);
                    var related = Accounts[altIndex];
                    related.LoginRecords = related.LoginRecords.Where(r => !devices.Contains(r.DeviceId)).ToList();
                    Accounts[altIndex] = related;
                }
            }
            account.LoginRecords = new List<PlayerAccountLoginRecord>();
            Accounts[index] = account;
            AdminAuditApi.Write(caller.DisplayName, "login_records_cleared", uuid, alsoFromRelated ? "Its devices were taken off the linked accounts too." : "");
            return true;
        });

    public static Task SetAltImmune(PlayerAuthenticationInfo auth, string uuid, bool immune) =>
        Store.Run(auth, false, caller =>
        {
            int index = Accounts.FindIndex(a => a.Uuid == uuid);
            if (index < 0) return false;
            var account = Accounts[index];
            account.IsAltImmune = immune;
            Accounts[index] = account;
            return true;
        });

    /// <summary>The devices and addresses the account signs in from, most used first; null for an unknown account.</summary>
    public static Task<PlayLocations?> GetPlayLocations(PlayerAuthenticationInfo auth, string uuid) =>
        Store.Run<PlayLocations?>(auth, null, caller =>
        {
            var account = Accounts.FirstOrDefault(a => a.Uuid == uuid);
            if (account.Uuid == null) return null;
            var now = Store.Now;
            var windowStart = now - LinkWindowDays * UnixMs.Day;
            List<PlayLocation> Rows(IEnumerable<PlayerAccountLoginRecord> mine, Func<PlayerAccountLoginRecord, string> key)
            {
                var latest = account.LoginRecords.OrderByDescending(r => r.Date).Select(key).FirstOrDefault(v => v != "");
                return mine.Where(r => key(r) != "").GroupBy(key).Select(g =>
                {
                    var newest = g.OrderByDescending(r => r.Date).First();
                    var users = Accounts.Where(a => a.LoginRecords.Any(r => key(r) == g.Key)).ToList();
                    return new PlayLocation
                    {
                        Value = g.Key,
                        CountryIso = newest.CountryIso,
                        CountryName = newest.CountryName,
                        Days = g.Select(r => DateTimeOffset.FromUnixTimeMilliseconds(r.Date).UtcDateTime.Date).Distinct().Count(),
                        IsLatest = g.Key == latest,
                        Accounts = users.Count,
                        AccountsInWindow = users.Count(a => a.LoginRecords.Any(r => key(r) == g.Key && r.Date >= windowStart)),
                        FirstSeenMs = g.Min(r => r.Date),
                        LastSeenMs = newest.Date,
                    };
                }).OrderByDescending(p => p.Days).ThenByDescending(p => p.LastSeenMs).ToList();
            }
            return new PlayLocations
            {
                Devices = Rows(account.LoginRecords, r => r.DeviceId),
                Ips = Rows(account.LoginRecords.Where(r => r.Date >= now - IpRetentionDays * UnixMs.Day), r => r.IpAddress),
                LinkWindowDays = LinkWindowDays,
                IpRetentionDays = IpRetentionDays,
            };
        });

    /// <summary>Lifts the account's own sanctions in force (and an old-style suspension); the client records the appeal.</summary>
    public static Task<BanAppealAcceptOutcome> AcceptBanAppeal(PlayerAuthenticationInfo auth, string accountUuid, string reportId) =>
        Store.Run(auth, new BanAppealAcceptOutcome(), caller =>
        {
            int index = Accounts.FindIndex(a => a.Uuid == accountUuid);
            if (index < 0) return new BanAppealAcceptOutcome { ResidualBlock = "No account with this id exists, so nothing was lifted." };
            var now = Store.Now;
            var own = Actions.Where(a => a.SubjectType == "account" && a.SubjectValue == accountUuid && a.IsActiveAt(now)).ToList();
            foreach (var row in own)
                Lift(row, caller.Uuid, now);
            var lifted = own.Count;
            var account = Accounts[index];
            if (account.SuspendedUntil == -2 || account.SuspendedUntil > now)
            {
                account.SuspendedUntil = -1;
                account.SuspendedFor = "";
                account.PenaltyRecords.Add(new PlayerAccountPenaltyRecord(now, account.DisplayName + " was pardoned by " + caller.DisplayName + "."));
                Accounts[index] = account;
                lifted++;
            }
            var blocked = Actions.Where(a => a.IsActiveAt(now) && account.LoginRecords.Any(r =>
                    (a.SubjectType == "ip" && r.IpAddress == a.SubjectValue) || (a.SubjectType == "device" && r.DeviceId == a.SubjectValue)))
                .Select(a => (a.SubjectType == "ip" ? "IP address " : "device ") + a.SubjectValue).Distinct().ToList();
            return new BanAppealAcceptOutcome
            {
                AccountFound = true,
                RowsLifted = lifted,
                ResidualBlock = blocked.Count == 0 ? "" : "They still sign in from a banned " + string.Join(" and ", blocked) + ". Lift that ban from the account it was issued on.",
            };
        });

    /// <summary>Grants workshop access and closes the request on the backend, since the client only marks it locally.</summary>
    public static Task<WorkshopAccessGrantOutcome> AcceptWorkshopRequest(PlayerAuthenticationInfo auth, string accountUuid, string reportId, string note) =>
        Store.Run(auth, new WorkshopAccessGrantOutcome { FailureReason = "The server refused the request." }, caller =>
        {
            int index = Accounts.FindIndex(a => a.Uuid == accountUuid);
            if (index < 0) return new WorkshopAccessGrantOutcome { FailureReason = "No account with this id exists." };
            int reportIndex = ReportsApi.Reports.FindIndex(r => r.Id == reportId);
            if (reportIndex < 0 || !ReportQueue.IsWorkshopRequest(ReportsApi.Reports[reportIndex]))
                return new WorkshopAccessGrantOutcome { FailureReason = "The request was not found." };
            var account = Accounts[index];
            var permissions = account.SystemPermissions ?? new PlayerAccountSystemPermissions();
            var alreadyHad = permissions.WorkshopAccess;
            permissions.WorkshopAccess = true;
            account.SystemPermissions = permissions;
            Accounts[index] = account;

            var report = ReportsApi.Reports[reportIndex];
            report.Status = "handled";
            report.Resolved = true;
            report.Actions.Add(new ReportInfoActionRecord(Store.Now, caller.Uuid,
                "[handled] Approved. Your account can publish to the workshop now, so open Workshop Studio and sign in." + (string.IsNullOrWhiteSpace(note) ? "" : " " + note.Trim())));
            ReportsApi.Reports[reportIndex] = report;
            return new WorkshopAccessGrantOutcome { Granted = true, AlreadyHad = alreadyHad };
        });
}
