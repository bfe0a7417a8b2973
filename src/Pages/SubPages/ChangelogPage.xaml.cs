/*
 * Lets an admin browse, search, add, edit, save and delete the changelog entries held in
 * ChangelogDatabase.Entries, through a virtualized list and a single editor. The list reads
 * entries by index through the delegates set in the constructor. The editor's value is copied back
 * into the list before the selection moves and is loaded from the list after it moves. Reload,
 * add, save and delete each clear the selection, change the list, redraw it, then reselect by Id
 * where they can. Saving goes through ChangelogDatabase.Save and is followed by a full reload, so
 * the list shows the stored copy.
 */
using System.Windows;
using System.Windows.Controls;
using QuabeVio.MissionControl.Database;
using QuabeVio.MissionControl.Logic;
using QuabeVio.Shared.Data.Changelog;
using QuabeVio.SharedUi.Elements;
using QuabeVio.SharedUi.Elements.BuiltInPopups;

namespace QuabeVio.MissionControl.Pages.SubPages
{
    /// <summary>
    /// Edits the changelog entries.
    /// </summary>
    public partial class ChangelogPage : UserControl
    {
        /// <summary>
        /// Limits the automatic load to the first Loaded event; later loads come through OnReload.
        /// </summary>
        private bool initialLoadDone;

        public ChangelogPage()
        {
            InitializeComponent();
            AdminUi.Placeholder(search, "Search the changelog");

            entries.EmptyText = "No changelog entries yet. Use + to write one.";
            // The list addresses entries by their index in ChangelogDatabase.Entries. Any insert,
            // remove or reload changes what each index means, so every such change below clears
            // the selection first and is followed by UpdateVirtualizer and a lookup of the selection.
            entries.GetEntryCount = () => ChangelogDatabase.Entries.Count;

            // Writes the editor's copy, edits included, back into the list under the old index, so
            // switching entries keeps unsaved changes in memory. The range check skips this when
            // nothing valid is selected.
            entries.SelectedEntryChanging = () =>
            {
                if (entries.SelectedEntryIndex >= 0 && entries.SelectedEntryIndex < ChangelogDatabase.Entries.Count)
                    ChangelogDatabase.Entries[entries.SelectedEntryIndex] = entryEditor.FieldValue;
            };
            // Out-of-range indices, including the -1 of a cleared selection, hide the editor panel
            // instead of loading an entry.
            entries.SelectedEntryChanged = () =>
            {
                if (entries.SelectedEntryIndex < 0 || entries.SelectedEntryIndex >= ChangelogDatabase.Entries.Count)
                {
                    info.Visibility = Visibility.Hidden;
                    return;
                }

                entryEditor.FieldValue = ChangelogDatabase.Entries[entries.SelectedEntryIndex];
                info.Visibility = Visibility.Visible;
            };
            // Case-insensitive substring match on title or notes, with nulls read as empty. For
            // example, the query fix matches the title Bugfix. An empty search shows every entry.
            entries.FilterEntry = (entryIndex) =>
            {
                if (string.IsNullOrEmpty(search.Text)) return true;

                ChangelogEntry e = ChangelogDatabase.Entries[entryIndex];
                string q = search.Text.ToLowerInvariant();
                return (e.Title ?? "").ToLowerInvariant().Contains(q)
                       || (e.Notes ?? "").ToLowerInvariant().Contains(q);
            };
            entries.RenderEntry = (entry) =>
            {
                ChangelogEntry e = ChangelogDatabase.Entries[entry.Index];
                // A date of zero or less counts as unset and shows as a dash. Other dates are Unix
                // milliseconds, shown as a local calendar day.
                string date = e.Date <= 0 ? "—" : System.DateTimeOffset.FromUnixTimeMilliseconds(e.Date).ToLocalTime().ToString("yyyy-MM-dd");
                string title = string.IsNullOrEmpty(e.Title) ? "(untitled)" : e.Title;
                entry.Title = $"{date} · {title}";
            };
        }

        /// <summary>
        /// async void because this is an event handler. WPF may raise Loaded more than once, so the
        /// flag limits the automatic load to the first time.
        /// </summary>
        private async void OnLoad(object sender, RoutedEventArgs e)
        {
            if (initialLoadDone) return;
            initialLoadDone = true;
            await ReloadInternal();
        }

        private async void OnReload(object sender, RoutedEventArgs e) => await ReloadInternal();

        private async System.Threading.Tasks.Task ReloadInternal()
        {
            LoadingPopup popup = new LoadingPopup();
            PopupVisualizer.ShowPopup(popup, null, null);

            try
            {
                // Remembers the selection by Id rather than index, because the reload can reorder
                // or resize the list. An unsaved entry has an empty Id, so it is not reselected.
                string selectedId = entries.SelectedEntryIndex >= 0
                    && entries.SelectedEntryIndex < ChangelogDatabase.Entries.Count
                    ? ChangelogDatabase.Entries[entries.SelectedEntryIndex].Id
                    : null;
                // Cleared before the reload, so the list does not hold an index into contents that
                // are about to be replaced.
                entries.SelectedEntryIndex = -1;

                await ChangelogDatabase.Reload();

                entriesCount.Text = ChangelogDatabase.Entries.Count.ToString();
                entries.UpdateVirtualizer(true, false, true);

                if (!string.IsNullOrEmpty(selectedId))
                {
                    // FindIndex returns -1 when the entry no longer exists, which leaves nothing
                    // selected and the editor hidden.
                    int newIndex = ChangelogDatabase.Entries.FindIndex(en => en.Id == selectedId);
                    entries.SelectedEntryIndex = newIndex;
                    info.Visibility = newIndex >= 0 ? Visibility.Visible : Visibility.Hidden;
                }
                else
                {
                    entries.SelectedEntryIndex = -1;
                    info.Visibility = Visibility.Hidden;
                }
            }
            finally
            {
                // The loading popup is dismissed even if the reload throws.
                popup.Dismiss();
            }
        }

        private void OnSearchFilterChanged(object sender, TextChangedEventArgs e) => entries.FilterUpdated();

        private void OnAdd(object sender, RoutedEventArgs e)
        {
            ChangelogEntry empty = new ChangelogEntry
            {
                Id = "",           // empty marks it as unsaved until Save
                Date = System.DateTimeOffset.Now.ToUnixTimeMilliseconds(),
                Title = "New entry",
                Notes = ""
            };

            // Inserting at the front shifts every existing index by one. The selection is cleared
            // first, and the new entry, now at index 0, is selected after the redraw.
            entries.SelectedEntryIndex = -1;
            ChangelogDatabase.Entries.Insert(0, empty);
            entriesCount.Text = ChangelogDatabase.Entries.Count.ToString();
            entries.UpdateVirtualizer(true, false, true);
            entries.SelectedEntryIndex = 0;
            info.Visibility = Visibility.Visible;
        }

        private async void OnSave(object sender, RoutedEventArgs e)
        {
            // With no valid selection there is nothing to save.
            if (entries.SelectedEntryIndex < 0 || entries.SelectedEntryIndex >= ChangelogDatabase.Entries.Count)
                return;

            LoadingPopup popup = new LoadingPopup();
            PopupVisualizer.ShowPopup(popup, null, null);
            try
            {
                // Saves the editor's current value, which may hold edits not yet written back to
                // the list. An empty result leaves the list and the selection as they were.
                var saved = await ChangelogDatabase.Save(entryEditor.FieldValue);

                if (saved.HasValue)
                {
                    // Drop the unsaved placeholder and reload, so the list keeps
                    // the server's copy of what it is showing.
                    int placeholder = entries.SelectedEntryIndex;
                    entries.SelectedEntryIndex = -1;
                    // Only an entry that still has an empty Id is dropped, since the reload brings
                    // back its saved copy with a real Id.
                    if (placeholder >= 0 && placeholder < ChangelogDatabase.Entries.Count
                        && string.IsNullOrEmpty(ChangelogDatabase.Entries[placeholder].Id))
                    {
                        ChangelogDatabase.Entries.RemoveAt(placeholder);
                    }

                    await ChangelogDatabase.Reload();

                    entriesCount.Text = ChangelogDatabase.Entries.Count.ToString();
                    entries.UpdateVirtualizer(true, false, true);

                    // Reselects by the Id that the save returned, which for a new entry differs
                    // from the placeholder's empty Id.
                    int index = ChangelogDatabase.Entries.FindIndex(en => en.Id == saved.Value.Id);
                    entries.SelectedEntryIndex = index;
                    info.Visibility = index >= 0 ? Visibility.Visible : Visibility.Hidden;

                    AdminUi.Toast("Changelog entry saved.", AdminUi.ToastKind.Success);
                }
            }
            finally
            {
                popup.Dismiss();
            }
        }

        private void OnDelete(object sender, RoutedEventArgs e)
        {
            // Nothing changes until the admin confirms; DoDelete is the callback given to
            // AdminUi.Confirm for the DELETE button.
            if (entries.SelectedEntryIndex < 0 || entries.SelectedEntryIndex >= ChangelogDatabase.Entries.Count)
                return;

            AdminUi.Confirm("DELETE CHANGELOG ENTRY",
                "Delete this changelog entry? Players stop seeing it straight away.",
                DoDelete, "DELETE");
        }

        private async void DoDelete()
        {
            // Checked again because the selection can change while the confirmation is open.
            if (entries.SelectedEntryIndex < 0 || entries.SelectedEntryIndex >= ChangelogDatabase.Entries.Count)
                return;

            int selected = entries.SelectedEntryIndex;
            ChangelogEntry entry = ChangelogDatabase.Entries[selected];
            LoadingPopup popup = new LoadingPopup();
            PopupVisualizer.ShowPopup(popup, null, null);

            try
            {
                entries.SelectedEntryIndex = -1;
                // Entries with an Id are deleted through ChangelogDatabase. An unsaved entry
                // exists only locally, so it is just removed from the list.
                if (!string.IsNullOrEmpty(entry.Id))
                    await ChangelogDatabase.Delete(entry.Id);
                else
                    ChangelogDatabase.Entries.RemoveAt(selected);

                entriesCount.Text = ChangelogDatabase.Entries.Count.ToString();
                entries.UpdateVirtualizer(true, false, true);
                info.Visibility = Visibility.Hidden;

                AdminUi.Toast("Changelog entry deleted.", AdminUi.ToastKind.Success);
            }
            finally
            {
                popup.Dismiss();
            }
        }
    }
}
