// Stand-in for the backend's API access endpoints (bearer tokens, the endpoint catalogue, OAuth applications), answered
// from the in-process store. Only a token's prefix is kept; the secret is handed out once, at creation.
using System.Security.Cryptography;
using QuabeVio.Shared.Data.Accounts;
using QuabeVio.Shared.Data.Api;

namespace QuabeVio.Shared.API;

public static class ApiAccessApi
{
    private static List<ApiTokenInfo> Tokens => Store.Table<ApiTokenInfo>("api_tokens");
    private static List<ApiEndpointInfo> Endpoints => Store.Table<ApiEndpointInfo>("api_endpoints");
    private static List<AdminOAuthClient> Clients => Store.Table<AdminOAuthClient>("oauth_clients");

    // Tokens and apps are managed with the EditServers right, the one the page's refusal names.
    private static bool MayManage(PlayerAccount caller) => caller.SystemPermissions.EditServers;

    private static string Secret(string prefix) => prefix + Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();

    /// <summary>Every token with its state as of now; with includeInactive false only the active ones.</summary>
    public static Task<List<ApiTokenInfo>> GetTokens(PlayerAuthenticationInfo auth, bool includeInactive) =>
        Store.Run(auth, new List<ApiTokenInfo>(), caller =>
        {
            var now = Store.Now;
            var tokens = Store.Copy(Tokens).OrderByDescending(t => t.CreatedAtMs).ToList();
            foreach (var t in tokens)
            {
                t.IsExpired = t.ExpiresAtMs > 0 && t.ExpiresAtMs <= now;
                t.IsActive = !t.IsRevoked && !t.IsExpired;
            }
            return includeInactive ? tokens : tokens.Where(t => t.IsActive).ToList();
        });

    /// <summary>The new token's secret, or null when refused or the input is unusable.</summary>
    public static Task<ApiTokenCreated?> CreateToken(PlayerAuthenticationInfo auth, string name, List<string> scopes, int rateLimitPerMin, long expiresAtMs) =>
        Store.Run<ApiTokenCreated?>(auth, null, caller =>
        {
            if (!MayManage(caller) || string.IsNullOrWhiteSpace(name) || rateLimitPerMin <= 0) return null;
            var secret = Secret("qv_");
            var token = new ApiTokenInfo
            {
                Id = Store.NewId(),
                Name = name.Trim(),
                TokenPrefix = secret.Substring(0, 10),
                CreatedByDisplayName = caller.DisplayName,
                Scopes = scopes.Intersect(ApiTokenScopes.All).ToList(),
                RateLimitPerMin = rateLimitPerMin,
                CreatedAtMs = Store.Now,
                ExpiresAtMs = Math.Max(0, expiresAtMs),
            };
            Tokens.Add(token);
            return new ApiTokenCreated { Id = token.Id, Secret = secret };
        });

    /// <summary>Changes name, scopes, rate and expiry; the secret stays. "ok" or the reason.</summary>
    public static Task<string> UpdateToken(PlayerAuthenticationInfo auth, string id, string name, List<string> scopes, int rateLimitPerMin, long expiresAtMs) =>
        Store.Run(auth, "unauthorized", caller =>
        {
            if (!MayManage(caller)) return "unauthorized";
            var token = Tokens.FirstOrDefault(t => t.Id == id);
            if (token == null) return "not_found";
            if (token.IsRevoked) return "revoked";
            if (string.IsNullOrWhiteSpace(name)) return "name_required";
            if (rateLimitPerMin <= 0) return "bad_rate_limit";
            token.Name = name.Trim();
            token.Scopes = scopes.Intersect(ApiTokenScopes.All).ToList();
            token.RateLimitPerMin = rateLimitPerMin;
            token.ExpiresAtMs = Math.Max(0, expiresAtMs);
            return "ok";
        });

    public static Task<string> RevokeToken(PlayerAuthenticationInfo auth, string id) =>
        Store.Run(auth, "unauthorized", caller =>
        {
            if (!MayManage(caller)) return "unauthorized";
            var token = Tokens.FirstOrDefault(t => t.Id == id);
            if (token == null) return "not_found";
            if (token.IsRevoked) return "already_revoked";
            token.IsRevoked = true;
            return "ok";
        });

    /// <summary>The catalogue of routes the backend serves.</summary>
    public static Task<List<ApiEndpointInfo>> GetEndpoints(PlayerAuthenticationInfo auth) =>
        Store.Run(auth, new List<ApiEndpointInfo>(), caller => Endpoints);

    /// <summary>Every registered application, revoked ones too.</summary>
    public static Task<List<AdminOAuthClient>> GetOAuthClients(PlayerAuthenticationInfo auth) =>
        Store.Run(auth, new List<AdminOAuthClient>(), caller => Clients);

    /// <summary>Registers an application; a confidential one gets a secret. A refusal comes back in Error.</summary>
    public static Task<AdminOAuthClientCreated> CreateOAuthClient(PlayerAuthenticationInfo auth, string name, List<string> redirectUris, bool isPublic) =>
        Store.Run(auth, new AdminOAuthClientCreated { Error = "You are not signed in." }, caller =>
        {
            if (!MayManage(caller)) return new AdminOAuthClientCreated { Error = "Registering applications needs the EditServers permission." };
            if (string.IsNullOrWhiteSpace(name)) return new AdminOAuthClientCreated { Error = "Give the application a name." };
            if (redirectUris.Count == 0) return new AdminOAuthClientCreated { Error = "Add at least one redirect URI." };
            var bad = redirectUris.FirstOrDefault(u => !Uri.TryCreate(u, UriKind.Absolute, out _));
            if (bad != null) return new AdminOAuthClientCreated { Error = "Not an absolute URI: " + bad };
            var client = new AdminOAuthClient
            {
                ClientId = "oc_" + Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant(),
                Name = name.Trim(),
                IsPublic = isPublic,
                CreatedAtMs = Store.Now,
                RedirectUris = redirectUris.ToList(),
            };
            Clients.Add(client);
            return new AdminOAuthClientCreated { ClientId = client.ClientId, ClientSecret = isPublic ? "" : Secret("ocs_") };
        });

    /// <summary>Revokes the application and the tokens it was issued. "ok" or the reason.</summary>
    public static Task<string> RevokeOAuthClient(PlayerAuthenticationInfo auth, string clientId) =>
        Store.Run(auth, "unauthorized", caller =>
        {
            if (!MayManage(caller)) return "unauthorized";
            var client = Clients.FirstOrDefault(c => c.ClientId == clientId);
            if (client == null) return "not_found";
            if (client.Revoked) return "already_revoked";
            client.Revoked = true;
            client.ActiveTokens = 0;
            return "ok";
        });
}
