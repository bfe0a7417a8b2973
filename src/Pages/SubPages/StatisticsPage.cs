/*
 * Shows admin statistics one tab at a time: a header selection maps to a tab key, and SwitchToTab
 * clears the content host and runs that tab's build method, which fetches a snapshot from
 * AdminStatsApi and hands it to StatisticsTabBuilders. _activeTab is the shared guard: every build
 * rechecks it after its awaits and draws nothing if the user has moved on. Only the NOW tab polls,
 * through a five-second DispatcherTimer that is stopped on unload, on load and before each tab
 * change. Fetch failures are logged to the console and shown as an error card, except on NOW
 * refreshes, which keep the last view.
 */
using QuabeVio.MissionControl.Database;
using QuabeVio.MissionControl.Elements;
using QuabeVio.MissionControl.Logic;
using QuabeVio.Shared.API;
using QuabeVio.Shared.Data.Statistics;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace QuabeVio.MissionControl.Pages.SubPages
{
    public partial class StatisticsPage : UserControl
    {
        /// <summary>
        /// Order matches the header tabs because themeTabs.Selected is used as an index here: index
        /// 2 gives "ENGAGEMENT", and any index outside 0..8 falls back to "NOW". The strings must
        /// also match the case labels in SwitchToTab, or the page shows "Unknown tab".
        /// </summary>
        private static readonly string[] _tabNames =
            ["NOW", "POPULATION", "ENGAGEMENT",
             "FREEPLAY", "QUICKMATCH", "CONTENT",
             "MODERATION", "REVENUE", "SERVER"];
        private const bool _showRawTab = false;

        /// <summary>
        /// Key of the tab whose content may be drawn; a response that arrives after the user has
        /// switched tabs is dropped instead of drawn.
        /// </summary>
        private string _activeTab = "NOW";
        /// <summary>
        /// Non-null only while the NOW tab is polling; SwitchToTab treats null as no timer running,
        /// which is why StopNowRefreshTimer clears it.
        /// </summary>
        private DispatcherTimer? _nowRefreshTimer;
        private bool _isLoading;
        /// <summary>
        /// Sent with each engagement fetch and replaced through the builders' country filter
        /// callback; it starts empty and is never set to null.
        /// </summary>
        private string _countryGameFilter = "";

        public StatisticsPage()
        {
            InitializeComponent();
            // A hidden page stops polling; OnLoaded starts again on the live tab.
            Unloaded += (_, _) => StopNowRefreshTimer();
        }

        /// <summary>
        /// The timer is stopped before switching so that any timer left from an earlier visit is
        /// gone and SwitchToTab's null check starts exactly one new one.
        /// </summary>
        private async void OnLoaded(object sender,
            RoutedEventArgs e)
        {
            // Loading always starts on the live tab, whatever tab was selected before, and its
            // header is selected with it.
            StopNowRefreshTimer();
            _activeTab = "NOW";
            themeTabs.Selected = 0;
            await SwitchToTab(_activeTab);
        }


        private async void OnThemeChanged(object? sender,
                                          EventArgs e)
        {
            int idx = themeTabs.Selected;
            string nextTab = idx >= 0 && idx < _tabNames.Length
                ? _tabNames[idx] : "NOW";

            // Reselecting the current header, or an out-of-range index while already on NOW, does
            // nothing, so the tab is not refetched.
            if (nextTab == _activeTab) return;

            _activeTab = nextTab;
            // Polling stops before the new tab is built; otherwise each tick would still fetch the
            // NOW data, which BuildNowTab then discards on other tabs.
            StopNowRefreshTimer();
            await SwitchToTab(_activeTab);
        }


        private async Task SwitchToTab(string tab)
        {
            // The builds for the other tabs only add to contentHost, and BuildNowTab reads an
            // empty host as its first render, so the host must be cleared here.
            contentHost.Children.Clear();

            switch (tab)
            {
                case "NOW":
                    await BuildNowTab();
                    // The user may have left NOW while the build awaited its fetch; the tab check
                    // keeps a timer from starting for a tab no longer shown, and the null check
                    // keeps a second timer from being added.
                    if (_activeTab == tab && _nowRefreshTimer == null)
                        StartNowRefreshTimer();
                    break;

                case "POPULATION":
                    await BuildPopulationTab();
                    break;

                case "ENGAGEMENT":
                    await BuildEngagementTab();
                    break;

                case "FREEPLAY":
                    await BuildFreeplayTab();
                    break;

                case "QUICKMATCH":
                    await BuildQuickmatchTab();
                    break;

                case "CONTENT":
                    await BuildContentTab();
                    break;

                case "MODERATION":
                    await BuildModerationTab();
                    break;

                case "REVENUE":
                    await BuildRevenueTab();
                    break;

                case "SERVER":
                    await BuildServerHealthTab();
                    break;

                default:
                    contentHost.Children.Add(new TextBlock
                    {
                        Text = "Unknown tab",
                        Foreground = Brushes.White,
                        Margin = new Thickness(20)
                    });
                    break;
            }
        }

        /// <summary>
        /// Lookup failures are only logged, so the freeplay, quickmatch and content tabs still
        /// render when the lookup fails.
        /// </summary>
        private static async Task EnsureArenaNames()
        {
            try { await ArenaDatabase.EnsureLoaded(); }
            catch (Exception ex) { Console.WriteLine($"[stats] arena name lookup failed: {ex.Message}"); }
        }

        /// <summary>
        /// Each tick reruns BuildNowTab; since the host is not empty then, a tick shows no overlay
        /// and a failed fetch leaves the previous view in place. DispatcherTimer ticks on the UI
        /// thread, so the build can touch contentHost directly.
        /// </summary>
        private void StartNowRefreshTimer()
        {
            _nowRefreshTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(5)
            };
            _nowRefreshTimer.Tick += async (s, e) =>
                await BuildNowTab();
            _nowRefreshTimer.Start();
        }

        private void StopNowRefreshTimer()
        {
            if (_nowRefreshTimer == null) return;
            _nowRefreshTimer.Stop();
            // Nulling the field is what lets a later switch to NOW start a new timer.
            _nowRefreshTimer = null;
        }

        private async Task BuildNowTab()
        {
            // An empty host means SwitchToTab just cleared it, while a timer tick finds the
            // previous snapshot or error card there. If the first fetch fails, the error card is
            // shown, the next successful tick replaces it, and a later failed tick changes
            // nothing.
            bool isFirstRender = contentHost.Children.Count == 0;
            if (isFirstRender) ShowLoading(true);

            AdminStatsNow? snap = null;
            try
            {
                snap = await AdminStatsApi.GetNow(
                    AuthManager.CurentUser.AuthInfo());
            }
            catch (Exception ex) { Console.WriteLine($"[stats-now] fetch failed: {ex.Message}"); }

            if (isFirstRender) ShowLoading(false);
            // A tick that ends after the user moved to another tab must not draw over it.
            if (_activeTab != "NOW") return;

            if (snap == null)
            {
                if (isFirstRender) contentHost.Children.Add(StatisticsTabBuilders.BuildErrorCard(
                    "Couldn't load /api/admin-stats/now."));
                return; // keep timer alive even on error
            }

            var content = StatisticsTabBuilders.BuildNow(snap);
            contentHost.Children.Clear();
            contentHost.Children.Add(content);
        }

        /// <summary>
        /// Same pattern as the other single-fetch tabs: overlay on, fetch with any exception logged
        /// and turned into null, overlay off, then nothing if the tab changed meanwhile, otherwise
        /// an error card or the built view.
        /// </summary>
        private async Task BuildPopulationTab()
        {
            ShowLoading(true);
            AdminStatsPopulation? snap = null;
            try
            {
                snap = await AdminStatsApi.GetPopulation(
                    AuthManager.CurentUser.AuthInfo());
            }
            catch (Exception ex) { Console.WriteLine($"[stats-population] fetch failed: {ex.Message}"); }
            ShowLoading(false);
            if (_activeTab != "POPULATION") return;

            if (snap == null)
            {
                contentHost.Children.Add(StatisticsTabBuilders.BuildErrorCard(
                    "Couldn't load /api/admin-stats/population."));
                return;
            }
            contentHost.Children.Add(StatisticsTabBuilders.BuildPopulation(snap));
        }

        private async Task BuildEngagementTab()
        {
            ShowLoading(true);
            AdminStatsEngagement? snap = null;
            try
            {
                snap = await AdminStatsApi.GetEngagement(
                    AuthManager.CurentUser.AuthInfo(),
                    _countryGameFilter);
            }
            catch (Exception ex) { Console.WriteLine($"[stats-engagement] fetch failed: {ex.Message}"); }
            ShowLoading(false);
            if (_activeTab != "ENGAGEMENT") return;

            if (snap == null)
            {
                contentHost.Children.Add(StatisticsTabBuilders.BuildErrorCard(
                    "Couldn't load /api/admin-stats/engagement."));
                return;
            }

            // The callback is a static member of StatisticsTabBuilders, so it is reassigned on
            // each successful engagement build to point at this page's filter. Choosing a value
            // equal to the current filter ignoring case, such as "Arena" after "arena", causes no
            // refetch; a null choice is stored as empty.
            StatisticsTabBuilders.OnCountryGameFilterChanged = async (game) =>
            {
                if (string.Equals(_countryGameFilter, game,
                        System.StringComparison.OrdinalIgnoreCase)) return;
                _countryGameFilter = game ?? "";
                // The build only adds to the host, so the old view is removed before the refetch.
                contentHost.Children.Clear();
                await BuildEngagementTab();
            };

            contentHost.Children.Add(StatisticsTabBuilders.BuildEngagement(snap));
        }

        private async Task BuildFreeplayTab()
        {
            ShowLoading(true);
            AdminStatsFreeplay? snap = null;
            try
            {
                snap = await AdminStatsApi.GetFreeplay(
                    AuthManager.CurentUser.AuthInfo());
            }
            catch (Exception ex) { Console.WriteLine($"[stats-freeplay] fetch failed: {ex.Message}"); }
            // Arena names are loaded after the stats fetch and before the overlay hides, even when
            // the fetch failed.
            await EnsureArenaNames();
            ShowLoading(false);
            if (_activeTab != "FREEPLAY") return;

            if (snap == null)
            {
                contentHost.Children.Add(StatisticsTabBuilders.BuildErrorCard(
                    "Couldn't load /api/admin-stats/freeplay."));
                return;
            }
            contentHost.Children.Add(StatisticsTabBuilders.BuildFreeplay(snap));
        }

        private async Task BuildQuickmatchTab()
        {
            ShowLoading(true);
            AdminStatsQuickmatch? snap = null;
            try
            {
                snap = await AdminStatsApi.GetQuickmatch(
                    AuthManager.CurentUser.AuthInfo());
            }
            catch (Exception ex) { Console.WriteLine($"[stats-quickmatch] fetch failed: {ex.Message}"); }
            await EnsureArenaNames();
            ShowLoading(false);
            if (_activeTab != "QUICKMATCH") return;

            if (snap == null)
            {
                contentHost.Children.Add(StatisticsTabBuilders.BuildErrorCard(
                    "Couldn't load /api/admin-stats/quickmatch."));
                return;
            }
            contentHost.Children.Add(StatisticsTabBuilders.BuildQuickmatch(snap));
        }

        private async Task BuildContentTab()
        {
            ShowLoading(true);
            AdminStatsContent? snap = null;
            try
            {
                snap = await AdminStatsApi.GetContent(
                    AuthManager.CurentUser.AuthInfo());
            }
            catch (Exception ex) { Console.WriteLine($"[stats-content] fetch failed: {ex.Message}"); }
            await EnsureArenaNames();
            // Workshop names are prefetched only when a snapshot exists, using the ArenaId of each
            // entry in TopWorkshopGuidsByArchiveCount; a lookup failure is logged and the tab is
            // still drawn.
            if (snap != null)
            {
                try
                {
                    await QuabeVio.MissionControl.Logic.AdminLabels.PrefetchWorkshopNames(
                        snap.TopWorkshopGuidsByArchiveCount.Select(x => x.ArenaId));
                }
                catch (Exception ex) { Console.WriteLine($"[stats-content] workshop name lookup failed: {ex.Message}"); }
            }
            ShowLoading(false);
            if (_activeTab != "CONTENT") return;

            if (snap == null)
            {
                contentHost.Children.Add(StatisticsTabBuilders.BuildErrorCard(
                    "Couldn't load /api/admin-stats/content."));
                return;
            }
            contentHost.Children.Add(StatisticsTabBuilders.BuildContent(snap));
        }

        private async Task BuildModerationTab()
        {
            ShowLoading(true);
            AdminStatsModeration? snap = null;
            try
            {
                snap = await AdminStatsApi.GetModeration(
                    AuthManager.CurentUser.AuthInfo());
            }
            catch (Exception ex) { Console.WriteLine($"[stats-moderation] fetch failed: {ex.Message}"); }
            ShowLoading(false);
            if (_activeTab != "MODERATION") return;

            if (snap == null)
            {
                contentHost.Children.Add(StatisticsTabBuilders.BuildErrorCard(
                    "Couldn't load /api/admin-stats/moderation."));
                return;
            }
            contentHost.Children.Add(StatisticsTabBuilders.BuildModeration(snap));
        }

        private async Task BuildRevenueTab()
        {
            ShowLoading(true);
            AdminStatsRevenue? snap = null;
            try
            {
                snap = await AdminStatsApi.GetRevenue(
                    AuthManager.CurentUser.AuthInfo());
            }
            catch (Exception ex) { Console.WriteLine($"[stats-revenue] fetch failed: {ex.Message}"); }
            ShowLoading(false);
            if (_activeTab != "REVENUE") return;

            if (snap == null)
            {
                contentHost.Children.Add(StatisticsTabBuilders.BuildErrorCard(
                    "Couldn't load /api/admin-stats/revenue."));
                return;
            }
            contentHost.Children.Add(StatisticsTabBuilders.BuildRevenue(snap));
        }

        private async Task BuildServerHealthTab()
        {
            ShowLoading(true);
            AdminStatsServerHealth? snap = null;
            try
            {
                snap = await AdminStatsApi.GetServerHealth(
                    AuthManager.CurentUser.AuthInfo());
            }
            catch (Exception ex) { Console.WriteLine($"[stats-serverhealth] fetch failed: {ex.Message}"); }
            ShowLoading(false);
            if (_activeTab != "SERVER") return;

            if (snap == null)
            {
                contentHost.Children.Add(StatisticsTabBuilders.BuildErrorCard(
                    "Couldn't load /api/admin-stats/serverhealth."));
                return;
            }
            contentHost.Children.Add(
                StatisticsTabBuilders.BuildServerHealth(snap));
        }

        /// <summary>
        /// _isLoading follows the overlay's visibility; each build turns it off before its
        /// _activeTab check, so the overlay is hidden even when the result is dropped.
        /// </summary>
        private void ShowLoading(bool on)
        {
            _isLoading = on;
            loadingOverlay.Visibility = on
                ? Visibility.Visible
                : Visibility.Collapsed;
        }
    }
}
