/*
 * Shows the game sessions that the management API reports as live, one card per game, and lets an
 * operator close a session after confirming. Both page load and the refresh button go through
 * Reload, which fetches on a worker thread and hands the list back to the UI thread for Render,
 * which builds each card with BuildRow. A close request is sent the same way and is always
 * followed by another Reload. The _loading flag is shared between these paths so overlapping
 * fetches are dropped.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using QuabeVio.MissionControl.Logic;
using QuabeVio.Shared.API;
using QuabeVio.Shared.Data.Servers;
using QuabeVio.SharedUi.Elements;

namespace QuabeVio.MissionControl.Pages.SubPages
{
    public partial class LiveGamesPage : UserControl
    {
        /// <summary>
        /// Set on the UI thread and cleared in the worker's finally block. While it is true,
        /// further Reload calls return at once, so repeated refresh clicks do not stack requests.
        /// </summary>
        private bool _loading;

        public LiveGamesPage() => InitializeComponent();

        private void OnLoad(object sender, RoutedEventArgs e) => Reload();

        private void OnRefresh(object sender, RoutedEventArgs e) => Reload();

        private void Reload()
        {
            if (_loading) return;
            _loading = true;
            statusText.Text = "Loading...";
            // The API call runs off the UI thread. Each control update inside goes through
            // Dispatcher.Invoke, because WPF controls may only be touched from the thread that
            // owns them.
            Task.Run(async () =>
            {
                try
                {
                    List<LiveGameInfo> games = await ManagementApi.GetLiveGames(AuthManager.CurentUser.AuthInfo());
                    Dispatcher.Invoke(() => Render(games));
                }
                catch (Exception ex)
                {
                    // On failure the existing cards stay in place. Only the status line changes,
                    // and a popup shows the exception message.
                    Dispatcher.Invoke(() => { statusText.Text = "Could not load."; PopupVisualizer.ShowPopup(new SharedUi.Elements.BuiltInPopups.MessagePopup("LOAD FAILED", ex.Message)); });
                }
                finally { _loading = false; }
            });
        }

        private void Render(List<LiveGameInfo> games)
        {
            gamesPanel.Children.Clear();
            // The status line handles plurals: a count of 1 gives "1 game in progress", and 3
            // gives "3 games in progress".
            statusText.Text = games.Count == 0 ? "No games are in progress." : $"{games.Count}" + (games.Count == 1 ? " game in progress" : " games in progress");

            // One timestamp is taken for the whole list so that every card measures its age
            // against the same moment.
            DateTimeOffset now = DateTimeOffset.UtcNow;
            foreach (LiveGameInfo g in games) gamesPanel.Children.Add(BuildRow(g, now));
        }

        private Border BuildRow(LiveGameInfo g, DateTimeOffset now)
        {
            TimeSpan age = now - DateTimeOffset.FromUnixTimeMilliseconds(g.StartedAtMs);
            // A game is flagged when it has run at least three hours with fewer than two
            // connections. For example, a game started 3h10m ago with 1 player connected is
            // flagged, but the same game with 2 connected is not.
            bool stuck = age.TotalHours >= 3 && g.StillPlaying < 2;
            // The casts truncate the age: 2h05m shows as "2h 5m ago" and 45m shows as "45m ago".
            string ago = age.TotalHours >= 1 ? $"{(int)age.TotalHours}h {age.Minutes}m ago" : $"{(int)age.TotalMinutes}m ago";

            Grid grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            StackPanel left = new StackPanel();
            StackPanel title = new StackPanel { Orientation = Orientation.Horizontal };
            // Any Kind other than "freeplay" or "clanwar", including null, is labelled QUICKMATCH.
            title.Children.Add(new TextBlock { Text = g.Kind == "freeplay" ? "FREEPLAY" : g.Kind == "clanwar" ? "CLAN WAR" : "QUICKMATCH", Foreground = Brushes.White, FontSize = 11, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, Opacity = 0.7 });
            title.Children.Add(new TextBlock { Text = $"  {g.Label}" + (string.IsNullOrEmpty(g.Map) ? "" : $"  ·  {g.Map}"), Foreground = Brushes.White, FontSize = 14, VerticalAlignment = VerticalAlignment.Center });
            if (stuck) title.Children.Add(new TextBlock { Text = "  LOOKS STUCK", Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(229, 177, 77)), FontSize = 11, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });
            left.Children.Add(title);
            left.Children.Add(new TextBlock { Text = $"{g.ArenaName}  ·  started {ago}  ·  {g.StillPlaying} still connected", FontSize = 12, Margin = new Thickness(0, 4, 0, 0), Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(154, 154, 154)) });
            // A null Players list shows as an empty line rather than throwing.
            left.Children.Add(new TextBlock { Text = string.Join(", ", g.Players ?? new List<string>()), FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0), Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(154, 154, 154)) });
            Grid.SetColumn(left, 0);
            grid.Children.Add(left);

            Button close = new Button { Style = (Style)FindResource("MiniButton"), Content = "CLOSE GAME", Padding = new Thickness(18, 6, 18, 6), FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
            // The handler captures this card's game, so each button closes only its own session.
            close.Click += (_, _) => ConfirmClose(g);
            Grid.SetColumn(close, 1);
            grid.Children.Add(close);

            Border card = new Border
            {
                Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(24, 255, 255, 255)),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(16, 12, 16, 12),
                Margin = new Thickness(0, 0, 0, 8),
                Child = grid
            };
            return card;
        }

        private void ConfirmClose(LiveGameInfo g)
        {
            string players = string.Join(", ", g.Players ?? new List<string>());
            string body = $"Close this game and kick anyone still connected to it?\n\n{g.Label}" +
                (string.IsNullOrEmpty(g.Map) ? "" : $" on {g.Map}") + $"\n{players}\n\n" +
                (g.Kind == "clanwar" ? "The clan war is voided: neither clan's rating changes and the game is not replayed."
                                     : "It will NOT be scored. No winner, no ladder change. Report the result afterwards if the game needs one.");
            PopupVisualizer.ShowPopup(new SharedUi.Elements.BuiltInPopups.ConfirmPopup("CLOSE GAME", body, "CONFIRM", "CANCEL"), (_) =>
            {
                SharedUi.Elements.BuiltInPopups.LoadingPopup loading = new SharedUi.Elements.BuiltInPopups.LoadingPopup();
                PopupVisualizer.ShowPopup(loading);
                // The session id is copied into a local before the worker starts, so the request
                // uses the id of the game that was confirmed.
                string sessionId = g.SessionId;
                Task.Run(async () =>
                {
                    try { await ManagementApi.EndStuckSession(AuthManager.CurentUser.AuthInfo(), sessionId); Dispatcher.Invoke(() => loading.Dismiss()); }
                    catch (Exception ex) { Dispatcher.Invoke(() => { loading.Dismiss(); PopupVisualizer.ShowPopup(new SharedUi.Elements.BuiltInPopups.MessagePopup("CLOSE FAILED", ex.Message)); }); }
                    // Runs after both success and failure, so the list is refreshed from the
                    // server either way. If a load is already in flight, the _loading guard drops
                    // this call.
                    Dispatcher.Invoke(Reload);
                });
            });
        }
    }
}
