/*
 * Fetches issues into a static list, newest first, and after each fetch rebuilds a parallel
 * dictionary of lowercase search tokens for every issue. Reload is serialised by a semaphore, so
 * the tokens are always rebuilt from one finished fetch at a time. ClearIssues clears on the
 * server and then locally, while Clear only empties the local state.
 */
using QuabeVio.MissionControl.Logic;
using QuabeVio.Shared.API;
using QuabeVio.Shared.Data.Issues;
using System.Collections.Generic;

namespace QuabeVio.MissionControl.Database
{
    // Client-reported issues, with their lowercased search tokens kept up to date.
    public static class IssueDatabase
    {
        public static List<IssueInfo> Issues = new List<IssueInfo>();

        // Lowercased search tokens for each issue, kept in step with Issues.
        public static Dictionary<string, List<string>> IssueQueryTags = new Dictionary<string, List<string>>();

        // Serialises Reload, so two reloads never rebuild the shared search tokens at once.
        private static readonly SemaphoreSlim reloadGate = new SemaphoreSlim(1, 1);

        public static async Task EnsureLoaded()
        {
            // An empty list counts as not loaded, so with no issues every call fetches again.
            if (Issues.Count > 0)
                return;

            await Reload();
        }

        public static async Task Reload()
        {
            await reloadGate.WaitAsync();

            try
            {
                // Date holds Unix milliseconds as text; a value that fails to parse sorts as 0,
                // which puts it last.
                Issues = (await IssuesApi.GetIssues(AuthManager.CurentUser.AuthInfo())).Values
                    .OrderByDescending(x => long.TryParse(x.Date, out long d) ? d : 0L)
                    .ToList();

                await UpdateQueryTags();
            }
            finally
            {
                // Released in finally, so a failed fetch does not block later reloads.
                reloadGate.Release();
            }
        }

        public static async Task ClearIssues()
        {
            // Local state is cleared only after the server call succeeds.
            await IssuesApi.ClearIssues(AuthManager.CurentUser.AuthInfo());
            Issues.Clear();
            IssueQueryTags.Clear();
        }

        // Rebuild the lowercased search tokens for all issues off the UI thread.
        private static async Task UpdateQueryTags()
        {
            await Task.Run(() =>
            {
                // Runs on a thread-pool thread and mutates the shared dictionary directly, which
                // readers can see while it is half built.
                IssueQueryTags.Clear();

                foreach (IssueInfo issue in Issues)
                {
                    string playerNames = string.Join(",", issue.InvolvedPlayers.Select(x => AdminLabels.DisplayNameOf(x.PlayerAccountUuid)));
                    string playerUuid = string.Join(",", issue.InvolvedPlayers.Select(x => x.PlayerAccountUuid));
                    long date = long.TryParse(issue.Date, out long parsedDate) ? parsedDate : 0L;
                    // Example: players Ann and Bob with uuids u1 and u2 and type Crash give the
                    // tokens ann, bob, u1, u2, crash and the local time formatted as yyyy-MM-dd
                    // HH:mm. A comma inside a name splits it into separate tokens, and an
                    // unparsable date shows the Unix epoch.
                    string query = $"{playerNames},{playerUuid},{issue.IssueType},{DateTimeOffset.FromUnixTimeMilliseconds(date).DateTime.ToLocalTime().ToString("yyyy-MM-dd HH:mm")}".ToLower();

                    // Dictionary.Add throws on a repeated key, so issue ids must be unique.
                    IssueQueryTags.Add(issue.Id, query.Split(',').ToList());
                }
            });
        }

        public static void Clear()
        {
            // Only local state is emptied; the server keeps its issues.
            Issues.Clear();
            IssueQueryTags.Clear();
        }
    }
}
