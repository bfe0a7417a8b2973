/*
 * Each public builder turns one statistics snapshot into a tab. Page places the given cards at a
 * fixed width in a scrolling WrapPanel. Card draws label/value rows, and Bars adds a bar to each
 * row, sized against the largest count. The engagement tab also carries a game filter ComboBox
 * whose changes are passed to OnCountryGameFilterChanged.
 */
using QuabeVio.MissionControl.Logic;
using QuabeVio.Shared.Data.Statistics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace QuabeVio.MissionControl.Elements;

/// <summary>
/// Draws each tab of the statistics page from its snapshot: cards of labelled numbers and of bars scaled to the largest
/// count. Arena ids are named through AdminLabels, which the page loads before those tabs.
/// </summary>
public static class StatisticsTabBuilders
{
    /// <summary>Set by the statistics page; the engagement tab's game filter calls it with the picked game ("" for all).</summary>
    public static Func<string?, Task>? OnCountryGameFilterChanged { get; set; }

    /// <summary>
    /// The message takes the label column and the value is left empty.
    /// </summary>
    public static UIElement BuildErrorCard(string message) =>
        Card("COULDN'T LOAD", [(message, "")]);

    public static UIElement BuildNow(AdminStatsNow s) => Page(
        Card("RIGHT NOW", [("Players online", N(s.PlayersOnline)), ("Open sessions", N(s.OpenSessions)),
            ("Updated", DateTimeOffset.FromUnixTimeMilliseconds(s.AtMs).LocalDateTime.ToString("HH:mm:ss"))]),
        Bars("SESSIONS BY KIND", s.SessionsByKind));

    public static UIElement BuildPopulation(AdminStatsPopulation s) => Page(
        Card("ACCOUNTS", [("Registered", N(s.RegisteredAccounts)), ("New in the last 30 days", N(s.NewLast30Days)), ("Suspended now", N(s.Suspended))]),
        Bars("ACCOUNTS BY COUNTRY", s.AccountsByCountry));

    public static UIElement BuildEngagement(AdminStatsEngagement s)
    {
        var filter = new ComboBox { Margin = new Thickness(0, 0, 0, 8) };
        filter.Items.Add(new ComboBoxItem { Content = "All games", Tag = "" });
        foreach (var game in s.Games)
            filter.Items.Add(new ComboBoxItem { Content = game, Tag = game });
        // The snapshot's filter is matched case-insensitively against the games. An unknown or
        // null filter selects "All games".
        filter.SelectedItem = filter.Items.Cast<ComboBoxItem>().FirstOrDefault(i => string.Equals((string)i.Tag, s.GameFilter, StringComparison.OrdinalIgnoreCase)) ?? filter.Items[0];
        // Attached after the selection above, so drawing the tab does not refetch it.
        filter.SelectionChanged += (_, _) => OnCountryGameFilterChanged?.Invoke((filter.SelectedItem as ComboBoxItem)?.Tag as string ?? "");
        return Page(
            Card("LAST 30 DAYS", [("Games played", N(s.GamesLast30Days)), ("Active players", N(s.ActivePlayersLast30Days))]),
            new StackPanel { Children = { filter, Bars("ACTIVE PLAYERS BY COUNTRY", s.PlayersByCountry) } });
    }

    public static UIElement BuildFreeplay(AdminStatsFreeplay s) => ArenaGames("FREEPLAY", s);

    public static UIElement BuildQuickmatch(AdminStatsQuickmatch s) => ArenaGames("QUICKMATCH", s);

    public static UIElement BuildContent(AdminStatsContent s) => Page(
        Card("REPLAYS", [("Archived", N(s.ReplaysTotal)), ("Uploaded in the last 30 days", N(s.ReplaysLast30Days))]),
        Bars("REPLAYS PER ARENA", s.TopArenasByReplays.Select(c => (AdminLabels.ArenaNameOf(c.ArenaId), c.Count))),
        Bars("REPLAYS PER WORKSHOP PATCH", s.TopWorkshopGuidsByArchiveCount.Select(c => (AdminLabels.WorkshopNameOf(c.ArenaId), c.Count))));

    public static UIElement BuildModeration(AdminStatsModeration s) => Page(
        Card("MODERATION", [("Reports closed", N(s.ReportsClosed)), ("Suspensions in force", N(s.ActiveSuspensions)), ("Issues logged", N(s.IssuesLogged))]),
        Bars("OPEN REPORTS BY TYPE", s.OpenReportsByType));

    public static UIElement BuildRevenue(AdminStatsRevenue s) => Page(
        Card("SUPPORTERS", [("Supporters", N(s.Supporters)), ("Tier 2 running now", N(s.ActiveTier2)),
            ("Donated in total", $"{(decimal)s.DonatedCents / 100:F2} EUR")]));

    public static UIElement BuildServerHealth(AdminStatsServerHealth s) => Page(
        Card("GAME SERVER", [("Maintenance mode", s.MaintenanceMode ? "ON" : "off"), ("New sessions", s.NewSessionsDisabled ? "BLOCKED" : "allowed"),
            ("Open sessions", N(s.OpenSessions)), ("Sessions that look stuck", N(s.StuckSessions)), ("Server errors in the last 7 days", N(s.ServerErrorsLast7Days))]),
        Bars("PLAYERS PER RELAY", s.PlayersByRelay));

    private static UIElement ArenaGames(string title, AdminStatsArenaGames s) => Page(
        Card(title, [("Games in progress", N(s.LiveNow))]),
        Bars("GAMES RECORDED PER ARENA", s.GamesByArena.Select(c => (AdminLabels.ArenaNameOf(c.ArenaId), c.Count))));

    /// <summary>
    /// N0 adds the culture's group separators with no decimals, for example 1234567 becomes
    /// "1,234,567" in English cultures.
    /// </summary>
    private static string N(long value) => value.ToString("N0");

    private static UIElement Page(params UIElement[] cards)
    {
        var wrap = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
        foreach (var card in cards)
        {
            ((FrameworkElement)card).Width = 340;
            ((FrameworkElement)card).Margin = new Thickness(0, 0, 12, 12);
            wrap.Children.Add(card);
        }
        return new ScrollViewer { Content = wrap, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    private static Border Bars(string title, IEnumerable<KeyValuePair<string, int>> counts) => Bars(title, counts.Select(kv => (kv.Key, kv.Value)));

    private static Border Bars(string title, IEnumerable<(string Label, int Count)> counts)
    {
        var list = counts.ToList();
        // With no counts, the card shows a single note row and no bars.
        if (list.Count == 0) return Card(title, [("Nothing recorded yet.", "")]);
        // The floor of 1 avoids dividing by zero when every count is 0. For counts 10 and 5 the
        // bars are 1.0 and 0.5, which gives widths of 100 and 50.
        double max = Math.Max(1, list.Max(c => c.Count));
        // Rows and bar fractions come from the same list in the same order, so Card's index i
        // pairs each row with its bar.
        return Card(title, list.Select(c => (c.Label, N(c.Count))), list.Select(c => c.Count / max).ToList());
    }

    /// <summary>A card of label/value rows; with bars given (0..1 per row), each row also gets a bar of that length.</summary>
    private static Border Card(string title, IEnumerable<(string Label, string Value)> rows, List<double>? bars = null)
    {
        var stack = new StackPanel();
        stack.Children.Add(new McHeader { Title = title, Compact = true, Margin = new Thickness(0, 0, 0, 8) });
        int i = 0;
        foreach (var (label, value) in rows)
        {
            var row = new Grid { Margin = new Thickness(0, 2, 0, 2) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var name = new TextBlock { Text = label, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
            name.SetResourceReference(TextBlock.ForegroundProperty, "MutedTextBrush");
            row.Children.Add(name);
            if (bars != null)
            {
                // The 100-wide track holds the bar, so a fraction of 1 fills it.
                var bar = new Border { Width = 100 * bars[i], Height = 8, CornerRadius = new CornerRadius(2), HorizontalAlignment = HorizontalAlignment.Left };
                bar.SetResourceReference(Border.BackgroundProperty, "AccentBrush");
                var track = new Border { Width = 100, Margin = new Thickness(8, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center, Child = bar };
                Grid.SetColumn(track, 1);
                row.Children.Add(track);
            }
            // The value keeps a fixed white colour, unlike the label, which follows the theme's
            // muted brush.
            var number = new TextBlock { Text = value, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(number, 2);
            row.Children.Add(number);
            stack.Children.Add(row);
            i++;
        }
        var card = new Border { Child = stack };
        // The look comes from the "Card" style resource, which is looked up when the card is
        // placed in the tree.
        card.SetResourceReference(FrameworkElement.StyleProperty, "Card");
        return card;
    }
}
