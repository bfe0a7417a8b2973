using QuabeVio.MissionControl.Database;
using QuabeVio.MissionControl.Logic;
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuabeVio.MissionControl.Pages.SubPages
{
    // lets admins browse and review player reports: search, filter, pick a status, and set what happens with it.
    public partial class ReportsPage
    {
        /// <summary>
        /// A single read-only instance is returned by CountsFor when there are no counts, so no
        /// dictionary is allocated per report.
        /// </summary>
        private static readonly Dictionary<string, int> EmptyCounts = new Dictionary<string, int>();

        private List<string> Keywords = [];
        private bool initialLoadDone;

        // set by the deep link, consumed once when the list has loaded so the report comes up already selected.
        private string _focusReportId;

        // true while a reload is in flight, so ApplyFocus can wait for the entries to be there instead of
        // clearing itself while the virtual list is still unpopulated.
        private bool _reloading;

        public ReportsPage()
        {
            InitializeComponent();
            Logic.AdminUi.Placeholder(search, "Search reports by player, category or comment");

            Loaded += OnPageLoaded;

            // the "most played in" dropdowns. the game choices are the fixed editions; the arena choices get rebuilt
            // from whatever is actually in the popular-replay stats, see RebuildArenaFilterOptions below.
            List<KeyValuePair<string, string>> gameOptions =
            [
                new KeyValuePair<string, string>("__all__", "Most played game: all"),
                new KeyValuePair<string, string>("OBTENO1", "Most played: OBTENO1"),
                new KeyValuePair<string, string>("OBTENO2", "Most played: OBTENO2"),
                new KeyValuePair<string, string>("RotWK", "Most played: RotWK"),
                new KeyValuePair<string, string>("__none__", "No games recorded"),
            ];

            mostPlayedGameFilter.ItemsSource = gameOptions;
            mostPlayedGameFilter.DisplayMemberPath = "Value";
            mostPlayedGameFilter.SelectedValuePath = "Key";
            mostPlayedGameFilter.SelectedValue = "__all__";
            PopulateStatusFilter();
            RebuildArenaFilterOptions();

            reports.GetEntryCount = () => ReportsDatabase.Reports.Count;
            reports.EmptyText = "No player reports to show. Archived ones are hidden unless you switch them on in the filter panel.";
            // Runs before the selection moves, while SelectedEntryIndex still points at the old
            // entry, so the editor's edits are written back to the report they came from.
            reports.SelectedEntryChanging = () =>
            {
                if (reports.SelectedEntryIndex < 0)
                {
                    return;
                }

                // save the edited one back before moving off it
                ReportsDatabase.Reports[reports.SelectedEntryIndex] = reportInfoEditor.FieldValue;
            };

            reports.SelectedEntryChanged = () =>
            {
                // An index outside the list has no report to edit, so the editor panel is
                // hidden instead of being loaded.
                if (reports.SelectedEntryIndex < 0 || reports.SelectedEntryIndex >= ReportsDatabase.Reports.Count)
                {
                    info.Visibility = System.Windows.Visibility.Hidden;
                    return;
                }

                reportInfoEditor.FieldValue = ReportsDatabase.Reports[reports.SelectedEntryIndex];
                info.Visibility = System.Windows.Visibility.Visible;
            };

            // one pass: type, every keyword, status, archived flag, and the most-played dropdowns are the same
            // check, repeated.
            reports.FilterEntry = (entryIndex) =>
            {
                var r = ReportsDatabase.Reports[entryIndex];

                // this is the player report list, replay reports have their own page
                if (r.Type != "player_report" && !string.IsNullOrEmpty(r.Type))
                {
                    return false;
                }

                // Every keyword has to be a substring of at least one of the report's query tags.
                // When Keywords is non-empty, a report with no entry in ReportQueryTags never
                // passes.
                if (!Keywords.All(x => ReportsDatabase.ReportQueryTags.ContainsKey(r.Id) && ReportsDatabase.ReportQueryTags[r.Id].Any(queryTag => queryTag.Contains(x))))
                {
                    return false;
                }

                string status = statusFilter?.SelectedValue as string ?? "__all__";
                if (status != "__all__")
                {
                    // A report with no status string is treated as "handled" when Resolved is set
                    // and as "open" otherwise, so the older flag still matches the status
                    // dropdown.
                    string reportStatus = string.IsNullOrEmpty(r.Status) ? (r.Resolved ? "handled" : "open") : r.Status;
                    if (reportStatus != status)
                    {
                        return false;
                    }
                }

                // by default archived reports are hidden, only the archived-reports switch brings them back
                if (r.IsArchived != (showArchived?.IsChecked ?? false))
                {
                    return false;
                }

                string mostPlayedGameFilterValue = mostPlayedGameFilter?.SelectedValue as string ?? "__all__";
                string mostPlayedArenaFilterValue = mostPlayedArenaFilter?.SelectedValue as string ?? "__all__";
                // The counts are looked up only when a most-played dropdown is set to something
                // other than "all", so the default view skips the stats entirely.
                if (mostPlayedGameFilterValue != "__all__" || mostPlayedArenaFilterValue != "__all__")
                {
                    var counts = CountsFor(r.ReferencedObjectId);

                    if (mostPlayedGameFilterValue != "__all__")
                    {
                        var topGame = Shared.Data.Statistics.MostPlayed.TopGame(counts, GameOfArena);
                        bool wantsNone = mostPlayedGameFilterValue == "__none__";
                        bool hasNone = string.IsNullOrEmpty(topGame);
                        // "__none__" keeps only reports whose player has no top game. Any other
                        // value has to equal the top game, ignoring case. For example, "rotwk"
                        // matches "RotWK".
                        if (wantsNone ? !hasNone : !string.Equals(topGame, mostPlayedGameFilterValue, StringComparison.OrdinalIgnoreCase))
                        {
                            return false;
                        }
                    }

                    if (mostPlayedArenaFilterValue != "__all__")
                    {
                        string topArena = Shared.Data.Statistics.MostPlayed.TopArena(counts);
                        bool wantsNone = mostPlayedArenaFilterValue == "__none__";
                        bool hasNone = string.IsNullOrEmpty(topArena);
                        if (wantsNone ? !hasNone : !string.Equals(topArena, mostPlayedArenaFilterValue, StringComparison.OrdinalIgnoreCase))
                        {
                            return false;
                        }
                    }
                }

                return true;
            };

            reports.RenderEntry = (entry) =>
            {
                var r = ReportsDatabase.Reports[entry.Index];
                var reporter = AdminLabels.DisplayNameOf(r.CreatorAccountUuid);
                string archivedTag = r.IsArchived ? "[ARCHIVED] " : "";

                if (r.Type == "player_report")
                {
                    var reportedPlayer = AdminLabels.DisplayNameOf(r.ReferencedObjectId);
                    entry.Title = $"{archivedTag}[PLAYER] {reportedPlayer} by {reporter}";
                }
                else if (r.Type == "replay_report")
                {
                    entry.Title = "[REPLAY] " + AdminLabels.ReplayLabelOf(r.ReferencedObjectId) + " by " + reporter;
                }
                else
                {
                    entry.Title = "[" + r.Type + "] by " + reporter;
                }

                // mark reports where the reporter has sent new information.
                if (Shared.Data.Reports.ReportQueue.NewInfoFromReporter(r).HasValue)
                {
                    // This is added after the type-specific title has been built, so the tag
                    // always comes first.
                    entry.Title = "[NEW INFO] " + entry.Title;
                }

                // Marked follows AdminToDo for this report, recomputed on every render.
                entry.Marked = Shared.Data.Reports.ReportQueue.AdminToDo(r);
            };
        }

        // called when this page is asked to open a specific report (a deep link). remembered until the list is
        // loaded and filtered, since the data comes in asynchronously; if the list is already there it happens now.
        public void FocusReport(string reportId)
        {
            _focusReportId = reportId;

            // Before the first load, or while a reload is running, the id is only stored.
            // OnReload's finally block applies it once the entries are in.
            if (initialLoadDone && !_reloading)
            {
                ApplyFocus();
            }
        }

        // selects the report with the given id and opens it. if it is filtered out of view, the search and filters
        // are cleared so it shows.
        private void ApplyFocus()
        {
            if (string.IsNullOrEmpty(_focusReportId))
            {
                return;
            }

            int index = ReportsDatabase.Reports.FindIndex(x => x.Id == _focusReportId);
            // The request is cleared before the lookup, so an id that isn't in the list is dropped
            // rather than retried on the next reload.
            _focusReportId = null;
            if (index < 0)
            {
                return;
            }

            // the target is allowed out of this page's status/search filters, because it was opened on purpose
            // from another page. else it would never get selected.
            if (!reports.FilterEntry(index))
            {
                // Clearing the text fires OnSearchFilterChanged, which sets Keywords to a single
                // empty keyword. Keywords is reset to an empty list after that so that it is the
                // final value, and an empty list lets every report through.
                search.Text = "";
                Keywords = [];
                statusFilter.SelectedValue = "__all__";
                mostPlayedGameFilter.SelectedValue = "__all__";
                mostPlayedArenaFilter.SelectedValue = "__all__";
                // The archived check is an equality, not a toggle that adds archived reports. The
                // switch must match the target's own flag, or an archived target stays hidden, and
                // so does a live one.
                showArchived.IsChecked = ReportsDatabase.Reports[index].IsArchived;
                // This refilters once with every filter reset, before the index is selected below,
                // so the selection lands on an entry that is visible.
                reports.FilterUpdated();
            }

            reports.SelectedEntryIndex = index;
        }

        private void OnPageLoaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // Loaded can fire again each time the control re-enters the visual tree. Only the
            // first time triggers the automatic reload.
            if (initialLoadDone)
            {
                return;
            }

            initialLoadDone = true;
            OnReload(sender, e);
        }

        private async void OnReload(object sender, System.Windows.RoutedEventArgs e)
        {
            var loadingPopup = new SharedUi.Elements.BuiltInPopups.LoadingPopup();
            SharedUi.Elements.PopupVisualizer.ShowPopup(loadingPopup);

            // This is set before the first await, so a FocusReport call that arrives during
            // loading is only stored and later applied in the finally block.
            _reloading = true;
            try
            {
                info.Visibility = System.Windows.Visibility.Hidden;
                // Deselecting fires SelectedEntryChanging, so the editor's current edits are saved
                // into the old list before the reload replaces it.
                reports.SelectedEntryIndex = -1;
                await AccountDatabase.EnsureLoaded();
                // Arenas are loaded before the reports and stats, because GameOfArena and the
                // arena dropdown labels look up ArenaDatabase.Arenas.
                await ArenaDatabase.EnsureLoaded();
                await ReportsDatabase.Reload();
                await ReportsDatabase.ReloadMostPlayed();

                // the most-played arena choices are whatever the server has stats for, so re-derive them now the
                // stats are back (the dropdown keeps whatever was selected).
                RebuildArenaFilterOptions();
                reports.UpdateVirtualizer(true, false, true);
            }
            finally
            {
                loadingPopup.Dismiss();
                _reloading = false;

                // only now, with the entries actually filtered and ready, is there something to focus; doing it
                // during _reloading would just do nothing and drop the request.
                ApplyFocus();
            }
        }

        private void OnSearchFilterChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // The text is split on single spaces, so "a  b" gives "a", "", "b". The empty keyword
            // is contained in every tag, so in effect it only requires that the report has tags.
            Keywords = [.. search.Text.ToLower().Split(' ')];
            reports.FilterUpdated();
        }

        private void OnMostPlayedFilterChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            reports.FilterUpdated();
        }

        private void OnStatusFilterChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            reports.FilterUpdated();
        }

        // the status choices, in the order they make sense as a workflow.
        private void PopulateStatusFilter()
        {
            // This only runs once. A second call leaves the existing items and the current
            // selection in place.
            if (statusFilter == null || statusFilter.ItemsSource != null)
            {
                return;
            }

            statusFilter.ItemsSource = new List<KeyValuePair<string, string>>
            {
                new("__all__", "Any status"),
                new("open", "Open"),
                new("information_requested", "Info requested (waiting on the reporter)"),
                new("handled", "Handled"),
                new("dismissed", "Dismissed"),
                new("expired", "Expired (no reply in 3 days)"),
            };

            statusFilter.DisplayMemberPath = "Value";
            statusFilter.SelectedValuePath = "Key";
            statusFilter.SelectedValue = "__all__";
        }

        // the popular-replay counts recorded for the player a report is about, this is what the most-played
        // dropdowns filter against. missing or no counts at all is just an empty dictionary.
        private static Dictionary<string, int> CountsFor(string playerUuid)
        {
            if (string.IsNullOrEmpty(playerUuid))
            {
                return EmptyCounts;
            }

            // The shared EmptyCounts instance is returned for every miss, so callers must only
            // read the result.
            return ReportsDatabase.MostPlayedByPlayer.TryGetValue(playerUuid, out var counts) ? counts : EmptyCounts;
        }

        // looks the arena up in the arena database to find which game it belongs to, used when filtering reports by
        // game. an unknown arena just has no game.
        private static string GameOfArena(string arenaId)
        {
            if (string.IsNullOrEmpty(arenaId))
            {
                return "";
            }

            foreach (var info in ArenaDatabase.Arenas)
            {
                if (info.Id == arenaId)
                {
                    return info.Game ?? "";
                }
            }

            return "";
        }

        // the most-played-arena dropdown is built from the arenas that the popular-replay stats actually name, since
        // it filters against that same data, so a stale hardcoded list would just offer maps with no stats at all.
        // keeps whatever was already picked if it still exists after reloading.
        private void RebuildArenaFilterOptions()
        {
            string previous = mostPlayedArenaFilter?.SelectedValue as string ?? "__all__";

            var seenArenaIds = new HashSet<string>();
            foreach (var report in ReportsDatabase.Reports)
            {
                if (report.Type != "player_report" && !string.IsNullOrEmpty(report.Type))
                {
                    continue;
                }

                // This uses the same type check and the same TopArena call as the filter, so every
                // offered arena can actually match at least one report.
                string topArena = Shared.Data.Statistics.MostPlayed.TopArena(CountsFor(report.ReferencedObjectId));
                if (!string.IsNullOrEmpty(topArena))
                {
                    seenArenaIds.Add(topArena);
                }
            }

            var arenaOptions = new List<KeyValuePair<string, string>> { new("__all__", "Most played arena: all") };
            foreach (var arenaId in seenArenaIds)
            {
                // If the arena has no named entry in the arena database, its raw id is shown
                // instead.
                string display = arenaId;
                foreach (var info in ArenaDatabase.Arenas)
                {
                    if (info.Id == arenaId && !string.IsNullOrEmpty(info.Name))
                    {
                        display = info.Name;
                        break;
                    }
                }

                arenaOptions.Add(new KeyValuePair<string, string>(arenaId, display));
            }

            // "all" is kept first and the arenas are sorted by display name, ignoring case.
            // "__none__" is then appended so it always comes last.
            arenaOptions = arenaOptions
                .Take(1)
                .Concat(arenaOptions.Skip(1).OrderBy(o => o.Value, StringComparer.OrdinalIgnoreCase))
                .ToList();
            arenaOptions.Add(new KeyValuePair<string, string>("__none__", "No games recorded"));

            mostPlayedArenaFilter.ItemsSource = arenaOptions;
            mostPlayedArenaFilter.DisplayMemberPath = "Value";
            mostPlayedArenaFilter.SelectedValuePath = "Key";
            // If the previous arena pick no longer exists after the stats reload, the selection
            // falls back to "all" rather than leaving nothing selected.
            mostPlayedArenaFilter.SelectedValue = arenaOptions.Any(o => o.Key == previous) ? previous : "__all__";
        }

        // fires whenever one of the filter switches (like Archived reports) is toggled, so the list redraws
        // immediately without waiting for a reload.
        private void OnFiltersChanged(object sender, System.EventArgs e)
        {
            reports.FilterUpdated();
        }

        private void FilterClicked(object sender, System.Windows.RoutedEventArgs e)
        {
            filters.Visibility = filters.Visibility == System.Windows.Visibility.Visible ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;

            if (filters.Visibility == System.Windows.Visibility.Collapsed)
            {
                // Collapsing the panel unchecks the archived switch, so a hidden panel never keeps
                // archived reports on screen. The uncheck also refilters through OnFiltersChanged.
                showArchived.IsChecked = false;
            }
        }
    }
}
