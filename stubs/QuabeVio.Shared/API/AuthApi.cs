// Stand-in for the backend's sign-in endpoint, answered from the in-process store.
using QuabeVio.Shared.Data.Accounts;

namespace QuabeVio.Shared.API;

public static class AuthApi
{
    /// <summary>("", the caller's own account) when the email and password hash match a stored account, else (reason, null).</summary>
    public static Task<(string, PlayerAccount?)> Authenticate(string email, string passwordHash) => Store.Use<(string, PlayerAccount?)>(() =>
    {
        var account = Store.Table<PlayerAccount>("accounts").FirstOrDefault(a => string.Equals(a.Email, email?.Trim(), StringComparison.OrdinalIgnoreCase));
        if (account.Uuid == null || account.Password != passwordHash)
            return ("Wrong email or password.", null);
        return ("", account);
    });
}
