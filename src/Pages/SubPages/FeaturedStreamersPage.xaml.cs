/*
 * Keeps an editable list of featured streamers that lives in FeaturedStreamersDatabase.Streamers.
 * The virtual list reads its count, filter and titles from that list by index. The editor copies a
 * row in when it is selected and writes it back before the selection moves away. Rows added with +
 * or AddFromAccount go in at the top with an empty Id and exist only locally until Save sends them
 * and a reload brings back the stored copy. Reload, Save and Delete each show a loading popup,
 * change the list, refresh the count and virtualizer, and then pick a selection again.
 */
using QuabeVio.Shared.Data.Streamers;
using QuabeVio.MissionControl.Database;
using QuabeVio.MissionControl.Logic;
using QuabeVio.SharedUi.Elements;
using QuabeVio.SharedUi.Elements.BuiltInPopups;
using QuabeVio.SharedUi.Elements.Tabs;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace QuabeVio.MissionControl.Pages.SubPages
{
    public partial class FeaturedStreamersPage : UserControl
    {
        /// <summary>
        /// Page for the featured streamer list. FeaturedStreamersDatabase.Streamers is the list
        /// shown, and list indexes point straight into it, so every insert or removal must clear
        /// the selection first and be followed by UpdateVirtualizer before an index is used again.
        /// </summary>
        public FeaturedStreamersPage()
        {
            InitializeComponent();

            AdminUi.Placeholder(search, "Search streamers");

            streamers.EmptyText = "No featured streamers. Use + to add one.";
            // The count comes straight from the shared list, so the list must already hold its new
            // contents when UpdateVirtualizer runs.
            streamers.GetEntryCount = () => FeaturedStreamersDatabase.Streamers.Count;

            // This commits the editor's value to the row being left, so edits survive switching
            // rows; the bounds check skips this when nothing is selected.
            streamers.SelectedEntryChanging = () =>
            {
                if (streamers.SelectedEntryIndex >= 0 && streamers.SelectedEntryIndex < FeaturedStreamersDatabase.Streamers.Count)
                    FeaturedStreamersDatabase.Streamers[streamers.SelectedEntryIndex] = streamerEditor.FieldValue;
            };

            // An index of -1, which every insert, removal and reload sets first, lands here and
            // hides the editor.
            streamers.SelectedEntryChanged = () =>
            {
                if (streamers.SelectedEntryIndex < 0 || streamers.SelectedEntryIndex >= FeaturedStreamersDatabase.Streamers.Count)
                {
                    info.Visibility = Visibility.Hidden;
                    return;
                }

                streamerEditor.FieldValue = FeaturedStreamersDatabase.Streamers[streamers.SelectedEntryIndex];
                info.Visibility = Visibility.Visible;
            };

            // A row matches when the search text is a case-insensitive substring of its display
            // name, channel or note, and a null field counts as empty; for example, "ninja"
            // matches channel "Ninja_TV".
            streamers.FilterEntry = (entryIndex) =>
            {
                if (string.IsNullOrEmpty(search.Text))
                    return true;

                FeaturedStreamer s = FeaturedStreamersDatabase.Streamers[entryIndex];
                string filter = search.Text.ToLowerInvariant();

                if ((s.DisplayName ?? "").ToLowerInvariant().Contains(filter))
                    return true;

                if ((s.TwitchChannel ?? "").ToLowerInvariant().Contains(filter))
                    return true;

                if ((s.Note ?? "").ToLowerInvariant().Contains(filter))
                    return true;

                return false;
            };

            streamers.RenderEntry = (entry) =>
            {
                FeaturedStreamer s = FeaturedStreamersDatabase.Streamers[entry.Index];

                // The title falls back from DisplayName to TwitchChannel to "(unnamed)"; for
                // example, an empty name, channel "foo", game "Chess" and IsAutoFromDonor gives
                // "foo [Chess] [AUTO]".
                string title = string.IsNullOrEmpty(s.DisplayName)
                    ? (string.IsNullOrEmpty(s.TwitchChannel) ? "(unnamed)" : s.TwitchChannel)
                    : s.DisplayName;

                string extra = string.IsNullOrEmpty(s.Game) ? "" : " [" + s.Game + "]";
                string auto = s.IsAutoFromDonor ? " [AUTO]" : "";

                entry.Title = title + extra + auto;
            };
        }

        /// <summary>
        /// WPF can raise Loaded again when the page re-enters the visual tree, so this flag limits
        /// the automatic fetch to the first time.
        /// </summary>
        private bool initialLoadDone = false;

        private async void OnLoad(object sender, RoutedEventArgs e)
        {
            if (initialLoadDone)
                return;

            initialLoadDone = true;

            await ReloadInternal();
        }

        private async void OnReload(object sender, RoutedEventArgs e)
        {
            await ReloadInternal();
        }

        private async Task ReloadInternal()
        {
            LoadingPopup loadingPopup = new LoadingPopup();
            PopupVisualizer.ShowPopup(loadingPopup);

            try
            {
                // The selection is remembered by Id, because the reload rebuilds the list and old
                // indexes no longer name the same streamer; a row with an empty Id is not
                // restored.
                string selectedId = (streamers.SelectedEntryIndex >= 0 && streamers.SelectedEntryIndex < FeaturedStreamersDatabase.Streamers.Count)
                    ? FeaturedStreamersDatabase.Streamers[streamers.SelectedEntryIndex].Id
                    : null;
                streamers.SelectedEntryIndex = -1;

                await FeaturedStreamersDatabase.Reload();

                streamersCount.Text = FeaturedStreamersDatabase.Streamers.Count.ToString();
                streamers.UpdateVirtualizer(true, false, true);

                if (!string.IsNullOrEmpty(selectedId))
                {
                    // FindIndex gives -1 when the record is gone after the reload, which leaves
                    // nothing selected and the editor hidden.
                    int index = FeaturedStreamersDatabase.Streamers.FindIndex(s => s.Id == selectedId);

                    streamers.SelectedEntryIndex = index;
                    info.Visibility = index >= 0 ? Visibility.Visible : Visibility.Hidden;
                }
                else
                {
                    streamers.SelectedEntryIndex = -1;
                    info.Visibility = Visibility.Hidden;
                }
            }
            finally
            {
                // This runs in finally, so the popup closes even when the reload throws.
                loadingPopup.Dismiss();
            }
        }

        private void OnSearchFilterChanged(object sender, TextChangedEventArgs e)
        {
            streamers.FilterUpdated();
        }

        private void OnAdd(object sender, RoutedEventArgs e)
        {
            // The empty Id marks the row as unsaved, and Save and DoDelete use it to tell local
            // rows from stored ones.
            FeaturedStreamer s = new FeaturedStreamer();
            s.Id = "";
            s.DisplayName = "New streamer";
            s.TwitchChannel = "";
            s.Game = "";
            s.Note = "";

            // Insert(0) shifts every row down by one, so an index held across the insert would
            // name the row above its old target.
            streamers.SelectedEntryIndex = -1;
            FeaturedStreamersDatabase.Streamers.Insert(0, s);
            streamersCount.Text = FeaturedStreamersDatabase.Streamers.Count.ToString();
            streamers.UpdateVirtualizer(true, false, true);

            // Selecting index 0 makes SelectedEntryChanged load the new row into the editor.
            streamers.SelectedEntryIndex = 0;
            info.Visibility = Visibility.Visible;
        }

        private async void OnSave(object sender, RoutedEventArgs e)
        {
            if (streamers.SelectedEntryIndex < 0 || streamers.SelectedEntryIndex >= FeaturedStreamersDatabase.Streamers.Count)
                return;

            LoadingPopup loadingPopup = new LoadingPopup();
            PopupVisualizer.ShowPopup(loadingPopup);

            try
            {
                // The editor's current value is sent rather than the list entry; a null result
                // returns early, leaving the list untouched, and finally still dismisses the
                // popup.
                FeaturedStreamer? saved = await FeaturedStreamersDatabase.Save(streamerEditor.FieldValue);

                if (saved == null)
                    return;

                // Drop the blank local row that was being edited (new streamer) so the reload
                // shows the saved record with its real ID.
                int editingIndex = streamers.SelectedEntryIndex;
                streamers.SelectedEntryIndex = -1;

                if (editingIndex >= 0 && editingIndex < FeaturedStreamersDatabase.Streamers.Count)
                {
                    // Only a row with an empty Id is dropped; a stored row that was edited is
                    // replaced by the reload.
                    string editingId = FeaturedStreamersDatabase.Streamers[editingIndex].Id;

                    if (string.IsNullOrEmpty(editingId))
                        FeaturedStreamersDatabase.Streamers.RemoveAt(editingIndex);
                }

                await FeaturedStreamersDatabase.Reload();

                streamersCount.Text = FeaturedStreamersDatabase.Streamers.Count.ToString();
                streamers.UpdateVirtualizer(true, false, true);

                // The row is found again by the Id that Save returned, which for a new streamer is
                // its stored Id rather than the empty local one.
                int realIndex = FeaturedStreamersDatabase.Streamers.FindIndex(s => s.Id == saved.Value.Id);

                AdminUi.Toast("Streamer saved.", AdminUi.ToastKind.Success);

                streamers.SelectedEntryIndex = realIndex;
                info.Visibility = realIndex >= 0 ? Visibility.Visible : Visibility.Hidden;
            }
            finally
            {
                loadingPopup.Dismiss();
            }
        }

        private void OnDelete(object sender, RoutedEventArgs e)
        {
            if (streamers.SelectedEntryIndex < 0 || streamers.SelectedEntryIndex >= FeaturedStreamersDatabase.Streamers.Count)
                return;

            // DoDelete runs only after the user confirms the prompt.
            AdminUi.Confirm("REMOVE STREAMER", "Remove this streamer from the featured list?", DoDelete, "REMOVE");
        }

        private async void DoDelete()
        {
            // The selection is checked again because the confirmation runs at a later time than
            // OnDelete.
            if (streamers.SelectedEntryIndex < 0 || streamers.SelectedEntryIndex >= FeaturedStreamersDatabase.Streamers.Count)
                return;

            // The index and row are captured before the selection is cleared, so the removal still
            // targets the row the user confirmed.
            int selected = streamers.SelectedEntryIndex;
            FeaturedStreamer s = FeaturedStreamersDatabase.Streamers[selected];

            LoadingPopup loadingPopup = new LoadingPopup();
            PopupVisualizer.ShowPopup(loadingPopup);

            try
            {
                // Selection is cleared before removal, because afterwards the old index would point
                // at the next streamer.
                streamers.SelectedEntryIndex = -1;

                // A brand-new, unsaved row has no ID yet and never existed server-side - just drop it.
                if (!string.IsNullOrEmpty(s.Id))
                    await FeaturedStreamersDatabase.Delete(s.Id);
                else
                    FeaturedStreamersDatabase.Streamers.RemoveAt(selected);

                streamersCount.Text = FeaturedStreamersDatabase.Streamers.Count.ToString();
                streamers.UpdateVirtualizer(true, false, true);

                // The editor is hidden because nothing stays selected after a removal.
                info.Visibility = Visibility.Hidden;

                AdminUi.Toast("Streamer removed.", AdminUi.ToastKind.Success);
            }
            finally
            {
                loadingPopup.Dismiss();
            }
        }

        /// <summary>
        /// This works like OnAdd but fills the row from an account's channel and display name, with
        /// null arguments stored as empty strings; the row stays local until it is saved.
        /// </summary>
        public void AddFromAccount(string twitchChannel, string displayName)
        {
            FeaturedStreamer s = new FeaturedStreamer();
            s.Id = "";
            s.DisplayName = displayName ?? "";
            s.TwitchChannel = twitchChannel ?? "";
            s.Game = "";
            s.Note = "";

            streamers.SelectedEntryIndex = -1;
            FeaturedStreamersDatabase.Streamers.Insert(0, s);
            streamersCount.Text = FeaturedStreamersDatabase.Streamers.Count.ToString();
            streamers.UpdateVirtualizer(true, false, true);

            streamers.SelectedEntryIndex = 0;
            info.Visibility = Visibility.Visible;
        }
    }
}
