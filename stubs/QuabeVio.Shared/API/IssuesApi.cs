// Stand-in for the backend's issue log endpoints, answered from the in-process store.
using QuabeVio.Shared.Data.Accounts;
using QuabeVio.Shared.Data.Issues;

namespace QuabeVio.Shared.API;

public static partial class IssuesApi
{
    internal static List<IssueInfo> Issues => Store.Table<IssueInfo>("issues");

    public static Task<Dictionary<string, IssueInfo>> GetIssues(PlayerAuthenticationInfo auth) =>
        Store.Run(auth, new Dictionary<string, IssueInfo>(), caller => Issues.ToDictionary(i => i.Id));

    /// <summary>Deletes every issue.</summary>
    public static Task ClearIssues(PlayerAuthenticationInfo auth) =>
        Store.Run(auth, 0, caller =>
        {
            int count = Issues.Count;
            Issues.Clear();
            return count;
        });
}
