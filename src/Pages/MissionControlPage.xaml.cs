using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using QuabeVio.MissionControl.Database;
using QuabeVio.MissionControl.Logic;
using QuabeVio.MissionControl.Pages.SubPages;
using QuabeVio.Shared.API;
using QuabeVio.Shared.Data.Accounts;

namespace QuabeVio.MissionControl.Pages;

/// <summary>
/// The signed-in shell: one sidebar button per page the user has, the current page beside it. Pages are built here, after
/// the sign-in has loaded the data, and reached from anywhere through the static members.
/// </summary>
public partial class MissionControlPage : UserControl
{
    private static MissionControlPage? _shell;
    private readonly Dictionary<string, FrameworkElement> _pages = new();
    private readonly Dictionary<string, Button> _buttons = new();
    private readonly Dictionary<string, TextBlock> _badges = new();

    public MissionControlPage()
    {
        InitializeComponent();
        _shell = this;
        var user = AuthManager.CurentUser;
        var rights = user.SystemPermissions;
        Register("OVERVIEW", user.HasPermissionsForMissionControl(), () => new OverviewPage());
        Register("SERVERS", rights.EditServers, () => new ServersPage());
        Register("ARENAS", user.ArenaSettingsEditableScope().Count > 0, () => new ArenasPage());
        Register("LIVE GAMES", rights.EditServers, () => new LiveGamesPage());
        Register("STATUS BANNER", rights.EditServers, () => new StatusBannerPage());
        Register("STATISTICS", rights.ViewStats, () => new StatisticsPage());
        Register("ISSUES", rights.EditIssues, () => new IssuesPage());
        Register("AUDIT", rights.EditAccounts, () => new AuditPage());
        Register("CHANGELOG", user.HasPermissionsForMissionControl(), () => new ChangelogPage());
        Register("NEWS", user.MayAuthorNewsPost("event", null) || user.MayAuthorNewsPost("patch_notes", null) || rights.EditAccounts, () => new NewsPage());
        Register("MOD NEWS", rights.WorkshopAccess || user.CanManageAllModNews(), () => new ModNewsPage());
        Register("FEATURED STREAMERS", rights.EditAccounts, () => new FeaturedStreamersPage());
        Register("SEASONAL THEMES", user.GetAdminRank() >= AdminRank.EventAdmin, () => new SeasonalThemesPage());
        Register("XP EVENTS", user.GetAdminRank() >= AdminRank.Moderator, () => new XpEventsPage());

        if (_pages.Count > 0)
            NavigateTo(_pages.Keys.First());
    }

    private void Register(string key, bool allowed, Func<FrameworkElement> create)
    {
        if (!allowed) return;
        _pages[key] = create();
        var badge = new TextBlock { Foreground = Brushes.White, FontSize = 11, Margin = new Thickness(6, 0, 0, 0), Visibility = Visibility.Collapsed };
        var label = new DockPanel();
        DockPanel.SetDock(badge, Dock.Right);
        label.Children.Add(badge);
        label.Children.Add(new TextBlock { Text = key });
        var button = new Button { Content = label, Style = (Style)FindResource("NormalButton"), HorizontalContentAlignment = HorizontalAlignment.Stretch, Margin = new Thickness(0, 0, 0, 4) };
        button.Click += (_, _) => NavigateTo(key);
        sidebar.Children.Add(button);
        _buttons[key] = button;
        _badges[key] = badge;
    }

    public static bool HasPage(string key) => _shell?._pages.ContainsKey(key) == true;

    public static void NavigateTo(string key)
    {
        if (_shell == null || !_shell._pages.TryGetValue(key, out var page)) return;
        _shell.pageHost.Child = page;
        foreach (var (k, button) in _shell._buttons)
            button.Background = (Brush)_shell.FindResource(k == key ? "AccentBrush" : "Surface2Brush");
    }

    private static void SetBadge(string key, int count)
    {
        if (_shell == null || !_shell._badges.TryGetValue(key, out var badge)) return;
        badge.Text = count.ToString();
        badge.Visibility = count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Each queue's count goes to the badge of the page that works it.</summary>
    public static void UpdateActionBadges(AdminActionSummary summary)
    {
        foreach (var page in summary.Items.GroupBy(i => i.McNavKey))
            SetBadge(page.Key, page.Sum(i => i.Count));
    }

    public static void UpdateIssuesBadge(int count) => SetBadge("ISSUES", count);

    public static void UpdateReportsBadge(int openPlayerReports, int openReplayReports)
    {
        SetBadge("REPORTS", openPlayerReports);
        SetBadge("REPLAYS", openReplayReports);
    }

    /// <summary>Refetches the unfiltered board for the badges; a failure leaves them as they are.</summary>
    public static async Task RefreshActionBadgesAsync()
    {
        try
        {
            var summary = await AdminActionsApi.GetFiltered(AuthManager.CurentUser.AuthInfo(), "", "");
            _shell?.Dispatcher.Invoke(() => UpdateActionBadges(summary));
        }
        catch { }
    }

    private void OnSignOut(object sender, RoutedEventArgs e)
    {
        AuthManager.SignOut();
        SessionData.ClearAll();
        _shell = null;
        MainWindow.Instance.content.Child = new SignInPage();
    }
}
