// Stand-in for the backend: the account names other endpoints put into their answers.
namespace QuabeVio.Shared.API;

public static partial class AccountsApi
{
    /// <summary>The account's display name, or "" for an unknown uuid.</summary>
    internal static string DisplayNameOf(string uuid) => Accounts.FirstOrDefault(a => a.Uuid == uuid).DisplayName ?? "";

    internal static bool Exists(string uuid) => Accounts.Any(a => a.Uuid == uuid);

    /// <summary>The uuid of the account with this display name, or "" when there is none.</summary>
    internal static string UuidOf(string displayName) => Accounts.FirstOrDefault(a => a.DisplayName == displayName).Uuid ?? "";
}
