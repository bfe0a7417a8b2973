/*
 * Runs the replay admin page: the constructor hands the virtual list delegates for count,
 * filtering, rendering and selection, each of which indexes ReplayDatabase.Replays by position.
 * Choosing an entry stashes the visible editor's edits, hides the editor, awaits the replay's full
 * detail and shows it only if the same replay is still selected. Reload, save and invalidate each
 * call the database and then refresh the virtualizer. Search words and filter checkboxes only set
 * state and ask the list to re-filter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using QuabeVio.MissionControl.Database;
using QuabeVio.MissionControl.Elements;
using QuabeVio.MissionControl.Logic;
using QuabeVio.SharedUi.Elements;
using QuabeVio.SharedUi.Elements.BuiltInPopups;
using QuabeVio.SharedUi.Elements.Tabs;

namespace QuabeVio.MissionControl.Pages.SubPages;

/// <summary>
/// Replay page. The left side is a virtual list over the loaded replays;
/// selecting an entry loads its full detail into the editor on the right.
/// </summary>
public partial class ReplaysPage : UserControl
{
	/// <summary>
	/// Loaded can fire again when the page re-enters the visual tree, so this flag limits the
	/// automatic reload to the first time.
	/// </summary>
	private bool initialLoadDone;
	/// <summary>
	/// Lowercased search words; with an empty list All returns true, so text search passes every
	/// replay.
	/// </summary>
	private List<string> Keywords = new();
	
	public ReplaysPage()
	{
		InitializeComponent();

		AdminUi.Placeholder(search, "Search replays by player, map or id");
		replays.EmptyText = "No replays match these filters.";

		this.Loaded += OnPageLoaded;

		replays.GetEntryCount = () => ReplayDatabase.Replays.Count;
		
		replays.SelectedEntryChanging = () =>
		{
			// The editor is only visible while it holds a loaded replay, so edits are stashed only
			// when there is something to keep.
			if(info.Visibility == Visibility.Visible)
			{
				ReplayDatabase.StashEditorEdits(replayInfoEditor.FieldValue);
			}
		};
		replays.SelectedEntryChanged = async () =>
		{
			// Covers the -1 that reload, invalidate and a failed FindIndex set, as well as indexes
			// past a shrunken list.
			if (replays.SelectedEntryIndex >= ReplayDatabase.Replays.Count || replays.SelectedEntryIndex < 0)
			{
				info.Visibility = Visibility.Hidden;
				return;
			}

			var loadingReplay = ReplayDatabase.Replays[replays.SelectedEntryIndex];
		
			// Hidden before the await so the previous replay's fields cannot be seen or edited
			// while the new detail loads.
			info.Visibility = Visibility.Hidden;
			
			var full = await ReplayDatabase.EnsureFullDetail(loadingReplay.ReplayId);

			// Drop stale results if the admin has moved the selection on in the meantime.
			if (full != null && replays.SelectedEntryIndex >= 0 &&
				replays.SelectedEntryIndex < ReplayDatabase.Replays.Count &&
				ReplayDatabase.Replays[replays.SelectedEntryIndex].ReplayId == loadingReplay.ReplayId)
			{
				replayInfoEditor.FieldValue = full.Value;
				info.Visibility = Visibility.Visible;
			}
		};

		replays.FilterEntry = index =>
		{
			var r = ReplayDatabase.Replays[index];

			// free text search over the cached query tags
			if (!Keywords.All(x => ReplayDatabase.ReplayQueryTags[r.ReplayId].Any(queryTag => queryTag.Contains(x)))) return false;

			// Keeps only invalid replays that are not clan wars, the same condition that marks an
			// entry.
			if (onlyUnreported.IsChecked && (r.IsValid || ReplayDatabase.IsClanWar(r))) return false;
			if (onlyWithOpenReports.IsChecked && !HasOpenReports(r.ReplayId)) return false;
			if (onlySoloQueue.IsChecked && !r.IsSoloQueue()) return false;
			if (onlyPartyGames.IsChecked && !r.IsPartyQueue()) return false;
			// "Ranked" shows only quickmatch games that were ranked.
			if (onlyRanked.IsChecked && (r.IsUnranked || !r.IsQuickmatchGame())) return false;
			if (onlyUnranked.IsChecked && !r.IsUnranked) return false;
			return true;
		};

		replays.RenderEntry = entry =>
		{
			var r = ReplayDatabase.Replays[entry.Index];

			entry.Title = ReplayDatabase.ReplayListTitles[r.ReplayId];
			// For example, an invalid clan-war replay with no open reports is not marked, while a
			// valid one with an open report is.
			entry.Marked = (!r.IsValid && !ReplayDatabase.IsClanWar(r)) || HasOpenReports(r.ReplayId);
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
		var loadingPopup = new LoadingPopup();
		PopupVisualizer.ShowPopup(loadingPopup);
		try
		{
			// Selection is cleared before the list is replaced so no index points into stale data.
			replays.SelectedEntryIndex = -1;
			info.Visibility = Visibility.Hidden;
			
			await AccountDatabase.EnsureLoaded();
			await ReplayDatabase.Reload();
			// Report overlays on the entries need the reports list loaded.
			if(AuthManager.CurentUser.SystemPermissions.EditReports)
				await ReportsDatabase.EnsureLoaded();
			replays.UpdateVirtualizer(true, false, true);
		}
		finally
		{
			// The popup is dismissed even if one of the loads throws.
			loadingPopup.Dismiss();
		}
	}

	private async void OnSaveRequested(object? sender, EventArgs e)
	{
		var replay = replayInfoEditor.FieldValue;

		var response = await ReplayDatabase.UpdateReplay(replay);

		// A non-empty response is the server's reason for refusing the change.
		if(response != "")
		{
			PopupVisualizer.ShowPopup(new MessagePopup("NOT CHANGED", response, true));
		}
		
		replays.UpdateVirtualizer(true, false, true);

		// Reselects by id because the refreshed list can move the replay; if it is gone, -1 hides
		// the editor.
		replays.SelectedEntryIndex = ReplayDatabase.Replays.FindIndex(x => x.ReplayId == replay.ReplayId);
	}

	private async void OnInvalidateReplayRequested(object? sender, EventArgs e)
	{
		// The id is read before the selection is cleared and the editor hidden.
		var id = replayInfoEditor.FieldValue.ReplayId;

		replays.SelectedEntryIndex = -1;
		info.Visibility = Visibility.Hidden;
		
		var response = await ReplayDatabase.InvalidateReplay(id);

		if(response != "")
		{
			PopupVisualizer.ShowPopup(new MessagePopup("NOT CHANGED", response, true));
		}

		replays.UpdateVirtualizer(true, false, true);
	}

	private void OnSearchFilterChanged(object sender, TextChangedEventArgs e)
	{
		if (search.Text == "")
		{
			Keywords = new List<string>();
		}
		else
		{
			// Splitting on single spaces yields empty words for repeated spaces, and Contains("")
			// matches any tag.
			Keywords = search.Text.ToLower().Split(' ').ToList();
		}
		replays.FilterUpdated();
	}
	
	private void OnFiltersChanged(object? sender, EventArgs e)
	{
		replays.FilterUpdated();
	}
	
	private void FilterClicked(object sender, RoutedEventArgs e)
	{
		// Toggles the filter panel between shown and collapsed.
		filters.Visibility = filters.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;

		// Hiding the filter panel clears the invalid and open-report filters.
		if (filters.Visibility == Visibility.Collapsed)
		{
			onlyUnreported.IsChecked = false;
			onlyWithOpenReports.IsChecked = false;
		}
	}

	// Open (not decided) report on a replay, if we can see any.
	private static bool HasOpenReports(string replayId)
	{
		return ReportSummaryCard.HasOpenReportsFor(replayId, "replay_report");
	}
}
