/*
 * Lists workshop requests kept in the shared reports database and lets the selected one be edited.
 * Entries are read from `ReportsDatabase.Reports` by index, and the filter keeps only reports that
 * `ReportQueue.IsWorkshopRequest` accepts, that match the search keywords and, when the checkbox
 * is set, that are unresolved. When the selection moves, the editor's value is written back to the
 * old slot before the new report loads. The first `Loaded` event triggers one reload of accounts,
 * then reports, behind a loading popup.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using QuabeVio.MissionControl.Database;
using QuabeVio.MissionControl.Logic;
using QuabeVio.Shared.Data.Reports;
using QuabeVio.SharedUi.Elements;
using QuabeVio.SharedUi.Elements.BuiltInPopups;
using QuabeVio.SharedUi.Elements.Tabs;

namespace QuabeVio.MissionControl.Pages.SubPages
{
    public partial class WorkshopRequestsPage : UserControl
    {
        /// <summary>
        /// Lower-cased words from the search box; while the list is empty, every report passes the
        /// keyword test.
        /// </summary>
        private List<string> Keywords = new List<string>();
        private bool initialLoadDone = false;

        public WorkshopRequestsPage()
        {
            InitializeComponent();
            AdminUi.Placeholder(search, "Search requests");
            this.Loaded += OnPageLoaded;

            reports.GetEntryCount = () => ReportsDatabase.Reports.Count;
            reports.EmptyText = "No workshop requests to show. Check the search box and the filters if you expected some.";

            // Stores the editor's value into the currently selected slot before the selection
            // moves, so edits persist in the in-memory list.
            reports.SelectedEntryChanging = () =>
            {
                ReportsDatabase.Reports[reports.SelectedEntryIndex] = reportInfoEditor.FieldValue;
            };

            reports.SelectedEntryChanged = () =>
            {
                // An index past the end hides the detail pane instead of reading outside the list.
                if (reports.SelectedEntryIndex >= ReportsDatabase.Reports.Count)
                {
                    info.Visibility = Visibility.Hidden;
                    return;
                }

                reportInfoEditor.FieldValue = ReportsDatabase.Reports[reports.SelectedEntryIndex];
                info.Visibility = Visibility.Visible;
            };

            reports.FilterEntry = (entryIndex) =>
            {
                ReportInfo report = ReportsDatabase.Reports[entryIndex];

                if (!ReportQueue.IsWorkshopRequest(report))
                    return false;

                // Each keyword must be a substring of at least one query tag of the report, so a
                // report with no tag entry fails whenever any keyword exists. Splitting on single
                // spaces turns an empty box or a double space into an empty keyword, which matches
                // any report with at least one tag.
                if (!Keywords.All(x =>
                        ReportsDatabase.ReportQueryTags.ContainsKey(report.Id)
                        && ReportsDatabase.ReportQueryTags[report.Id].Any(queryTag => queryTag.Contains(x))))
                    return false;

                // With the checkbox set, resolved requests are dropped.
                if (onlyUnresolved.IsChecked && report.Resolved)
                    return false;

                return true;
            };

            reports.RenderEntry = (entry) =>
            {
                ReportInfo r = ReportsDatabase.Reports[entry.Index];
                // Relies on accounts already being loaded, which `OnReload` ensures before
                // reloading reports.
                string who = AdminLabels.DisplayNameOf(r.CreatorAccountUuid);

                entry.Title = WorkshopRequestBody.Summary(r.Comment) + " · " + who;
                // Marks the requests that are still open.
                entry.Marked = !r.Resolved;
            };
        }

        private void OnPageLoaded(object sender, RoutedEventArgs e)
        {
            if (initialLoadDone) return;
            initialLoadDone = true;
            OnReload(sender, e);
        }

        private async void OnReload(object sender, RoutedEventArgs e)
        {
            LoadingPopup popup = new LoadingPopup();
            PopupVisualizer.ShowPopup(popup);

            try
            {
                info.Visibility = Visibility.Hidden;
                reports.SelectedEntryIndex = -1;

                // Accounts first, so the list can show the requesters' names.
                await AccountDatabase.EnsureLoaded();
                await ReportsDatabase.Reload();
                reports.UpdateVirtualizer(true, false, true);
            }
            finally
            {
                // The popup is dismissed even if a load throws.
                popup.Dismiss();
            }
        }

        private void OnSearchFilterChanged(object sender, TextChangedEventArgs e)
        {
            Keywords = search.Text.ToLower().Split(' ').ToList();
            reports.FilterUpdated();
        }

        private void OnFiltersChanged(object sender, System.EventArgs e)
        {
            // Re-runs the filter so the unresolved-only toggle takes effect immediately.
            reports.FilterUpdated();
        }
    }
}
