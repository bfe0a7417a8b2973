// Stand-in for QuabeVio.Shared's application records: the programs whose builds the backend publishes.
namespace QuabeVio.Shared.Data.Applications;

public class ApplicationInfo
{
    public string Id { get; set; } = System.Guid.NewGuid().ToString();
    public string Name { get; set; } = "";
    // Keyed by branch name.
    public Dictionary<string, ApplicationBranch> Branches { get; set; } = new();
    // Keyed by the token itself.
    public Dictionary<string, ApplicationAccessToken> AccessTokens { get; set; } = new();

    public ApplicationInfo() { }

    public ApplicationInfo(string id, string name, Dictionary<string, ApplicationBranch> branches, Dictionary<string, ApplicationAccessToken> accessTokens)
    {
        Id = id;
        Name = name;
        Branches = branches;
        AccessTokens = accessTokens;
    }
}

public class ApplicationBranch
{
    public string Name { get; set; } = "";
    public string Md5Hash { get; set; } = "";
    // "a.b.c.d".
    public string Version { get; set; } = "1.0.0.0";

    public ApplicationBranch() { }

    public ApplicationBranch(string name, string md5Hash, string version)
    {
        Name = name;
        Md5Hash = md5Hash;
        Version = version;
    }
}

public class ApplicationAccessToken
{
    public string Name { get; set; } = "";
    public string AccessToken { get; set; } = "";

    public ApplicationAccessToken() { }

    public ApplicationAccessToken(string name, string accessToken)
    {
        Name = name;
        AccessToken = accessToken;
    }
}
