/*
 * Shows one replay to an admin and turns the admin's actions on it into server updates. Assigning
 * FieldValue rewrites every label, player and comment list, the reports section, the cast link
 * controls, the button states and the state pill from the ReplayInfo. The switch, validate and
 * cast handlers build a changed replay and assign it to FieldValue, so the view redraws at once,
 * then send it through ReplayDatabase on a worker task. When the server refuses, ShowRefusal puts
 * back the stored copy and shows the reason, and the replays list is refreshed afterwards. Dodge
 * records swap the normal actions for a match timeline, and a replay can be started either by
 * re-launching this app or through the installed Arena.
 */
using QuabeVio.MissionControl.Database;
using QuabeVio.MissionControl.Logic;
using QuabeVio.MissionControl.Pages;
using QuabeVio.Shared.API;
using QuabeVio.Shared.Data.Accounts;
using QuabeVio.Shared.Data.Replays;
using QuabeVio.Shared.Data.Reports;
using QuabeVio.SharedUi.Elements;
using QuabeVio.SharedUi.Elements.BuiltInPopups;
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace QuabeVio.MissionControl.Elements;

/// <summary>
/// Interaction logic for ReplayInfoEditor.xaml
/// </summary>
public partial class ReplayInfoEditor : UserControl
{
	/// <summary>
	/// Replay on display. OnDeleteComment and both launch methods read or change it directly,
	/// without the redraw that the property setter does.
	/// </summary>
	private ReplayInfo _fieldValue;
	/// <summary>
	/// Assigning this is how the view refreshes: each control is rewritten from the value, so
	/// callers assign a modified copy to redraw. The value must not be null, because its members
	/// are read at once.
	/// </summary>
	public ReplayInfo FieldValue
	{
		get => _fieldValue;
		set
		{
			_fieldValue = value;

			id.FieldValue = value.ReplayId;
			game.FieldValue = value.GameName;
			// A null or empty patch name shows a placeholder instead of a blank field.
			patch.FieldValue = string.IsNullOrEmpty(value.PatchName) ? "Unknown patch" : value.PatchName;
			mapName.Text = AdminLabels.MapLabelOf(value.MapName, value.MapId);
			// Only the empty string clears the image. Any other value is parsed as a URI.
			map.Source = value.MapPreviewSource == "" ? null : new BitmapImage(new Uri(value.MapPreviewSource));
			// Unranked takes precedence over ranked, and the queue suffix is added to either. For
			// example, a ranked solo queue game in mode "1v1" reads "1v1 (ranked) · solo queue".
			gamemode.FieldValue = (value.IsUnranked ? value.GamemodeName + " (unranked, no ladder effect)" : value.IsQuickmatchGame() ? value.GamemodeName + " (ranked)" : value.GamemodeName) + (
				value.IsSoloQueue() ? " · solo queue" :
				value.IsPartyQueue() ? " · party game" : "");
			duration.FieldValue = value.Duration;

			// Date holds Unix milliseconds as a string, so long.Parse throws on anything else. The
			// instant is read as UTC and shown in local time.
			date.FieldValue = DateTimeOffset.FromUnixTimeMilliseconds(long.Parse(value.Date)).DateTime.ToLocalTime().ToString("yyyy-MM-dd HH:mm");

			// Any account whose Uuid comes back null or empty is shown as the Server placeholder
			// rather than as a player.
			PlayerAccountPublicInfo ResolvePlayer(string uuid)
			{
				var account = AccountDatabase.ByUuid(uuid);
				return string.IsNullOrEmpty(account.Uuid) ? PlayerAccountPublicInfo.Server : account.PublicInfo();
			}

			// Each panel is cleared before it is refilled, because the setter runs again after
			// every edit and would otherwise add duplicates.
			winners.Children.Clear();
			// Only entries where IsCompetitor holds are listed, so the other players appear in
			// neither column.
			foreach (var x in value.Players.Where(x => x.IsWinner && x.IsCompetitor()))
				winners.Children.Add(new ReplayPlayerLabelLeftAligned
				{
					Player = ResolvePlayer(x.PlayerAccountUuid),
					ReplayPlayer = x,
					Margin = new Thickness(0, 0, 0, 5),
					OnShouldShowPlayerProfile = OnPlayerShouldShowProfile,
				});

			losers.Children.Clear();
			foreach (var x in value.Players.Where(x => !x.IsWinner && x.IsCompetitor()))
				losers.Children.Add(new ReplayPlayerLabelLeftAligned
				{
					Player = ResolvePlayer(x.PlayerAccountUuid),
					ReplayPlayer = x,
					Margin = new Thickness(0, 0, 0, 5),
					OnShouldShowPlayerProfile = OnPlayerShouldShowProfile,
				});

			comments.Children.Clear();
			// Comments are shown in the reverse of their stored order. OnDeleteComment reverses
			// again when it writes the list back.
			foreach (var x in value.Comments.AsEnumerable().Reverse())
				comments.Children.Add(new ReplayCommentEditor
				{
					CommentData = x,
					CommentPlayer = ResolvePlayer(x.PlayerAccountUuid),
					Margin = new Thickness(0, 0, 0, 5),
					OnDelete = OnDeleteComment,
				});

			// The reports come from ReportsDatabase, not from the replay itself.
			RebuildReportsSection(value.ReplayId);

			// A null URL shows as an empty box.
			castUrlInput.FieldValue = value.CastVideoUrl ?? "";
			castHideButton.Content = value.CastVideoUrlHidden ? "SHOW" : "HIDE";
			// The open button is disabled when there is no link to open.
			castOpenButton.IsEnabled = !string.IsNullOrEmpty(value.CastVideoUrl);
			castStatusText.Text = string.IsNullOrEmpty(value.CastVideoUrl)
				? "No cast link set."
				: value.CastVideoUrlHidden ? "Link is HIDDEN from players." : "Link is visible to players.";

			// The replay's state. PENDING / FINALIZED / INVALIDATED are a
			// matchmaking concept; a clan war game shows its own state instead,
			// so an admin can see whether it CAN still be struck (FINALIZED) or
			// only granted (INVALIDATED).
			var hasWinner = value.Players != null && value.Players.Any(x => x.IsWinner);
			// hasWinner above stands in for FINALIZED in the pill. For a normal game, exactly one
			// of the two buttons is enabled: validate only when the replay is invalid, invalidate
			// only when it is valid. The clan war branch below can override both.
			var invalidated = !value.IsValid;
			makeValidButton.IsEnabled = invalidated;
			invalidateButton.IsEnabled = !invalidated;
			makeValidButton.ToolTip = invalidated
				? "Re-validate this replay so it counts toward the ladder again."
				: "Replay is already valid, nothing to validate.";
			invalidateButton.ToolTip = invalidated
				? "Replay is already invalidated."
				: "Soft-delete this replay, hidden from players, skipped by ladder. Reversible via this same button.";

			// Clan war games go through the same story: a struck or unrecorded one
			// can be granted again, an active one struck.
			var clanWar = ReplayDatabase.ClanWarState(value);
			// ClanWarState returns "" for a game that is not a clan war. For any state other than
			// "struck", "counts" or "unrecorded" with a winner, both buttons end up disabled. For
			// example, "unrecorded" with no winner disables both, and the tooltip points to SWITCH
			// WINNERS.
			if (clanWar != "")
			{
				makeValidButton.IsEnabled = clanWar == "struck" || (clanWar == "unrecorded" && hasWinner);
				invalidateButton.IsEnabled = clanWar == "counts";
				makeValidButton.ToolTip = clanWar == "struck"
					? "Count this game in its clan war again. The war and the clan ratings are worked out again."
					: clanWar == "unrecorded" && hasWinner
						? "Count this game for the side marked as winners. The war and the clan ratings are worked out again."
						: clanWar == "unrecorded"
							? "This game was not recorded. Use SWITCH WINNERS to mark the side that won, then FINALIZE."
							: "This game already counts in its clan war.";
				invalidateButton.ToolTip = clanWar == "counts"
					? "Strike this game from its clan war. The war and the clan ratings are worked out again."
					: "This game does not count in its clan war, nothing to strike.";
			}

			// Without a saved replay file there is nothing to start.
			startReplayButton.IsEnabled = !value.HasNoReplayFile();
			startReplayButton.ToolTip = value.HasNoReplayFile()
				? "No replay file was saved for this game."
				: null;

			// The pill is drawn after the buttons. ApplyDodgeRecord runs last, so for a dodge
			// record its pill overwrites the state pill.
			ApplyReplayStatePill(hasWinner, invalidated, clanWar);
			ApplyDodgeRecord(value);
		}
	}

	/// <summary>
	/// Toggles between the normal admin buttons and the dodge view. It builds the match timeline
	/// only when the shown replay id differs from _dodgeTimelineFor.
	/// </summary>
	private void ApplyDodgeRecord(ReplayInfo value)
	{
		var dodge = value.IsDodgeRecord();
		// A dodge record hides the normal admin actions, it is ruled on the match below instead.
		var actions = dodge ? Visibility.Collapsed : Visibility.Visible;
		switchWinnersButton.Visibility = actions;
		makeValidButton.Visibility = actions;
		invalidateButton.Visibility = actions;
		deleteReplayButton.Visibility = actions;

		dodgeExplainText.Visibility = dodge ? Visibility.Visible : Visibility.Collapsed;
		dodgeTimelineHost.Visibility = dodge ? Visibility.Visible : Visibility.Collapsed;
		if (!dodge)
		{
			// Leaving a dodge record drops its timeline and resets the id, so returning to the
			// same replay builds a fresh panel.
			dodgeTimelineHost.Children.Clear();
			_dodgeTimelineFor = "";
		}
		else
		{
			var dodgePill = ReplayDodgeStatus.AdminPill(value);

			// An "accidental" ruling uses the FINALIZED tone. Every other ruling, including none,
			// uses the INVALIDATED tone.
			var tone = value.DodgeRuling == "accidental" ? Color.FromRgb(0x7C, 0xC0, 0x60) : Color.FromRgb(0xE0, 0x6C, 0x6C);

			replayStatePill.Visibility = Visibility.Visible;
			replayStatePill.BorderThickness = new Thickness(1);
			replayStatePillText.Text = dodgePill;
			replayStatePillText.Foreground = new SolidColorBrush(tone);
			// The fill and the border reuse the tone's RGB, with a smaller alpha for the fill than
			// for the border.
			replayStatePill.Background = new SolidColorBrush(Color.FromArgb(0x33, tone.R, tone.G, tone.B));
			replayStatePill.BorderBrush = new SolidColorBrush(Color.FromArgb(0x66, tone.R, tone.G, tone.B));

			dodgeExplainText.Text = ReplayDodgeStatus.AdminSubline(value) + " Rule it on the match below.";

			// Reload only when the replay itself changed; every comment or
			// report edit re-enters here with the same id and must not re-fetch
			// or bounce the user's scroll position to the top.
			if (_dodgeTimelineFor != value.ReplayId)
			{
				_dodgeTimelineFor = value.ReplayId;
				dodgeTimelineHost.Children.Clear();
				var replayId = value.ReplayId;
				// The panel gets a loader for this replay's matches and a callback that runs after
				// a ruling. The loader captures replayId rather than FieldValue, so it keeps
				// asking about the replay it was built for.
				var panel = new MatchTimelinePanel(
					() => MatchesApi.GetForReplay(AuthManager.CurentUser.AuthInfo(), replayId),
					true,
					async () =>
					{
						// A ruling on the match changes the replay, so it is fetched again.
						var fresh = await ReplaysApi.GetReplay(AuthManager.CurentUser.AuthInfo(), replayId);
						if (fresh.HasValue)
							Dispatcher.Invoke(() =>
							{
								// The admin may have opened another replay while the fetch ran, so
								// only a still-shown replay is replaced. Setting _dodgeTimelineFor
								// first makes the setter keep the current panel instead of
								// rebuilding it.
								if (FieldValue.ReplayId == replayId)
								{
									_dodgeTimelineFor = replayId;
									FieldValue = fresh.Value;
								}
							});
					});
				dodgeTimelineHost.Children.Add(panel);
				// Loading starts only once the panel has been added to the host.
				panel.Reload();
			}
		}
	}

	/// <summary>
	/// Id of the replay the dodge timeline was built for, or "" when no timeline is shown.
	/// </summary>
	private string _dodgeTimelineFor = "";

	/// <summary>
	/// Lists the "replay_report" reports that reference this replay, newest first. Ruling reports
	/// come first, then a separator, then the rest. With no matching report, the header and the
	/// list are collapsed.
	/// </summary>
	internal void RebuildReportsSection(string replayId)
	{
		var fromAdmins = ReportsDatabase.Reports
			.Where(r => r.Type == "replay_report" && r.ReferencedObjectId == replayId)
			.OrderByDescending(r => r.Date)
			.ToList();

		reportsList.Children.Clear();

		if (fromAdmins.Count == 0)
		{
			reportsHeader.Visibility = Visibility.Collapsed;
			reportsList.Visibility = Visibility.Collapsed;
			return;
		}

		reportsHeader.Visibility = Visibility.Visible;
		reportsList.Visibility = Visibility.Visible;

		// Reports an admin ruled through are told apart from the others and
		// listed first.
		var rulings = ReportLinks.RulingReportsForReplay(fromAdmins, replayId);
		// Reports are matched by Id, so a report shown as a ruling is not listed again among the
		// others.
		var others = fromAdmins
			.Where(r => !rulings.Any(rx => rx.Id == r.Id))
			.ToList();

		// For example, two ruling reports give "REVIEWED THROUGH 2 REPORTS", one gives "REVIEWED
		// THROUGH A REPORT", and none gives "REPORTS".
		reportsHeader.Text = rulings.Count > 0
			? "REVIEWED THROUGH " + (rulings.Count == 1 ? "A REPORT" : rulings.Count + " REPORTS")
			: "REPORTS";

		foreach (var x in rulings)
			reportsList.Children.Add(ReportSummaryCard.Build(x, true));

		// The separator is added only when both groups have entries.
		if (rulings.Count > 0 && others.Count > 0)
			reportsList.Children.Add(new TextBlock
			{
				Text = "OTHER REPORTS",
				FontSize = 14,
				Margin = new Thickness(0, 10, 0, 8)
			});

		foreach (var x in others)
			reportsList.Children.Add(ReportSummaryCard.Build(x, false));
	}

	/// <summary>
	/// Shows the replay's current state as a colored pill: a clan war game shows
	/// COUNTS, STRUCK or NOT RECORDED, any other game INVALIDATED, FINALIZED or PENDING.
	/// </summary>
	private void ApplyReplayStatePill(bool finalized, bool invalidated, string clanWar = "")
	{
		// A clan war state takes precedence over both flags, and invalidated over finalized. For
		// example, an invalid replay with winners shows INVALIDATED.
		replayStatePill.Visibility = Visibility.Visible;
		replayStatePill.BorderThickness = new Thickness(1);

		if (clanWar != "")
		{
			replayStatePillText.Text = clanWar == "counts" ? "CLAN WAR · COUNTS"
				: clanWar == "struck" ? "CLAN WAR · STRUCK"
				: "CLAN WAR · NOT RECORDED";
			// Each state uses the same tone as its normal-game counterpart: counts like FINALIZED,
			// struck like INVALIDATED, not recorded like PENDING.
			var tone = clanWar == "counts" ? Color.FromRgb(0x7C, 0xC0, 0x60)
				: clanWar == "struck" ? Color.FromRgb(0xE0, 0x6C, 0x6C)
				: Color.FromRgb(0xE5, 0xB1, 0x4D);
			replayStatePillText.Foreground = new SolidColorBrush(tone);
			replayStatePill.Background = new SolidColorBrush(Color.FromArgb(0x33, tone.R, tone.G, tone.B));
			replayStatePill.BorderBrush = new SolidColorBrush(Color.FromArgb(0x66, tone.R, tone.G, tone.B));
			return;
		}

		if (invalidated)
		{
			replayStatePillText.Text = "INVALIDATED";
			replayStatePillText.Foreground = new SolidColorBrush(Color.FromRgb(0xE0, 0x6C, 0x6C));
			replayStatePill.Background = new SolidColorBrush(Color.FromArgb(0x33, 0xE0, 0x6C, 0x6C));
			replayStatePill.BorderBrush = new SolidColorBrush(Color.FromArgb(0x66, 0xE0, 0x6C, 0x6C));
		}
		else if (finalized)
		{
			replayStatePillText.Text = "FINALIZED";
			replayStatePillText.Foreground = new SolidColorBrush(Color.FromRgb(0x7C, 0xC0, 0x60));
			replayStatePill.Background = new SolidColorBrush(Color.FromArgb(0x33, 0x7C, 0xC0, 0x60));
			replayStatePill.BorderBrush = new SolidColorBrush(Color.FromArgb(0x66, 0x7C, 0xC0, 0x60));
		}
		else
		{
			replayStatePillText.Text = "PENDING";
			replayStatePillText.Foreground = new SolidColorBrush(Color.FromRgb(0xE5, 0xB1, 0x4D));
			replayStatePill.Background = new SolidColorBrush(Color.FromArgb(0x33, 0xE5, 0xB1, 0x4D));
			replayStatePill.BorderBrush = new SolidColorBrush(Color.FromArgb(0x66, 0xE5, 0xB1, 0x4D));
		}
	}

	public ReplayInfoEditor()
	{
		InitializeComponent();
	}

	private void OnStartReplayClicked(object sender, RoutedEventArgs e)
	{
		// A plain click re-launches this app as the replay's runner. Shift-click,
		// or a build that cannot be re-launched, opens it in the installed Arena.
		if (((Keyboard.Modifiers & ModifierKeys.Shift) == 0) && StartReplayHere())
			return;

		// Reached on shift-click, or when StartReplayHere returns false because this process has
		// no usable executable path.
		StartReplayInArena();
	}

	/// <summary>
	/// Returns false only when the executable path is unusable. Every other outcome, failures
	/// included, returns true, so the caller does not also try the Arena.
	/// </summary>
	private bool StartReplayHere()
	{
		var exe = Environment.ProcessPath ?? "";
		if (exe.Length == 0 || !File.Exists(exe))
			return false; // a build that is not an exe, the old way is the fallback

		// The replay is handed over in a temp file.
		var path = "";
		try
		{
			// A GUID in the name gives each launch its own handoff file. This method does not
			// delete the file after a successful start.
			path = Path.Combine(Path.GetTempPath(), "obteno_mc_replay_" + Guid.NewGuid().ToString("N") + ".json");
			File.WriteAllText(path, JsonConvert.SerializeObject(new ReplayRunnerHandoff
			{
				Replay = _fieldValue,
				ViewerName = AuthManager.CurentUser.DisplayName ?? "",
			}));

			// Shell execute with the "runas" verb asks for elevation. The quoted temp path is
			// passed after the runner flag.
			Process.Start(new ProcessStartInfo
			{
				FileName = exe,
				Arguments = "--replay-runner \"" + path + "\"",
				UseShellExecute = true,
				Verb = "runas",
				WorkingDirectory = Path.GetDirectoryName(exe) ?? "",
			});
			return true;
		}
		catch (System.ComponentModel.Win32Exception w) when (w.NativeErrorCode == 1223)
		{
			// The prompt was declined, the handoff file is no longer needed.
			try
			{
				if (path.Length > 0)
					File.Delete(path);
			}
			catch { }
			PopupVisualizer.ShowPopup(new MessagePopup(
				"PERMISSION NEEDED",
				"The game runs as administrator, so playing a replay needs permission.\n" +
				"Click Start Replay again and choose Yes."));
			return true; // handled, do not fall back to a second prompt
		}
		catch (Exception x)
		{
			// Any other failure is reported here, and the Shift route is offered as an
			// alternative.
			PopupVisualizer.ShowPopup(new MessagePopup(
				"LAUNCH FAILED",
				"Could not start the replay: " + x.Message + "\nHold Shift and click Start Replay to open it in the Arena instead."));
			return true;
		}
	}

	private void StartReplayInArena()
	{
		try
		{
			// The Arena is looked for in a fixed folder under the roaming application data
			// directory.
			var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "OBTENO Competetive Arena");
			var exe = Path.Combine(dir, "QuabeVio_OnlineArena.exe");
			if (!File.Exists(exe))
			{
				PopupVisualizer.ShowPopup(new MessagePopup(
					"ARENA NOT FOUND",
					"Could not find the installed Arena (looking for " + exe + ").\nInstall the launcher + Arena from the homepage and try again."));
				return;
			}

			// This page already has the loaded replay, so it hands it across
			// instead of the Arena asking the API again. A file in temp rather
			// than the command line, to dodge quoting limits.
			var handoff = Path.Combine(Path.GetTempPath(), "obteno_arena_replay_launch.json");
			// The name is fixed, so each launch overwrites the previous handoff file.
			File.WriteAllText(handoff, JsonConvert.SerializeObject(_fieldValue));

			var psi = new ProcessStartInfo
			{
				FileName = exe,
				Arguments = "--replay \"" + (_fieldValue.ReplayId ?? "").Replace("\"", "") + "\" --replay-handoff \"" + handoff + "\"",
				UseShellExecute = true,
				Verb = "runas",
				WorkingDirectory = dir
			};
			Process.Start(psi);
		}
		catch (System.ComponentModel.Win32Exception w) when (w.NativeErrorCode == 1223)
		{
			PopupVisualizer.ShowPopup(new MessagePopup(
				"PERMISSION NEEDED",
				"The Arena needs permission to run before a replay can be played.\n" +
				"Click Start Replay again and choose Yes."));
		}
		catch (Exception x)
		{
			PopupVisualizer.ShowPopup(new MessagePopup(
				"LAUNCH FAILED",
				"Could not start Arena: " + x.Message));
		}
	}

	private void OnPlayerShouldShowProfile(FrameworkElement playerElement, PlayerAccountPublicInfo account)
	{
		// Does nothing when the account is not in AccountDatabase, or when the main window is not
		// showing MissionControlPage with a players page.
		int index = AccountDatabase.IndexOfUuid(account.Uuid);
		if (index == -1)
			return;

		if (MainWindow.Instance.content.Child is MissionControlPage
			&& MissionControlPage.PlayersPage != null)
		{
			MissionControlPage.NavigateTo("PLAYERS");
			MissionControlPage.PlayersPage.accounts.SelectedEntryIndex = index;
		}
	}

	private void OnDeleteComment(ReplayCommentEditor commentEditor)
	{
		// The comment leaves the view before the server answers. If the server refuses,
		// ShowRefusal restores the stored replay.
		comments.Children.Remove(commentEditor);
		// The comment list is rebuilt from the editors still shown, turned back from the display
		// order (newest first) into the stored order.
		_fieldValue.Comments = [.. comments.Children.OfType<ReplayCommentEditor>().Select(x => x.CommentData).Reverse()];
		var loading = new LoadingPopup();
		PopupVisualizer.ShowPopup(loading);
		var x = FieldValue;
		// The update runs off the UI thread. ShowRefusal marshals to the UI thread itself, and the
		// list refresh and the dismiss are dispatched.
		Task.Run(async () =>
		{
			string refused;
			// An exception is turned into refusal text, so a failure takes the same path as a
			// refusal and the loading popup is still dismissed.
			try { refused = await ReplayDatabase.UpdateReplay(x); }
			catch (Exception ex) { refused = ex.Message; }
			ShowRefusal(x.ReplayId, refused);
			Dispatcher.Invoke(() => MissionControlPage.ReplaysPage.replays.UpdateVirtualizer(true, false, true));
			Dispatcher.Invoke(() => loading.Dismiss());
		});
	}

	private void OnSwitchWinnerLoser(object sender, RoutedEventArgs e)
	{
		if (RefuseTournamentGame())
			return;

		// Only competitors take part in choosing the new winning team.
		var players = FieldValue.Players.Where(x => x.IsCompetitor()).ToList();
		if (players.Count == 0)
			return;

		// The team after the current winners takes the win, wrapping to team 0,
		// and to the first competitor's team when there is no team 0.
		int winnerTeam = (players.Any(x => x.IsWinner) ? players.First(x => x.IsWinner).Team : -1) + 1;
		winnerTeam = players.Any(x => x.Team == winnerTeam) ? winnerTeam : 0;
		winnerTeam = players.Any(x => x.Team == winnerTeam) ? winnerTeam : players.First().Team;

		// Only a valid replay is confirmed and saved. For an invalid one, FieldValue alone changes
		// and nothing is sent to the server here.
		if (FieldValue.IsValid)
		{
			PopupVisualizer.ShowPopup(new ConfirmPopup("MODIFY REPLAY", "Are you sure you want to modify this replay? This change can affect other scores.", "CONFIRM", "CANCEL", false), (string[] a) =>
			{
				var loading = new LoadingPopup();
				PopupVisualizer.ShowPopup(loading);
				// Observers never win. Every other player wins exactly when on winnerTeam.
				FieldValue = FieldValue.WithNewPlayers([.. FieldValue.Players.Select(x => x.WithNewIsWinner(!x.IsObserver && x.Team == winnerTeam))]);
				var y = FieldValue;
				Task.Run(async () =>
				{
					string refused;
					try { refused = await ReplayDatabase.UpdateReplay(y); }
					catch (Exception ex) { refused = ex.Message; }
					ShowRefusal(y.ReplayId, refused);
					Dispatcher.Invoke(() => MissionControlPage.ReplaysPage.replays.UpdateVirtualizer(true, false, true));
					Dispatcher.Invoke(() => loading.Dismiss());
				});
			});
		}
		else
			FieldValue = FieldValue.WithNewPlayers([.. FieldValue.Players.Select(x => x.WithNewIsWinner(!x.IsObserver && x.Team == winnerTeam))]);
	}

	/// <summary>
	/// A null or empty refusal means success and does nothing. Otherwise, on the UI thread, the
	/// copy held in ReplayDatabase.Replays replaces the shown replay, provided the same replay is
	/// still shown, and then the reason pops up.
	/// </summary>
	private void ShowRefusal(string replayId, string refused)
	{
		if (string.IsNullOrEmpty(refused))
			return;
		Dispatcher.Invoke(() =>
		{
			var index = ReplayDatabase.Replays.FindIndex(x => x.ReplayId == replayId);
			if (index >= 0 && FieldValue.ReplayId == replayId)
				FieldValue = ReplayDatabase.Replays[index];
			PopupVisualizer.ShowPopup(new MessagePopup("NOT CHANGED", refused, true));
		});
	}

	// A tournament game's result belongs to its tournament, where the bracket and
	// the score follow the game. This page cannot move that result, so it refuses.
	// Returns true when the game belongs to a tournament, in which case the caller
	// goes no further.
	internal bool RefuseTournamentGame()
	{
		// The check is an exact match on the gamemode name.
		if (FieldValue.GamemodeName != "Tournament")
			return false;

		PopupVisualizer.ShowPopup(new MessagePopup(
			"TOURNAMENT GAME",
			"This game belongs to a tournament match. Set its result from the tournament (in the Arena: Tournaments, the match, Manage match), where the bracket and the score change with it.",
			true));
		return true;
	}

	private void OnMakeValidClicked(object sender, RoutedEventArgs e)
	{
		if (RefuseTournamentGame())
			return;

		PopupVisualizer.ShowPopup(new ConfirmPopup("MODIFY REPLAY", "Are you sure you want to modify this replay? This change can affect other scores.", "CONFIRM", "CANCEL", false), (string[] a) =>
		{
			var loading = new LoadingPopup();
			PopupVisualizer.ShowPopup(loading);
			// AsValid is applied the same way whether or not the game is a clan war.
			FieldValue = FieldValue.AsValid();
			var x = FieldValue;
			Task.Run(async () =>
			{
				string refused;
				try { refused = await ReplayDatabase.UpdateReplay(x); }
				catch (Exception ex) { refused = ex.Message; }
				ShowRefusal(x.ReplayId, refused);
				Dispatcher.Invoke(() => MissionControlPage.ReplaysPage.replays.UpdateVirtualizer(true, false, true));
				Dispatcher.Invoke(() => loading.Dismiss());
			});
		});
	}

	private void OnCastSaveClicked(object sender, RoutedEventArgs e)
	{
		var loading = new LoadingPopup();
		PopupVisualizer.ShowPopup(loading);

		// The input is trimmed, and an empty box saves an empty link. The link's scheme is checked
		// only when it is opened.
		var url = (castUrlInput.FieldValue ?? "").Trim();
		FieldValue = FieldValue.WithCastVideoUrl(url);

		var x = FieldValue;
		Task.Run(async () =>
		{
			string refused;
			try { refused = await ReplayDatabase.UpdateReplay(x); }
			catch (Exception ex) { refused = ex.Message; }
			ShowRefusal(x.ReplayId, refused);
			Dispatcher.Invoke(() => MissionControlPage.ReplaysPage.replays.UpdateVirtualizer(true, false, true));
			Dispatcher.Invoke(() => loading.Dismiss());
		});
	}

	private void OnCastHideToggle(object sender, RoutedEventArgs e)
	{
		var loading = new LoadingPopup();
		PopupVisualizer.ShowPopup(loading);

		// Each click flips the current flag and saves the whole replay.
		FieldValue = FieldValue.WithCastVideoUrlHidden(!FieldValue.CastVideoUrlHidden);

		var x = FieldValue;
		Task.Run(async () =>
		{
			string refused;
			try { refused = await ReplayDatabase.UpdateReplay(x); }
			catch (Exception ex) { refused = ex.Message; }
			ShowRefusal(x.ReplayId, refused);
			Dispatcher.Invoke(() => MissionControlPage.ReplaysPage.replays.UpdateVirtualizer(true, false, true));
			Dispatcher.Invoke(() => loading.Dismiss());
		});
	}

	private void OnCastOpenClicked(object sender, RoutedEventArgs e)
	{
		var url = FieldValue.CastVideoUrl;
		if (string.IsNullOrEmpty(url))
			return;

		// Only web links are opened, never a local program or file.
		if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
			|| (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
			return;

		try
		{
			// The normalized absolute form of the parsed URI is what gets opened.
			Process.Start(new ProcessStartInfo { FileName = uri.AbsoluteUri, UseShellExecute = true });
		}
		catch (Exception x)
		{
			PopupVisualizer.ShowPopup(new MessagePopup(
				"OPEN FAILED",
				"Could not open the link: " + x.Message));
		}
	}

	private void OnDeleteReplay(object sender, RoutedEventArgs e)
	{
		if (RefuseTournamentGame())
			return;

		// A clan war game is struck from its war before it is removed, so the war
		// does not keep counting a game that no longer exists.
		var warwarn = ReplayDatabase.IsClanWar(_fieldValue)
			? "Permanently delete this clan war replay? If the game counts it is struck from its war first, so the war is worked out again and the clan ratings rebuilt."
			: "Permanently delete this replay and its file? This cannot be undone. INVALIDATE keeps it on the server instead.";
		PopupVisualizer.ShowPopup(new ConfirmPopup("DELETE REPLAY", warwarn, "DELETE", "CANCEL", false), (string[] a) =>
		{
			var loading = new LoadingPopup();
			PopupVisualizer.ShowPopup(loading);
			// Only the id is captured, because the replay itself is being removed.
			var replayId = FieldValue.ReplayId;
			Task.Run(async () =>
			{
				string refused;
				try { refused = await ReplayDatabase.RemoveReplay(replayId); }
				catch (Exception ex) { refused = ex.Message; }
				// The dismiss and either outcome run together on the UI thread.
				Dispatcher.Invoke(() =>
				{
					loading.Dismiss();
					if (refused != "")
					{
						PopupVisualizer.ShowPopup(new MessagePopup("NOT DELETED", refused, true));
						return;
					}
					// Clearing the selection stops the list from pointing at the removed replay.
					MissionControlPage.ReplaysPage.replays.SelectedEntryIndex = -1;
					MissionControlPage.ReplaysPage.replays.UpdateVirtualizer(true, false, true);
					AdminUi.Toast("Replay deleted.", AdminUi.ToastKind.Success);
				});
			});
		});
	}

	private void OnInvalidateReplay(object sender, RoutedEventArgs e)
	{
		var warwarn = ReplayDatabase.IsClanWar(_fieldValue)
			? "Strike this game from its clan war? The war is worked out again and the clan ratings are rebuilt. " +
			  "FINALIZE counts it again."
			: "Are you sure you want to invalidate this replay? It will be hidden from players and skipped by ladder calculations, but kept on the server so you can review or restore it later.";
		PopupVisualizer.ShowPopup(new ConfirmPopup(
			"INVALIDATE REPLAY",
			warwarn,
			"CONFIRM",
			"CANCEL",
			false), (string[] a) =>
			{
				var loading = new LoadingPopup();
				PopupVisualizer.ShowPopup(loading);
				// Only the id is sent. The shown replay is not modified locally before the call.
				var x = FieldValue;
				Task.Run(async () =>
				{
					string refused;
					try { refused = await ReplayDatabase.InvalidateReplay(x.ReplayId); }
					catch (Exception ex) { refused = ex.Message; }
					ShowRefusal(x.ReplayId, refused);
					Dispatcher.Invoke(() => MissionControlPage.ReplaysPage.replays.UpdateVirtualizer(true, false, true));
					Dispatcher.Invoke(() => loading.Dismiss());
				});
			});
	}
}
