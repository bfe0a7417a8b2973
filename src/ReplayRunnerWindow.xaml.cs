/*
 * Shows a small progress window that downloads a replay, installs the patch it was recorded on,
 * and launches the matching game client in replay mode. TryRead takes the replay and viewer name
 * from a JSON handoff file, and the constructor builds the UI and starts RunAsync once the window
 * has loaded. RunAsync downloads the file, syncs the workshop content, and hands over to
 * StartAsync. All progress goes through Say and all errors go through Fail, which both marshal
 * onto the dispatcher. Closing the window runs Stop, which sets _closing and disposes the client,
 * and every step checks that flag after each await so nothing carries on once the window is going
 * away.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using QuabeVio.ObtenoClient.Clients.Abstract;
using QuabeVio.ObtenoClient.Clients.Obteno1;
using QuabeVio.ObtenoClient.Clients.Obteno2;
using QuabeVio.ObtenoClient.Clients.Rotwk;
using QuabeVio.ObtenoClient.Data;
using QuabeVio.ObtenoKit;
using QuabeVio.ObtenoKit.Logic;
using QuabeVio.HttpInstruments;
using QuabeVio.Shared.Data.Replays;
using QuabeVio.WorkshopKit.Logic;
using Newtonsoft.Json;

namespace QuabeVio.MissionControl
{
    public class ReplayRunnerWindow : Window
    {
        private static readonly SolidColorBrush Text = new SolidColorBrush(Color.FromRgb(0xF2, 0xEE, 0xE6));
        private static readonly SolidColorBrush Muted = new SolidColorBrush(Color.FromArgb(0xA6, 0xFF, 0xFF, 0xFF));
        /// <summary>
        /// Gold is kept as a Color rather than a brush so the stop button can reuse its channels
        /// with its own alpha values.
        /// </summary>
        private static readonly Color Gold = Color.FromRgb(0xD4, 0xA5, 0x74);

        private readonly ReplayInfo _replay;
        private readonly string _viewerName;
        private readonly TextBlock _title = new TextBlock();
        private readonly TextBlock _step = new TextBlock();
        private readonly TextBlock _detail = new TextBlock();
        private readonly ProgressBar _bar = new ProgressBar { Height = 6, Minimum = 0, Maximum = 100, Margin = new Thickness(0, 14, 0, 0) };
        private readonly Border _stop;
        /// <summary>
        /// Stays null until StartAsync matches the game name. Stop disposes it and clears it.
        /// </summary>
        private ObtenoClient.Clients.Abstract.ObtenoClient _client;
        /// <summary>
        /// Only Stop sets this flag. RunAsync, StartAsync and the game-closed callbacks test it so
        /// they stop updating the UI or launching anything once closing has begun.
        /// </summary>
        private bool _closing;

        /// <summary>Reads the replay out of the file and deletes it, so a leftover never replays again.</summary>
        public static bool TryRead(string handoffPath, out ReplayInfo replay, out string viewer)
        {
            replay = default;
            viewer = "";
            try
            {
                var handoff = JsonConvert.DeserializeObject<ReplayRunnerHandoff>(File.ReadAllText(handoffPath));
                // The file is deleted before its contents are checked, so a handoff with no replay
                // id is removed too. A failed delete is ignored and does not abort the read.
                try { File.Delete(handoffPath); } catch { }
                // A null handoff or an empty replay id gives false. So does any read or parse
                // exception, through the catch, which leaves replay at its default and viewer
                // empty.
                if (handoff == null || string.IsNullOrEmpty(handoff.Replay.ReplayId)) return false;
                replay = handoff.Replay;
                viewer = handoff.ViewerName ?? "";
                return true;
            }
            catch
            {
                return false;
            }
        }

        public ReplayRunnerWindow(ReplayInfo replay, string viewerName)
        {
            _replay = replay;
            // A blank viewer name becomes the fallback label, which later goes to the game client
            // as RequestedUsername.
            _viewerName = string.IsNullOrWhiteSpace(viewerName) ? "Mission Control" : viewerName;

            Title = "Replay · MissionControl";
            Width = 460;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = new SolidColorBrush(Color.FromRgb(0x14, 0x16, 0x1A));
            Topmost = false;

            var stack = new StackPanel { Margin = new Thickness(24, 22, 24, 22) };
            stack.Children.Add(new TextBlock { Text = "REPLAY", Foreground = new SolidColorBrush(Gold), FontSize = 11, FontWeight = FontWeights.Bold });
            _title.Foreground = Text;
            _title.FontSize = 18;
            _title.FontWeight = FontWeights.SemiBold;
            _title.TextWrapping = TextWrapping.Wrap;
            _title.Margin = new Thickness(0, 4, 0, 2);
            _title.Text = string.IsNullOrEmpty(replay.MapName) ? "Unknown map" : replay.MapName;
            stack.Children.Add(_title);
            stack.Children.Add(new TextBlock { Text = replay.GameName + (string.IsNullOrEmpty(replay.PatchName) ? "" : "  ·  " + replay.PatchName), Foreground = Muted, FontSize = 12 });

            _step.Foreground = Text;
            _step.FontSize = 14;
            _step.Margin = new Thickness(0, 18, 0, 0);
            stack.Children.Add(_step);
            stack.Children.Add(_bar);

            _detail.Foreground = Muted;
            _detail.FontSize = 12;
            _detail.TextWrapping = TextWrapping.Wrap;
            _detail.Margin = new Thickness(0, 10, 0, 0);
            stack.Children.Add(_detail);

            _stop = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(24, Gold.R, Gold.G, Gold.B)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(170, Gold.R, Gold.G, Gold.B)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(16, 7, 16, 8),
                Margin = new Thickness(0, 18, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Right,
                Cursor = System.Windows.Input.Cursors.Hand,
                Child = new TextBlock { Text = "CANCEL", Foreground = new SolidColorBrush(Gold), FontSize = 12.5, FontWeight = FontWeights.SemiBold }
            };
            // The Border serves as the button, so it gets an automation name here. Clicking it
            // only closes the window, and Closing then runs Stop.
            System.Windows.Automation.AutomationProperties.SetName(_stop, "Stop replay");
            _stop.MouseLeftButtonUp += (s, e) => Close();
            stack.Children.Add(_stop);

            Content = stack;
            // The download-and-launch sequence starts only after the window has loaded. RunAsync
            // catches its own exceptions and shows them through Fail.
            Loaded += async (a, b) => await RunAsync();
            // Stop runs for every way the window closes: the button, the title bar, or the
            // game-closed callback.
            Closing += (a, b) => Stop();
        }

        /// <summary>
        /// A negative progress value (the default) turns the bar indeterminate and leaves Value
        /// alone, while 0 to 100 sets it directly. For example, Say("x", "", 40) shows 40%. Invoke
        /// lets progress callbacks from other threads call this.
        /// </summary>
        private void Say(string step, string detail = "", double progress = -1)
        {
            Dispatcher.Invoke(() =>
            {
                _step.Text = step;
                _detail.Text = detail;
                _bar.IsIndeterminate = progress < 0;
                if (progress >= 0) _bar.Value = progress;
            });
        }

        private async Task RunAsync()
        {
            // The game number picks the replay file path and the active mod path, and at the end
            // it picks which hint text to show.
            var game = ObtenoRegistryManager.GameNameToInt(_replay.GameName);
            var path = ObtenoReplayHelper.GetReplayFilePath(game);
            try
            {
                Say("Downloading the replay", "", 0);
                var dir = Path.GetDirectoryName(path);
                // The target folder is created when it is missing, so the file can be written into
                // it.
                if (dir != null && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
                await HttpMarshal.GetFile("https://api.example/api/replays/play?replayId=" + Uri.EscapeDataString(_replay.ReplayId), path, new System.Collections.Generic.Dictionary<string, string>(), p => Say("Downloading the replay", "", p));
                // If the window began closing during the download, the method returns without
                // launching anything or touching the UI.
                if (_closing) return;

                Say("Preparing the game files", "Making sure the patch this game was played on is installed.", 0);
                var workshop = await ObtenoWorkshopDownloadManager.Download(_replay.PatchId);
                if (_closing) return;
                await ObtenoWorkshopSyncManager.Sync(workshop, true, null, (p, status) => Say("Preparing the game files", status ?? "", p));
                if (_closing) return;

                Say("Starting the game", "The replay opens in the game window. This window closes when you leave the replay.", -1);
                // StartAsync reports an unknown game itself. Exceptions from launching the client
                // propagate to the catch below.
                await StartAsync(game);
            }
            catch (Exception e)
            {
                // Errors that arrive after closing has started are dropped instead of being shown
                // on a window that is going away.
                if (_closing) return;
                // 404 here means the game closed before the replay was uploaded, so there is nothing there to play.
                var notThere = e.Message.Contains("404");
                // Any error other than a 404 shows the innermost exception's message as the
                // detail.
                Fail(notThere ? "Replay not available" : "The replay could not be started", notThere ? "This replay file was never uploaded. The game may have closed before the upload finished, so there is no recording to play." : e.GetBaseException().Message);
            }
        }

        private async Task StartAsync(int game)
        {
            var mod = ObtenoWorkshopManager.GetActiveModPath(game);
            switch (_replay.GameName)
            {
                // Each of the three branches sets up its client the same way. If the game reports
                // exactly "Game closed by user", the window closes quietly; any other reason keeps
                // it open and shows that reason through Fail.
                case "OBTENO1": _client = new Obteno1Client { ObtenoClientRole = ObtenoClientRoleEnum.REPLAY, RequestedUsername = _viewerName, MainOverlayText = "Replay", RequestedModPath = mod, ObtenoGameClosedByUser = reason => Dispatcher.Invoke(() => { if (_closing) return; if (reason == "Game closed by user") { Close(); return; } Fail("The game closed", reason); }) }; break;
                case "OBTENO2": _client = new Obteno2Client { ObtenoClientRole = ObtenoClientRoleEnum.REPLAY, RequestedUsername = _viewerName, MainOverlayText = "Replay", RequestedModPath = mod, ObtenoGameClosedByUser = reason => Dispatcher.Invoke(() => { if (_closing) return; if (reason == "Game closed by user") { Close(); return; } Fail("The game closed", reason); }) }; break;
                case "RotWK": _client = new RotwkClient { ObtenoClientRole = ObtenoClientRoleEnum.REPLAY, RequestedUsername = _viewerName, MainOverlayText = "Replay", RequestedModPath = mod, ObtenoGameClosedByUser = reason => Dispatcher.Invoke(() => { if (_closing) return; if (reason == "Game closed by user") { Close(); return; } Fail("The game closed", reason); }) }; break;
                default: _client = null; break;
            }
            // A game name that matches none of the cases ends here without launching anything.
            if (_client == null) { Fail("The replay could not be started", $"Unknown game: {_replay.GameName}"); return; }

            _client.ShowInGameTimer = true;
            // Launch runs before Continue, with a closing check in between, so a window closed
            // mid-launch does not go on to Continue.
            await _client.Launch();
            if (_closing) return;
            await _client.Continue();
            if (_closing) return;

            // Game 0 gets the in-game pause hint, and every other game is told to close the game
            // to end the replay. The bar shows 100.
            Say("Watching the replay", game == 0 ? "In the game: Ctrl + . pauses and resumes." : "Close the game to end the replay.", 100);
            ((TextBlock)_stop.Child).Text = "STOP REPLAY";
            // The window minimizes while the replay plays. Fail restores it to Normal and
            // activates it.
            WindowState = WindowState.Minimized;
        }

        private void Fail(string title, string detail)
        {
            // Fail can be called from the game-closed callback or the RunAsync catch, so it
            // marshals through Invoke. It hides the bar and relabels the button, which still just
            // closes the window.
            Dispatcher.Invoke(() =>
            {
                _step.Text = title;
                _step.Foreground = new SolidColorBrush(Color.FromRgb(0xF0, 0x8A, 0x8A));
                _detail.Text = detail;
                _bar.Visibility = Visibility.Collapsed;
                ((TextBlock)_stop.Child).Text = "CLOSE";
                WindowState = WindowState.Normal;
                Activate();
            });
        }

        private void Stop()
        {
            // The flag is set before disposing, so any awaits still in flight exit when they
            // resume. Dispose exceptions are swallowed, and a second call finds _client null and
            // only sets the flag again.
            _closing = true;
            try { _client?.Dispose(); } catch { }
            _client = null;
        }
    }

    /// <summary>
    /// This is the shape of the JSON handoff file that TryRead deserializes. A null ViewerName read
    /// from the file is turned into an empty string there.
    /// </summary>
    public class ReplayRunnerHandoff
    {
        public ReplayInfo Replay;
        public string ViewerName = "";
    }
}
