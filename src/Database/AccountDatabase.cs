using QuabeVio.MissionControl.Logic;
using QuabeVio.Shared.API;
using QuabeVio.Shared.Data.Accounts;
using QuabeVio.SharedUi.Elements;
using QuabeVio.SharedUi.Elements.BuiltInPopups;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace QuabeVio.MissionControl.Database;

public static class AccountDatabase
{
    /// <summary>
    /// Order is accounts with login records first, then by display name; _byUuid indexes depend on
    /// it and must be rebuilt after any reorder.
    /// </summary>
    public static List<PlayerAccount> Accounts = new();

    // uuid -> index into Accounts. Rebuilt by Reload().
    private static Dictionary<string, int> _byUuid = new();

    // ---- Lazy detail fetch -------------------------------------------------
    // List endpoint ships stub PlayerAccounts (UUID + displayName + email +
    // perms + avatar + suspension only). EnsureFullDetail(uuid) lazily
    // fetches the full record the first time + caches it into Accounts[i]
    // so subsequent lookups are instant. Cleared with the rest on auth
    // lifecycle.
    private static HashSet<string> _hydrated = new();

    public static int IndexOfUuid(string uuid)
    {
        if (string.IsNullOrEmpty(uuid)) return -1;
        // A uuid missing from the index gives -1 even when it is in Accounts, if the index was not
        // rebuilt.
        if (!_byUuid.TryGetValue(uuid, out int idx)) return -1;
        // Defensive: if a stale index slipped through (e.g. Accounts was
        // mutated outside a rebuild path), fall through to a -1 rather than
        // throwing on the subsequent Accounts[i] access.
        return (idx >= 0 && idx < Accounts.Count) ? idx : -1;
    }

    public static PlayerAccount ByUuid(string uuid)
    {
        int idx = IndexOfUuid(uuid);
        // Returns the default PlayerAccount for an unknown uuid, not null-like; callers must check
        // Uuid.
        return idx >= 0 ? Accounts[idx] : default;
    }

    // Alt knowledge, search tags and name history per account. Filled from
    // the list endpoint, rebuilt on each reload, and cleared with the rest.
    public static Dictionary<string, List<string>> AccountAltAccounts = new();
    public static Dictionary<string, List<string>> AccountQueryTags = new();
    public static Dictionary<string, List<string>> AccountPreviousNames = new();

    public static void RebuildUuidIndex()
    {
        // Built into a new dictionary and swapped in, so readers never see a half-built index;
        // duplicate uuids keep the last index.
        var next = new Dictionary<string, int>(Accounts.Count);
        for (int i = 0; i < Accounts.Count; i++)
        {
            string u = Accounts[i].Uuid;
            if (!string.IsNullOrEmpty(u)) next[u] = i;
        }
        _byUuid = next;
    }

    private static List<string> BuildQueryTags(string displayName, string email, string uuid, List<string>? previousNames)
    {
        // Capacity is the three fixed tags plus one per earlier name.
        var tags = new List<string>(3 + (previousNames?.Count ?? 0));
        tags.Add((displayName ?? "").ToLower());
        tags.Add((email ?? "").ToLower());
        tags.Add((uuid ?? "").ToLower());
        if (previousNames != null)
            foreach (var n in previousNames)
                tags.Add((n ?? "").ToLower());
        return tags;
    }

    public static async Task EnsureLoaded()
    {
        // Only an empty list triggers a fetch, so an account set that really is empty is refetched
        // on every call.
        if (Accounts.Count > 0) return;
        await Reload();
    }

    public static bool CanLoad()
    {
        return AuthManager.IsAuthenticated && AuthManager.CurentUser.HasPermissionsForMissionControl();
    }

    public static async Task Reload()
    {
        if (!CanLoad())
            return;

        // Fetch the list AND alt info in one query. The alt UUIDs land in
        // the side-channel AccountAltAccounts dictionary below, not in the
        // stubs.
        var accountsResponse = await AccountsApi.GetAccountsList(AuthManager.CurentUser.AuthInfo());
        // Slim stubs only — search/list never read SkillRating, LoginRecords,
        // PasswordHash, MfaCredentials, or device tags. Those ride in detail
        // via EnsureFullDetail.
        Accounts = accountsResponse.Values
            .OrderByDescending(item => item.HasLoginRecords)
            .ThenBy(item => item.DisplayName)
            .Select(item => StubFromSlim(item))
            .ToList();
        // Fresh stubs replace hydrated records, so the hydration marks must go with them or stubs
        // would be returned as full.
        _hydrated.Clear();

        RebuildUuidIndex();

        // Populate the per-account search corpus + alt knowledge from the
        // single query above. After this, admin can search by display name,
        // email, UUID or an earlier name without per-account detail fetches.
        AccountAltAccounts.Clear();
        // Dictionaries are keyed from the raw response, so they can hold entries for uuids that
        // the index skipped.
        AccountQueryTags.Clear();
        AccountPreviousNames.Clear();
        foreach (var slim in accountsResponse.Values)
        {
            var history = slim.PreviousNames ?? new List<string>();
            AccountQueryTags[slim.Uuid] = BuildQueryTags(slim.DisplayName, slim.Email, slim.Uuid, history);
            AccountPreviousNames[slim.Uuid] = history;
            AccountAltAccounts[slim.Uuid] = slim.AltAccountUuids ?? new List<string>();
        }
    }

    /// Project a slim list row onto a PlayerAccount with only the fields the
    /// list carries. Everything else (skill ratings, login history, MFA,
    /// device tags) is empty until EnsureFullDetail fetches the full record.
    static PlayerAccount StubFromSlim(Shared.Data.Accounts.AccountListItem s)
    {
        return new PlayerAccount()
        {
            Uuid = s.Uuid,
            DisplayName = s.DisplayName,
            Email = s.Email,
            HasAvatar = s.HasAvatar,
            SuspendedUntil = s.SuspendedUntil,
            SystemPermissions = s.SystemPermissions,
            // AltAccountUuids stays default; the AccountAltAccounts dict
            // holds the alt lookup.
        };
    }

    /// <summary>
    /// Hydrate the cached stub for <paramref name="uuid"/> with its full
    /// PlayerAccount detail if not already done. Returns the (possibly
    /// refreshed) stub. Safe to call repeatedly — cheap on cache-hit.
    /// </summary>
    public static async Task<PlayerAccount> EnsureFullDetail(string uuid)
    {
        int idx = IndexOfUuid(uuid);
        if (idx < 0) return default;
        // Cache hit avoids the network call; the entry stays hydrated until the next Reload or
        // Clear.
        if (_hydrated.Contains(uuid)) return Accounts[idx];

        var detailed = await AccountsApi.GetAccountByUuid(AuthManager.CurentUser.AuthInfo(), uuid);
        // Looked up again after the await because a Reload may have moved or removed the account.
        idx = IndexOfUuid(uuid);
        if (idx < 0) return detailed ?? default;
        if (detailed != null)
        {
            // Only a non-null response is cached; on null the stub is returned and a later call
            // retries.
            Accounts[idx] = detailed.Value;
            _hydrated.Add(uuid);
            return detailed.Value;
        }
        // idx was taken again after the await, so it points at this account.
        return Accounts[idx];
    }

    static string DescribeAccountSaveError(string code)
    {
        // Codes are trimmed before matching; a null or blank code takes the empty case.
        switch ((code ?? "").Trim())
        {
            case "display_name_too_short":
                return "That display name is too short. Use at least " + Shared.Data.Accounts.DisplayNameRules.MinLength + " characters. Nothing was saved.";
            case "display_name_too_long":
                return "That display name is too long. Use at most " + Shared.Data.Accounts.DisplayNameRules.MaxLength + " characters. Nothing was saved.";
            case "display_name_starts_with_space":
                return "A display name cannot start with a space. Nothing was saved.";
            case "display_name_invalid_characters":
                return "That display name has characters that are not allowed. Use letters, digits, or _ - . and space. Nothing was saved.";
            case "display_name_no_letters_or_digits":
                return "A display name needs at least one letter or number, otherwise the game cannot identify the player. Nothing was saved.";
            case "display_name_already_in_use":
                return "Another account already uses that display name. Nothing was saved.";
            case "user_not_found":
                return "That account no longer exists on the server. Nothing was saved.";
            case "":
                return "The server refused the save and gave no reason. Nothing was saved.";
            default:
                return "The server refused the save: " + code + ". Nothing was saved.";
        }
    }

    public static async Task<bool> UpdateAccount(PlayerAccount account)
    {
        int idxBefore = IndexOfUuid(account.Uuid);
        // Name is read before the save so a rename can be recorded in history afterwards.
        string nameBeforeSave = idxBefore >= 0 ? (Accounts[idxBefore].DisplayName ?? "") : "";

        var (saved, error) = await AccountsApi.UpdateAccountDetailed(AuthManager.CurentUser.AuthInfo(), account);
        if (saved == null)
        {
            // Shows the error itself; callers only learn success or failure from the bool.
            PopupVisualizer.ShowPopup(new MessagePopup("SAVE REJECTED", DescribeAccountSaveError(error), true));
            return false;
        }     

        var updated = saved.Value;
        // Looked up again after the await because a Reload may have moved the account.
        int idx = IndexOfUuid(account.Uuid);
        if (idx >= 0) Accounts[idx] = updated;   // detail response is the full record, supersede any stub
        // Marked hydrated even when the account is not in the list, leaving a mark without a
        // cached entry.
        _hydrated.Add(updated.Uuid);

        // Keep the name history and search tags in step with the saved record.
        var prevHistory = AccountPreviousNames.TryGetValue(updated.Uuid, out var pn) ? pn : new List<string>();
        // An unknown earlier name (account not cached) adds nothing to history.
        if (nameBeforeSave.Length > 0)
        {
            string newName = updated.DisplayName ?? "";
            // Skips duplicates, so renaming back and forth keeps each old name once.
            if (nameBeforeSave != newName && !prevHistory.Contains(nameBeforeSave))
                prevHistory.Add(nameBeforeSave);
        }
        AccountPreviousNames[updated.Uuid] = prevHistory;
        // Tags are rebuilt so searching finds the account by its new name and every earlier one.
        AccountQueryTags[updated.Uuid] = BuildQueryTags(updated.DisplayName, updated.Email, updated.Uuid, prevHistory);
        return true;
    }

    public static void Clear()
    {
        // Clears in place, so any caller holding the Accounts list also sees it empty.
        Accounts.Clear();
        _byUuid.Clear();
        _hydrated.Clear();
        AccountAltAccounts.Clear();
        AccountQueryTags.Clear();
        AccountPreviousNames.Clear();
    }

}
