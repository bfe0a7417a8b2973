/*
 * Lists feedback reports from ReportsDatabase.Reports, which also holds other report types, and
 * edits the selected one. The filter keeps only entries whose Type is "feedback", then applies the
 * keyword search against each report's query tags and the archived and unresolved toggles. The
 * first Loaded event triggers OnReload, which loads accounts and then reports. A failed load
 * clears the once-only flag so that the next Loaded event tries again.
 */
using QuabeVio.Shared.Data.Accounts;
using QuabeVio.Shared.Data.Reports;
using QuabeVio.MissionControl.Database;
using QuabeVio.MissionControl.Elements;
using QuabeVio.MissionControl.Logic;
using QuabeVio.SharedUi.Elements;
using QuabeVio.SharedUi.Elements.BuiltInPopups;
using QuabeVio.SharedUi.Elements.Tabs;
using QuabeVio.WorkshopKit.Logic;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace QuabeVio.MissionControl.Pages.SubPages
{
    public partial class FeedbackPage : UserControl
    {
        public FeedbackPage()
        {
            InitializeComponent();

            AdminUi.Placeholder(search, "Search feedback");

            Loaded += OnPageLoaded;

            // The count covers every report type, and FilterEntry hides the rows that are not
            // feedback.
            reports.GetEntryCount = () =>
            {
                return ReportsDatabase.Reports.Count;
            };

            reports.EmptyText = "No feedback to show. Archived feedback is hidden unless you switch it on.";

            // The editor's value is written back to the row being left before the selection moves.
            reports.SelectedEntryChanging = () =>
            {
                if (reports.SelectedEntryIndex < 0)
                    return;

                ReportsDatabase.Reports[reports.SelectedEntryIndex] = reportInfoEditor.FieldValue;
            };

            reports.SelectedEntryChanged = () =>
            {
                // An index below zero or past the list end hides the editor instead of reading out of range.
                if (reports.SelectedEntryIndex < 0 || reports.SelectedEntryIndex >= ReportsDatabase.Reports.Count)
                {
                    info.Visibility = Visibility.Hidden;
                    return;
                }

                reportInfoEditor.FieldValue = ReportsDatabase.Reports[reports.SelectedEntryIndex];
                info.Visibility = Visibility.Visible;
            };

            reports.FilterEntry = (entryIndex) =>
            {
                ReportInfo entry = ReportsDatabase.Reports[entryIndex];

                if (entry.Type != "feedback")
                    return false;

                // Each keyword must be a substring of at least one query tag stored for the
                // report's Id, and a report with no tags fails whenever there are keywords; an
                // empty Keywords list passes everything, because All on an empty list is true.
                if (!Keywords.All(x => ReportsDatabase.ReportQueryTags.ContainsKey(entry.Id) && ReportsDatabase.ReportQueryTags[entry.Id].Any(queryTag => queryTag.Contains(x))))
                    return false;

                // Archived feedback is hidden by default.
                if (entry.IsArchived != (showArchived?.IsChecked ?? false))
                    return false;

                if (onlyUnresolved.IsChecked && entry.Resolved)
                    return false;

                return true;
            };

            reports.RenderEntry = (VirtualListItem entry) =>
            {
                ReportInfo info = ReportsDatabase.Reports[entry.Index];

                // The creator's account UUID is turned into a name, which is why the reload loads
                // accounts first; unresolved reports are marked.
                string other = AdminLabels.DisplayNameOf(info.CreatorAccountUuid);

                entry.Title = "Feedback by " + other;
                entry.Marked = !info.Resolved;
            };
        }

        /// <summary>
        /// These are the lowercased search words; for example, "Crash Menu" becomes ["crash",
        /// "menu"].
        /// </summary>
        private List<string> Keywords = new List<string>();

        // Load feedback only when its tab first opens, not every time Mission Control starts.
        private bool initialLoadDone = false;

        private void OnPageLoaded(object sender, RoutedEventArgs e)
        {
            if (initialLoadDone)
                return;

            initialLoadDone = true;

            // The manual reload handler is reused so that the first load gets the same popup and
            // error handling.
            OnReload(sender, e);
        }

        private async void OnReload(object sender, RoutedEventArgs e)
        {
            LoadingPopup loadingPopup = new LoadingPopup();
            PopupVisualizer.ShowPopup(loadingPopup);

            try
            {
                info.Visibility = Visibility.Hidden;    // avoids a bug with scroll
                reports.SelectedEntryIndex = -1;

                // Accounts are loaded before reports so that RenderEntry can show creator names.
                await AccountDatabase.EnsureLoaded();
                await ReportsDatabase.Reload();

                reports.UpdateVirtualizer(true, false, true);
            }
            catch (Exception ex)
            {
                // The flag is reset so the next Loaded event fetches again, as the error message
                // tells the user.
                initialLoadDone = false;

                PopupVisualizer.ShowPopup(new MessagePopup("COULDN'T LOAD FEEDBACK", "The feedback list could not be fetched: " + ex.Message + "\n\nReopen the tab to try again.", isError: true));
            }
            finally
            {
                loadingPopup.Dismiss();
            }
        }

        private void OnSearchFilterChanged(object sender, TextChangedEventArgs e)
        {
            // The search text is split on single spaces, and FilterUpdated then applies the new
            // words to every row.
            Keywords = search.Text.ToLower().Split(' ').ToList();
            reports.FilterUpdated();
        }

        private void OnFiltersChanged(object sender, EventArgs e)
        {
            reports.FilterUpdated();
        }
    }
}
