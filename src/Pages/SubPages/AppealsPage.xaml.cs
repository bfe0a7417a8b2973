/*
 * Shows ban appeals and featured appeals from the shared ReportsDatabase in a virtualized list,
 * with an editor panel for the selected appeal. The list control gets its entry count, filter,
 * rendering and selection hooks as delegates, and all of them index straight into
 * ReportsDatabase.Reports. Before the selection moves, the editor's value is written back into
 * that list, so edits stay in memory. Search keywords and the unresolved checkbox only re-run the
 * filter. Loading from the server happens once on the first Loaded and again on each reload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using QuabeVio.MissionControl.Database;
using QuabeVio.MissionControl.Logic;
using QuabeVio.Shared.Data.Reports;
using QuabeVio.SharedUi.Elements;
using QuabeVio.SharedUi.Elements.BuiltInPopups;
using QuabeVio.SharedUi.Elements.Tabs;

namespace QuabeVio.MissionControl.Pages.SubPages;

public partial class AppealsPage
{
    private List<string> Keywords = new();
    private bool initialLoadDone;

    public AppealsPage()
    {
        InitializeComponent();
        AdminUi.Placeholder(search, "Search appeals");
        Loaded += OnPageLoaded;
        reports.GetEntryCount = () => ReportsDatabase.Reports.Count;
        reports.EmptyText = "No appeals to show. Check the search box and the filters if you expected some.";
        reports.SelectedEntryChanging = () => ReportsDatabase.Reports[reports.SelectedEntryIndex] = reportInfoEditor.FieldValue;
        reports.SelectedEntryChanged = () =>
        {
            // An index past the end of the loaded reports hides the details panel instead of
            // reading out of range.
            if (reports.SelectedEntryIndex >= ReportsDatabase.Reports.Count)
            {
                info.Visibility = Visibility.Collapsed;
                return;
            }

            reportInfoEditor.FieldValue = ReportsDatabase.Reports[reports.SelectedEntryIndex];
            info.Visibility = Visibility.Visible;
        };
        reports.FilterEntry = entryIndex =>
        {
            var report = ReportsDatabase.Reports[entryIndex];
            if (report.Type != "featured_appeal" && report.Type != "ban_appeal")
                return false;

            // Every keyword must be a substring of at least one of the report's query tags, and a
            // report without a tag entry fails once any keyword exists. The empty starting list
            // passes every report.
            if (!Keywords.All(x => ReportsDatabase.ReportQueryTags.ContainsKey(report.Id)
                                   && ReportsDatabase.ReportQueryTags[report.Id].Any(queryTag => queryTag.Contains(x))))
                return false;

            if (onlyUnresolved.IsChecked && report.Resolved)
                return false;

            return true;
        };
        reports.RenderEntry = entry =>
        {
            var report = ReportsDatabase.Reports[entry.Index];
            var reporter = AdminLabels.DisplayNameOf(report.CreatorAccountUuid);
            var kind = report.Type == "ban_appeal" ? "Ban appeal" : "Featured appeal";

            entry.Title = $"{kind} by {reporter}";
            // Unresolved appeals are marked so they stand out in the list.
            entry.Marked = !report.Resolved;
        };
    }

    private void OnPageLoaded(object sender, System.Windows.RoutedEventArgs e)
    {
        // Loaded can fire again when the page is shown again, and this flag limits the automatic
        // reload to the first time.
        if (initialLoadDone)
            return;
        initialLoadDone = true;

        OnReload(sender, e);
    }

    private async void OnReload(object sender, System.Windows.RoutedEventArgs e)
    {
        var loadingPopup = new LoadingPopup();
        PopupVisualizer.ShowPopup(loadingPopup);

        try
        {
            // Selection indexes point into the old report list, so the selection is cleared and
            // the panel hidden before the data is replaced.
            info.Visibility = Visibility.Collapsed;
            reports.SelectedEntryIndex = -1;

            // RenderEntry resolves creator display names, so accounts are ensured before the
            // reports are reloaded and the list is rebuilt.
            await AccountDatabase.EnsureLoaded();
            await ReportsDatabase.Reload();
            reports.UpdateVirtualizer(true, false, true);
        }
        finally
        {
            // The popup is dismissed even when loading throws.
            loadingPopup.Dismiss();
        }
    }

    private void OnSearchFilterChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // Only the search text is lowercased. Splitting on single spaces turns "ban  user" into
        // "ban", "" and "user", and the empty keyword matches any tag.
        Keywords = search.Text.ToLower().Split(' ').ToList();
        reports.FilterUpdated();
    }

    private void OnFiltersChanged(object sender, EventArgs e)
    {
        reports.FilterUpdated();
    }
}
