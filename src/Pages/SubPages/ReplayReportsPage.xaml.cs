/*
 * A WPF admin page that lists replay reports from ReportsDatabase in the `reports` list control
 * and shows the selected one in an editor. The constructor wires the list's callbacks: the entry
 * count, a filter over search keywords, archive flag, status, checkboxes, arena and game, a title
 * renderer, and selection hooks that write the editor's value back into the report list before
 * switching. The first Loaded event runs OnReload, which loads account, report and (with
 * permission) replay data, refills the dropdowns and refreshes the list. FocusReport stores a
 * report id that ApplyFocus selects once loading is done, resetting filters if they hide it.
 */
using QuabeVio.MissionControl.Database;
using QuabeVio.MissionControl.Logic;
using QuabeVio.Shared.Data.Reports;
using QuabeVio.SharedUi.Elements;
using QuabeVio.SharedUi.Elements.BuiltInPopups;
using QuabeVio.SharedUi.Elements.Tabs;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace QuabeVio.MissionControl.Pages.SubPages
{
    /// <summary>
    /// Lets an admin review replay reports. Archived reports are hidden
    /// unless the filter checkbox is ticked.
    /// </summary>
    public partial class ReplayReportsPage : UserControl
    {
        /// <summary>
        /// Set by the first Loaded event, so later Loaded events do not reload again; FocusReport
        /// also waits for it.
        /// </summary>
        private bool initialLoadDone = false;
        /// <summary>
        /// Pending report id to select; ApplyFocus clears it whether or not the id is found.
        /// </summary>
        private string _focusReportId;
        /// <summary>
        /// True while OnReload runs, so FocusReport only stores the id and the finally block of
        /// OnReload applies it.
        /// </summary>
        private bool _reloading = false;
        /// <summary>
        /// Lowercase search terms; a report passes only if every term is a substring of at least
        /// one of its query tags, so an empty list passes every report.
        /// </summary>
        private List<string> Keywords = new List<string>();

        /// <summary>
        /// Before the first load or during a reload the id is only stored and applied when loading
        /// ends.
        /// </summary>
        public void FocusReport(string reportId)
        {
            _focusReportId = reportId;
            if (initialLoadDone && !_reloading)
                ApplyFocus();
        }

        private void ApplyFocus()
        {
            if (string.IsNullOrEmpty(_focusReportId))
                return;
            // Entry indices of the list control are indices into the full Reports list, so this
            // index is used as the entry index directly.
            var idx = ReportsDatabase.Reports.FindIndex(x => x.Id == _focusReportId);
            // Cleared before checking the result, so an unknown id is dropped instead of being
            // retried after the next reload.
            _focusReportId = null;
            if (idx < 0)
                return;
            // When the current filters hide the report, they are reset to their defaults. The
            // archive checkbox is set to the report's own flag because the archive filter is an
            // equality test: archived reports show only while it is ticked, others only while it
            // is not.
            if (!reports.FilterEntry(idx))
            {
                search.Text = "";
                Keywords = new List<string>();
                statusFilter.SelectedValue = "__all__";
                if (arenaFilter.ItemsSource != null)
                    arenaFilter.SelectedValue = "__all__";
                if (gameFilter.ItemsSource != null)
                    gameFilter.SelectedValue = "__all__";
                showArchived.IsChecked = ReportsDatabase.Reports[idx].IsArchived;
                onlyWinnerClaims.IsChecked = false;
                onlyAutoReports.IsChecked = false;
                onlyManualReports.IsChecked = false;
                onlyPendingReplay.IsChecked = false;
                // Re-runs the filter with the reset values before the selection is set.
                reports.FilterUpdated();
            }
            reports.SelectedEntryIndex = idx;
        }

        public ReplayReportsPage()
        {
            InitializeComponent();

            AdminUi.Placeholder(search, "Search replay reports by player, map or comment");

            // Data loading waits for Loaded rather than running in the constructor.
            Loaded += OnPageLoaded;

            // The count covers all reports, including ones of other types that FilterEntry
            // rejects.
            reports.GetEntryCount = () => ReportsDatabase.Reports.Count;
            reports.EmptyText = "No replay reports to show. Archived ones are hidden unless you switch them on in the filter panel.";

            // Before the selection moves, the editor's value is copied back into the report list
            // at the old index, so edits survive switching entries; nothing is saved when no entry
            // was selected (-1).
            reports.SelectedEntryChanging = () =>
            {
                if (reports.SelectedEntryIndex < 0)
                    return;
                ReportsDatabase.Reports[reports.SelectedEntryIndex] = reportInfoEditor.FieldValue;
            };

            reports.SelectedEntryChanged = () =>
            {
                // Hides the detail panel for -1 or for an index past the end of the list, as after
                // a reload that shrank it.
                if (reports.SelectedEntryIndex < 0 || reports.SelectedEntryIndex >= ReportsDatabase.Reports.Count)
                {
                    info.Visibility = Visibility.Hidden;
                    return;
                }

                reportInfoEditor.FieldValue = ReportsDatabase.Reports[reports.SelectedEntryIndex];
                info.Visibility = Visibility.Visible;
            };

            reports.FilterEntry = entryIndex =>
            {
                var report = ReportsDatabase.Reports[entryIndex];

                if (report.Type != "replay_report")
                    return false;

                // The report id must be a key of ReportQueryTags, since the indexer is used.
                // Example: terms ["foo", "bar"] pass tags ["foobaz", "xbar"] and also ["foobar"],
                // but not ["foo"].
                if (!Keywords.All(x => ReportsDatabase.ReportQueryTags[report.Id].Any(queryTag => queryTag.Contains(x))))
                    return false;

                // Archived ones are filtered out by default
                if (report.IsArchived != (showArchived?.IsChecked ?? false))
                    return false;

                // The lifecycle-status filter. "__all__" (the default) shows
                // every status; picking one filters to it.
                var selectedStatus = statusFilter?.SelectedValue as string ?? "__all__";
                // A report with no Status falls back to its Resolved flag: resolved counts as
                // "handled", otherwise "open". Example: Status "" with Resolved true matches the
                // "handled" choice.
                if (selectedStatus != "__all__")
                {
                    var effective = string.IsNullOrEmpty(report.Status)
                        ? (report.Resolved ? "handled" : "open")
                        : report.Status;
                    if (effective != selectedStatus)
                        return false;
                }

                if (onlyWinnerClaims.IsChecked && report.Category != "winner_claim")
                    return false;

                // Auto reports are system-generated; the rest are from users.
                var isAutoReport = report.CreatorAccountUuid == "server";
                // Ticking both the auto and manual checkboxes leaves no report, as each rejects
                // what the other keeps.
                if (onlyAutoReports.IsChecked && !isAutoReport)
                    return false;
                if (onlyManualReports.IsChecked && isAutoReport)
                    return false;

                // Only reports whose replay still needs finalizing: no winner
                // recorded yet and not a dodge record. A missing replay hides
                // the report too.
                if (onlyPendingReplay.IsChecked)
                {
                    // A lookup with no match yields a result whose ReplayId is empty, which counts
                    // as a missing replay.
                    var linkedReplay = ReplayDatabase.Replays.FirstOrDefault(x => x.ReplayId == report.ReferencedObjectId);
                    if (string.IsNullOrEmpty(linkedReplay.ReplayId))
                        return false;
                    if (linkedReplay.Players != null && linkedReplay.Players.Any(p => p.IsWinner))
                        return false;
                    if (linkedReplay.IsDodgeRecord())
                        return false;
                }

                var selectedArena = arenaFilter?.SelectedValue as string ?? "__all__";
                // A report whose replay is missing or has no arena compares as "" and fails any
                // chosen arena.
                if (selectedArena != "__all__")
                {
                    var reportArena = ReplayDatabase.Replays.FirstOrDefault(x => x.ReplayId == report.ReferencedObjectId).ArenaId ?? "";
                    if (reportArena != selectedArena)
                        return false;
                }

                var selectedGame = gameFilter?.SelectedValue as string ?? "__all__";
                // The game choice only applies while the arena dropdown is on "__all__"; with a
                // specific arena chosen it is ignored.
                if (selectedGame != "__all__" && selectedArena == "__all__")
                {
                    var replay = ReplayDatabase.Replays.FirstOrDefault(x => x.ReplayId == report.ReferencedObjectId);
                    var replayArena = replay.ArenaId ?? "";
                    // An arena not found in ArenaDatabase gives an empty game and fails any chosen
                    // game.
                    var arena = ArenaDatabase.Arenas.FirstOrDefault(x => x.Id == replayArena);
                    if ((arena.Game ?? "") != selectedGame)
                        return false;
                }

                return true;
            };

            reports.RenderEntry = entry =>
            {
                // Example title: an auto report with a winner and category "winner_claim" renders
                // as "[AUTO] [FINALIZED] <replay label> [winner_claim] by <reporter>".
                var report = ReportsDatabase.Reports[entry.Index];
                var isAutoReport = report.CreatorAccountUuid == "server";

                var reporterName = AdminLabels.DisplayNameOf(report.CreatorAccountUuid);
                var replayLabel = AdminLabels.ReplayLabelOf(report.ReferencedObjectId);
                var categoryTag = string.IsNullOrEmpty(report.Category) ? "" : $" [{report.Category}]";
                var replay = ReplayDatabase.Replays.FirstOrDefault(x => x.ReplayId == report.ReferencedObjectId);
                var autoTag = isAutoReport ? "[AUTO] " : "";
                string finalizedTag;
                // Checked in order: missing replay, then dodge record, then a recorded winner, so
                // a dodge record with a winner still shows the dodge pill.
                if (string.IsNullOrEmpty(replay.ReplayId))
                    finalizedTag = "[GONE] ";
                else if (replay.IsDodgeRecord())
                    finalizedTag = $"[{Shared.Data.Replays.ReplayDodgeStatus.AdminPill(replay)}] ";
                else if (replay.Players != null && replay.Players.Any(p => p.IsWinner))
                    finalizedTag = "[FINALIZED] ";
                else
                    finalizedTag = "[PENDING] ";
                entry.Title = $"{autoTag}{finalizedTag}{replayLabel}{categoryTag} by {reporterName}";

                // Prepended after the rest of the title is built, so it leads the title.
                if (ReportQueue.NewInfoFromReporter(report) is not null)
                    entry.Title = "[NEW INFO] " + entry.Title;

                entry.Marked = ReportQueue.AdminToDo(report);
            };

            // Fills the status dropdown before any load; the later call in OnReload then returns
            // at once because ItemsSource is already set.
            PopulateStatusFilter();
        }

        private void OnPageLoaded(object sender, RoutedEventArgs e)
        {
            if (initialLoadDone)
                return;

            initialLoadDone = true;

            OnReload(sender, e);
        }

        /// <summary>
        /// The loading popup is dismissed and _reloading cleared in finally, so both happen even if
        /// a load throws, and a focus request made during the reload is applied.
        /// </summary>
        private async void OnReload(object sender, RoutedEventArgs e)
        {
            var loadingPopup = new LoadingPopup();
            PopupVisualizer.ShowPopup(loadingPopup);

            _reloading = true;
            try
            {
                // Hides the detail panel and clears the selection before the report list is
                // replaced, so no old index stays selected.
                info.Visibility = Visibility.Hidden;
                reports.SelectedEntryIndex = -1;

                await AccountDatabase.EnsureLoaded();
                // Reports are reloaded every time; accounts and replays are only ensured loaded.
                await ReportsDatabase.Reload();
                // Without EditReplays this reload loads no replays, so replay-based tags, filters
                // and dropdowns use whatever ReplayDatabase already holds.
                if (AuthManager.CurentUser.SystemPermissions.EditReplays)
                    await ReplayDatabase.EnsureLoaded();
                PopulateArenaFilter();
                PopulateStatusFilter();
                PopulateGameFilter();
                reports.UpdateVirtualizer(true, false, true);
            }
            finally
            {
                loadingPopup.Dismiss();
                _reloading = false;
                ApplyFocus();
            }
        }

        private void PopulateStatusFilter()
        {
            // Runs only once: a set ItemsSource means the options already exist.
            if (statusFilter == null || statusFilter.ItemsSource != null)
                return;
            statusFilter.ItemsSource = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("__all__", "Any status"),
                new KeyValuePair<string, string>("open", "Open"),
                new KeyValuePair<string, string>("information_requested", "Info requested (waiting on the reporter)"),
                new KeyValuePair<string, string>("handled", "Handled"),
                new KeyValuePair<string, string>("dismissed", "Dismissed"),
                new KeyValuePair<string, string>("expired", "Expired (no reply in 3 days)"),
            };
            statusFilter.DisplayMemberPath = "Value";
            statusFilter.SelectedValuePath = "Key";
            statusFilter.SelectedValue = "__all__";
        }

        private void PopulateGameFilter()
        {
            if (gameFilter == null)
                return;
            // The previous choice is put back after the rebuild, keeping the game filter across
            // reloads.
            var previous = gameFilter.SelectedValue;
            var source = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("__all__", "All games"),
            };
            var gamesInUse = new HashSet<string>();
            foreach (var r in ReportsDatabase.Reports)
            {
                if (r.Type != "replay_report")
                    continue;
                var replay = ReplayDatabase.Replays.FirstOrDefault(x => x.ReplayId == r.ReferencedObjectId);
                // Reports whose replay is missing or has no arena add no game.
                if (string.IsNullOrEmpty(replay.ArenaId))
                    continue;
                var arena = ArenaDatabase.Arenas.FirstOrDefault(x => x.Id == replay.ArenaId);
                if (!string.IsNullOrEmpty(arena.Game))
                    gamesInUse.Add(arena.Game);
            }
            // Games are listed alphabetically after the "All games" entry.
            foreach (var game in gamesInUse.OrderBy(x => x))
                source.Add(new KeyValuePair<string, string>(game, game));
            gameFilter.ItemsSource = source;
            gameFilter.DisplayMemberPath = "Value";
            gameFilter.SelectedValuePath = "Key";
            gameFilter.SelectedValue = previous as string ?? "__all__";
        }

        private void OnStatusFilterChanged(object sender, SelectionChangedEventArgs e)
        {
            reports.FilterUpdated();
        }

        private void OnGameFilterChanged(object sender, SelectionChangedEventArgs e)
        {
            reports.FilterUpdated();
        }

        private void PopulateArenaFilter()
        {
            if (arenaFilter == null)
                return;
            // The previous choice is put back after the rebuild, as with the game filter.
            var previous = arenaFilter.SelectedValue;
            var source = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>>
            {
                new System.Collections.Generic.KeyValuePair<string, string>("__all__", "All arenas"),
            };
            var arenasInUse = new System.Collections.Generic.HashSet<string>();
            foreach (var r in ReportsDatabase.Reports)
            {
                if (r.Type != "replay_report")
                    continue;
                var replay = ReplayDatabase.Replays.FirstOrDefault(x => x.ReplayId == r.ReferencedObjectId);
                if (string.IsNullOrEmpty(replay.ArenaId))
                    continue;
                arenasInUse.Add(replay.ArenaId);
            }
            // Only arenas that exist in ArenaDatabase and are used by a replay report are listed,
            // sorted by game then name and shown as "Name (Game)".
            foreach (var arena in ArenaDatabase.Arenas.Where(x => arenasInUse.Contains(x.Id)).OrderBy(x => x.Game).ThenBy(x => x.Name))
                source.Add(new System.Collections.Generic.KeyValuePair<string, string>(arena.Id, $"{arena.Name} ({arena.Game})"));
            arenaFilter.ItemsSource = source;
            arenaFilter.DisplayMemberPath = "Value";
            arenaFilter.SelectedValuePath = "Key";
            arenaFilter.SelectedValue = previous as string ?? "__all__";
        }

        private void OnArenaFilterChanged(object sender, SelectionChangedEventArgs e)
        {
            reports.FilterUpdated();
        }

        private void OnSearchFilterChanged(object sender, TextChangedEventArgs e)
        {
            // Splits on single spaces, so "Foo  Bar" gives ["foo", "", "bar"]; the empty term
            // matches any report that has at least one query tag.
            Keywords = search.Text.ToLower().Split(' ').ToList();
            reports.FilterUpdated();
        }

        /// <summary>
        /// Shared handler for the filter checkboxes.
        /// </summary>
        private void OnFiltersChanged(object sender, System.EventArgs e)
        {
            reports.FilterUpdated();
        }

        private void FilterClicked(object sender, RoutedEventArgs e)
        {
            // Collapsing the panel unticks every checkbox but leaves the search text and dropdowns
            // as they are.
            filters.Visibility = filters.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
            if (filters.Visibility == Visibility.Collapsed)
            {
                showArchived.IsChecked = false;
                onlyWinnerClaims.IsChecked = false;
                onlyAutoReports.IsChecked = false;
                onlyManualReports.IsChecked = false;
                onlyPendingReplay.IsChecked = false;
            }
        }
    }
}
