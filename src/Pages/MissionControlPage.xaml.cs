/*
 * Builds the signed-in workspace from the current user's rights and keeps one shell in a static
 * field, so other code can switch pages, ask which pages exist and refresh sidebar counts without
 * holding a reference. The constructor registers pages in sidebar order, each with a button and a
 * hidden count badge kept under the same label key. QueueChanged recounts open reports locally,
 * then refetches the other badge counts in the background. Signing out clears the static state
 * before the sign-in page replaces the shell.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using QuabeVio.MissionControl.Database;
using QuabeVio.MissionControl.Logic;
using QuabeVio.MissionControl.Pages.SubPages;
using QuabeVio.Shared.API;
using QuabeVio.Shared.Data.Accounts;
using QuabeVio.Shared.Data.Reports;

namespace QuabeVio.MissionControl.Pages;

/// <summary>
/// The signed-in shell: one sidebar button per page the user has, the current page beside it. Pages are built here, after
/// the sign-in has loaded the data, and reached from anywhere through the static members.
/// </summary>
public partial class MissionControlPage : UserControl
{
    /// <summary>
    /// The shell every static member acts on; null before the first construction and after
    /// sign-out, when those members return without doing anything.
    /// </summary>
    private static MissionControlPage? _shell;
    /// <summary>
    /// All three dictionaries share keys: the sidebar label passed to Register.
    /// </summary>
    private readonly Dictionary<string, FrameworkElement> _pages = new();
    private readonly Dictionary<string, Button> _buttons = new();
    private readonly Dictionary<string, TextBlock> _badges = new();

    // The live pages other parts of the program reach; null when the user does not have the page.
    public static AccountsPage? PlayersPage { get; private set; }
    public static ReportsPage? ReportsPage { get; private set; }
    public static ReplayReportsPage? ReplayReportsPage { get; private set; }
    public static ReplaysPage? ReplaysPage { get; private set; }

    public MissionControlPage()
    {
        InitializeComponent();
        // Set before any page is created, so a static member called while a page is being built
        // already reaches this shell; the checks below need AuthManager.CurentUser already signed
        // in.
        _shell = this;
        var user = AuthManager.CurentUser;
        var rights = user.SystemPermissions;
        // Register adds buttons as it is called, so this list is also the sidebar's top-to-bottom
        // order.
        Register("OVERVIEW", user.HasPermissionsForMissionControl(), () => new OverviewPage());
        // The factory also stores the page in its static property; when the right is missing the
        // factory never runs and the property keeps its value.
        Register("PLAYERS", rights.EditAccounts, () => PlayersPage = new AccountsPage());
        Register("REPORTS", rights.EditReports, () => ReportsPage = new ReportsPage());
        Register("REPLAY REPORTS", rights.EditReports, () => ReplayReportsPage = new ReplayReportsPage());
        Register("REPLAYS", rights.EditReplays, () => ReplaysPage = new ReplaysPage());
        Register("APPEALS", rights.EditReports, () => new AppealsPage());
        Register("FEEDBACK", rights.EditReports, () => new FeedbackPage());
        Register("WORKSHOP REQUESTS", rights.EditReports, () => new WorkshopRequestsPage());
        Register("SERVERS", rights.EditServers, () => new ServersPage());
        // Shown when the user can edit arena settings in at least one scope.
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
        // Each rank check admits that rank and any rank comparing above it.
        Register("SEASONAL THEMES", user.GetAdminRank() >= AdminRank.EventAdmin, () => new SeasonalThemesPage());
        Register("XP EVENTS", user.GetAdminRank() >= AdminRank.Moderator, () => new XpEventsPage());
        Register("EVENT PRIZES", user.GetAdminRank() >= AdminRank.Admin, () => new EventPrizesPage());
        Register("CHAT", rights.ViewChatLogs, () => new ChatPage());

        // Community and commerce. Each flag is the right the page's own refusals name; tournament organisers get TOURNAMENTS.
        Register("TOURNAMENTS", user.MayOrganizeTournaments(), () => new TournamentApprovalPage());
        Register("DONATIONS", rights.EditAccounts, () => new DonationsPage());
        Register("EMAIL CHANGES", rights.EditAccounts, () => new EmailChangesPage());
        Register("CUSTOM GAMES", rights.EditCampaigns, () => new CustomGamesPage());
        Register("WORKSHOP APPROVALS", rights.WorkshopAdmin, () => new WorkshopApprovalsPage());
        Register("API ACCESS", rights.EditServers, () => new ApiAccessPage());
        Register("APPS", user.AppEditPermissions.Count > 0, () => new AppsPage());
        Register("DODGES", rights.EditReplays, () => new DodgesPage());

        // With no allowed page the sidebar stays empty and nothing is shown.
        if (_pages.Count > 0)
            NavigateTo(_pages.Keys.First());
    }

    /// <summary>
    /// Each allowed page is built at once, not on first click, so one instance and its state are
    /// kept across visits.
    /// </summary>
    private void Register(string key, bool allowed, Func<FrameworkElement> create)
    {
        if (!allowed) return;
        _pages[key] = create();
        // The badge starts collapsed and docks right, while the name, added last, fills the rest
        // of the label.
        var badge = new TextBlock { Foreground = Brushes.White, FontSize = 11, Margin = new Thickness(6, 0, 0, 0), Visibility = Visibility.Collapsed };
        var label = new DockPanel();
        DockPanel.SetDock(badge, Dock.Right);
        label.Children.Add(badge);
        label.Children.Add(new TextBlock { Text = key });
        // Stretch lets the label span the whole button so the badge sits at its right edge;
        // FindResource throws if the NormalButton style cannot be found.
        var button = new Button { Content = label, Style = (Style)FindResource("NormalButton"), HorizontalContentAlignment = HorizontalAlignment.Stretch, Margin = new Thickness(0, 0, 0, 4) };
        button.Click += (_, _) => NavigateTo(key);
        sidebar.Children.Add(button);
        _buttons[key] = button;
        _badges[key] = badge;
    }

    public static bool HasPage(string key) => _shell?._pages.ContainsKey(key) == true;

    public static void NavigateTo(string key)
    {
        // Keys of pages the user lacks, and calls after sign-out, are ignored without error.
        if (_shell == null || !_shell._pages.TryGetValue(key, out var page)) return;
        _shell.pageHost.Child = page;
        // Every button is repainted, so exactly one, the current page's, carries the accent brush.
        foreach (var (k, button) in _shell._buttons)
            button.Background = (Brush)_shell.FindResource(k == key ? "AccentBrush" : "Surface2Brush");
    }

    /// <summary>
    /// A report changed status or archive state: the report lists filter again, the sidebar counts
    /// the open reports again and fetches the other queues' badges again.
    /// </summary>
    public static void QueueChanged()
    {
        if (_shell == null) return;
        // Only pages the user has are touched; the null checks skip the rest.
        ReportsPage?.reports.FilterUpdated();
        ReplayReportsPage?.reports.FilterUpdated();
        (_shell._pages.GetValueOrDefault("APPEALS") as AppealsPage)?.reports.FilterUpdated();
        (_shell._pages.GetValueOrDefault("FEEDBACK") as FeedbackPage)?.reports.FilterUpdated();
        (_shell._pages.GetValueOrDefault("WORKSHOP REQUESTS") as WorkshopRequestsPage)?.reports.FilterUpdated();
        // Counts only reports still needing admin work; for example 3 such player reports and 1
        // such replay report put 3 on REPORTS and 1 on REPLAYS.
        UpdateReportsBadge(ReportsDatabase.Reports.Count(r => ReportQueue.AdminToDo(r) && ReportQueue.IsPlayerReport(r)),
            ReportsDatabase.Reports.Count(r => ReportQueue.AdminToDo(r) && ReportQueue.IsReplayReport(r)));
        // Not awaited: QueueChanged returns at once and the fetched badges arrive later.
        RefreshActionBadgesAsync();
    }

    private static void SetBadge(string key, int count)
    {
        if (_shell == null || !_shell._badges.TryGetValue(key, out var badge)) return;
        badge.Text = count.ToString();
        // Zero or less hides the badge instead of showing 0.
        badge.Visibility = count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Each queue's count goes to the badge of the page that works it.</summary>
    public static void UpdateActionBadges(AdminActionSummary summary)
    {
        // Items are grouped by their page and summed, so items of 2 and 3 on APPEALS show 5; pages
        // absent from the summary keep their previous badge.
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
            // Badges are UI elements, so the update goes through the dispatcher; after sign-out
            // _shell is null and the result is dropped.
            _shell?.Dispatcher.Invoke(() => UpdateActionBadges(summary));
        }
        catch { }
    }

    private void OnSignOut(object sender, RoutedEventArgs e)
    {
        AuthManager.SignOut();
        SessionData.ClearAll();
        // Clearing the static page properties too means nothing reaches the old pages through
        // them; the new sign-in page skips the saved login, since that flag is static.
        _shell = null;
        PlayersPage = null;
        ReportsPage = null;
        ReplayReportsPage = null;
        ReplaysPage = null;
        MainWindow.Instance.content.Child = new SignInPage();
    }
}
