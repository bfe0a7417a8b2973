// Stand-in for QuabeVio.Shared's public API records: the bearer tokens other software reads the backend with, the
// endpoint catalogue and the OAuth applications that sign players in.
namespace QuabeVio.Shared.Data.Api;

public class ApiTokenInfo
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    // The first characters of the secret; the secret itself is not kept.
    public string TokenPrefix { get; set; } = "";
    public string CreatedByDisplayName { get; set; } = "";
    public List<string> Scopes { get; set; } = new();
    public int RateLimitPerMin { get; set; }
    public long CallCount { get; set; }
    // Unix ms; 0 means never.
    public long LastUsedAtMs { get; set; }
    public long CreatedAtMs { get; set; }
    public long ExpiresAtMs { get; set; }
    public bool IsRevoked { get; set; }
    public bool IsExpired { get; set; }
    // Neither revoked nor expired.
    public bool IsActive { get; set; }
}

/// <summary>The answer to a token creation: the full secret, handed out this once.</summary>
public class ApiTokenCreated
{
    public string Id { get; set; } = "";
    public string Secret { get; set; } = "";
}

public static class ApiTokenScopes
{
    public static IEnumerable<string> All { get; } = new[] { "read:players", "read:matches", "read:replays", "read:arenas", "read:tournaments", "read:stats" };
}

public class ApiEndpointInfo
{
    // Public, Token, Player, Admin or Infra.
    public string Tier { get; set; } = "";
    public string Verb { get; set; } = "";
    public string Url { get; set; } = "";
    public string Permission { get; set; } = "";
    public string Scope { get; set; } = "";
    public string Note { get; set; } = "";
}

public class AdminOAuthClient
{
    public string ClientId { get; set; } = "";
    public string Name { get; set; } = "";
    public bool Revoked { get; set; }
    // A phone or desktop app: no secret, PKCE only.
    public bool IsPublic { get; set; }
    public int ActiveTokens { get; set; }
    public long CreatedAtMs { get; set; }
    public List<string> RedirectUris { get; set; } = new();
}

/// <summary>Error "" with ClientId set on success; ClientSecret is "" for a public client.</summary>
public class AdminOAuthClientCreated
{
    public string Error { get; set; } = "";
    public string ClientId { get; set; } = "";
    public string ClientSecret { get; set; } = "";
}
