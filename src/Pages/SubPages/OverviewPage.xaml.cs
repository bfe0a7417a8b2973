/*
 * Builds the admin overview dashboard. When the page loads it fills the welcome text and stat
 * cards and shows or collapses tiles and tools according to the signed-in account's permissions.
 * It then starts background loads for the replay total, players online, the attention tiles and
 * the action board. The action board runs from LoadActionBoardAsync through BuildFilterCombos and
 * RenderActionBoard to BuildActionRow, and the shell's sidebar badges are updated from the same
 * data. A change in either filter dropdown goes through SaveFilterAsync, which saves the filter on
 * the server and then reloads the board; a suppression flag stops the dropdown rebuild from
 * triggering that save. Report and issue tallies come from ReportsDatabase and IssueDatabase, and
 * load-once flags decide when they are rendered and when their badges are pushed.
 */
using QuabeVio.MissionControl.Database;
using QuabeVio.MissionControl.Logic;
using QuabeVio.Shared.Data.Accounts;
using QuabeVio.Shared.Data.Reports;
using QuabeVio.Shared.Data.Statistics;
using QuabeVio.Shared.API;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace QuabeVio.MissionControl.Pages.SubPages
{
    public partial class OverviewPage : UserControl
    {
        /// <summary>
        /// Set true only after a successful ReportsDatabase reload. While it is false,
        /// LoadAttentionTilesAsync fetches again and PushBadgesToSidebar skips the reports badge.
        /// </summary>
        private bool reportsLoadedOnce;
        /// <summary>
        /// Same rule as reportsLoadedOnce, but for IssueDatabase and the issues badge.
        /// </summary>
        private bool issuesLoadedOnce;
        /// <summary>
        /// True while BuildFilterCombos rebuilds the dropdowns. Clear, Add and SelectByTag raise
        /// SelectionChanged, and without this flag each of those events would save a filter.
        /// </summary>
        private bool _suppressFilterEvents;

        public OverviewPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Uses Collapsed rather than Hidden, so elements for denied permissions take up no layout
        /// space.
        /// </summary>
        private static Visibility Vis(bool shown) =>
            shown ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// Fills the static text and applies the permission layout right away. The network and
        /// database work is started afterwards and writes its results back whenever it finishes.
        /// </summary>
        private void OnLoad(object sender, RoutedEventArgs e)
        {
            welcomeText.Text = "WELCOME BACK, " + AuthManager.CurentUser.DisplayName.ToUpper();
            dateText.Text = System.DateTime.Now.ToString("dddd, MMMM d, yyyy");

            // When CanLoad is false, playersCount keeps whatever text the markup gives it.
            if (AccountDatabase.CanLoad())
                playersCount.Text = AccountDatabase.Accounts.Count.ToString("N0");

            // These tasks are not awaited, so OnLoad returns before they complete. Each one
            // handles its own failure.
            LoadReplayTotalAsync();
            LoadPlayersOnlineAsync();

            // Scope the tiles and tools to what the signed-in account can act
            // on. A moderator sees Reports, an arena owner sees Arenas, and
            // the server operators (the ones holding EditServers) see
            // Servers. The Issues tile never shows here.
            PlayerAccount me = AuthManager.CurentUser;
            bool canPlayers  = me.SystemPermissions.EditAccounts;
            bool canReports  = me.SystemPermissions.EditReports;
            bool canReplays  = me.SystemPermissions.EditReplays;
            bool canServers  = me.SystemPermissions.EditServers;
            // Arena rights come from the editable scope rather than a flag, so an account with at
            // least one editable arena sees the Arenas tool.
            bool canArenas   = me.ArenaSettingsEditableScope().Count > 0;

            playersTile.Visibility  = Vis(canPlayers);
            reportsTile.Visibility  = Vis(canReports);
            issuesTile.Visibility   = Visibility.Collapsed;
            replaysCard.Visibility  = Vis(canReplays);

            playersTool.Visibility  = Vis(canPlayers);
            reportsTool.Visibility  = Vis(canReports);
            serversTool.Visibility  = Vis(canServers);
            arenasTool.Visibility   = Vis(canArenas);

            // Example: players and replays allowed but not reports gives 2 columns. With no cards
            // the row collapses, and Math.Max keeps Columns at 1 so the grid never gets zero
            // columns.
            int cardCount = (canPlayers ? 1 : 0) + (canReports ? 1 : 0)
                          + (canReplays ? 1 : 0);
            statsRow.Visibility = Vis(cardCount > 0);
            statsRow.Columns = System.Math.Max(1, cardCount);

            // The header hides only when all four tools are off. Each row hides when neither of
            // its own two tools is shown.
            bool showTools = canPlayers || canReports || canServers || canArenas;
            toolsHeader.Visibility = Vis(showTools);
            toolsRow1.Visibility   = Vis(canPlayers || canReports);
            toolsRow2.Visibility   = Vis(canServers || canArenas);

            // Started after the visibility pass; both methods run in the background like the
            // earlier loads.
            LoadAttentionTilesAsync();
            LoadActionBoardAsync();
        }

        /// <summary>
        /// Any exception, or a negative count, leaves playersHint unchanged and shows no message.
        /// </summary>
        private async Task LoadPlayersOnlineAsync()
        {
            int online;
            try
            {
                online = await ManagementApi.GetPlayersOnline(AuthManager.CurentUser.AuthInfo());
            }
            catch
            {
                return; // stay silent here
            }
            if (online < 0)
                return;

            // Keeps the text update on the UI thread.
            Dispatcher.Invoke(() =>
                playersHint.Text = "Total registered · " + online.ToString("N0") + " online now");
        }

        // ------------------------------------------ action panel & filter

        // Loads the action board and the filter options. Without overrides the
        // server applies the saved filter; with them it returns counts for the
        // given game and arena instead.
        private async Task LoadActionBoardAsync(string overrideGame = null, string overrideArena = null)
        {
            AdminActionSummary summary = null;
            AdminActionSummary badgeSummary = null;
            AdminFilterOptions options = null;
            // A single catch covers all three calls, so a failure partway leaves the later values
            // null. A null summary shows the error line, and a null badgeSummary falls back to
            // summary.
            try
            {
                options = await AdminActionsApi.GetFilterOptions(AuthManager.CurentUser.AuthInfo());
                // Both arguments null means the server applies the saved filter. SaveFilterAsync's
                // failure path passes empty strings instead, which goes through GetFiltered with
                // no game or arena and bypasses the saved filter.
                summary = overrideGame is null && overrideArena is null
                    ? await AdminActionsApi.Get(AuthManager.CurentUser.AuthInfo())
                    : await AdminActionsApi.GetFiltered(AuthManager.CurentUser.AuthInfo(),
                        overrideGame ?? "", overrideArena ?? "");
                // Sidebar badges advertise work somewhere, so they look past the
                // saved filter rather than advertising a clear panel as empty.
                badgeSummary = summary != null
                    && (!string.IsNullOrEmpty(summary.FilterGame)
                        || !string.IsNullOrEmpty(summary.FilterArenaId))
                        ? await AdminActionsApi.GetFiltered(AuthManager.CurentUser.AuthInfo(), "", "")
                        : summary;
            }
            catch { }

            Dispatcher.Invoke(() =>
            {
                if (summary is null)
                {
                    actionEmpty.Visibility = Visibility.Visible;
                    actionEmpty.Text = "Couldn't load the action board. The server may be restarting.";
                    return;
                }
                // The field is static, so it is shared by every instance of the page.
                // SaveFilterAsync only checks that a board has loaded.
                _lastSummary = summary;
                // Without options the dropdowns keep their previous items, but the board still
                // renders.
                if (options != null)
                    BuildFilterCombos(options, summary);
                RenderActionBoard(summary);
                MissionControlPage.UpdateActionBadges(badgeSummary ?? summary);
            });
        }

        /// <summary>The last summary loaded.</summary>
        private static AdminActionSummary _lastSummary;

        // Populates both dropdowns and selects whatever the server says is
        // saved. Arenas narrow to the chosen game.
        private void BuildFilterCombos(AdminFilterOptions options, AdminActionSummary summary)
        {
            _suppressFilterEvents = true;
            try
            {
                gameFilter.Items.Clear();
                // An empty Tag means "no filter". It matches the empty FilterGame and
                // FilterArenaId values that SelectByTag and SelectedTag work with.
                gameFilter.Items.Add(new ComboBoxItem { Content = "All games", Tag = "" });
                foreach (string g in options.Games)
                    gameFilter.Items.Add(new ComboBoxItem { Content = g, Tag = g });
                SelectByTag(gameFilter, summary.FilterGame);

                arenaFilter.Items.Clear();
                arenaFilter.Items.Add(new ComboBoxItem { Content = "All arenas", Tag = "" });
                foreach (AdminFilterArena a in options.Arenas)
                {
                    // Arenas are matched to the saved game case-insensitively. An arena with a
                    // null Game is compared as "", so it is dropped whenever a game is selected.
                    if (!string.IsNullOrEmpty(summary.FilterGame)
                        && !string.Equals(a.Game ?? "", summary.FilterGame,
                                          System.StringComparison.OrdinalIgnoreCase))
                        continue;
                    arenaFilter.Items.Add(new ComboBoxItem { Content = a.Label(), Tag = a.ArenaId });
                }
                // If the saved arena was filtered out above, SelectByTag falls back to the "All
                // arenas" entry.
                SelectByTag(arenaFilter, summary.FilterArenaId);

                // A scope default takes priority over the saved-filter hint. With no game and no
                // arena the hint is blank.
                filterHint.Text = summary.FilterFromScope
                    ? "Defaulted to your arena. You administer one arena, so these counts are already scoped to it."
                    : (string.IsNullOrEmpty(summary.FilterGame) && string.IsNullOrEmpty(summary.FilterArenaId))
                        ? ""
                        : "Saved to your account, so it applies on the website too.";
            }
            finally { _suppressFilterEvents = false; }
        }

        /// <summary>
        /// Selects the first item whose Tag equals tag, treating null as "". The match uses string
        /// equality, so it is case-sensitive. With no match, index 0 (the "All" entry) is selected.
        /// </summary>
        private static void SelectByTag(ComboBox box, string tag)
        {
            for (int i = 0; i < box.Items.Count; i++)
            {
                if (box.Items[i] is ComboBoxItem ci
                    && (string)ci.Tag == (tag ?? ""))
                {
                    box.SelectedIndex = i;
                    return;
                }
            }
            box.SelectedIndex = 0;
        }

        /// <summary>
        /// Returns "" when nothing is selected or the Tag is not a string, which the server treats
        /// as no filter.
        /// </summary>
        private static string SelectedTag(ComboBox box)
            => (box.SelectedItem as ComboBoxItem)?.Tag as string ?? "";

        /// <summary>
        /// Sends the current values of both dropdowns, so changing one resubmits the other
        /// unchanged.
        /// </summary>
        private void OnFilterChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressFilterEvents) return;
            // The save runs in the background so the selection handler returns immediately.
            _ = SaveFilterAsync(SelectedTag(gameFilter), SelectedTag(arenaFilter));
        }

        private async Task SaveFilterAsync(string game, string arena)
        {
            // Changing the game invalidates the arena unless that arena is in
            // the new list; an empty arena always survives the switch.
            if (!string.IsNullOrEmpty(game) && !string.IsNullOrEmpty(arena) && _lastSummary != null)
            {
                // The options are fetched again rather than read from the dropdowns, so the check
                // uses the server's current game for the arena.
                AdminFilterOptions options = null;
                try { options = await AdminActionsApi.GetFilterOptions(AuthManager.CurentUser.AuthInfo()); }
                catch { }
                // The arena is cleared only when it is known and belongs to another game. Example:
                // game "X" with an arena whose Game is "Y" saves an empty arena. An unknown arena,
                // or an options fetch that failed, keeps the arena as sent.
                AdminFilterArena hit = options?.Arenas?.FirstOrDefault(a => a.ArenaId == arena);
                if (hit != null && !string.Equals(hit.Game ?? "", game,
                        System.StringComparison.OrdinalIgnoreCase))
                    arena = "";
            }

            string result;
            try
            {
                // A thrown exception becomes "save_failed". That string contains no "ok", so it
                // takes the failure branch below.
                result = await AdminActionsApi.SetFilter(
                    AuthManager.CurentUser.AuthInfo(), game, arena);
            }
            catch { result = "save_failed"; }

            // Success needs "ok" somewhere in the reply and no "method_not_found". A null reply
            // counts as failure.
            if (result == null || !result.Contains("ok") || result.Contains("method_not_found"))
            {
                // The save did not go through, so fall back to the unfiltered board.
                Dispatcher.Invoke(() => filterHint.Text =
                    "Couldn't save that filter. Showing the board unfiltered.");
                // Empty strings, not nulls, force the unfiltered board regardless of what is saved
                // on the server.
                await LoadActionBoardAsync("", "");
            }
            else
            {
                // Nulls let the server apply the filter that was just saved, which also rebuilds
                // the dropdowns from it.
                await LoadActionBoardAsync(null, null);
            }
        }

        // Shows the queues the account is permitted to work, busiest first;
        // the issues queue is left out.
        private void RenderActionBoard(AdminActionSummary summary)
        {
            actionPanel.Children.Clear();

            // Sort order: non-empty queues first, then higher urgency, then larger count, then
            // label ignoring case. Example: A(count 0, urgency 2), B(count 3, urgency 1), C(count
            // 5, urgency 1) sorts as C, B, A.
            List<AdminActionItem> items = summary.Items
                .Where(i => i.Permitted && i.Key != "issues")
                .OrderByDescending(i => i.Count > 0)
                .ThenByDescending(i => i.Urgency)
                .ThenByDescending(i => i.Count)
                .ThenBy(i => i.Label, System.StringComparer.OrdinalIgnoreCase)
                .ToList();

            // The panel has already been cleared, so only the message shows.
            if (items.Count == 0)
            {
                actionEmpty.Visibility = Visibility.Visible;
                actionEmpty.Text = "You have no queues assigned to you.";
                return;
            }

            // The rows stay visible; the all-clear line shows only when
            // nothing is open.
            actionEmpty.Visibility = summary.TotalOpen == 0
                ? Visibility.Visible : Visibility.Collapsed;
            // The text is set even when collapsed, replacing any earlier error or no-queues text.
            actionEmpty.Text = "Nothing is waiting on you right now.";

            // Worked out once, so every row can mark the queues the filter does not narrow.
            bool filtering = !string.IsNullOrEmpty(summary.FilterGame)
                || !string.IsNullOrEmpty(summary.FilterArenaId);
            foreach (AdminActionItem item in items)
                actionPanel.Children.Add(BuildActionRow(item, filtering));
        }

        /// <summary>
        /// Builds one clickable-or-static card: count on the left, label, markers and hint in the
        /// middle, and an optional OPEN label on the right.
        /// </summary>
        private Border BuildActionRow(AdminActionItem item, bool filtering)
        {
            bool active = item.Count > 0;

            // Urgency 2 or more is red, 1 is amber and anything else is white. An empty queue then
            // overrides this with the subtle brush, whatever its urgency.
            Brush countBrush = item.Urgency >= 2
                ? new SolidColorBrush(Color.FromRgb(0xC0, 0x39, 0x2B))   // danger
                : item.Urgency >= 1
                    ? new SolidColorBrush(Color.FromRgb(0xC9, 0x8A, 0x00)) // warn
                    : new SolidColorBrush(Colors.White);
            if (!active)
                countBrush = (Brush)FindResource("SubtleTextBrush");

            // Three columns: a fixed 56 for the count, a star column for the text, and an auto
            // column used only by the OPEN label.
            var grid = new Grid { Margin = new Thickness(20, 12, 20, 12) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(56) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var count = new TextBlock
            {
                Text = item.Count.ToString(),
                FontSize = 24,
                FontWeight = FontWeights.SemiBold,
                Foreground = countBrush,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(count, 0);
            grid.Children.Add(count);

            var body = new StackPanel();
            var titleRow = new StackPanel { Orientation = Orientation.Horizontal };
            titleRow.Children.Add(new TextBlock
            {
                Text = item.Label,
                FontSize = 15,
                FontWeight = FontWeights.Medium,
                Foreground = new SolidColorBrush(Colors.White),
                VerticalAlignment = VerticalAlignment.Center
            });
            // Queues the filter does not apply to are marked, so the admin
            // knows their count still covers every game.
            if (filtering && !item.Filterable)
                titleRow.Children.Add(new TextBlock
                {
                    Text = "ALL GAMES",
                    FontSize = 9,
                    FontWeight = FontWeights.Bold,
                    Foreground = (Brush)FindResource("SubtleTextBrush"),
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(8, 2, 0, 0)
                });
            // The age is shown only for queues that have items and a positive oldest age. At
            // urgency 2 it is drawn in the red count brush.
            if (active && item.OldestAgeMs > 0)
                titleRow.Children.Add(new TextBlock
                {
                    Text = "oldest " + AgeLabel(item.OldestAgeMs),
                    FontSize = 11,
                    Foreground = item.Urgency >= 2 ? countBrush : (Brush)FindResource("SubtleTextBrush"),
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(10, 2, 0, 0)
                });
            body.Children.Add(titleRow);
            body.Children.Add(new TextBlock
            {
                Text = item.Hint,
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                Foreground = (Brush)FindResource("MutedTextBrush"),
                Margin = new Thickness(0, 2, 0, 0)
            });
            Grid.SetColumn(body, 1);
            grid.Children.Add(body);

            var card = new Border
            {
                Style = (Style)FindResource("Card"),
                Margin = new Thickness(0, 0, 0, 8),
                Child = grid
            };

            // A row whose page the shell registers opens it on click; the
            // OPEN label marks those rows.
            if (!string.IsNullOrEmpty(item.McNavKey)
                && MissionControlPage.HasPage(item.McNavKey))
            {
                card.Cursor = System.Windows.Input.Cursors.Hand;
                // The key is copied into a local so the click handler captures just the string.
                string key = item.McNavKey;
                // Nav checks HasPage again at click time before navigating.
                card.MouseLeftButtonUp += (s, e) => Nav(key);

                var open = new TextBlock
                {
                    Text = "OPEN",
                    FontSize = 10,
                    FontWeight = FontWeights.Bold,
                    Foreground = (Brush)FindResource("AccentBrush"),
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(open, 2);
                grid.Children.Add(open);
            }

            return card;
        }

        /// <summary>
        /// Rounds down at each unit. 90000 ms is 1 min, which shows "just now"; 600000 is "10 min";
        /// 7200000 is 120 min, which shows "2 hours"; anything under 48 hours stays in hours, and
        /// 48 hours becomes "2 days".
        /// </summary>
        private static string AgeLabel(long ageMs)
        {
            long mins = ageMs / 60000;
            if (mins < 60) return mins <= 1 ? "just now" : mins + " min";
            long hours = mins / 60;
            if (hours < 48) return hours + (hours == 1 ? " hour" : " hours");
            long days = hours / 24;
            return days + (days == 1 ? " day" : " days");
        }

        /// <summary>
        /// A failure or a null content leaves replaysCount unchanged and shows no message.
        /// </summary>
        private async Task LoadReplayTotalAsync()
        {
            try
            {
                AdminStatsContent content =
                    await AdminStatsApi.GetContent(AuthManager.CurentUser.AuthInfo());
                if (content != null)
                    replaysCount.Text = content.ReplaysTotal.ToString("N0");
            }
            catch { }
        }

        // Only fetches what the admin is permitted to edit, so an account
        // without report rights doesn't trigger a doomed request for them.
        private async Task LoadAttentionTilesAsync()
        {
            // A reload starts only with the permission and while nothing has loaded yet; otherwise
            // the task is already complete. The two reloads run concurrently and are awaited
            // together.
            Task reports = AuthManager.CurentUser.SystemPermissions.EditReports && !reportsLoadedOnce
                ? ReloadReports() : Task.CompletedTask;
            Task issues = AuthManager.CurentUser.SystemPermissions.EditIssues && !issuesLoadedOnce
                ? ReloadIssues() : Task.CompletedTask;
            // Data loaded earlier is rendered straight from the databases without fetching again.
            if (reportsLoadedOnce) RenderReports();
            if (issuesLoadedOnce) RenderIssues();
            await Task.WhenAll(reports, issues);
        }

        /// <summary>
        /// The flag is set only after Reload succeeds. On failure it stays false, so the next load
        /// retries and no reports badge is pushed.
        /// </summary>
        private async Task ReloadReports()
        {
            try
            {
                await ReportsDatabase.Reload();
                reportsLoadedOnce = true;
                RenderReports();
            }
            catch
            {
                openReportsHint.Text = "Couldn't load, open Reports tab to retry.";
            }
        }

        private async Task ReloadIssues()
        {
            try
            {
                await IssueDatabase.Reload();
                issuesLoadedOnce = true;
                RenderIssues();
            }
            catch
            {
                issuesHint.Text = "Couldn't load, open Issues tab to retry.";
            }
        }

        private void RenderReports()
        {
            // The tile counts only player reports that need action. The hint's total is the count
            // of every report in the database.
            int openPlayer = ReportsDatabase.Reports.Count(r =>
                ReportQueue.NeedsAction(r) && ReportQueue.IsPlayerReport(r));
            openReportsCount.Text = openPlayer.ToString();
            openReportsHint.Text = openPlayer == 0
                ? "All caught up, no open reports."
                : $"{ReportsDatabase.Reports.Count} total · click to triage";

            // Only updated when something is open, so at zero modCardHint keeps its previous text.
            if (openPlayer > 0)
                modCardHint.Text = openPlayer == 1
                    ? "1 open report waiting for review."
                    : $"{openPlayer} open reports waiting for review.";

            PushBadgesToSidebar();
        }

        private void RenderIssues()
        {
            // Every loaded issue counts; no open or closed state is checked here.
            int n = IssueDatabase.Issues.Count;
            issuesCount.Text = n.ToString();
            issuesHint.Text = n == 0 ? "No active issues." : "Server-side errors logged";
            PushBadgesToSidebar();
        }

        // Report badges are split: open player reports count towards REPORTS,
        // open replay reports towards REPLAYS. Each badge updates only once
        // its data has loaded.
        private void PushBadgesToSidebar()
        {
            // The badges use ReportQueue.AdminToDo, a separate predicate from the NeedsAction used
            // for the tile count. Player and replay reports go to two separate badge counts.
            if (reportsLoadedOnce)
            {
                MissionControlPage.UpdateReportsBadge(
                    ReportsDatabase.Reports.Count(r =>
                        ReportQueue.AdminToDo(r) && ReportQueue.IsPlayerReport(r)),
                    ReportsDatabase.Reports.Count(r =>
                        ReportQueue.AdminToDo(r) && ReportQueue.IsReplayReport(r)));
            }
            if (issuesLoadedOnce)
                MissionControlPage.UpdateIssuesBadge(IssueDatabase.Issues.Count);
        }

        // Tiles only navigate to pages the shell actually registers.
        private void Nav(string key)
        {
            // A key the shell does not register is ignored with no message.
            if (!MissionControlPage.HasPage(key))
                return;
            // BeginInvoke lets the click unwind before the tab switches.
            Dispatcher.BeginInvoke(new System.Action(() => MissionControlPage.NavigateTo(key)));
        }

        /// <summary>
        /// Each click handler passes a fixed page key to Nav, which checks that key against the
        /// shell before navigating.
        /// </summary>
        private void GotoPlayers(object sender, MouseButtonEventArgs e) => Nav("PLAYERS");
        private void GotoReports(object sender, MouseButtonEventArgs e) => Nav("REPORTS");
        private void GotoIssues(object sender, MouseButtonEventArgs e) => Nav("ISSUES");
        private void GotoReplays(object sender, MouseButtonEventArgs e) => Nav("REPLAYS");
        private void GotoServers(object sender, MouseButtonEventArgs e) => Nav("SERVERS");
        private void GotoArenas(object sender, MouseButtonEventArgs e) => Nav("ARENAS");
    }
}
