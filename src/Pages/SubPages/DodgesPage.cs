/*
 * Shows a WPF page of matches where a player dropped, with pill buttons that choose a view (needs
 * a ruling, every drop, all matches), a mode (both, quick match, clan war) and a window of 1, 7 or
 * 30 days. Each pill sets one field and calls Rebuild, which redraws both button rows and replaces
 * the host's single MatchTimelinePanel with one whose loader queries MatchesApi.GetRecent using
 * the current choices. The first Rebuild runs on Loaded, so nothing is fetched while the page is
 * built.
 */
using System.Windows;
using System.Windows.Controls;
using QuabeVio.MissionControl.Elements;
using QuabeVio.MissionControl.Logic;
using QuabeVio.Shared.API;

namespace QuabeVio.MissionControl.Pages.SubPages
{
    public class DodgesPage : UserControl
    {
        /// <summary>
        /// These three fields hold the current filter choices that Rebuild reads; an empty _mode is
        /// the state labelled BOTH MODES.
        /// </summary>
        private string _view = "todo";
        private string _mode = "";
        private int _days = 7;

        /// <summary>
        /// Holds only the current timeline panel, because Rebuild clears it before adding a new
        /// one.
        /// </summary>
        private readonly StackPanel _host = new StackPanel();
        private readonly WrapPanel _viewButtons = new WrapPanel();
        private readonly WrapPanel _filterButtons = new WrapPanel();

        public DodgesPage()
        {
            ScrollViewer scroll = new ScrollViewer() { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            StackPanel root = new StackPanel { Margin = new Thickness(30, 24, 30, 30) };
            scroll.Content = root;
            Content = scroll;

            root.Children.Add(new TextBlock
            {
                Text = "DODGES",
                FontSize = 26,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 4)
            });
            root.Children.Add(new TextBlock
            {
                Text = "Every quick match and clan war match where somebody dropped between accepting and the game starting. Open a match to see what happened to each player and rule on it.",
                FontSize = 13,
                Opacity = 0.7,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 14)
            });

            root.Children.Add(_viewButtons);
            root.Children.Add(_filterButtons);
            _filterButtons.Margin = new Thickness(0, 6, 0, 14);

            root.Children.Add(_host);

            Loaded += (a, b) => Rebuild();
        }

        private void Rebuild()
        {
            _viewButtons.Children.Clear();
            // Each pill is active when its value equals the field, so one pill per group gets the
            // accent style.
            _viewButtons.Children.Add(Pill("NEEDS A RULING", _view == "todo", () => { _view = "todo"; Rebuild(); }));
            _viewButtons.Children.Add(Pill("EVERY DROP", _view == "incidents", () => { _view = "incidents"; Rebuild(); }));
            _viewButtons.Children.Add(Pill("ALL MATCHES", _view == "all", () => { _view = "all"; Rebuild(); }));

            _filterButtons.Children.Clear();
            _filterButtons.Children.Add(Pill("BOTH MODES", _mode == "", () => { _mode = ""; Rebuild(); }));
            _filterButtons.Children.Add(Pill("QUICK MATCH", _mode == "quickmatch", () => { _mode = "quickmatch"; Rebuild(); }));
            _filterButtons.Children.Add(Pill("CLAN WARS", _mode == "clan_war", () => { _mode = "clan_war"; Rebuild(); }));
            // A 14-wide empty border separates the mode pills from the day pills.
            _filterButtons.Children.Add(new Border { Width = 14 });
            _filterButtons.Children.Add(Pill("24 HOURS", _days == 1, () => { _days = 1; Rebuild(); }));
            _filterButtons.Children.Add(Pill("7 DAYS", _days == 7, () => { _days = 7; Rebuild(); }));
            _filterButtons.Children.Add(Pill("30 DAYS", _days == 30, () => { _days = 30; Rebuild(); }));

            _host.Children.Clear();

            // The loader lambda captures these locals, so a panel keeps querying with the choices
            // it was built with, even if the fields change later.
            string view = _view;
            string mode = _mode;
            int days = _days;

            MatchTimelinePanel panel = new MatchTimelinePanel(
                () => MatchesApi.GetRecent(AuthManager.CurentUser.AuthInfo(), view, mode, days),
                false,
                () =>
                {
                    // When the panel fires this callback in the needs-a-ruling view, the whole
                    // page is rebuilt and the list fetched again. BeginInvoke queues Rebuild to
                    // run after the callback returns, instead of clearing _host from inside the
                    // panel's own call.
                    if (_view == "todo")
                    {
                        Dispatcher.BeginInvoke(new System.Action(Rebuild));
                    }
                }
            );

            _host.Children.Add(panel);
            // Reload runs only after the panel is in the host.
            panel.Reload();
        }

        private static Button Pill(string text, bool active, System.Action onClick)
        {
            Button b = new Button
            {
                Content = text,
                Style = (Style)Application.Current.FindResource(active ? "AccentButton" : "MiniButton"),
                Padding = new Thickness(12, 5, 12, 5),
                Margin = new Thickness(0, 0, 8, 6),
                FontSize = 11,
                FontWeight = FontWeights.SemiBold
            };
            b.Click += (a, sender) => onClick();
            return b;
        }
    }
}
