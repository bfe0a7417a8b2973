/*
 * Drives the player list screen: a virtualized list filters AccountDatabase.Accounts by a
 * lowercase search over per-account query tags and optional checkbox filters, shows each name with
 * the reason it matched, and loads a player's full detail into the editor on selection.
 * FilterEntry writes match reasons into _matchReasons and RenderEntry reads them, so filtering has
 * to run before rendering for a reason to appear. OnLoad fetches the top-dodger panel once per
 * instance and the report history once per process, then refreshes the list. Save and Reload show
 * a loading popup, refresh the list and find the selection again by uuid.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using QuabeVio.MissionControl.Database;
using QuabeVio.MissionControl.Elements;
using QuabeVio.MissionControl.Logic;
using QuabeVio.Shared.API;
using QuabeVio.Shared.Data.Accounts;
using QuabeVio.SharedUi.Elements;
using QuabeVio.SharedUi.Elements.BuiltInPopups;
using QuabeVio.SharedUi.Elements.Tabs;

namespace QuabeVio.MissionControl.Pages.SubPages;

public partial class AccountsPage : UserControl
{
    // report history is a single shared fetch; load it only once so returning to the list is instant
    private static bool initialReportsLoadDone;
    // the top-dodger panel is a separate aggregate fetch; do it once per page instance.
    // The Reload button refreshes it explicitly, so no need to refetch on every tab return.
    private bool initialDodgersLoadDone;

    // which field/tag made each entry match the current search — rendered next to the name
    private readonly Dictionary<string, string> _matchReasons = new();

    /// <summary>
    /// Wires the list control's callbacks, each of which addresses an entry by its index into
    /// AccountDatabase.Accounts.
    /// </summary>
    public AccountsPage()
    {
        InitializeComponent();

        AdminUi.Placeholder(search, "Search players by name, email or uuid");
        accounts.EmptyText = "No players match. Try part of a name, an email or a uuid.";

        accounts.GetEntryCount = () => AccountDatabase.Accounts.Count;
        accounts.SelectedEntryChanged = async () =>
        {
            // Covers both no selection and an index left over after the account list shrank.
            if (accounts.SelectedEntryIndex < 0 || accounts.SelectedEntryIndex >= AccountDatabase.Accounts.Count)
            {
                info.Visibility = Visibility.Hidden;
                return;
            }

            var index = accounts.SelectedEntryIndex;
            var account = await AccountDatabase.EnsureFullDetail(AccountDatabase.Accounts[index].Uuid);
            // The selection can change while full detail is being fetched; if the entry now
            // selected has a different uuid, the result is dropped so the editor never shows a
            // player other than the highlighted one.
            if (accounts.SelectedEntryIndex < 0 ||
                accounts.SelectedEntryIndex >= AccountDatabase.Accounts.Count ||
                AccountDatabase.Accounts[accounts.SelectedEntryIndex].Uuid != account.Uuid) return;

            accountEditor.FieldValue = account;
            info.Visibility = Visibility.Visible;
        };
        accounts.FilterEntry = entryIndex =>
        {
            // Fast path: with no search text and no checkbox ticked, every entry passes without
            // touching the lookup tables.
            if (search.Text == "" && !onlyAccountsWithAlts.IsChecked
                                  && !onlySuspendedAccounts.IsChecked
                                  && !onlyAccountsWithPermissions.IsChecked
                                  && !onlyAccountsWithOpenReports.IsChecked
                                  && !onlyAccountsRecentlyReported.IsChecked) return true;

            var entry = AccountDatabase.Accounts[entryIndex];

            if (search.Text != "")
            {
                // Tags are matched with plain Contains, so the search ignores case only as far as
                // the stored tags are lowercase.
                var needle = search.Text.ToLower();
                // An account with no tag list never matches a non-empty search.
                if (!AccountDatabase.AccountQueryTags.TryGetValue(entry.Uuid, out var tags)) return false;
                // The first matching tag wins; a needle found in both the display name and the
                // email reports index 0, which gives no reason text.
                var tagIndex = tags.FindIndex(t => t.Contains(needle));
                if (tagIndex < 0) return false;
                // Overwritten each time the entry passes a search; RenderEntry ignores it once the
                // search box is cleared.
                _matchReasons[entry.Uuid] = DescribeMatch(entry.Uuid, tagIndex);
            }

            if (onlyAccountsWithAlts.IsChecked &&
                AccountDatabase.AccountAltAccounts[entry.Uuid].Count == 0) return false;
            // A stored SuspendedUntil in the past just means the suspension has been served.
            if (onlySuspendedAccounts.IsChecked &&
                entry.SuspendedUntil != -2 &&
                entry.SuspendedUntil < new DateTimeOffset(DateTime.Now).ToUnixTimeMilliseconds()) return false;
            // The two report filters below depend on ReportsDatabase, which OnLoad and OnReload
            // keep loaded for users with report permission.
            if (onlyAccountsWithPermissions.IsChecked && !entry.HasPermissionsForMissionControl()) return false;
            if (onlyAccountsWithOpenReports.IsChecked && !ReportSummaryCard.HasOpenReportsFor(entry.Uuid, "player_report")) return false;
            if (onlyAccountsRecentlyReported.IsChecked && !HasRecentReport(entry.Uuid)) return false;

            return true;
        };
        accounts.RenderEntry = entry =>
        {
            var account = AccountDatabase.Accounts[entry.Index];
            // Reasons are shown only while search text is present, so entries left from earlier
            // searches don't appear after clearing.
            var matchReason = search.Text != "" && _matchReasons.TryGetValue(account.Uuid, out var reason) ? reason : "";
            // Example: a match on the email of "Alex" renders as "Alex   ·   email".
            entry.Title = matchReason.Length == 0 ? account.DisplayName : $"{account.DisplayName}   ·   {matchReason}";
        };
    }

    /// <summary>
    /// Maps the position of the matching tag to a label. Example: tagIndex 4 gives pIndex 1, so
    /// with previous names ["Ann", "Bob"] it returns "was Bob"; a pIndex past the list falls back
    /// to "previous name".
    /// </summary>
    private static string DescribeMatch(string uuid, int tagIndex)
    {
        // tag list = [displayName, email, uuid, ...previousNames]
        switch (tagIndex)
        {
            // A display-name match needs no label; an empty reason makes RenderEntry show the bare
            // name.
            case 0: return "";
            case 1: return "email";
            case 2: return "uuid";
            default:
                var previousNames = AccountDatabase.AccountPreviousNames.TryGetValue(uuid, out var l) ? l : new List<string>();
                var pIndex = tagIndex - 3;
                return pIndex >= 0 && pIndex < previousNames.Count ? $"was {previousNames[pIndex]}" : "previous name";
        }
    }

    private async void OnLoad(object sender, RoutedEventArgs e)
    {
        // Refreshed every time the page appears, since the account list may have changed
        // elsewhere.
        accountsCount.Text = AccountDatabase.Accounts.Count.ToString();

        if (!initialDodgersLoadDone)
        {
            initialDodgersLoadDone = true;
            // Not awaited, so the reports load below starts while the dodger fetch is still
            // running.
            LoadTopDodgersAsync();
        }

        // "has open reports" / "recently reported" filters read ReportsDatabase.Reports,
        // so load the reports once when this page first appears.
        if (!initialReportsLoadDone && AuthManager.CurentUser.SystemPermissions.EditReports)
        {
            // Set before the await so a second load during the fetch doesn't start another. The
            // flag is static, so later page instances skip this; without EditReports it stays
            // false and the check repeats on each load.
            initialReportsLoadDone = true;
            await ReportsDatabase.EnsureLoaded();
            // Re-runs the list so the report-based filters see the loaded reports.
            accounts.UpdateVirtualizer(true, false, true);
        }
    }

    /// <summary>
    /// The finally block dismisses the loading popup even when the update throws.
    /// </summary>
    private async void OnSave(object sender, RoutedEventArgs e)
    {
        var loadingPopup = new LoadingPopup();
        PopupVisualizer.ShowPopup(loadingPopup);

        try
        {
            var account = accountEditor.FieldValue;
            var changed = await AccountDatabase.UpdateAccount(account);
            // Saving can change the list, so the selection is found again by uuid instead of kept
            // by index.
            accounts.UpdateVirtualizer(true, false, true);
            accounts.SelectedEntryIndex = AccountDatabase.IndexOfUuid(account.Uuid);
            // The toast appears only when UpdateAccount reports a change, with "Player" standing
            // in for an empty name.
            if (changed)
                AdminUi.Toast((string.IsNullOrEmpty(account.DisplayName) ? "Player" : account.DisplayName) + " saved.",
                    AdminUi.ToastKind.Success);
        }
        finally
        {
            loadingPopup.Dismiss();
        }
    }

    private void OnSearchFilterChanged(object sender, TextChangedEventArgs e)
    {
        // Re-runs FilterEntry over the list for each change to the search text.
        accounts.FilterUpdated();
    }

    private void OnFiltersChanged(object? sender, EventArgs e)
    {
        accounts.FilterUpdated();
    }

    private void FilterClicked(object sender, RoutedEventArgs e)
    {
        // Hiding the panel unticks every filter so no hidden checkbox keeps narrowing the list.
        filters.Visibility = filters.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;

        if (filters.Visibility == Visibility.Collapsed)
        {
            onlySuspendedAccounts.IsChecked = false;
            onlyAccountsWithAlts.IsChecked = false;
            onlyAccountsWithPermissions.IsChecked = false;
            onlyAccountsWithOpenReports.IsChecked = false;
            onlyAccountsRecentlyReported.IsChecked = false;
        }
    }

    /// <summary>
    /// Linear scan over all reports; the cutoff is 30 days before now in local time, as Unix
    /// milliseconds, and a report dated exactly at the cutoff counts.
    /// </summary>
    private static bool HasRecentReport(string playerUuid)
    {
        var cutoff = new DateTimeOffset(DateTime.Now.AddDays(-30)).ToUnixTimeMilliseconds();
        foreach (var r in ReportsDatabase.Reports)
        {
            if (r.Type != "player_report") continue;
            if (r.ReferencedObjectId != playerUuid) continue;
            if (r.Date < cutoff) continue;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Fetch errors are swallowed, so a failed request leaves the earlier panel contents showing.
    /// </summary>
    private async Task LoadTopDodgersAsync()
    {
        List<AdminDodgerRow> rows;
        try
        {
            rows = await AccountsApi.GetTopDodgers(AuthManager.CurentUser.AuthInfo());
        }
        catch
        {
            return; // non-fatal; the panel is left as it is
        }

        // Runs on the UI thread; children are cleared first so repeated reloads don't stack
        // duplicate rows.
        Dispatcher.Invoke(() =>
        {
            topDodgersList.Children.Clear();
            // The panel is collapsed when the server returns no rows.
            topDodgersPanel.Visibility = rows.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

            foreach (var row in rows)
            {
                // Copied per iteration so each row's click handler selects its own player.
                var uuid = row.Uuid;

                // A Transparent background, unlike none, makes the whole row take mouse hits, not
                // only its text.
                var rowGrid = new Grid
                {
                    Cursor = System.Windows.Input.Cursors.Hand,
                    Background = System.Windows.Media.Brushes.Transparent,
                    Margin = new Thickness(0, 0, 0, 2)
                };
                // Columns: a fixed 36-pixel count, a name taking the remaining width, and a date
                // sized to its text.
                rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(36) });
                rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                // Not given a column, so it stays in column 0.
                var countText = new TextBlock
                {
                    Text = row.Count.ToString(),
                    FontWeight = FontWeights.SemiBold,
                    FontSize = 14,
                    Foreground = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(0xE0, 0x8B, 0x63))
                };

                var nameText = new TextBlock
                {
                    Text = row.DisplayName,
                    FontSize = 13,
                    Foreground = System.Windows.Media.Brushes.White,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };

                var dateText = new TextBlock
                {
                    Text = row.LastMs > 0
                        ? $"last {DateTimeOffset.FromUnixTimeMilliseconds(row.LastMs).LocalDateTime:yyyy-MM-dd}"
                        : "",
                    FontSize = 11,
                    Opacity = 0.6,
                    Foreground = System.Windows.Media.Brushes.White,
                    VerticalAlignment = VerticalAlignment.Center
                };

                Grid.SetColumn(nameText, 1);
                Grid.SetColumn(dateText, 2);
                rowGrid.Children.Add(countText);
                rowGrid.Children.Add(nameText);
                rowGrid.Children.Add(dateText);

                // Hover highlight, reset to transparent on leave.
                rowGrid.MouseEnter += (_, _) =>
                    rowGrid.Background = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromArgb(0x1F, 0xFF, 0xFF, 0xFF));
                rowGrid.MouseLeave += (_, _) =>
                    rowGrid.Background = System.Windows.Media.Brushes.Transparent;
                rowGrid.MouseLeftButtonUp += (_, _) =>
                {
                    // A player missing from the loaded accounts gives a negative index, and the
                    // click is ignored.
                    var idx = AccountDatabase.IndexOfUuid(uuid);
                    if (idx >= 0)
                        accounts.SelectedEntryIndex = idx;
                };

                topDodgersList.Children.Add(rowGrid);
            }
        });
    }

    private async void OnReload(object sender, RoutedEventArgs e)
    {
        var loadingPopup = new LoadingPopup();
        PopupVisualizer.ShowPopup(loadingPopup);

        try
        {
            // The uuid is captured before reloading because indices can shift once the list is
            // rebuilt.
            var selectedUuid = accounts.SelectedEntryIndex >= 0 && accounts.SelectedEntryIndex < AccountDatabase.Accounts.Count
                ? AccountDatabase.Accounts[accounts.SelectedEntryIndex].Uuid
                : null;

            await AccountDatabase.Reload();
            // The "has open reports" / "recently reported" filters read ReportsDatabase.Reports,
            // so reload those too to keep the filters current.
            if (AuthManager.CurentUser.SystemPermissions.EditReports)
                await ReportsDatabase.Reload();
            accountsCount.Text = AccountDatabase.Accounts.Count.ToString();
            accounts.UpdateVirtualizer(true, false, true);
            // Fetched again without awaiting, so the popup can close before the panel updates.
            LoadTopDodgersAsync();

            if (selectedUuid != null)
            {
                var idx = AccountDatabase.IndexOfUuid(selectedUuid);
                accounts.SelectedEntryIndex = idx;
                // If the selected player is gone after the reload, the negative index hides the
                // details panel.
                info.Visibility = idx >= 0 ? Visibility.Visible : Visibility.Hidden;
            }
        }
        finally
        {
            loadingPopup.Dismiss();
        }
    }
}
