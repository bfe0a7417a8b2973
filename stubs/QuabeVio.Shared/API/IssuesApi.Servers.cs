// Stand-in for the backend's single-issue endpoint, answered from the in-process store.
using QuabeVio.Shared.Data.Accounts;

namespace QuabeVio.Shared.API;

public static partial class IssuesApi
{
    /// <summary>"ok" once deleted, "not_found" when it is already gone.</summary>
    public static Task<string> DeleteIssue(PlayerAuthenticationInfo auth, string issueId) =>
        Store.Run(auth, "unauthorized", caller => Issues.RemoveAll(i => i.Id == issueId) > 0 ? "ok" : "not_found");
}
