/*
 * Shows workshop package versions held for admin review, fetched from the server for the chosen
 * view, and lets an admin approve or reject the selected one. The list control reads `_rows`
 * through delegates set in the constructor. `OnReload` replaces `_rows` and rebuilds the list, and
 * a selection change fills the detail pane through `Show` and `FileRow`. `OnApprove` and
 * `OnReject` take the selected row from `Current` plus the trimmed note and hand a server call to
 * `Decide`, which toasts the outcome and then reloads. No fetch happens until the first `Loaded`
 * event; a view change before then only stores the new view.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using QuabeVio.MissionControl.Logic;
using QuabeVio.MissionControl.Pages;
using QuabeVio.Shared.API;
using QuabeVio.Shared.Data.Workshop;
using QuabeVio.SharedUi.Elements.Tabs;

namespace QuabeVio.MissionControl.Pages.SubPages
{
    /// <summary>
    /// Admin queue for new releases of listed packages that add or change an .exe or .dll.
    /// </summary>
    public partial class WorkshopApprovalsPage : UserControl
    {
        /// <summary>
        /// Set on the first `Loaded` event so later `Loaded` events do not refetch; `OnViewChanged`
        /// also checks it to hold off reloading until that first load has happened.
        /// </summary>
        private bool _loaded;
        private List<WorkshopApprovalRow> _rows = new List<WorkshopApprovalRow>();
        /// <summary>
        /// View key sent to `WorkshopApprovalApi.List`; it starts as "pending" and is later
        /// replaced by the `Tag` string of the chosen combo item.
        /// </summary>
        private string _view = "pending";

        public WorkshopApprovalsPage()
        {
            InitializeComponent();

            // The count and render callbacks index `_rows` directly, so `_rows` has to be swapped
            // before the virtualizer is told to rebuild.
            versions.GetEntryCount = () => _rows.Count;
            versions.EmptyText = "Nothing waiting. A version shows up here when it adds or changes an "
                + ".exe or .dll.";
            // Every row passes, because the server list for `_view` already decides what appears.
            versions.FilterEntry = _ => true;

            versions.RenderEntry = (VirtualListItem entry) =>
            {
                WorkshopApprovalRow row = _rows[entry.Index];

                entry.Title = row.EntryName + " · " + row.Version;
                // Highlights the rows that still wait for a decision.
                entry.Marked = row.Status == "pending";
            };

            versions.SelectedEntryChanged = () =>
            {
                // Covers the -1 index set during reload and any index past the end of a shorter
                // new list, hiding the pane instead of indexing out of range.
                if (versions.SelectedEntryIndex < 0 || versions.SelectedEntryIndex >= _rows.Count)
                {
                    info.Visibility = Visibility.Hidden;
                    return;
                }

                Show(_rows[versions.SelectedEntryIndex]);
                info.Visibility = Visibility.Visible;
            };

            // Only hit the network once the user actually opens this tab.
            Loaded += (s, e) =>
            {
                if (_loaded) return;
                _loaded = true;
                OnReload(s, e);
            };
        }

        // ----- load -----

        private async void OnReload(object sender, RoutedEventArgs e)
        {
            // Refresh the badge first: reviewing here can empty the pending queue even
            // when nothing else triggers a badge recount.
            MissionControlPage.RefreshActionBadgesAsync();
            // Marks the refresh button busy during the fetch; the finally block clears it even if
            // the fetch throws.
            AdminUi.SetBusy(refresh, true);

            try
            {
                info.Visibility = Visibility.Hidden;
                // Clearing the selection before `_rows` is replaced keeps the detail pane from
                // showing a row of the old list.
                versions.SelectedEntryIndex = -1;

                WorkshopApprovalList list = await WorkshopApprovalApi.List(
                    AuthManager.CurentUser.AuthInfo(), _view);

                // A null result means the fetch failed: the error toast is shown and the list is
                // emptied rather than left with the previous rows.
                if (list == null)
                    AdminUi.Toast("Could not load workshop files. Try reload.", AdminUi.ToastKind.Error);

                _rows = list?.Rows ?? new List<WorkshopApprovalRow>();
                versions.UpdateVirtualizer(true, false, true);
                versions.FilterUpdated();
            }
            finally
            {
                AdminUi.SetBusy(refresh, false);
            }
        }

        private void OnViewChanged(object sender, SelectionChangedEventArgs e)
        {
            var item = viewFilter?.SelectedItem as ComboBoxItem;

            // Returns when nothing is selected, the tag is not a string, or the tag equals the
            // current view, so picking the same view again does not refetch.
            if (item is null || !(item.Tag is string tag) || tag == _view)
                return;

            _view = tag;

            // Before the first load only `_view` changes; the `Loaded` handler will then fetch
            // with it.
            if (_loaded)
                OnReload(sender, e);
        }

        /// <summary>
        /// Null when nothing valid is selected; both decision handlers return early on null.
        /// </summary>
        private WorkshopApprovalRow Current =>
            versions.SelectedEntryIndex >= 0 && versions.SelectedEntryIndex < _rows.Count
                ? _rows[versions.SelectedEntryIndex]
                : null;

        // ----- detail -----

        private void Show(WorkshopApprovalRow r)
        {
            entryName.Text = r.EntryName + "  " + r.Version;

            // Any status outside the four known ones is shown as its raw text. Example: a pending
            // row with `LiveVersion` "1.2" reads "Waiting for approval. Players have 1.2 until you
            // decide."
            stateText.Text = r.Status switch
            {
                "pending" => "Waiting for approval. "
                    + (string.IsNullOrEmpty(r.LiveVersion)
                        ? "Not live yet, nobody can download it."
                        : "Players have " + r.LiveVersion + " until you decide."),
                "approved" => "Approved" + By(r) + ".",
                "rejected" => "Turned down" + By(r) + ".",
                "superseded" => "Replaced by a newer version before anyone decided.",
                _ => r.Status
            };

            metaText.Text = "Published by " + r.SubmittedByName + " " + When(r.SubmittedAtMs);

            fileList.Children.Clear();

            // With no files the placeholder is the only child, since the loop below then adds
            // nothing.
            if (r.Files.Count == 0)
            {
                fileList.Children.Add(new TextBlock
                {
                    Text = "No .exe or .dll left to check in this version.",
                    FontSize = 13,
                    Foreground = (Brush)FindResource("SubtleTextBrush"),
                });
            }

            foreach (WorkshopHeldFile f in r.Files)
                fileList.Children.Add(FileRow(f));

            // The decision controls appear only for pending rows, and the note box is cleared on
            // each selection so a note typed for one version is not sent with another.
            decisionPanel.Visibility = r.Status == "pending" ? Visibility.Visible : Visibility.Collapsed;
            noteBox.Text = "";

            // The stored note is shown only for decided rows with a non-blank note; its text is
            // set either way but stays collapsed otherwise.
            decidedText.Visibility = r.Status != "pending" && !string.IsNullOrWhiteSpace(r.Note)
                ? Visibility.Visible : Visibility.Collapsed;
            decidedText.Text = "Note: " + r.Note;
        }

        private UIElement FileRow(WorkshopHeldFile f)
        {
            // Star column for the name and details, auto column for the optional download button.
            var grid = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var left = new StackPanel();

            var nameLine = new StackPanel { Orientation = Orientation.Horizontal };
            nameLine.Children.Add(new TextBlock
            {
                Text = f.Name,
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                Foreground = Brushes.White,
                FontFamily = new FontFamily("Consolas"),
                TextTrimming = TextTrimming.CharacterEllipsis
            });

            bool isNew = f.Change == "new";

            // Any `Change` value other than the empty string gets a badge: "new" gets the "NEW
            // FILE" badge and every other value gets "CHANGED".
            if (f.Change != "")
            {
                nameLine.Children.Add(new Border
                {
                    BorderBrush = new SolidColorBrush(isNew
                        ? Color.FromArgb(0x80, 0xD4, 0xA5, 0x74)
                        : Color.FromArgb(0x80, 0x7E, 0x9C, 0xFF)),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(9),
                    Padding = new Thickness(8, 0, 8, 1),
                    Margin = new Thickness(10, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = new TextBlock
                    {
                        Text = isNew ? "NEW FILE" : "CHANGED",
                        FontSize = 10,
                        FontWeight = FontWeights.Bold,
                        Foreground = new SolidColorBrush(isNew
                            ? Color.FromRgb(0xE5, 0xC0, 0x7B) : Color.FromRgb(0xB8, 0xC8, 0xFF)),
                    }
                });
            }

            left.Children.Add(nameLine);

            left.Children.Add(new TextBlock
            {
                Text = Size(f.Size) + "  ·  md5 " + f.Md5,
                FontSize = 12,
                Foreground = (Brush)FindResource("SubtleTextBrush"),
                Margin = new Thickness(0, 2, 0, 0),
                TextWrapping = TextWrapping.Wrap
            });

            grid.Children.Add(left);

            // Lets an admin fetch the exact bytes to check before deciding.
            if (!string.IsNullOrEmpty(f.Url))
            {
                var get = new Button { Content = "DOWNLOAD" };
                get.Style = (Style)FindResource("MiniButton");
                get.Padding = new Thickness(14, 6, 14, 6);
                get.FontSize = 11;
                get.VerticalAlignment = VerticalAlignment.Center;
                get.Margin = new Thickness(12, 0, 0, 0);
                get.ToolTip = "Opens the file in your browser to save it";

                // Captures this file's link in a local so each button's click handler opens its
                // own file.
                string url = f.Url;

                get.Click += (_, _) =>
                {
                    // Shell execute hands the link to the system's default handler; any exception
                    // is reported as a toast instead of escaping the click.
                    try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
                    catch (System.Exception x)
                    { AdminUi.Toast("Could not open the download: " + x.Message, AdminUi.ToastKind.Error); }
                };

                Grid.SetColumn(get, 1);
                grid.Children.Add(get);
            }

            return grid;
        }

        private static string Size(long bytes)
        {
            // Zero or negative gives an empty string. Below 1 MiB the result is whole KB rounded
            // down with a floor of 1 (500 → "1 KB", 2048 → "2 KB"); otherwise MB with one decimal
            // (1572864 → "1.5 MB").
            if (bytes <= 0) return "";
            if (bytes < 1024 * 1024) return Math.Max(1, bytes / 1024).ToString() + " KB";
            return (bytes / 1024.0 / 1024.0).ToString("0.0") + " MB";
        }

        /// <summary>
        /// Each part is left out when missing, so a row with no reviewer and no time reads just
        /// "Approved.".
        /// </summary>
        private static string By(WorkshopApprovalRow r) =>
            (string.IsNullOrEmpty(r.ReviewedByName) ? "" : " by " + r.ReviewedByName)
            + (r.ReviewedAtMs > 0 ? " " + When(r.ReviewedAtMs) : "");

        /// <summary>
        /// Converts Unix milliseconds to local time as "yyyy-MM-dd HH:mm" with an "on " prefix;
        /// zero or negative gives an empty string.
        /// </summary>
        private static string When(long ms) =>
            ms > 0
                ? "on " + System.DateTimeOffset.FromUnixTimeMilliseconds(ms).LocalDateTime
                    .ToString("yyyy-MM-dd HH:mm")
                : "";

        // ----- decisions -----

        private void OnApprove(object sender, RoutedEventArgs e)
        {
            WorkshopApprovalRow r = Current;

            if (r == null)
                return;

            // The note is read at click time, so the confirmed call sends that text even if the
            // box changes while the dialog is open.
            string note = noteBox.Text.Trim();

            // Approval needs confirmation but no note. The message picks "file" for a count of 1
            // and "files" otherwise.
            AdminUi.Confirm("Approve and publish",
                "Publish " + r.EntryName + " " + r.Version + " with "
                + r.Files.Count + (r.Files.Count == 1 ? " file" : " files")
                + " you checked? Every player who installs it will run them.",
                async () => await Decide(() => WorkshopApprovalApi.Approve(AuthManager.CurentUser.AuthInfo(), r.Id, note),
                             "Approved. Players can download this version now, and the author has been told."),
                "APPROVE");
        }

        private async void OnReject(object sender, RoutedEventArgs e)
        {
            WorkshopApprovalRow r = Current;

            if (r == null)
                return;

            string note = noteBox.Text.Trim();

            // Rejection is refused locally without a note; the server's "note_required" reply is
            // mapped below as well.
            if (note == "")
            {
                AdminUi.Toast("Say why in the note: the author sees it and needs to know what to fix.",
                    AdminUi.ToastKind.Error);
                noteBox.Focus();
                return;
            }

            await Decide(() => WorkshopApprovalApi.Reject(AuthManager.CurentUser.AuthInfo(), r.Id, note),
                "Turned down. Players keep the version they had, and the author has been told why.");
        }

        /// <summary>One decision call, then the refreshed list.</summary>
        private async System.Threading.Tasks.Task Decide(
            System.Func<System.Threading.Tasks.Task<string>> call, string success)
        {
            // Only the decision panel is marked busy while the call runs.
            AdminUi.SetBusy(decisionPanel, true);

            string result = await call();

            AdminUi.SetBusy(decisionPanel, false);

            // "ok" is the only success; an empty result is treated as no server contact, and any
            // code not listed is treated as the version no longer existing.
            if (result == "ok")
                AdminUi.Toast(success, AdminUi.ToastKind.Success);
            else
            {
                string message = result switch
                {
                    "not_pending" => "That version was already decided or replaced by a newer one.",
                    "note_required" => "Say why in the note: the author sees it and needs to know what to fix.",
                    "version_already_exists" => "That version number is already live, so nothing was published.",
                    "unauthorized" => "Approving workshop files needs the workshop admin permission.",
                    "bad_entry" => "The held version could not be read, so nothing was published.",
                    "author_cannot_publish" => "The author is no longer an owner of this package, so nothing was published.",
                    "publish_failed" => "Publishing failed on the server, so nothing went live. The version is waiting again.",
                    "" => "Could not reach the server. Nothing changed.",
                    _ => "That version no longer exists."
                };

                AdminUi.Toast(message, AdminUi.ToastKind.Error);
            }

            // Reloads after either outcome, so decided or vanished rows update and `OnReload` also
            // refreshes the action badges.
            OnReload(this, new RoutedEventArgs());
        }
    }
}
