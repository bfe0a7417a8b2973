// Stand-in for the backend's account endpoints, answered from the in-process store.
using QuabeVio.Shared.Data;
using QuabeVio.Shared.Data.Accounts;

namespace QuabeVio.Shared.API;

public static partial class AccountsApi
{
    private static List<PlayerAccount> Accounts => Store.Table<PlayerAccount>("accounts");
    private static List<UserNameHistoryEntry> NameHistory => Store.Table<UserNameHistoryEntry>("name_history");

    /// <summary>The address as lists show it: first letter, then stars up to the domain.</summary>
    internal static string MaskEmail(string? email)
    {
        if (string.IsNullOrEmpty(email)) return "";
        var at = email.IndexOf('@');
        return at <= 0 ? "***" : email[0] + "***" + email.Substring(at);
    }

    /// <summary>An account as other people's payloads carry it: masked address, no password.</summary>
    internal static PlayerAccount ForOthers(PlayerAccount account)
    {
        account.Email = MaskEmail(account.Email);
        account.Password = "";
        return account;
    }

    /// <summary>
    /// Accounts that shared an IP address or a device with this one inside the link window; older links are only listed
    /// on request (ManagementApi.GetBanTargets). Alt-immune accounts are left out both ways.
    /// </summary>
    internal static List<string> AltsOf(PlayerAccount account)
    {
        if (account.IsAltImmune) return new List<string>();
        var windowStart = Store.Now - ManagementApi.LinkWindowDays * UnixMs.Day;
        var mine = account.LoginRecords.Where(r => r.Date >= windowStart).SelectMany(r => new[] { "ip:" + r.IpAddress, "device:" + r.DeviceId }).Where(k => k.Length > 7 && !k.EndsWith(":")).ToHashSet();
        return Accounts.Where(a => a.Uuid != account.Uuid && !a.IsAltImmune
                && a.LoginRecords.Any(r => r.Date >= windowStart && (mine.Contains("ip:" + r.IpAddress) || mine.Contains("device:" + r.DeviceId))))
            .Select(a => a.Uuid).ToList();
    }

    /// <summary>The stored suspension, or the end of the live app-wide bans on the account when that is later; -2 for good.</summary>
    private static long SuspendedUntilOf(PlayerAccount account)
    {
        var now = Store.Now;
        var bans = ManagementApi.Actions.Where(a => a.Kind == "ban" && a.Scope == "app" && a.SubjectType == "account" && a.SubjectValue == account.Uuid && a.IsActiveAt(now)).ToList();
        return account.SuspendedUntil == -2 || bans.Any(b => b.IsPermanent) ? -2 : bans.Select(b => b.ExpiresAt).Append(account.SuspendedUntil).Max();
    }

    public static Task<Dictionary<string, AccountListItem>> GetAccountsList(PlayerAuthenticationInfo auth) =>
        Store.Run(auth, new Dictionary<string, AccountListItem>(), caller => Accounts.ToDictionary(a => a.Uuid, a => new AccountListItem
        {
            Uuid = a.Uuid,
            DisplayName = a.DisplayName,
            Email = MaskEmail(a.Email),
            HasAvatar = a.HasAvatar,
            SuspendedUntil = SuspendedUntilOf(a),
            SystemPermissions = a.SystemPermissions,
            HasLoginRecords = a.LoginRecords.Count > 0,
            PreviousNames = NameHistory.Where(h => h.Uuid == a.Uuid).OrderBy(h => h.ChangedAt).Select(h => h.OldName).ToList(),
            AltAccountUuids = AltsOf(a),
        }));

    public static Task<PlayerAccount?> GetAccountByUuid(PlayerAuthenticationInfo auth, string uuid) =>
        Store.Run<PlayerAccount?>(auth, null, caller =>
        {
            var account = Accounts.FirstOrDefault(a => a.Uuid == uuid);
            return account.Uuid == null ? null : ForOthers(account);
        });

    private static string NameError(string name, string uuid)
    {
        if (name.Length < DisplayNameRules.MinLength) return "display_name_too_short";
        if (name.Length > DisplayNameRules.MaxLength) return "display_name_too_long";
        if (name.StartsWith(" ")) return "display_name_starts_with_space";
        if (name.Any(c => !char.IsLetterOrDigit(c) && "_-. ".IndexOf(c) < 0)) return "display_name_invalid_characters";
        if (!name.Any(char.IsLetterOrDigit)) return "display_name_no_letters_or_digits";
        if (Accounts.Any(a => a.Uuid != uuid && string.Equals(a.DisplayName, name, StringComparison.OrdinalIgnoreCase))) return "display_name_already_in_use";
        return "";
    }

    /// <summary>
    /// Saves an edited account. The stored email and password stay: the editor only ever holds masked ones. So do the
    /// penalty records the server wrote since the editor loaded the account; the editor's own new ones are added.
    /// </summary>
    public static Task<(PlayerAccount? saved, string error)> UpdateAccountDetailed(PlayerAuthenticationInfo auth, PlayerAccount account) =>
        Store.Run<(PlayerAccount?, string)>(auth, (null, "unauthorized"), caller =>
        {
            int index = Accounts.FindIndex(a => a.Uuid == account.Uuid);
            if (index < 0) return (null, "user_not_found");
            var stored = Accounts[index];
            var name = account.DisplayName ?? "";
            if (name != stored.DisplayName)
            {
                var error = NameError(name, account.Uuid);
                if (error != "") return (null, error);
                NameHistory.Add(new UserNameHistoryEntry { Uuid = stored.Uuid, OldName = stored.DisplayName, ChangedAt = Store.Now, Source = "admin", ChangedBy = caller.Uuid });
                account.LastDisplayName = stored.DisplayName;
                account.DisplayNameChanged = Store.Now;
                AdminAuditApi.Write(caller.DisplayName, "account_renamed", stored.Uuid, stored.DisplayName + " → " + name);
            }
            account = Store.Copy(account);
            account.Email = stored.Email;
            account.Password = stored.Password;
            account.PenaltyRecords = stored.PenaltyRecords.Concat(account.PenaltyRecords.Where(r => !stored.PenaltyRecords.Any(s => s.Date == r.Date && s.Penalty == r.Penalty))).ToList();
            Accounts[index] = account;
            return (ForOthers(account), "");
        });
}
