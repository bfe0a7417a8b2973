/*
 * Builds the read-only detail sections of the account editor: provenance rows for shared IPs and
 * serials, the filterable penalty history, and the list of issues from games the account took part
 * in. Penalty rows are bucketed by kind ahead of time (see ClassifyLegacyPenalty) and re-rendered
 * from `_penaltyRows` whenever a filter checkbox changes. Issues are loaded once per account by
 * RebuildPlayerIssuesAsync, which fills `_playerIssues` and `_issueKindBoxes`; RenderPlayerIssues
 * then only re-filters that cached list. Toggle handlers collapse or expand sections, and the
 * penalty filter row keeps the same visibility as its list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using QuabeVio.MissionControl.Database;
using QuabeVio.MissionControl.Logic;
using QuabeVio.Shared.Data.Accounts;
using QuabeVio.Shared.Data.Issues;
using QuabeVio.Shared.Data.Moderation;
using QuabeVio.SharedUi.Elements;

namespace QuabeVio.MissionControl.Elements;

public partial class PlayerAccountEditor
{
    /// <summary>
    /// Builds one provenance row for the shared-IP / shared-serial lists:
    /// value (with flag and country for IPs), badges, the spread bar, and
    /// the sharing counts spelled out in words instead of a bare "3 1".
    /// The counts bold at 4+ accounts, the point where one address starts
    /// naming several players.
    /// </summary>
    private static FrameworkElement BuildPlayLocationRow(
        PlayLocation r, bool mostUsed, bool isIp,
        int maxDays, int linkWindowDays)
    {
        // Each row stacks three parts: a header line, the frequency bar, and a footer with days,
        // sharing counts and timestamps.
        var row = new StackPanel { Margin = new System.Windows.Thickness(0, 0, 0, 8) };

        var header = new WrapPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        // The flag and country name only apply to IP rows; serial rows show the bare value.
        if (isIp && !string.IsNullOrEmpty(r.CountryIso))
        {
            // 4:3 ratio, so the native render isn't squashed.
            try
            {
                // If building the image source throws, for example because the country code makes
                // an invalid URI, only the flag is skipped and the rest of the row still renders.
                header.Children.Add(new System.Windows.Controls.Image
                {
                    Source = new System.Windows.Media.Imaging.BitmapImage(
                        new Uri($"https://flagcdn.com/24x18/{r.CountryIso}.png")),
                    Width = 20,
                    Height = 15,
                    Margin = new System.Windows.Thickness(0, 0, 8, 0),
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    ToolTip = r.CountryName,
                });
            }
            catch { /* decorative, not worth blocking the row render */ }
        }
        // Uses a monospaced font so IPs and serials line up from row to row.
        header.Children.Add(new TextBlock
        {
            Text = r.Value + (isIp && !string.IsNullOrEmpty(r.CountryName)
                ? $"  ({r.CountryName})"
                : ""),
            FontSize = 13,
            FontFamily = new System.Windows.Media.FontFamily("Consolas"),
            Foreground = System.Windows.Media.Brushes.White,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
        });
        // The caller decides which row is "most used"; this method only draws the chip.
        if (mostUsed)
            header.Children.Add(Chip("most used",
                System.Windows.Media.Color.FromRgb(0x1f, 0x3a, 0x4d),
                System.Windows.Media.Color.FromRgb(0xcf, 0xe3, 0xf0)));
        if (r.IsLatest)
            header.Children.Add(Chip("latest",
                System.Windows.Media.Color.FromArgb(0x33, 0xff, 0xff, 0xff),
                System.Windows.Media.Color.FromRgb(0xdd, 0xdd, 0xdd)));
        row.Children.Add(header);

        // Thin frequency bar, widest marker across the whole list.
        var bar = new System.Windows.Controls.Grid
        {
            Height = 6,
            Width = 260,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            Margin = new System.Windows.Thickness(0, 4, 0, 4),
        };
        // The faint full-width track goes in first so the gold fill, added next in the same grid
        // cell, draws on top of it.
        bar.Children.Add(new System.Windows.Controls.Border
        {
            Background = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromArgb(0x22, 0xff, 0xff, 0xff)),
            CornerRadius = new System.Windows.CornerRadius(3),
        });
        // The fill width is Days relative to `maxDays`, with a 4% floor so any nonzero entry stays
        // visible. For example, with maxDays 60, Days 30 gives 130px out of 260, while Days 1
        // gives 0.017, which is raised to 0.04 and so 10.4px. Zero or negative days give an empty
        // bar.
        var frac = r.Days <= 0 ? 0d : Math.Max(0.04, (double)r.Days / maxDays);
        bar.Children.Add(new System.Windows.Controls.Border
        {
            Background = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0xc9, 0xa2, 0x27)),
            CornerRadius = new System.Windows.CornerRadius(3),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            Width = 260 * frac,
        });
        row.Children.Add(bar);

        var daysLabel = r.DaysLabel();
        // When a link window is set, the tiers count only accounts seen within that window;
        // otherwise they use the all-time total.
        var n = linkWindowDays > 0 ? r.AccountsInWindow : r.Accounts;
        // The green case checks the all-time `Accounts`, not `n`, so an address used by a single
        // account never gets a warning colour. Otherwise the tiers are n ≥ 10, then n ≥ 4, then
        // grey. For example, Accounts 5 with AccountsInWindow 2 is grey.
        var shareColor = r.Accounts <= 1
            ? System.Windows.Media.Color.FromRgb(0x8f, 0xd1, 0x9e)
            : n >= 10
                ? System.Windows.Media.Color.FromRgb(0xff, 0x7a, 0x6b)
                : n >= 4
                    ? System.Windows.Media.Color.FromRgb(0xe0, 0xa5, 0x26)
                    : System.Windows.Media.Color.FromRgb(0xaa, 0xaa, 0xaa);
        var foot = new WrapPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        foot.Children.Add(new TextBlock
        {
            Text = daysLabel,
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Foreground = System.Windows.Media.Brushes.White,
            Margin = new System.Windows.Thickness(0, 0, 12, 0),
        });
        // Bold uses the same n ≥ 4 threshold as the amber and red colour tiers.
        foot.Children.Add(new TextBlock
        {
            Text = r.SharingLabel(linkWindowDays),
            FontSize = 12,
            FontWeight = n >= 4 ? FontWeights.SemiBold : FontWeights.Normal,
            Foreground = new System.Windows.Media.SolidColorBrush(shareColor),
            Margin = new System.Windows.Thickness(0, 0, 12, 0),
        });
        // A zero timestamp means unknown, so that label is left out. The first-seen date is shown
        // in UTC with the invariant culture, while the last-seen time below is converted to local
        // time and includes hours and minutes.
        if (r.FirstSeenMs > 0)
            foot.Children.Add(new TextBlock
            {
                Text = "first " + System.DateTimeOffset.FromUnixTimeMilliseconds(r.FirstSeenMs)
                    .UtcDateTime.ToString("d MMM yyyy", System.Globalization.CultureInfo.InvariantCulture),
                FontSize = 12,
                Opacity = 0.55,
                Margin = new System.Windows.Thickness(0, 0, 12, 0),
            });
        if (r.LastSeenMs > 0)
            foot.Children.Add(new TextBlock
            {
                Text = "last seen " + System.DateTimeOffset.FromUnixTimeMilliseconds(r.LastSeenMs)
                    .DateTime.ToLocalTime().ToString("yyyy-MM-dd HH:mm"),
                FontSize = 12,
                Opacity = 0.55,
            });
        row.Children.Add(foot);
        return row;
    }

    /// <summary>
    /// Small rounded badge; its left margin of 8 separates it from whatever comes before it in the
    /// header.
    /// </summary>
    private static Border Chip(
        string text, System.Windows.Media.Color background, System.Windows.Media.Color foreground) =>
        new()
        {
            Background = new System.Windows.Media.SolidColorBrush(background),
            CornerRadius = new System.Windows.CornerRadius(4),
            Padding = new System.Windows.Thickness(6, 1, 6, 1),
            Margin = new System.Windows.Thickness(8, 0, 0, 0),
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = text,
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = new System.Windows.Media.SolidColorBrush(foreground),
            },
        };

    /// <summary>
    /// Shows or hides the login records list through ToggleSection.
    /// </summary>
    private void OnToggleLoginRecords(object sender, System.Windows.RoutedEventArgs e) =>
        ToggleSection(loginRecordsList, toggleLoginRecords);

    /// <summary>
    /// Classifies a legacy penalty note into the filter tab it belongs under.
    /// </summary>
    private static string ClassifyLegacyPenalty(string? text)
    {
        // Null input becomes an empty string, which matches no pattern and falls through to Other.
        var t = text ?? "";
        // Order matters: system timeouts must be caught here before the generic " was timed out by
        // " check below. "X was timed out by System" becomes a timeout, while "X was timed out by
        // Mod" matches only the later check and counts as a ban. All matches ignore case.
        if (t.IndexOf(" was timed out by System", StringComparison.OrdinalIgnoreCase) >= 0)
            return PenaltyKindTimeout;
        if (t.IndexOf(" was suspended by ", StringComparison.OrdinalIgnoreCase) >= 0)
            return PenaltyKindBan;
        if (t.IndexOf(" was pardoned by ", StringComparison.OrdinalIgnoreCase) >= 0)
            return PenaltyKindLift;
        if (t.IndexOf("Suspension lifted by", StringComparison.OrdinalIgnoreCase) >= 0)
            return PenaltyKindLift;
        if (t.IndexOf(" was timed out by ", StringComparison.OrdinalIgnoreCase) >= 0)
            return PenaltyKindBan;
        return PenaltyKindOther;
    }

    /// <summary>
    /// Any filter checkbox change redraws the whole list from `_penaltyRows`.
    /// </summary>
    private void OnPenaltyFilterChanged(object sender, EventArgs e) => RenderPenaltyRecords();

    /// <summary>
    /// Rebuilds the visible penalty list from `_penaltyRows`, whose entries pair a record (Key)
    /// with its precomputed kind string (Value).
    /// </summary>
    private void RenderPenaltyRecords()
    {
        var wantBans = penaltyFilterBans.IsChecked;
        var wantTimeouts = penaltyFilterTimeouts.IsChecked;
        var wantLifts = penaltyFilterLifts.IsChecked;
        var wantOther = penaltyFilterOther.IsChecked;
        // With no filter checked, nothing is shown and the summary below is left blank instead of
        // reading "showing 0 of N".
        var any = wantBans || wantTimeouts || wantLifts || wantOther;

        penaltyRecords.Children.Clear();
        var shown = 0;
        // Shows only rows whose kind is enabled, newest date first. Each kind's checkbox only
        // controls its own bucket.
        foreach (var row in _penaltyRows
                     .Where(r => r.Value == PenaltyKindBan && wantBans
                         || r.Value == PenaltyKindTimeout && wantTimeouts
                         || r.Value == PenaltyKindLift && wantLifts
                         || r.Value == PenaltyKindOther && wantOther)
                     .OrderByDescending(r => r.Key.Date))
        {
            penaltyRecords.Children.Add(new PenaltyRecordEditor { FieldValue = row.Key });
            shown++;
        }

        // The counts in the filter titles cover every row, not just the visible ones, so each
        // title shows how many rows ticking it would add.
        var banCount = _penaltyRows.Count(r => r.Value == PenaltyKindBan);
        var timeoutCount = _penaltyRows.Count(r => r.Value == PenaltyKindTimeout);
        var liftCount = _penaltyRows.Count(r => r.Value == PenaltyKindLift);
        var otherCount = _penaltyRows.Count(r => r.Value == PenaltyKindOther);
        penaltyFilterBans.Title = $"Admin bans ({banCount})";
        penaltyFilterTimeouts.Title = $"System timeouts ({timeoutCount})";
        penaltyFilterLifts.Title = $"Lifts and pardons ({liftCount})";
        penaltyFilterOther.Title = $"Other ({otherCount})";
        // Rarely populated, so hide the toggle rather than show a permanent
        // "Other (0)".
        penaltyFilterOther.Visibility = otherCount > 0
            ? System.Windows.Visibility.Visible
            : System.Windows.Visibility.Collapsed;
        penaltyFilterSummary.Text = any
            ? $"showing {shown} of {_penaltyRows.Count}"
            : "";

        // The filter row follows the list's visibility so the filters are hidden whenever the
        // section is collapsed.
        penaltyFilterRow.Visibility = penaltyRecords.Visibility;
    }

    /// <summary>
    /// Display label for an issue kind, falling back to the raw
    /// kind for any folder name we haven't mapped.
    /// </summary>
    private static string IssueKindLabel(string? kind) =>
        IssueKindLabels.TryGetValue(kind ?? "", out var label)
            ? label
            : kind ?? "unknown";

    /// <summary>
    /// Shows or hides the issues body through ToggleSection.
    /// </summary>
    private void OnTogglePlayerIssues(object sender, System.Windows.RoutedEventArgs e) =>
        ToggleSection(playerIssuesBody, togglePlayerIssues);

    private void OnPlayerIssueFilterChanged(object sender, EventArgs e) =>
        RenderPlayerIssues();

    /// <summary>
    /// Builds the issue list once: filters the in-memory issue cache to
    /// this account, builds the kind checkbox row from what came back,
    /// then renders. Toggling a kind afterwards never re-enters here.
    /// </summary>
    private async Task RebuildPlayerIssuesAsync(string accountUuid)
    {
        // Any failure, including one inside the dispatched block, is swallowed by the catch below
        // and leaves the section as it was.
        try
        {
            // Without EditIssues permission the whole section is hidden and the issue cache is
            // never loaded.
            var canEdit = AuthManager.CurentUser.SystemPermissions.EditIssues;
            if (!canEdit)
            {
                Dispatcher.Invoke(() => playerIssuesStack.Visibility = System.Windows.Visibility.Collapsed);
                return;
            }

            // Loads the issue cache if needed before it is read. The filtering runs off the UI
            // thread, and only the UI updates are marshalled through Dispatcher.
            await IssueDatabase.EnsureLoaded();
            // Issues with a null InvolvedPlayers list are dropped here, so every cached issue has
            // a non-null list. RenderPlayerIssues relies on that.
            var mine = IssueDatabase.Issues
                .Where(i => i.InvolvedPlayers is not null
                            && i.InvolvedPlayers.Any(pl => pl.PlayerAccountUuid == accountUuid))
                .ToList();

            Dispatcher.Invoke(() =>
            {
                // Selection moved on while the scan ran.
                if (FieldValue.Uuid != accountUuid)
                    return;

                // Replaces the cache in place rather than appending, so rebuilding for the same
                // account never doubles entries.
                _playerIssues.Clear();
                _playerIssues.AddRange(mine);

                // With no matching issues the whole section is hidden, not shown empty.
                playerIssuesStack.Visibility = mine.Count > 0
                    ? System.Windows.Visibility.Visible
                    : System.Windows.Visibility.Collapsed;
                playerIssuesHeader.Text =
                    $"ISSUES FROM GAMES THIS PLAYER WAS IN ({mine.Count})";

                // Kind checkboxes are recreated for every account, so the kinds on offer are only
                // the ones this player has.
                playerIssueKindRow.Children.Clear();
                _issueKindBoxes.Clear();
                // One checkbox per kind, most frequent first and ties sorted by name. A null
                // IssueType is grouped under "", and the same "" goes in Tag, so it still matches
                // the `IssueType ?? ""` filter in RenderPlayerIssues. Its label comes from
                // IssueKindLabel.
                foreach (var group in mine
                             .GroupBy(i => i.IssueType ?? "")
                             .OrderByDescending(g => g.Count())
                             .ThenBy(g => g.Key))
                {
                    var box = new LabeledCheckbox
                    {
                        Title = $"{IssueKindLabel(group.Key)} ({group.Count()})",
                        Tag = group.Key,
                        Margin = new System.Windows.Thickness(0, 0, 14, 4),
                    };
                    box.IsCheckedChanged += OnPlayerIssueFilterChanged;
                    _issueKindBoxes.Add(box);
                    playerIssueKindRow.Children.Add(box);
                }

                // Draws the first view with whatever checkbox state the new boxes start in.
                RenderPlayerIssues();
            });
        }
        catch
        {
            // Issue cache unavailable or malformed this session; leave the
            // section empty rather than block the page.
        }
    }

    /// <summary>
    /// Applies the kind checkboxes and cause-only toggle to the cached
    /// issues, newest first, capped since one repeat offender can leave
    /// hundreds of entries behind.
    /// </summary>
    private void RenderPlayerIssues()
    {
        // An empty set means no kind is ticked, and in that case every kind is shown rather than
        // none.
        var wantedKinds = new HashSet<string>(
            _issueKindBoxes.Where(b => b.IsChecked).Select(b => (string)b.Tag));
        // Cause-only keeps issues where this account is flagged as the issue source. It calls Any
        // on InvolvedPlayers without a null check because the cache was already filtered to
        // non-null lists.
        var causeOnly = issueFilterCause.IsChecked;
        var uuid = FieldValue.Uuid;

        // Date is parsed as Unix milliseconds. Values that fail to parse sort as 0 and so end up
        // last.
        var shown = _playerIssues
            .Where(i => wantedKinds.Count == 0 || wantedKinds.Contains(i.IssueType ?? ""))
            .Where(i => !causeOnly || i.InvolvedPlayers.Any(
                pl => pl.PlayerAccountUuid == uuid && pl.IsIssueSource))
            .OrderByDescending(i => long.TryParse(i.Date, out var ms) ? ms : 0L)
            .ToList();

        playerIssuesList.Children.Clear();
        // Only the first 200 after sorting are built as rows. The summary still reports the full
        // match count so the cut is visible.
        const int renderCap = 200;
        foreach (var issue in shown.Take(renderCap))
            playerIssuesList.Children.Add(BuildPlayerIssueRow(issue, uuid));

        playerIssuesSummary.Text = shown.Count > renderCap
            ? $"Showing the newest {renderCap} of {shown.Count}. Narrow the filter to see older ones."
            : $"{shown.Count} {(shown.Count == 1 ? "issue" : "issues")}";
    }

    /// <summary>
    /// Builds one three-column row: time, kind label trimmed to fit the middle star column, and the
    /// account's role in the issue.
    /// </summary>
    private System.Windows.FrameworkElement BuildPlayerIssueRow(IssueInfo issue, string uuid)
    {
        // Checks for null itself, so it does not depend on the caller having pre-filtered the
        // issue.
        var caused = issue.InvolvedPlayers is not null
            && issue.InvolvedPlayers.Any(pl => pl.PlayerAccountUuid == uuid && pl.IsIssueSource);

        // Parses Date the same way RenderPlayerIssues sorts it, and shows it in local time.
        // Unparsable values become "unknown date".
        var whenText = long.TryParse(issue.Date, out var ms)
            ? System.DateTimeOffset.FromUnixTimeMilliseconds(ms).LocalDateTime.ToString("yyyy-MM-dd HH:mm")
            : "unknown date";

        var row = new System.Windows.Controls.Border
        {
            Background = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromArgb(0x19, 0xff, 0xff, 0xff)),
            Padding = new System.Windows.Thickness(10, 7, 10, 7),
            Margin = new System.Windows.Thickness(0, 0, 0, 4),
        };

        var grid = new System.Windows.Controls.Grid();
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition
        {
            Width = System.Windows.GridLength.Auto,
        });
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition
        {
            Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star),
        });
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition
        {
            Width = System.Windows.GridLength.Auto,
        });

        var when = new TextBlock
        {
            Text = whenText,
            FontSize = 11,
            Foreground = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromArgb(0xa5, 0xff, 0xff, 0xff)),
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Margin = new System.Windows.Thickness(0, 0, 12, 0),
        };
        System.Windows.Controls.Grid.SetColumn(when, 0);

        var kind = new TextBlock
        {
            Text = IssueKindLabel(issue.IssueType),
            FontSize = 12,
            Foreground = System.Windows.Media.Brushes.White,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            TextTrimming = System.Windows.TextTrimming.CharacterEllipsis,
        };
        System.Windows.Controls.Grid.SetColumn(kind, 1);

        var role = new TextBlock
        {
            Text = caused ? "CAUSED" : "involved",
            FontSize = 10,
            FontWeight = caused ? FontWeights.Bold : FontWeights.Normal,
            Foreground = caused
                ? new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0xff, 0x8a, 0x7a))
                : new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromArgb(0x8c, 0xff, 0xff, 0xff)),
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Margin = new System.Windows.Thickness(12, 0, 0, 0),
        };
        System.Windows.Controls.Grid.SetColumn(role, 2);

        grid.Children.Add(when);
        grid.Children.Add(kind);
        grid.Children.Add(role);
        row.Child = grid;

        // The tooltip uses the raw IssueType rather than the mapped label, and a null player list
        // counts as 0.
        row.ToolTip = $"Issue {issue.Id} ({issue.IssueType}), "
                      + $"{issue.InvolvedPlayers?.Count ?? 0} players involved. Open the Issues tab for the full logs.";
        return row;
    }

    /// <summary>
    /// Toggles the list first, then copies its new visibility onto the filter row; in the other
    /// order the row would show the old state.
    /// </summary>
    private void OnTogglePenaltyRecords(object sender, System.Windows.RoutedEventArgs e)
    {
        ToggleSection(penaltyRecords, togglePenaltyRecords);
        penaltyFilterRow.Visibility = penaltyRecords.Visibility;
    }

    /// <summary>
    /// Shows or hides the reports-against list through ToggleSection.
    /// </summary>
    private void OnToggleReportsAgainst(object sender, System.Windows.RoutedEventArgs e) =>
        ToggleSection(reportsAgainst, toggleReportsAgainst);
}
