/*
 * Shows a server's diagnostic info and offers admin controls: toggling new sessions, maintenance
 * mode and live replays on the site, kicking all players and broadcasting a message. Each toggle
 * sends the opposite of the state last loaded, then calls Reload. Reload fetches the info again
 * and rewrites every label through the ServerDiagnosticInfo setter. The toggles therefore rely on
 * ServerDiagnosticInfo having been set before any click.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;

using QuabeVio.Shared.Data.Servers;

using QuabeVio.Shared.API;
using QuabeVio.MissionControl.Logic;

using QuabeVio.SharedUi.Elements;
using QuabeVio.SharedUi.Elements.BuiltInPopups;
using QuabeVio.MissionControl.Database;

namespace QuabeVio.MissionControl.Elements
{
	public partial class UnifiedServerEditor : UserControl
	{
		public UnifiedServerInfo ServerDiagnosticInfo
		{
			get
			{
				return _serverDiagnosticInfo;
			}
			set
			{
				_serverDiagnosticInfo = value;

				// With no players the text is fixed. Users without app edit permissions see one
				// total summed across access tokens. Other users see one line per token, named
				// from the online-arena application's tokens or "Unknown" if not found. For
				// example, tokens A=3 and B=2 give "5 Players online", or the lines "A: 3 Players
				// online" and "B: 2 Players online".
				playersOnline.Text = value.PlayersOnlineByAccessToken.Count <= 0 ? "0 Players online" : (AuthManager.CurentUser.AppEditPermissions.Count <= 0 ? $"{value.PlayersOnlineByAccessToken.Sum(x => x.Value)} Players online" : string.Join("\n", value.PlayersOnlineByAccessToken.Select(x => $"{(ApplicationDatabase.Applications.First(applicationInfo => applicationInfo.Id == "online-arena").AccessTokens.ContainsKey(x.Key) ? ApplicationDatabase.Applications.First(applicationInfo => applicationInfo.Id == "online-arena").AccessTokens[x.Key].Name : "Unknown")}: {x.Value} Players online")));
				openSessions.Text = $"{value.OpenSessions} session(s) open";
				enableDisableNewSessionsButton.Content = value.NewSessionsDisabled ? "ENABLE NEW SESSIONS" : "DISABLE NEW SESSIONS";
				enableDisableMaintenanceModeButton.Content = value.MaintenanceModeEnabled ? "DISABLE MAINTENANCE MODE" : "ENABLE MAINTENANCE MODE";
				toggleLiveReplaysOnSiteButton.Content = value.ShowLiveReplaysOnSite ? "HIDE LIVE REPLAYS ON SITE" : "SHOW LIVE REPLAYS ON SITE";
			}
		}
		private UnifiedServerInfo _serverDiagnosticInfo;

		public UnifiedServerEditor()
		{
			InitializeComponent();
		}

		public async void Reload()
		{
			ServerDiagnosticInfo = await ManagementApi.GetServerDiagnosticsInfo(AuthManager.CurentUser.AuthInfo());
		}

		private async void OnEnableDisableNewSessionsClicked(object sender, RoutedEventArgs e)
		{
			// Passes NewSessionsDisabled as it is: when new sessions are disabled this sends true,
			// which enables them, because the flag's sense is inverted.
			await ManagementApi.SetNewSessionsEnabled(AuthManager.CurentUser.AuthInfo(), ServerDiagnosticInfo.NewSessionsDisabled);
			Reload();
		}
		private async void OnEnableDisableMaintenanceModeClicked(object sender, RoutedEventArgs e)
		{
			await ManagementApi.SetMaintenanceceModeEnabled(AuthManager.CurentUser.AuthInfo(), !ServerDiagnosticInfo.MaintenanceModeEnabled);
			Reload();
		}
		private async void OnToggleLiveReplaysOnSiteClicked(object sender, RoutedEventArgs e)
		{
			await ManagementApi.SetShowLiveReplaysOnSite(AuthManager.CurentUser.AuthInfo(), !ServerDiagnosticInfo.ShowLiveReplaysOnSite);
			Reload();
		}

		private void OnKickAllPlayersClicked(object sender, RoutedEventArgs e)
		{
			// The first result entry is sent as the kick message, then the info is reloaded.
			PopupVisualizer.ShowPopup(new TextInputPopup("KICK ALL PLAYERS", "Enter a message to give to all players when they get kicked.", "MESSAGE", "CONFIRM", "CANCEL"), async (result) => { await ManagementApi.KickAllPlayers(AuthManager.CurentUser.AuthInfo(), result[0]); Reload(); });
		}
		private void OnSendBroadcastMessageClicked(object sender, RoutedEventArgs e)
		{
			PopupVisualizer.ShowPopup(new TextInputPopup("SEND BROADCAST MESSAGE", "Enter the message you want to broadcast.", "MESSAGE", "CONFIRM", "CANCEL"), async (result) => { await ManagementApi.SendBroadcastMessage(AuthManager.CurentUser.AuthInfo(), result[0]); });
		}
	}
}
