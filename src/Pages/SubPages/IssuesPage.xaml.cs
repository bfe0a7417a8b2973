/*
 * Shows the cached issue list from IssueDatabase in a virtualized list control, narrowed by
 * keyword search, a time range and issue-type checkboxes that all feed one FilterEntry predicate.
 * The list control gets its count, filter result and entry titles through delegates set in the
 * constructor, and these read IssueDatabase.Issues by index, so any change to that list must be
 * followed by UpdateVirtualizer. Selecting an entry copies the issue into issueInfoEditor, and the
 * edited value is written back before the selection moves. Reload, clear-all and single delete all
 * reset the selection and hide the details panel before they change the list.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using QuabeVio.MissionControl.Elements;
using QuabeVio.MissionControl.Logic;
using QuabeVio.MissionControl.Database;


namespace QuabeVio.MissionControl.Pages.SubPages
{
    /// <summary>
    /// Issues viewer: reloadable list, search + quick filters,
    /// selected-issue details, single delete and clear-all.
    /// </summary>
    public partial class IssuesPage : UserControl
    {
        /// <summary>
        /// Lowercased search words, each of which must match an issue's query tags; the list stays
        /// empty until the search box first changes, so at first no keyword filter applies.
        /// </summary>
        List<string> Keywords = new List<string>();
        /// <summary>
        /// WPF can raise Loaded more than once, for example when the page is re-added to the visual
        /// tree, so this flag limits the automatic reload to the first load.
        /// </summary>
        bool initialLoadDone = false;

        public IssuesPage()
        {
            InitializeComponent();

            AdminUi.Placeholder(search, "Search issues");

            issues.EmptyText = "No issues. Nothing has gone wrong for players lately.";
            Loaded += OnPageLoaded;

            issues.GetEntryCount = () =>
            {
                return IssueDatabase.Issues.Count;
            };

            issues.SelectedEntryChanging = () =>
            {
                // Copies the editor's value back into the issue at the index that is about to be
                // left, so any edits are kept in the cached list; this relies on
                // SelectedEntryIndex still holding the old index when the delegate runs.
                IssueDatabase.Issues[issues.SelectedEntryIndex] = issueInfoEditor.FieldValue;
            };

            issues.SelectedEntryChanged = () =>
            {
                // Covers both "nothing selected" (-1) and an index left stale after the list
                // shrank; in either case the details panel is hidden rather than indexing out of
                // range.
                if (issues.SelectedEntryIndex < 0 || issues.SelectedEntryIndex >= IssueDatabase.Issues.Count)
                {
                    info.Visibility = Visibility.Hidden;
                    return;
                }

                issueInfoEditor.FieldValue = IssueDatabase.Issues[issues.SelectedEntryIndex];
                info.Visibility = Visibility.Visible;
            };

            // These are the types grouped under the disconnects checkbox, and they match the five
            // types that RenderEntry titles from issue-source players only.
            HashSet<string> dodgeIssueTypes = new HashSet<string>
            {
                "bad_disconnect",
                "dodged_match_pre_lobby",
                "dodged_match_lobby",
                "dodged_match_loading",
                "left_during_rehost"
            };
            issues.FilterEntry = (entryIndex) =>
            {
                QuabeVio.Shared.Data.Issues.IssueInfo issue = IssueDatabase.Issues[entryIndex];
                // Every keyword must be a substring of at least one of the issue's query tags. For
                // example, keywords "ali" and "dodge" pass tags {"alice", "dodged_match_lobby"}.
                // An issue with no tag entry fails whenever there are keywords. Contains is
                // case-sensitive, so only lowercase tag text can match.
                if (!(Keywords.Count == 0 || (IssueDatabase.IssueQueryTags.TryGetValue(issue.Id, out var issueTags)
                    && Keywords.All(x => issueTags.Any(queryTag => queryTag.Contains(x))))))
                    return false;
                // Date is read as Unix milliseconds; while a range is active, an issue whose Date
                // does not parse is dropped along with older ones.
                long rangeStart = RangeStartMs();
                if (rangeStart > 0
                    && (!long.TryParse(issue.Date, out var issueWhen) || issueWhen < rangeStart))
                    return false;
                // The type checkboxes are OR-ed together. With none checked, every issue that
                // passed the keyword and range tests is kept. Otherwise the issue is kept only if
                // at least one checked box matches its type.
                if (!(onlyTimeouts.IsChecked || onlyDisconnects.IsChecked || onlyClientErrors.IsChecked || onlyServerErrors.IsChecked || onlyMajorDbActions.IsChecked))
                    return true;
                if (onlyTimeouts.IsChecked && issue.IssueType == "timed_out")
                    return true;
                if (onlyDisconnects.IsChecked && dodgeIssueTypes.Contains(issue.IssueType))
                    return true;
                if (onlyClientErrors.IsChecked && issue.IssueType == "end_of_the_world_client_error")
                    return true;
                if (onlyServerErrors.IsChecked && issue.IssueType == "internal_server_error")
                    return true;
                if (onlyMajorDbActions.IsChecked && issue.IssueType == "major_database_action")
                    return true;

                return false;
            };

            // Names only the players marked as the issue source, so a dodge title blames the
            // leavers and not everyone in the match.
            string CommaSepatatedPlayersFromIssue(QuabeVio.Shared.Data.Issues.IssueInfo issueInfo)
            {
                return string.Join(", ", issueInfo.InvolvedPlayers
                    .Where(x => x.IsIssueSource)
                    .Select(x => {
                        return IdToStr(x.PlayerAccountUuid);
                    }));
            }

            // Lists every involved player, for types where there is no single source to single
            // out.
            string CommaSepatatedPlayersFromIssue_NoFilter(QuabeVio.Shared.Data.Issues.IssueInfo issueInfo)
            {
                return string.Join(", ", issueInfo.InvolvedPlayers
                    .Select(x => {
                        return IdToStr(x.PlayerAccountUuid);
                    }));
            }

            // Builds the title from the issue type. Known types get a tag and a sentence. Server
            // errors show their Date instead of names: for example, 86400000 ms becomes 1970-01-02
            // 00:00 UTC, which is then converted to local time. Unknown types fall back to the raw
            // type string.
            issues.RenderEntry = (entry) =>
            {
                QuabeVio.Shared.Data.Issues.IssueInfo issueInfo = IssueDatabase.Issues[entry.Index];
                if (issueInfo.IssueType == "bad_disconnect")
                {
                    entry.Title = "[CANCEL] " + CommaSepatatedPlayersFromIssue(issueInfo) + " disconnected.";
                }
                else if (issueInfo.IssueType == "dodged_match_pre_lobby")
                {
                    entry.Title = "[DODGE · pre-lobby] " + CommaSepatatedPlayersFromIssue(issueInfo) + " left during map vote / before host launched.";
                }
                else if (issueInfo.IssueType == "dodged_match_lobby")
                {
                    entry.Title = "[DODGE · lobby] " + CommaSepatatedPlayersFromIssue(issueInfo) + " left while joining host's room.";
                }
                else if (issueInfo.IssueType == "dodged_match_loading")
                {
                    entry.Title = "[DODGE · loading] " + CommaSepatatedPlayersFromIssue(issueInfo) + " left while game was starting.";
                }
                else if (issueInfo.IssueType == "left_during_rehost")
                {
                    entry.Title = "[REHOST DROP] " + CommaSepatatedPlayersFromIssue(issueInfo) + " left during host reassignment.";
                }
                else if (issueInfo.IssueType == "timed_out")
                {
                    entry.Title = "[TIMEOUT] " + CommaSepatatedPlayersFromIssue_NoFilter(issueInfo);
                }
                else if (issueInfo.IssueType == "internal_server_error")
                {
                    entry.Title = "[SERVER ERROR] " + DateTimeOffset.FromUnixTimeMilliseconds(long.Parse(issueInfo.Date)).DateTime.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
                }
                else if (issueInfo.IssueType == "end_of_the_world_client_error")
                {
                    entry.Title = "[CLIENT ERROR] " + CommaSepatatedPlayersFromIssue_NoFilter(issueInfo) + " crashed.";
                }
                else if (issueInfo.IssueType == "major_database_action")
                {
                    entry.Title = "[MAJOR DATABASE ACTION] Taken by " + CommaSepatatedPlayersFromIssue_NoFilter(issueInfo) + ".";
                }
                else
                {
                    entry.Title = "[" + issueInfo.IssueType + "] " + CommaSepatatedPlayersFromIssue_NoFilter(issueInfo);
                }
                // Repeating the title as the tooltip makes the full text readable on hover.
                entry.ToolTip = entry.Title;
            };
        }

        /// <summary>
        /// The literal "server" is mapped to the shared server display name. Any other id is looked
        /// up in the account list, and the raw uuid is shown when the account has no DisplayName.
        /// This depends on AccountDatabase having been loaded, which OnReload does first.
        /// </summary>
        internal static string IdToStr(string uuid)
        {
            if (uuid == "server")
                return QuabeVio.Shared.Data.Accounts.PlayerAccountPublicInfo.Server.DisplayName;

            return AccountDatabase.ByUuid(uuid).DisplayName ?? uuid;
        }

        void OnPageLoaded(object sender, RoutedEventArgs e)
        {
            if (initialLoadDone)
                return;
            initialLoadDone = true;
            OnReload(sender, e);
        }

        /// <summary>
        /// The finally block dismisses the loading popup whether or not a load throws. The
        /// selection is cleared first, so that no selected index points into the list that Reload
        /// replaces.
        /// </summary>
        async void OnReload(object sender, RoutedEventArgs e)
        {
            QuabeVio.SharedUi.Elements.BuiltInPopups.LoadingPopup loadingPopup = new QuabeVio.SharedUi.Elements.BuiltInPopups.LoadingPopup();
            QuabeVio.SharedUi.Elements.PopupVisualizer.ShowPopup(loadingPopup);
            try
            {
                info.Visibility = Visibility.Hidden;
                issues.SelectedEntryIndex = -1;

                // The names next to each issue need the account list.
                await AccountDatabase.EnsureLoaded();

                // Runs after the accounts are loaded, so that the titles rendered next can resolve
                // player names.
                await IssueDatabase.Reload();

                // Makes the list read the new count and re-render its entries from the reloaded
                // data.
                issues.UpdateVirtualizer();
            }
            finally
            {
                loadingPopup.Dismiss();
            }
        }

        void OnSearchFilterChanged(object sender, TextChangedEventArgs e)
        {
            // Splits on single spaces, so each space-separated word becomes one keyword that must
            // match on its own.
            Keywords = search.Text.ToLower().Split(' ').ToList();
            issues.FilterUpdated();
        }

        void OnFiltersChanged(object sender, System.EventArgs e)
        {
            issues.FilterUpdated();
        }

        /// <summary>
        /// DoClearIssues runs only if the user confirms the dialog.
        /// </summary>
        void OnClearIssues(object sender, RoutedEventArgs e)
        {
            AdminUi.Confirm("CLEAR ALL ISSUES",
                "Delete every issue in the list? This cannot be undone.",
                DoClearIssues, "CLEAR ALL");
        }

        async void DoClearIssues()
        {
            // The selection is cleared before the list is emptied, so the selection delegates
            // never index into a list that no longer holds the entry.
            issues.SelectedEntryIndex = -1;

            QuabeVio.SharedUi.Elements.BuiltInPopups.LoadingPopup loadingPopup = new QuabeVio.SharedUi.Elements.BuiltInPopups.LoadingPopup();
            QuabeVio.SharedUi.Elements.PopupVisualizer.ShowPopup(loadingPopup);
            try
            {
                info.Visibility = Visibility.Hidden;
                await IssueDatabase.ClearIssues();

                // Refresh the list immediately instead of waiting on the next reload.
                issues.UpdateVirtualizer();
                // The badge refresh is started without being awaited, so the success toast shows
                // right away.
                MissionControlPage.RefreshActionBadgesAsync();
                AdminUi.Toast("All issues cleared.", AdminUi.ToastKind.Success);
            }
            finally
            {
                loadingPopup.Dismiss();
            }
        }

        void OnDeleteIssue(object sender, RoutedEventArgs e)
        {
            int selected = issues.SelectedEntryIndex;
            if (selected < 0 || selected >= IssueDatabase.Issues.Count)
                return;

            // The issue is captured at click time, so the confirmed delete acts on that issue even
            // if the selection or the list changes while the dialog is open.
            Shared.Data.Issues.IssueInfo target = IssueDatabase.Issues[selected];
            AdminUi.Confirm("DELETE ISSUE", "Delete this issue? This cannot be undone.", async () =>
            {
                try
                {
                    string deleteResult = await Shared.API.IssuesApi.DeleteIssue(AuthManager.CurentUser.AuthInfo(), target.Id);
                    // "not_found" means the issue is already gone on the server, so it is treated
                    // like "ok" and the cached copy is still removed.
                    if (deleteResult != "ok" && deleteResult != "not_found")
                    {
                        AdminUi.Error("The issue was not deleted (" + deleteResult + ").");
                        return;
                    }

                    issues.SelectedEntryIndex = -1;
                    info.Visibility = Visibility.Hidden;

                    // Scrub the cached copy in place instead of waiting for a reload.
                    int index = IssueDatabase.Issues.FindIndex(i => i.Id == target.Id);
                    if (index >= 0)
                        IssueDatabase.Issues.RemoveAt(index);
                    // The issue's query tags are also removed, so the tag map does not keep an
                    // entry for an issue that is gone.
                    IssueDatabase.IssueQueryTags.Remove(target.Id);
                    issues.UpdateVirtualizer();

                    MissionControlPage.RefreshActionBadgesAsync();
                    AdminUi.Toast(deleteResult == "ok" ? "Issue deleted." : "Someone else already deleted that issue.",
                        AdminUi.ToastKind.Success);
                }
                catch (System.Exception ex)
                {
                    AdminUi.Error("The issue was not deleted.", ex);
                }
            }, "DELETE");
        }

        void FilterClicked(object sender, RoutedEventArgs e)
        {
            // Toggles the filter panel between visible and collapsed.
            filters.Visibility = filters.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;

            // Hiding the panel should not leave an invisible filter behind.
            if (filters.Visibility == Visibility.Collapsed)
            {
                onlyTimeouts.IsChecked = false;
                onlyDisconnects.IsChecked = false;
                onlyClientErrors.IsChecked = false;
                onlyServerErrors.IsChecked = false;
                onlyMajorDbActions.IsChecked = false;
                rangeDay.IsChecked = false;
                rangeWeek.IsChecked = false;
                rangeMonth.IsChecked = false;
                issues.FilterUpdated();
            }
        }

        /// <summary>
        /// Re-entrancy guard for OnRangeChanged: if unchecking the other range boxes raises this
        /// handler again, the nested call returns at once and does not run the sync a second time.
        /// </summary>
        bool _rangeSyncing = false;

        void OnRangeChanged(object sender, System.EventArgs e)
        {
            if (_rangeSyncing)
                return;
            _rangeSyncing = true;
            // Makes the three range boxes act like radio buttons: checking one clears the other
            // two. Unchecking one leaves all three clear, which turns the range filter off.
            if (sender is QuabeVio.SharedUi.Elements.LabeledCheckbox changed && changed.IsChecked)
            {
                foreach (QuabeVio.SharedUi.Elements.LabeledCheckbox checkbox
                    in new[] { rangeDay, rangeWeek, rangeMonth })
                {
                    if (!ReferenceEquals(checkbox, changed))
                        checkbox.IsChecked = false;
                }
            }
            _rangeSyncing = false;
            issues.FilterUpdated();
        }

        // 0 means "no range filter" (the default).
        long RangeStartMs()
        {
            // Spans are in milliseconds. A day is 24×60×60×1000 = 86,400,000, a week is 7 days =
            // 604,800,000, and a month is taken as 30 days = 2,592,000,000, which is more than
            // int.MaxValue, so the math is done in long. The boxes are checked in order day, week,
            // month, and the first checked one wins.
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            if (rangeDay.IsChecked)
                return now - 86400000;
            if (rangeWeek.IsChecked)
                return now - 604800000;
            if (rangeMonth.IsChecked)
                return now - 2592000000;   // ~30 days
            return 0;
        }
    }
}
