using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using QuabeVio.MissionControl.Elements;
using QuabeVio.MissionControl.Logic;
using QuabeVio.MissionControl.Pages.SubPages;
using QuabeVio.Shared.API;
using QuabeVio.Shared.Data.Accounts;
using QuabeVio.Shared.Data.Prizes;
using QuabeVio.Shared.StatsDisplay;
using QuabeVio.SharedUi.Elements.Chat;
namespace QuabeVio.MissionControl.Pages.SubPages;

public class EventPrizesPage : UserControl
{
    private readonly StackPanel _list = new StackPanel();
    private readonly TextBlock _listStatus = new TextBlock();
    private readonly StackPanel _detail = new StackPanel();
    private List<EventPrize> _prizes = new List<EventPrize>();
    private string _selectedId = "";
    private long _serverNow;
    // "pay", "wait", "expired", "done", "cancelled", "all" or the empty string for none.
    // It starts empty, so the first load picks what needs attention: To pay if anything
    // does, then Waiting, and otherwise All.
    private string _filter = "";
    // What is typed in the search box. When there is one, the status filter steps
    // aside and every prize is searched, because somebody typing a name is after that
    // player whatever state the prize is in.
    private string _query = "";
    // Narrows the list to one event.
    private string _eventFilter = "";
    // Where the tally tiles sit, so RenderList can repaint them from inside Show without
    // running the whole loader through again.
    private readonly WrapPanel _stats = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
    private readonly WrapPanel _chips = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
    private readonly TextBox _search = new TextBox();
    private readonly ComboBox _events = new ComboBox { Margin = new Thickness(0, 8, 0, 0), FontSize = 13 };
    private bool _fillingEvents;
    // Fields of the composer. They live on the page so the save can still read them
    // after the form that holds them was built.
    private TextBox _players;
    private TextBox _event;
    private TextBox _prize;
    private TextBox _amount;
    private TextBox _validUntil;
    private TextBox _note;
    private TextBox _supUntil;
    private ComboBox _months;
    private StackPanel _cashPart;
    private StackPanel _supPart;
    private TextBlock _result;
    private string _kind = "cash";
    // What the picker turned each line into, keyed by what the line said. The list the
    // server gets is the ids, so two players sharing a display name are never confused.
    private readonly Dictionary<string, string> _pinned = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    // Prizes whose target stays open beside their row. Only closed conversations are
    // collapsed at all, so this remembers the ones the admin opened back up deliberately.
    private readonly HashSet<string> _chatUnfolded = new HashSet<string>();
    private int _suggestLine = -1;

    // One day in milliseconds.
    private const long DayMs = 86400000;

    // Refreshed while a conversation is open, so the admin sees a reply arrive without
    // reopening the row.
    private const int ChatPollSeconds = 8;

    public EventPrizesPage()
    {
        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        _search.Padding = new Thickness(10, 6, 10, 6);
        _search.FontSize = 13;
        var head = new StackPanel { Margin = new Thickness(0, 0, 0, 14) };
        head.Children.Add(new McHeader { Title = "EVENT PRIZES" });
        head.Children.Add(Muted("Prizes for players after a tournament, a clan war season or a QM month. A cash prize asks the winner how they want to be paid. Pay them, then mark it as paid. Supporter status needs nothing from you: the player activates it themselves.", 12.5, new Thickness(0, 4, 0, 0)));
        head.Children.Add(_stats);
        root.Children.Add(head);

        var body = new Grid();
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(380) });
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(22) });
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetRow(body, 1);
        root.Children.Add(body);

        var left = new DockPanel();
        var add = Button("+  Send a prize", Gold, true, () => StartNew());
        add.Margin = new Thickness(0, 0, 0, 12);
        DockPanel.SetDock(add, Dock.Top);
        left.Children.Add(add);
        var filters = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
        AdminUi.Placeholder(_search, "Search player, event, PayPal...");
        _search.TextChanged += (_, _) => { _query = (_search.Text ?? "").Trim(); RenderList(); };
        filters.Children.Add(_search);
        _events.SelectionChanged += (_, _) =>
        {
            // The combo box is being rebuilt at this point. Clearing and refilling its items fires
            // SelectionChanged several times, and without this guard each of those would overwrite
            // the event filter and redraw the list midway.
            if (_fillingEvents) return;
            _eventFilter = (_events.SelectedItem as ComboBoxItem)?.Tag as string ?? "";
            RenderList();
        };
        filters.Children.Add(_events);
        filters.Children.Add(_chips);
        DockPanel.SetDock(filters, System.Windows.Controls.Dock.Top);
        left.Children.Add(filters);
        _listStatus.Foreground = Brush(Grey);
        _listStatus.FontSize = 12;
        _listStatus.Margin = new Thickness(2, 0, 0, 4);
        DockPanel.SetDock(_listStatus, Dock.Top);
        left.Children.Add(_listStatus);
        left.Children.Add(new ScrollViewer { Content = _list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        body.Children.Add(left);

        var rightScroll = new ScrollViewer { Content = _detail, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Grid.SetColumn(rightScroll, 2);
        body.Children.Add(rightScroll);

        Content = root;
        // Loaded fires again every time the page is put back into the visual tree. Returning to
        // the page therefore reloads it and tries to reopen the prize that was selected.
        Loaded += (_, _) => ReloadAsync(_selectedId);
        // The composer is shown straight away, before any data arrives, so the right-hand side is
        // never blank while the first load runs.
        StartNew();
    }

    private async Task ReloadAsync(string selectId = "")
    {
        // Lets the action badges elsewhere in the app catch up with this page.
        MissionControlPage.RefreshActionBadgesAsync();
        _listStatus.Text = "Loading...";
        _listStatus.Visibility = Visibility.Visible;
        try
        {
            // Replaces the whole list with the server's copy. Nothing here merges local edits, so
            // every change made on this page reaches the screen by way of this reload.
            var all = await EventPrizesApi.GetAll(MissionControl.Logic.AuthManager.CurentUser.AuthInfo());
            _prizes = all.Prizes ?? new List<EventPrize>();
            // The server sends its own clock, or "ends in 2 days" would drift with the
            // admin's machine.
            _serverNow = all.ServerNowMs > 0 ? all.ServerNowMs : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // On the first load the page opens on what needs doing: To pay if anything is
            // there, else Waiting, else All, so an empty filter never reads as a broken page.
            if (_filter.Length == 0)
            {
                _filter = _prizes.Any(p => p.Status == "claimed") ? "pay"
                    : _prizes.Any(p => p.Status == "open") ? "wait" : "all";
            }
            FillEvents();
            RenderList();
            // The prize is looked up again by id in the fresh list, because the object held before
            // the reload is stale. If the prize is gone, for example because it was cancelled
            // elsewhere, the detail pane keeps whatever it showed.
            if (!string.IsNullOrEmpty(selectId))
            {
                var still = _prizes.FirstOrDefault(p => p.Id == selectId);
                if (still != null) Show(still);
            }
        }
        catch (Exception ex)
        {
            // On failure the previous _prizes list and its rows stay on screen. Only the status
            // line reports the error.
            _listStatus.Text = "Could not load prizes: " + ex.Message;
            _listStatus.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Maps server statuses to chip keys. Anything not listed, including an unknown status, counts
    /// as "cancelled" for filtering.
    /// </summary>
    private static string FilterKey(EventPrize p)
    {
        switch (p.Status)
        {
            case "claimed": return "pay";
            case "open": return "wait";
            case "expired": return "expired";
            case "handled": return "done";
            default: return "cancelled";
        }
    }

    private bool Matches(EventPrize p)
    {
        // The event filter still applies while a search is typed. Only the status filter is set
        // aside by a query.
        if (_eventFilter.Length > 0 && !string.Equals(p.EventName, _eventFilter, StringComparison.OrdinalIgnoreCase)) return false;
        if (_query.Length > 0)
        {
            // string.Join turns null fields into empty text, so a prize with no PayPal address or
            // note can still be searched on its other fields.
            var hay = string.Join(" ", new[] { p.PlayerName, p.EventName, p.Prize, p.Amount, p.PaypalEmail, p.OtherMethod, p.Note });
            return hay.IndexOf(_query, StringComparison.OrdinalIgnoreCase) >= 0;
        }
        // With no query, "all" lets every status through. Any other key must equal the prize's
        // mapped status.
        return _filter == "all" || FilterKey(p) == _filter;
    }


    private void FillEvents()
    {
        // Set before Items.Clear, because clearing the items already raises SelectionChanged.
        _fillingEvents = true;
        _events.Items.Clear();
        _events.Items.Add(new ComboBoxItem { Content = "All events", Tag = "" });
        // Event names are compared without case, so "Clan Wars" and "clan wars" give one entry.
        // Blank names never get an entry of their own.
        foreach (var name in _prizes.Select(p => p.EventName).Where(e => !string.IsNullOrWhiteSpace(e)).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(e => e, StringComparer.OrdinalIgnoreCase))
            _events.Items.Add(new ComboBoxItem { Content = name, Tag = name });
        // Keeps the event the admin had picked if it still exists after a reload. Otherwise it
        // falls back to the "All events" item, which is always at index 0.
        _events.SelectedItem = _events.Items.Cast<ComboBoxItem>().FirstOrDefault(i => string.Equals((string)i.Tag, _eventFilter, StringComparison.OrdinalIgnoreCase)) ?? _events.Items[0];
        // Written back from the selection rather than kept as it was. If the chosen event has
        // vanished from the data, the filter quietly becomes empty and does not hide every row.
        _eventFilter = (string)((ComboBoxItem)_events.SelectedItem).Tag;
        // The count includes the "All events" item. More than two therefore means at least two
        // distinct events, and with only one event the dropdown could not narrow anything.
        _events.Visibility = _events.Items.Count > 2 ? Visibility.Visible : Visibility.Collapsed;
        // Released only after the final selection and the filter agree, so the next real pick by
        // the admin is the first one the handler acts on.
        _fillingEvents = false;
    }

    private void SetFilter(string f)
    {
        // Setting the search text to empty fires TextChanged, which also calls RenderList. The
        // explicit call below covers the case where there was no query to clear.
        _filter = f;
        // A chip is a choice about what to look at, and a half-typed search quietly
        // winning over it is how a click seems to do nothing.
        if (_query.Length > 0) _search.Text = "";
        RenderList();
    }

    /// <summary>
    /// Rebuilds the tiles, chips and every list row from _prizes on each call. Selection, hover and
    /// the filters all reach the screen by calling this again.
    /// </summary>
    private void RenderList()
    {
        _list.Children.Clear();
        // Counted before the filters, so the tiles and the chips keep saying how many
        // prizes of each kind there are whatever's in the box, while the group headings
        // below count what actually rows up.
        int toPay = _prizes.Count(p => p.Status == "claimed");
        int waiting = _prizes.Count(p => p.Status == "open");
        // Also counts open prizes whose date has already passed, since their difference is
        // negative. A prize due 3 days from _serverNow gives 3·DayMs, which is below 7·DayMs and
        // is counted.
        int endsSoon = _prizes.Count(p => p.Status == "open" && p.ValidUntilMs - _serverNow < 7 * DayMs);
        int expired = _prizes.Count(p => p.Status == "expired");
        // A month stands in for "recently done". Anything older is history and belongs
        // behind the All chip, not on every page load of this screen.
        int paid = _prizes.Count(p => p.Status == "handled" && _serverNow - p.HandledAtMs < 30 * DayMs);
        _stats.Children.Clear();
        _stats.Children.Add(StatTile("pay", toPay, "To pay", toPay == 0 ? "All paid" : "The player answered", toPay > 0 ? Gold : Grey));
        _stats.Children.Add(StatTile("wait", waiting, "Waiting for the player", endsSoon > 0 ? endsSoon + " end within a week" : "No answer yet", Sky));
        _stats.Children.Add(StatTile("expired", expired, "Expired", "No answer in time", expired > 0 ? Red : Grey));
        _stats.Children.Add(StatTile("done", paid, "Done in 30 days", "Paid or activated", Moss));
        _chips.Children.Clear();
        _chips.Children.Add(Chip("pay", "To pay", toPay));
        _chips.Children.Add(Chip("wait", "Waiting", waiting));
        _chips.Children.Add(Chip("expired", "Expired", expired));
        // The chip counts every handled prize, unlike the tile above, which only counts the last
        // 30 days.
        _chips.Children.Add(Chip("done", "Done", _prizes.Count(p => p.Status == "handled")));
        _chips.Children.Add(Chip("cancelled", "Cancelled", _prizes.Count(p => p.Status == "cancelled")));
        _chips.Children.Add(Chip("all", "All", _prizes.Count));

        // The groups always come in this order, whatever chip is picked. Only prizes in these five
        // statuses ever get a row.
        int shown = 0;
        shown += Group("WAITING TO BE PAID", "claimed");
        shown += Group("WAITING FOR THE PLAYER", "open");
        shown += Group("EXPIRED WITHOUT AN ANSWER", "expired");
        shown += Group("PAID OR ACTIVATED", "handled");
        shown += Group("CANCELLED", "cancelled");
        // Saying why a list is empty is what keeps these pages from looking broken.
        _listStatus.Text = _prizes.Count == 0
            ? "No prizes yet. Send the first one with the button above."
            : shown == 0
                ? "Nothing matches. Pick another filter or clear the search."
                : _query.Length > 0 ? (shown + (shown == 1 ? " match across every status" : " matches across every status")) : "";
        _listStatus.Visibility = _listStatus.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    private int Group(string title, string status)
    {
        // A group heading appears only when at least one prize in it passes the filters, so empty
        // groups leave no heading behind.
        var rows = _prizes.Where(p => p.Status == status && Matches(p)).ToList();
        if (rows.Count == 0) return 0;
        _list.Children.Add(new TextBlock
        {
            Text = title + "  " + rows.Count,
            Foreground = Brush(Grey), FontSize = 11, FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(2, 12, 0, 6),
        });
        foreach (var p in rows)
        {
            bool sel = p.Id == _selectedId;
            // Only cash prizes the player has answered get the payout box and buttons. A supporter
            // prize is never paid by hand.
            bool answered = p.Status == "claimed" && !p.IsSupporter;
            // PaypalPossible decides which of the two fields the player filled in, and only that
            // one is shown and copied.
            string answer = answered ? (p.PaypalPossible ? p.PaypalEmail : p.OtherMethod) : "";
            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var who = new StackPanel { Orientation = Orientation.Horizontal };
            who.Children.Add(new TextBlock { Text = p.PlayerName, Foreground = Brushes.White, FontSize = 14, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });
            // Unread messages outrank the open-chat chip, since they need doing.
            if (p.ChatUnread > 0)
                who.Children.Add(MiniPill(p.ChatUnread == 1 ? "1 NEW MESSAGE" : p.ChatUnread + " NEW MESSAGES", Gold));
            else if (p.ChatState == "open")
                who.Children.Add(MiniPill("CHAT OPEN", Sky));
            row.Children.Add(who);
            var badge = new TextBlock
            {
                Text = p.IsSupporter ? SupporterLength(p.SupporterDays) : p.Amount,
                Foreground = Brush(p.IsSupporter ? Sky : Gold), FontSize = 13, FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(8, 0, 0, 0),
            };
            Grid.SetColumn(badge, 1);
            row.Children.Add(badge);
            var col = new StackPanel();
            col.Children.Add(row);
            col.Children.Add(new TextBlock { Text = p.EventName + (string.IsNullOrWhiteSpace(p.Prize) ? "" : " · " + p.Prize), Foreground = Brush(Grey), FontSize = 12, Margin = new Thickness(0, 3, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis });
            // The payout on the row, because "who has been paid" is the question this list
            // exists to answer. For a supporter prize there is nothing to send, the amount
            // is already shown up top, so the extra box would only say the same thing twice.
            if (answered)
            {
                var line = new Grid { Margin = new Thickness(0, 7, 0, 0) };
                line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                line.Children.Add(new TextBlock { Text = p.PaypalPossible ? "PAYPAL" : "OTHER WAY", Foreground = Brush(Gold), FontSize = 9.5, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 2, 8, 0) });
                // An empty answer on a claimed prize is shown as "Details cleared". Line breaks
                // are flattened so a multi-line answer stays on one trimmed row.
                var detail = new TextBlock { Text = answer.Length == 0 ? "Details cleared" : answer.Replace("\r", " ").Replace("\n", " "), Foreground = Brushes.White, FontSize = 12.5, TextTrimming = TextTrimming.CharacterEllipsis };
                Grid.SetColumn(detail, 1);
                line.Children.Add(detail);
                col.Children.Add(new Border
                {
                    Background = Brush(Gold, 30), BorderBrush = Brush(Gold, 85), BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(6), Padding = new Thickness(8, 5, 8, 6), Margin = new Thickness(0, 7, 0, 0),
                    Child = line
                });
            }
            // Time left against the server clock. For a prize due 2.5 days from now, Ceiling gives
            // "Ends in 3 days". Anything under a day, including a date already past, reads "Ends
            // today".
            long left = p.ValidUntilMs - _serverNow;
            // Only open prizes count down. The other statuses show their own status line from
            // When.
            bool urgent = p.Status == "open" && left < 7 * DayMs;
            col.Children.Add(new TextBlock
            {
                Text = urgent ? (left < DayMs ? "Ends today" : "Ends in " + (int)Math.Ceiling(left / (double)DayMs) + " days") : When(p),
                Foreground = Brush(urgent ? Gold : Grey), FontWeight = urgent ? FontWeights.SemiBold : FontWeights.Normal,
                FontSize = 12, Margin = new Thickness(0, 4, 0, 0)
            });
            if (answered)
            {
                var copyRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
                // Only what was actually sent. Copying the label beside it as well would
                // paste "PAYPAL" into the payment and make it useless.
                if (answer.Length > 0)
                {
                    var copy = Button("COPY", Grey, false, () => Copy(answer));
                    copy.Padding = new Thickness(10, 3, 10, 4);
                    copy.Margin = new Thickness(0, 0, 6, 0);
                    copyRow.Children.Add(copy);
                }
                // openNext is false here, so marking from the list keeps the current selection
                // instead of jumping on to the next prize to pay.
                var paid = Button("MARK AS PAID", Moss, false, () =>
                {
                    // Marking-as-paid is the one thing here a mis-click cannot undo, since
                    // paying twice pays someone twice and reopening is a second button later.
                    AdminUi.Confirm("Mark as paid", "Mark the prize for " + p.PlayerName + " as paid? They will get a notification.", () => SetState(p, "handled", false), "MARK AS PAID");
                });
                paid.Padding = new Thickness(10, 3, 10, 4);
                copyRow.Children.Add(paid);
                col.Children.Add(copyRow);
            }
            var rowCard = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(sel ? (byte)34 : (byte)20, 255, 255, 255)),
                BorderBrush = sel ? Brush(Gold, 176) : new SolidColorBrush(Color.FromArgb(38, 255, 255, 255)),
                BorderThickness = sel ? new Thickness(3, 1, 1, 1) : new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(sel ? 10 : 12, 9, 12, 10),
                Margin = new Thickness(0, 0, 0, 8), Cursor = Cursors.Hand, Child = col
            };
            // The selected row simply forgets the hover, so moving the mouse over a row
            // cannot make it look like a second thing is selected.
            rowCard.MouseEnter += (_, _) => { if (p.Id != _selectedId) rowCard.Background = new SolidColorBrush(Color.FromArgb((byte)30, 255, 255, 255)); };
            // Restores exactly the non-selected background from the row card above, so hovering
            // leaves no trace behind.
            rowCard.MouseLeave += (_, _) => { if (p.Id != _selectedId) rowCard.Background = new SolidColorBrush(Color.FromArgb(20, 255, 255, 255)); };
            rowCard.MouseLeftButtonUp += (_, e) =>
            {
                // Buttons inside the row set Handled before the event bubbles up to here.
                // Returning on it keeps a button press from also counting as picking the row.
                if (e.Handled) return;
                Show(p);
            };
            _list.Children.Add(rowCard);
        }
        return rows.Count;
    }

    private Border StatTile(string filter, int n, string label, string sub, Color tone)
    {
        // While a search is typed, no tile is shown as selected, because the status filter is not
        // in force.
        bool sel = _query.Length == 0 && _filter == filter;
        var stack = new StackPanel();
        stack.Children.Add(new TextBlock { Text = n.ToString(CultureInfo.InvariantCulture), Foreground = Brush(tone), FontSize = 24, FontWeight = FontWeights.Bold });
        stack.Children.Add(new TextBlock { Text = label, Foreground = Brushes.White, FontSize = 12.5, FontWeight = FontWeights.SemiBold });
        stack.Children.Add(new TextBlock { Text = sub, Foreground = Brush(Grey), FontSize = 11.5 });
        var card = new Border
        {
            Width = 190,
            Background = new SolidColorBrush(Color.FromArgb(sel ? (byte)36 : (byte)18, 255, 255, 255)),
            BorderBrush = sel ? Brush(tone, 170) : new SolidColorBrush(Color.FromArgb(34, 255, 255, 255)), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10), Padding = new Thickness(14, 10, 14, 11),
            Margin = new Thickness(0, 0, 10, 0), Cursor = Cursors.Hand, Child = stack,
            ToolTip = "Show these in the list"
        };
        // Clicking a tile does the same as clicking its chip, including clearing the search.
        card.MouseLeftButtonUp += (_, _) => SetFilter(filter);
        return card;
    }

    // The small pill under the search box. Filled only while it is the filter, and faded
    // while a search steps over the filters.


    private Border Chip(string filter, string label, int n)
    {
        bool sel = _query.Length == 0 && _filter == filter;
        var chip = new Border
        {
            Background = sel ? Brushes.White : Brushes.Transparent,
            BorderBrush = new SolidColorBrush(Color.FromArgb(sel ? (byte)255 : (byte)64, 255, 255, 255)), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12), Padding = new Thickness(9, 3, 9, 4), Margin = new Thickness(0, 0, 5, 5),
            Cursor = Cursors.Hand,
            Opacity = _query.Length > 0 ? 0.5 : 1,
            Child = new TextBlock { Text = label + "  " + n, FontSize = 11.5, FontWeight = FontWeights.SemiBold, Foreground = sel ? new SolidColorBrush(Color.FromRgb(17, 17, 17)) : Brush(Grey) }
        };
        chip.MouseLeftButtonUp += (_, _) => SetFilter(filter);
        return chip;
    }

    /// <summary>
    /// Clipboard.SetText can throw when another program holds the clipboard. That is reported
    /// rather than left to take the page down.
    /// </summary>
    private static void Copy(string text)
    {
        try { Clipboard.SetText(text); AdminUi.Toast("Copied", AdminUi.ToastKind.Success); }
        catch (Exception ex) { AdminUi.Error("Could not copy.", ex); }
    }

    // Months here are always 30 days, so 60 is two months and 30 reads "1 month"
    // rather than "1 months". Anything else is shown in days.


    private static string SupporterLength(int days)
    {
        // Zero or a negative length shows just "Supporter", with no length.
        if (days <= 0) return "Supporter";
        // 90 gives "3 months", 30 gives "1 month" and 45 gives "45 days".
        if (days % 30 == 0) return days == 30 ? "1 month" : (days / 30) + " months";
        return days + " days";
    }

    // The dates of a prize in one row, joined by a line so the order reads as a trail
    // rather than unrelated facts.


    private static UIElement Timeline(EventPrize p)
    {
        // SENT always has a date. A cash prize then has ANSWERED and PAID, a supporter prize has a
        // single ACTIVATED, and CANCELLED is added only for cancelled prizes.
        var steps = new List<(string Label, long Ms)> { ("SENT", p.CreatedAtMs) };
        if (p.IsSupporter) steps.Add(("ACTIVATED", p.HandledAtMs));
        else { steps.Add(("ANSWERED", p.ClaimedAtMs)); steps.Add(("PAID", p.HandledAtMs)); }
        if (p.Status == "cancelled") steps.Add(("CANCELLED", p.CancelledAtMs));

        var row = new UniformGrid { Rows = 1, Margin = new Thickness(0, 14, 0, 4) };
        foreach (var (label, ms) in steps)
        {
            // A step counts as reached only when its timestamp is positive. Zero means it has not
            // happened.
            bool done = ms > 0;
            var tone = label == "CANCELLED" ? Grey : done ? Moss : Color.FromRgb(74, 79, 86);
            var stack = new StackPanel { Margin = new Thickness(0, 0, 8, 0) };
            // The dot floats on the line, so the join is one continuous rule rather than
            // disconnected stubs.
            var head = new Grid { Height = 12, Margin = new Thickness(0, 0, 0, 5) };
            head.Children.Add(new Border { Height = 2, Background = Brush(tone), VerticalAlignment = VerticalAlignment.Center });
            head.Children.Add(new Border { Width = 12, Height = 12, CornerRadius = new CornerRadius(6), Background = done ? Brush(tone) : Brush(Color.FromRgb(35, 38, 44)), BorderBrush = Brush(tone), BorderThickness = new Thickness(2), HorizontalAlignment = HorizontalAlignment.Left });
            stack.Children.Add(head);
            stack.Children.Add(new TextBlock { Text = label, Foreground = Brushes.White, FontSize = 10.5, FontWeight = FontWeights.Bold });
            string when;
            // A step not yet reached shows the deadline it is waiting on. PAID has no deadline of
            // its own, so it stays blank.
            if (done) when = DateTime(ms);
            else if (p.Status == "expired") when = "Expired " + Date(p.ValidUntilMs);
            else if (p.Status == "cancelled" || label == "PAID") when = "";
            else when = "By " + Date(p.ValidUntilMs);
            stack.Children.Add(new TextBlock { Text = when, Foreground = Brush(Grey), FontSize = 11, TextTrimming = TextTrimming.CharacterEllipsis });
            row.Children.Add(stack);
        }
        return row;
    }

    // The same player's other prizes, so paying a winner who took several does not mean
    // going back to the list for each one.


    private UIElement OtherPrizes(EventPrize p)
    {
        // Matched by account id rather than by name, and capped at six lines so the panel stays
        // short for a player with many prizes.
        var others = _prizes.Where(o => o.PlayerUuid == p.PlayerUuid && o.Id != p.Id).Take(6).ToList();
        if (others.Count == 0) return null;
        var stack = new StackPanel();
        stack.Children.Add(new TextBlock { Text = "OTHER PRIZES FOR " + p.PlayerName.ToUpperInvariant(), Foreground = Brushes.White, FontSize = 11.5, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 6), TextTrimming = TextTrimming.CharacterEllipsis });
        foreach (var o in others)
        {
            var line = new Grid { Margin = new Thickness(0, 4, 0, 4), Cursor = Cursors.Hand, Background = Brushes.Transparent };
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            line.Children.Add(new TextBlock { Text = o.EventName, Foreground = Brushes.White, FontSize = 13, TextTrimming = TextTrimming.CharacterEllipsis });
            var pay = new TextBlock { Text = (o.IsSupporter ? SupporterLength(o.SupporterDays) : o.Amount) + " · " + When(o), Foreground = Brush(Grey), FontSize = 12, Margin = new Thickness(10, 0, 0, 0) };
            Grid.SetColumn(pay, 1);
            line.Children.Add(pay);
            var hit = o;
            line.MouseLeftButtonUp += (_, _) => Show(hit);
            stack.Children.Add(line);
        }
        return stack;
    }

    // The one status line of a prize in the lists.


    private static string When(EventPrize p)
    {
        // A supporter prize has no "claimed" step, so only its four statuses are listed. Anything
        // else reads "Cancelled".
        if (p.IsSupporter)
            return p.Status == "open" ? ("Activate by " + Date(p.ValidUntilMs))
                : p.Status == "expired" ? ("Expired " + Date(p.ValidUntilMs))
                : p.Status == "handled" ? ("Activated " + Date(p.HandledAtMs))
                : "Cancelled";
        // Any status not named here, such as an unknown one, also reads "Cancelled".
        return p.Status == "claimed" ? ("Answered " + Date(p.ClaimedAtMs))
            : p.Status == "open" ? ("Answer by " + Date(p.ValidUntilMs))
            : p.Status == "expired" ? ("Expired " + Date(p.ValidUntilMs))
            : p.Status == "handled" ? ("Paid " + Date(p.HandledAtMs))
            : "Cancelled";
    }


    private void Show(EventPrize p)
    {
        // The id is set before RenderList, so the rebuilt list already highlights this row.
        _selectedId = p.Id;
        // Rebuilds the list too, which also clears the previous row's highlight.
        RenderList();
        _detail.Children.Clear();
        var card = new StackPanel();
        var head = new StackPanel { Orientation = Orientation.Horizontal };
        head.Children.Add(new TextBlock { Text = p.PlayerName, Foreground = Brushes.White, FontSize = 18, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });
        head.Children.Add(StatusPill(p));
        card.Children.Add(head);
        card.Children.Add(Muted(p.EventName, 13, new Thickness(0, 4, 0, 0)));
        card.Children.Add(new TextBlock
        {
            Text = PrizeLine(p), Foreground = Brushes.White, FontSize = 15,
            Margin = new Thickness(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap
        });
        // The note is shown only when there is text in it.
        if (!string.IsNullOrWhiteSpace(p.Note))
            card.Children.Add(Muted("Note to the player: " + p.Note, 12, new Thickness(0, 6, 0, 0)));
        // The prize's own history, before the action buttons.
        card.Children.Add(Timeline(p));
        // A supporter prize has no payment details to show, so ShowSupporter finishes the whole
        // detail pane and this method stops here.
        if (p.IsSupporter)
        {
            ShowSupporter(p, card);
            return;
        }
        card.Children.Add(Label("WHAT THE PLAYER SENT"));
        // A ClaimedAtMs of zero means the player never sent details. The wording then depends on
        // whether they still can.
        if (p.ClaimedAtMs == 0)
        {
            string say = p.Status == "expired"
                ? "The player did not answer before " + Date(p.ValidUntilMs) + ". Edit the date below to give them more time."
                : p.Status == "open"
                    ? "Not answered yet. The player can answer until " + Date(p.ValidUntilMs) + "."
                    : "The player never sent payment details.";
            card.Children.Add(Muted(say, 13, new Thickness(0)));
        }
        else if (p.PaypalPossible)
        {
            // The payment details are what the admin came here for, so the PayPal address
            // sits in a selectable box with a COPY button beside it.
            var emailRow = new StackPanel { Orientation = Orientation.Horizontal };
            emailRow.Children.Add(new TextBlock { Text = "PayPal  ", Foreground = Brush(Grey), FontSize = 13, VerticalAlignment = VerticalAlignment.Center });
            var box = new TextBox { Text = p.PaypalEmail, IsReadOnly = true, FontSize = 14, Padding = new Thickness(8, 4, 8, 4), MinWidth = 260, VerticalAlignment = VerticalAlignment.Center };
            emailRow.Children.Add(box);
            var copy = Button("COPY", Gold, false, () =>
            {
                try { Clipboard.SetText(p.PaypalEmail); AdminUi.Toast("PayPal email copied", AdminUi.ToastKind.Success); }
                catch (Exception ex) { AdminUi.Error("Could not copy the email.", ex); }
            });
            copy.Margin = new Thickness(8, 0, 0, 0);
            copy.Padding = new Thickness(12, 5, 12, 6);
            emailRow.Children.Add(copy);
            card.Children.Add(emailRow);
            // The amount row is left out for a prize with no amount text.
            if (!string.IsNullOrWhiteSpace(p.Amount))
            {
                var amountRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
                amountRow.Children.Add(new TextBlock { Text = "Amount  ", Foreground = Brush(Grey), FontSize = 13, VerticalAlignment = VerticalAlignment.Center });
                var amountBox = new TextBox { Text = p.Amount, IsReadOnly = true, FontSize = 14, Padding = new Thickness(8, 4, 8, 4), MinWidth = 100, VerticalAlignment = VerticalAlignment.Center };
                amountRow.Children.Add(amountBox);
                var amountCopy = Button("COPY", Gold, false, () => Copy(p.Amount));
                amountCopy.Margin = new Thickness(8, 0, 0, 0);
                amountCopy.Padding = new Thickness(12, 5, 12, 6);
                amountRow.Children.Add(amountCopy);
                card.Children.Add(amountRow);
            }
        }
        else
        {
            card.Children.Add(Muted("No PayPal. The player wrote:", 12.5, new Thickness(0, 0, 0, 4)));
            // Capped in width so a long answer wraps instead of pushing the card wider;
            // COPY takes the whole thing.
            var other = new TextBox { Text = p.OtherMethod, IsReadOnly = true, TextWrapping = TextWrapping.Wrap, FontSize = 13, Padding = new Thickness(8, 6, 8, 6), MaxWidth = 560, HorizontalAlignment = HorizontalAlignment.Left };
            card.Children.Add(other);
            if (p.OtherMethod.Length > 0)
            {
                var otherCopy = Button("COPY", Gold, false, () => Copy(p.OtherMethod));
                otherCopy.Margin = new Thickness(0, 6, 0, 0);
                otherCopy.Padding = new Thickness(12, 5, 12, 6);
                card.Children.Add(otherCopy);
            }
        }
        // What the player wrote down is money detail, so it leaves a record of when it
        // arrived rather than sitting there as if it had always been true.
        if (p.ClaimedAtMs > 0) card.Children.Add(Muted("Sent " + DateTime(p.ClaimedAtMs), 12, new Thickness(0, 6, 0, 0)));
        var actions = new WrapPanel { Margin = new Thickness(0, 16, 0, 0) };
        // Live prizes get both actions. Even an open or expired prize without details can be
        // marked as paid, and the confirm text then warns about it.
        if (p.Status == "claimed" || p.Status == "open" || p.Status == "expired")
        {
            actions.Children.Add(Spaced(Button("MARK AS PAID", Moss, true, () =>
            {
                // Adds the warning only when the player has not answered yet.
                string warn = p.ClaimedAtMs == 0 ? " The player has not sent payment details yet." : "";
                // Unlike the list button, this call keeps openNext at its default, so after paying
                // it moves on to the next claimed prize.
                AdminUi.Confirm("Mark as paid", "Mark the prize for " + p.PlayerName + " as paid? They will get a notification." + warn, () => SetState(p, "handled"), "MARK AS PAID");
            })));
            // Cancel is there for a prize that never needed to happen, such as one sent
            // to the wrong person.
            actions.Children.Add(Spaced(Button("CANCEL PRIZE", Red, false, () =>
            {
                AdminUi.Confirm("Cancel prize", "Cancel this prize? " + p.PlayerName + " will no longer see it.", () => SetState(p, "cancel"), "CANCEL PRIZE");
            })));
        }
        else if (p.Status == "handled")
        {
            card.Children.Add(Muted("Paid " + DateTime(p.HandledAtMs) + (string.IsNullOrEmpty(p.HandledByName) ? "" : " by " + p.HandledByName), 12.5, new Thickness(0, 10, 0, 0)));
            // Reopening has no confirm step, because it does not notify the player.
            actions.Children.Add(Spaced(Button("REOPEN", Grey, false, () => SetState(p, "reopen"))));
        }
        card.Children.Add(actions);
        card.Children.Add(Muted("Created " + DateTime(p.CreatedAtMs) + (string.IsNullOrEmpty(p.CreatedByName) ? "" : " by " + p.CreatedByName), 11.5, new Thickness(0, 12, 0, 0)));
        _detail.Children.Add(Panel(card));
        // The conversation sits above the editing form, since what a target wrote back is
        // the reason to look at a prize again, and it needs doing before anyone starts
        // changing values on the same screen.
        _detail.Children.Add(Panel(Conversation(p)));
        var others = OtherPrizes(p);
        if (others != null) _detail.Children.Add(Panel(others));
        // The edit form is offered only while the prize can still change. Paid and cancelled
        // prizes are read-only.
        if (p.Status == "claimed" || p.Status == "open" || p.Status == "expired")
            _detail.Children.Add(Panel(BuildForm(p)));
    }

    // A supporter prize names a length and who gets it, and once it exists there is
    // nothing for the admin to do but wait: the player activates it. The form is still
    // offered while it is waiting, since "give them more time" has to be possible.
    private void ShowSupporter(EventPrize p, StackPanel card)
    {
        card.Children.Add(Label("SUPPORTER STATUS"));
        string say = p.Status == "open" ? "Not activated yet. The player can activate it until " + Date(p.ValidUntilMs) + "."
            : p.Status == "expired" ? "The player did not activate it before " + Date(p.ValidUntilMs) + ". Edit the date below to give them more time."
            : p.Status == "handled" ? ("Activated " + DateTime(p.HandledAtMs) + (p.SupporterUntilMs > 0 ? ". Supporter until " + Date(p.SupporterUntilMs) + "." : "."))
            : "Cancelled before it was activated.";
        card.Children.Add(Muted(say, 13, new Thickness(0)));
        var actions = new WrapPanel { Margin = new Thickness(0, 16, 0, 0) };
        // An admin can only cancel a supporter prize. It is closed by the player activating it.
        if (p.Status == "open" || p.Status == "expired")
            actions.Children.Add(Spaced(Button("CANCEL PRIZE", Red, false, () =>
            {
                AdminUi.Confirm("Cancel prize", "Cancel this prize? " + p.PlayerName + " will no longer see it.", () => SetState(p, "cancel"), "CANCEL PRIZE");
            })));
        card.Children.Add(actions);
        card.Children.Add(Muted("Created " + DateTime(p.CreatedAtMs) + (string.IsNullOrEmpty(p.CreatedByName) ? "" : " by " + p.CreatedByName), 11.5, new Thickness(0, 12, 0, 0)));
        _detail.Children.Add(Panel(card));
        _detail.Children.Add(Panel(Conversation(p)));
        var others = OtherPrizes(p);
        if (others != null) _detail.Children.Add(Panel(others));
        if (p.Status == "open" || p.Status == "expired") _detail.Children.Add(Panel(BuildForm(p)));
    }

    // The conversation with the winner. Any admin can open or close it, which is the
    // point of it being on a prize rather than in anyone's name.
    private UIElement Conversation(EventPrize p)
    {
        var stack = new StackPanel();
        // A conversation can only be started or reopened while the prize is still live;
        // a prize that is already paid or cancelled has nothing left to agree on.
        bool live = p.Status == "open" || p.Status == "claimed" || p.Status == "expired";
        var head = new Grid();
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var title = new StackPanel { Orientation = Orientation.Horizontal };
        title.Children.Add(new TextBlock { Text = "CONVERSATION WITH " + (p.PlayerName ?? "").ToUpperInvariant(), Foreground = Brushes.White, FontSize = 11.5, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });
        // Any chat state other than "open" or "closed", including the empty string, reads as not
        // started.
        var (chatWord, chatColor) = p.ChatState switch
        {
            "open" => ("OPEN", Sky),
            "closed" => ("CLOSED", Grey),
            _ => ("NOT STARTED", Grey)
        };
        title.Children.Add(MiniPill(chatWord, chatColor));
        // Unread only means something the admin has not seen yet; once they have read it,
        // the chip stops asking them to.
        if (p.ChatUnread > 0) title.Children.Add(MiniPill(p.ChatUnread + " NEW", Gold));
        head.Children.Add(title);
        var controls = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
        Grid.SetColumn(controls, 1);
        head.Children.Add(controls);
        stack.Children.Add(head);

        // The explanation sits between the heading and the transcript, because once a
        // conversation exists the buttons are one line away from a long silent body.
        if (p.ChatState == "")
        {
            stack.Children.Add(Muted(live
                ? "Start a conversation when the payout needs agreeing, for example when PayPal does not work for the winner. They get a notification and answer from the Arena or the website. You can close it at any time, and paying or cancelling the prize closes it for you."
                : "This prize is closed, so no conversation can be started.", 12.5,
                new Thickness(0, 8, 0, 10)));
            if (live)
                stack.Children.Add(Button("START CONVERSATION", Sky, true,
                    () => ChatAction(p, "open")));
            return stack;
        }

        bool open = p.ChatState == "open";
        if (open)
        {
            var close = Button("CLOSE CONVERSATION", Grey, false, () =>
                AdminUi.Confirm("Close conversation", "Close the conversation with " + p.PlayerName + "? Nobody can write in it after that. It stays readable for both sides, and you can reopen it while the prize is open.", () => ChatAction(p, "close"), "CLOSE"));
            close.Padding = new Thickness(12, 5, 12, 6);
            controls.Children.Add(close);
        }
        else
        {
            // A closed conversation is folded unless its id was unfolded earlier. The set is only
            // added to by this toggle and is never cleared, so the choice holds for as long as the
            // page lives.
            bool folded = !_chatUnfolded.Contains(p.Id);
            var toggle = Button(folded ? "SHOW " + (p.ChatMessageCount == 1 ? "1 MESSAGE" : p.ChatMessageCount + " MESSAGES") : "HIDE", Grey, false, () =>
            {
                // Remove returns false when the id was absent, and then it gets added. One click
                // therefore flips the prize's state either way.
                if (!_chatUnfolded.Remove(p.Id)) _chatUnfolded.Add(p.Id);
                // The pane is rebuilt from scratch to show the new fold state.
                Show(p);
            });
            toggle.Padding = new Thickness(12, 5, 12, 6);
            controls.Children.Add(toggle);
            if (live)
            {
                var reopen = Button("REOPEN", Sky, false, () => ChatAction(p, "open"));
                reopen.Padding = new Thickness(12, 5, 12, 6);
                reopen.Margin = new Thickness(8, 0, 0, 0);
                controls.Children.Add(reopen);
            }
            // A closed conversation starts folded, since its transcript stops moving and
            // keeping it open by default would push the editor further down every time this
            // runs. The head still says it is there, and says what the button saves.
            if (folded) return stack;
        }

        var thread = new CommentThreadView(new PrizeChatThreadSource(MissionControl.Logic.AuthManager.CurentUser.AuthInfo(), p.Id),
            new CommentThreadView.Options
            {
                ResolveUrl = u => string.IsNullOrEmpty(u) || u.StartsWith("http") ? u : "https://ladder.example" + u,
                AvatarUrl = uuid => "https://arena-files.ladder.example/avatars/" + uuid + ".png",
                PlaceholderKey = "thread.writeMessage",
                EmptyKey = "thread.emptyConversation",
                ReadOnlyText = "This conversation is closed. Reopen it to write again.",
                // Only while open. A closed conversation is history, so one request when it
                // is opened is all it gets.
                PollSeconds = open ? ChatPollSeconds : 0,
                ComposerMinHeight = 52,
            });
        // Opening a prize is what reads it. The mark is sent once per open rather than on
        // every refresh.
        var id = p.Id;
        // Kept per thread view. ThreadLoaded fires on every poll, and this stops a second read
        // mark from being sent while one is still in flight.
        bool marking = false;
        thread.ThreadLoaded += load =>
        {
            var now = _prizes.FirstOrDefault(x => x.Id == id);
            // Reads the current copy from _prizes rather than the p captured when the view was
            // built, since a reload may have replaced that list.
            if (marking || now == null || now.ChatUnread == 0) return;
            marking = true;
            _ = Task.Run(async () =>
            {
                // A failed read mark is ignored. The local count is still zeroed below, so the
                // badge clears either way until the next reload brings the server's count back.
                try { await EventPrizesApi.MarkChatRead(MissionControl.Logic.AuthManager.CurentUser.AuthInfo(), id); }
                catch { }
                // The work runs on a pool thread, and WPF elements and the list may only be
                // touched from the UI thread, hence Dispatcher.Invoke.
                Dispatcher.Invoke(() =>
                {
                    now.ChatUnread = 0;
                    RenderList();
                });
                marking = false;
            });
        };

        var thread_box = new Border
        {
            Height = open ? 440 : 320, Margin = new Thickness(0, 12, 0, 0), Child = thread, MinWidth = 560
        };
        stack.Children.Add(thread_box);
        return stack;
    }

    private async Task ChatAction(EventPrize p, string action)
    {
        try
        {
            // Any action other than "open" is sent as a close.
            string result = action == "open"
                ? await EventPrizesApi.OpenChat(MissionControl.Logic.AuthManager.CurentUser.AuthInfo(), p.Id) : await EventPrizesApi.CloseChat(MissionControl.Logic.AuthManager.CurentUser.AuthInfo(), p.Id);
            if (result != "ok")
            {
                string message;
                switch (result)
                {
                    case "prize_closed": message = "This prize is paid or cancelled, so its conversation cannot be opened."; break;
                    case "already_open": message = "The conversation is already open."; break;
                    case "not_open": message = "The conversation is already closed."; break;
                    case "unauthorized": message = "Only general admins can manage prize conversations."; break;
                    default: message = "The server did not answer. Try again."; break;
                }
                AdminUi.Toast(message, AdminUi.ToastKind.Error);
            }
            else
            {
                AdminUi.Toast(action == "open" ? "Conversation open. " + p.PlayerName + " was notified." : "Conversation closed.", AdminUi.ToastKind.Success);
            }
        }
        catch { AdminUi.Toast("The server did not answer. Try again.", AdminUi.ToastKind.Error); }
        // Reloads whether the call worked or not, so the chat state shown always comes from the
        // server.
        await ReloadAsync(p.Id);
    }

    private static Border MiniPill(string text, Color color)
    {
        return new Border
        {
            Background = Brush(color, 38), BorderBrush = Brush(color, 136), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8), Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
            Padding = new Thickness(6, 0, 6, 1),
            Child = new TextBlock { Text = text, FontSize = 9.5, FontWeight = FontWeights.Bold, Foreground = Brush(color) }
        };
    }

    /// <summary>
    /// Starts a new prize with the kind reset to cash.
    /// </summary>
    private void StartNew() => StartNew(false);


    // A second handout can keep the kind chosen for the last one.


    private void StartNew(bool keepKind)
    {
        // Clears the selection before RenderList, so no row stays highlighted while the composer
        // is shown.
        _selectedId = "";
        RenderList();
        _detail.Children.Clear();
        // A new composer starts with no pinned names, so an earlier batch cannot map a name to the
        // wrong account.
        _pinned.Clear();
        if (!keepKind) _kind = "cash";
        _detail.Children.Add(Panel(BuildForm(null)));
    }

    private StackPanel BuildForm(EventPrize existing)
    {
        // A null prize means the form creates new prizes. Only then does it ask for the type and
        // the player list.
        bool isNew = existing == null;
        // A loaded prize decides its own kind, so reopening a supporter one does not flip
        // the form back to cash and read as pointing at something the prize isn't.
        if (existing != null) _kind = existing.Kind;
        bool supporter = _kind == "supporter";
        var stack = new StackPanel();
        stack.Children.Add(new TextBlock { Text = isNew ? "SEND A PRIZE" : supporter ? "EDIT SUPPORTER PRIZE" : "EDIT PRIZE", Foreground = Brushes.White, FontSize = 15, FontWeight = FontWeights.SemiBold });
        if (isNew)
        {
            // The two kinds are a choice of what is being handed over, so it is the first thing
            // on a new prize. An existing one never asks: changing a cash prize into supporter
            // status would orphan whatever the player had already entered.
            stack.Children.Add(Label("TYPE"));
            var type = new StackPanel { Orientation = Orientation.Horizontal };
            // Declared before they are filled in, since the paint action repaints both.
            Border cashBtn = null, supBtn = null;
            // The lambda reads cashBtn and supBtn when it runs, not when it is made, so both are
            // already assigned by the time a click calls it.
            Action paint = () =>
            {
                bool sup = _kind == "supporter";
                Repaint(cashBtn, Gold, !sup);
                Repaint(supBtn, Gold, sup);
                // Switching kind only hides one part. Both parts keep what was typed, and
                // SaveAsync reads only the part that matches _kind.
                _cashPart.Visibility = sup ? Visibility.Collapsed : Visibility.Visible;
                _supPart.Visibility = sup ? Visibility.Visible : Visibility.Collapsed;
            };
            cashBtn = Button("CASH PRIZE", Gold, !supporter, () => { _kind = "cash"; paint(); });
            supBtn = Button("SUPPORTER STATUS", Gold, supporter, () => { _kind = "supporter"; paint(); });
            type.Children.Add(Spaced(cashBtn));
            type.Children.Add(Spaced(supBtn));
            stack.Children.Add(type);

            stack.Children.Add(Label("PLAYERS, ONE PER LINE"));
            // The players box is created only for a new prize. When editing, _players keeps the
            // box from an earlier new form, and it is not used.
            _players = Input("", 320);
            _players.AcceptsReturn = true;
            _players.TextWrapping = TextWrapping.NoWrap;
            _players.MinHeight = 96;
            _players.MaxHeight = 220;
            _players.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            // Top, since a multi-line box with centred content clips its typed names.
            _players.VerticalContentAlignment = VerticalAlignment.Top;
            // Suggest on the line the caret is on rather than on the whole box: these are one
            // name per line, so the question is always "who goes on this line".
            AccountSuggest.Attach(_players, CaretLineQuery, PickForCaretLine);
            stack.Children.Add(_players);
            stack.Children.Add(Muted("Type a name and pick it from the list, or paste exact display names or account ids. If any line does not match exactly one account, nothing is sent and you are told which.", 12, new Thickness(0, 6, 0, 0)));
        }
        stack.Children.Add(Label("EVENT (THE PLAYER SEES THIS)"));
        _event = Input(existing?.EventName ?? "", 420);
        AdminUi.Placeholder(_event, "Clan Wars season 1, Patch 2.22");
        stack.Children.Add(_event);

        // One of the two bodies the type above decides. Only one is ever visible, so the
        // form never offers a dropdown or a prize line that the choice has already ruled out.
        _cashPart = new StackPanel { Visibility = supporter ? Visibility.Collapsed : Visibility.Visible };
        _supPart = new StackPanel { Visibility = supporter ? Visibility.Visible : Visibility.Collapsed };
        stack.Children.Add(_cashPart);
        stack.Children.Add(_supPart);

        _cashPart.Children.Add(Label("PRIZE"));
        // Switching a new form to supporter does not clear a typed prize line. SaveAsync then
        // sends an empty Prize anyway.
        _prize = Input(supporter ? "" : existing?.Prize ?? "", 420);
        AdminUi.Placeholder(_prize, "First place, Clan Wars 2.22");
        _cashPart.Children.Add(_prize);

        var row = new StackPanel { Orientation = Orientation.Horizontal };
        var amountCol = new StackPanel { Margin = new Thickness(0, 0, 18, 0) };
        amountCol.Children.Add(Label("CASH PRIZE"));
        _amount = Input(existing?.Amount ?? "", 140);
        AdminUi.Placeholder(_amount, "€40");
        amountCol.Children.Add(_amount);
        row.Children.Add(amountCol);
        var dateCol = new StackPanel();
        dateCol.Children.Add(Label("VALID UNTIL (YYYY-MM-DD)"));
        // Fourteen days out, unless an existing cash prize already has its own date.
        long defaultUntil = supporter || existing == null
            ? EndOfDayMs(System.DateTime.Now.Date.AddDays(14))
            : existing.ValidUntilMs;
        _validUntil = Input(AmsterdamDate(defaultUntil), 140);
        dateCol.Children.Add(_validUntil);
        row.Children.Add(dateCol);
        _cashPart.Children.Add(row);
        _cashPart.Children.Add(Muted("The player can send or change their payment details until the end of the valid-until day, Amsterdam time.", 12, new Thickness(0, 8, 0, 0)));

        var srow = new StackPanel { Orientation = Orientation.Horizontal };
        var monthCol = new StackPanel { Margin = new Thickness(0, 0, 18, 0) };
        monthCol.Children.Add(Label("SUPPORTER TIME"));
        // Thirty days counts as one month here.
        _months = new ComboBox { Width = 140, HorizontalAlignment = HorizontalAlignment.Left };
        // An existing length that is not in the fixed list is put at the top, so editing a 45-day
        // prize shows 45 rather than silently changing it to 30.
        int current = existing != null && existing.SupporterDays > 0 ? existing.SupporterDays : 30;
        var chosen = new List<int> { 30, 60, 90, 180, 360 };
        if (!chosen.Contains(current)) chosen.Insert(0, current);
        foreach (var m in chosen)
        {
            // Uses the same month wording as SupporterLength, so the dropdown and the list rows
            // agree.
            var item = new ComboBoxItem { Content = m % 30 == 0 ? (m == 30 ? "1 month" : (m / 30) + " months") : m + " days", Tag = m };
            _months.Items.Add(item);
            if (m == current) _months.SelectedItem = item;
        }
        // A fallback for when nothing matched, so the dropdown never saves with no selection.
        if (_months.SelectedItem == null) _months.SelectedIndex = 0;
        monthCol.Children.Add(_months);
        srow.Children.Add(monthCol);
        var supDateCol = new StackPanel();
        supDateCol.Children.Add(Label("ACTIVATE BEFORE (YYYY-MM-DD)"));
        // Supporter prizes default to 90 days to activate. An existing supporter prize keeps its
        // own date.
        long supUntil = supporter && existing != null ? existing.ValidUntilMs
            : EndOfDayMs(System.DateTime.Now.Date.AddDays(90));
        _supUntil = Input(AmsterdamDate(supUntil), 140);
        supDateCol.Children.Add(_supUntil);
        srow.Children.Add(supDateCol);
        _supPart.Children.Add(srow);
        _supPart.Children.Add(Muted("The player activates it in Settings > Prizes or on /me/prizes whenever they like before that day. It adds to any supporter time they already have, and counts as a gift, not a donation.", 12, new Thickness(0, 8, 0, 0)));

        stack.Children.Add(Label("NOTE FOR THE PLAYER (OPTIONAL)"));
        _note = Input(existing?.Note ?? "", 420);
        _note.AcceptsReturn = true;
        _note.TextWrapping = TextWrapping.Wrap;
        _note.MinHeight = 60;
        AdminUi.Placeholder(_note, "Thanks for playing at least 5 clan wars!");
        stack.Children.Add(_note);

        var save = Button(isNew ? "SEND PRIZE" : "SAVE CHANGES", Gold, true, () => SaveAsync(existing));
        save.Margin = new Thickness(0, 14, 0, 0);
        stack.Children.Add(save);
        _result = new TextBlock { FontSize = 12.5, Margin = new Thickness(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap };
        stack.Children.Add(_result);
        return stack;
    }

    // What the line under the caret asks the picker, and what its suggestions do to that
    // same line. A line whose name the admin has pinned to an account does not ask again
    // while those characters are on it.


    private string CaretLineQuery()
    {
        // Also stores the line for PickForCaretLine, because by the time a suggestion is picked
        // the caret may have moved. Math.Max keeps a negative caret index out of the lookup.
        _suggestLine = _players.GetLineIndexFromCharacterIndex(Math.Max(0, _players.CaretIndex));
        if (_suggestLine < 0) return "";
        string line = (_players.GetLineText(_suggestLine) ?? "").Trim();
        // A line holding a pinned name asks nothing, so the picker stays quiet after a name has
        // been chosen.
        return _pinned.ContainsKey(line) ? "" : line;
    }

    /// <summary>
    /// Replaces the line the query came from with the picked display name, and pins that name to
    /// the account id.
    /// </summary>
    private void PickForCaretLine(PlayerAccount picked)
    {
        int line = _suggestLine;
        if (line < 0) return;
        string name = picked.DisplayName.Trim();
        // Keyed by the trimmed display name without case. Two different accounts with the same
        // name would share one key, and the later pick wins.
        _pinned[name] = picked.Uuid;
        // Lines are split on "\n" after turning "\r\n" into it, which matches the line numbering
        // GetLineText used.
        var rows = (_players.Text ?? "").Replace("\r\n", "\n").Split('\n').ToList();
        // A line index past the end appends the name instead of throwing an error.
        if (line < rows.Count) rows[line] = name;
        else rows.Add(name);
        // A fresh blank line behind the pick, so the next name is ready to type rather than
        // the caret ending up mid-thought on somebody's row.
        if (line == rows.Count - 1) rows.Add("");
        _players.Text = string.Join("\r\n", rows);
        // The caret goes to the end, which is the blank line added above when the pick was on the
        // last line.
        _players.CaretIndex = _players.Text.Length;
    }

    private async Task SaveAsync(EventPrize existing)
    {
        bool supporter = _kind == "supporter";
        // A date out of the form is not trusted: a page that accepted "not/a/date" would
        // save a prize with no sensible end.
        string dateText = supporter ? _supUntil.Text : _validUntil.Text;
        // The date is checked here before anything is sent, so a bad date never gets to the
        // server.
        if (!TryParseDate(dateText, out var until))
        {
            Result("Write the date as YYYY-MM-DD, for example 2026-10-20.", Red);
            return;
        }
        // Falls back to 30 days if the dropdown has no usable tag.
        int months = (_months.SelectedItem as ComboBoxItem)?.Tag is int m ? m : 30;
        var t = new EventPrize
        {
            Id = existing?.Id ?? "",
            Kind = _kind,
            EventName = _event.Text ?? "",
            Prize = supporter ? "" : (_prize.Text ?? ""),
            Amount = supporter ? "" : (_amount.Text ?? ""),
            SupporterDays = supporter ? months : 0,
            Note = _note.Text ?? "",
            ValidUntilMs = EndOfDayMs(until),
        };
        Result("Saving...", Grey);
        try
        {
            if (existing != null)
            {
                // An edit keeps the prize's own player. The player list plays no part in an edit.
                t.PlayerUuid = existing.PlayerUuid;
                string r = await EventPrizesApi.Save(MissionControl.Logic.AuthManager.CurentUser.AuthInfo(), t);
                // A successful save answers "ok:" followed by the prize id, and that id is
                // reselected after the reload.
                if (r != null && r.StartsWith("ok:"))
                {
                    AdminUi.Toast("Saved", AdminUi.ToastKind.Success);
                    await ReloadAsync(r.Substring(3));
                }
                else Result(Explain(r ?? ""), Red);
            }
            else
            {
                // Blank lines are dropped and every line is trimmed, so the trailing line added by
                // the picker is never sent.
                var names = (_players.Text ?? "").Replace("\r\n", "\n").Split('\n')
                    .Select(x => x.Trim()).Where(x => x.Length > 0)
                    // A name the picker already turned into an account travels as that
                    // account's id, so the server is never asked to guess between two people who
                    // share a display name. Anything still left as text goes up as typed and comes
                    // back matched or not.
                    .Select(x => _pinned.TryGetValue(x, out var id) ? id : x).ToList();
                // The prize goes out to every matching player at once with the batch endpoint:
                // the server checks all the names before creating anything, so a typo stops the
                // whole batch instead of leaving half the list holding prizes and half not.
                var result = await EventPrizesApi.SaveMany(MissionControl.Logic.AuthManager.CurentUser.AuthInfo(), new EventPrizeBatch { Template = t, Players = names });
                if (result.Result == "ok")
                {
                    AdminUi.Toast("Sent to " + result.Created + (result.Created == 1 ? " player" : " players"), AdminUi.ToastKind.Success);
                    // The pinned names are only ever useful for the batch they were typed in.
                    _pinned.Clear();
                    // Keeps the kind that was just used, since the next prize run is usually
                    // of the same kind.
                    StartNew(true);
                    await ReloadAsync("");
                }
                else if (result.Result == "players_unresolved")
                    Result("Nothing was sent. Fix these and send again: " + string.Join("; ", result.Problems.Select(x => x.Player + " (" + Explain(x.Code) + ")")), Red);
                else Result(Explain(result.Result), Red);
            }
        }
        catch (Exception ex)
        {
            Result("Save failed: " + ex.Message, Red);
        }
    }

    /// <summary>
    /// openNext is true for actions taken from the detail pane. The list passes false so its
    /// selection stays put.
    /// </summary>
    private async Task SetState(EventPrize p, string action, bool openNext = true)
    {
        try
        {
            string r = await EventPrizesApi.SetState(MissionControl.Logic.AuthManager.CurentUser.AuthInfo(), p.Id, action);
            if (r == "ok")
            {
                // Any action other than "handled" or "reopen" is reported as a cancel.
                string word = action == "handled" ? "Marked as paid"
                    : action == "reopen" ? "Reopened" : "Prize cancelled";
                AdminUi.Toast(word, AdminUi.ToastKind.Success);
                bool prefer = !openNext;
                // Reselect the prize that was just handled so the admin sees the result,
                // unless the change came from the list, where the current selection stays.
                await ReloadAsync(prefer ? _selectedId : p.Id);
                // Paying a list in order is the common case, so marking one as paid carries
                // straight on to the next one still waiting rather than making the admin find
                // it again by scrolling.
                if (action == "handled" && openNext)
                {
                    // Takes the first claimed prize in the order the server sent, skipping the one
                    // just paid in case the reload has not caught up yet.
                    var next = _prizes.FirstOrDefault(x => x.Status == "claimed" && x.Id != p.Id);
                    if (next != null)
                    {
                        Show(next);
                        AdminUi.Toast("Next to pay: " + next.PlayerName, AdminUi.ToastKind.Success);
                    }
                }
            }
            else AdminUi.Toast(Explain(r ?? ""), AdminUi.ToastKind.Error);
        }
        catch (Exception ex) { AdminUi.Error("Could not update the prize.", ex); }
    }

    private void Result(string text, Color color)
    {
        _result.Text = text;
        _result.Foreground = Brush(color);
    }

    private static string Explain(string code)
    {
        switch (code)
        {
            case "event_required": return "Give the event a name.";
            case "supporter_days_invalid": return "Pick how much supporter time.";
            case "bad_kind": return "Pick cash prize or supporter status.";
            case "too_many_players": return "That is too many players for one send. Send it in parts.";
            // Lowercase fragments such as this one are read after a player's name inside the
            // unresolved list, not as sentences of their own.
            case "duplicate": return "listed twice";
            case "wrong_kind": return "A supporter prize is closed by the player activating it, not by an admin.";
            case "prize_required": return "Describe the prize, for example First place.";
            case "too_long": return "One of the fields is too long.";
            case "valid_until_required": return "Pick a valid-until date.";
            case "valid_until_past": return "The valid-until date is in the past.";
            case "player_required": return "Add at least one player.";
            case "player_not_found": return "no player with that exact name, pick it from the list";
            case "player_ambiguous": return "more than one account has that name, pick the right one from the list";
            case "closed": return "This prize is already paid or cancelled.";
            case "not_handled": return "This prize is not marked as paid.";
            case "not_found": return "That prize no longer exists.";
            case "unauthorized": return "Only general admins can manage prizes.";
            // Unknown codes are shown as they are, so a new server answer still says something.
            default: return "That did not work: " + code;
        }
    }

    // Shown in Amsterdam, where the events run, whatever time the admin's own machine
    // is set to. EndOfDayMs turns the picked date into the last instant of that day in
    // that zone, which is what "valid until" means.

    private static TimeZoneInfo Amsterdam()
    {
        // Tries the IANA id first and then the Windows id. If neither exists, the machine's own
        // zone is used, and dates then follow that zone instead.
        try { return TimeZoneInfo.FindSystemTimeZoneById("Europe/Amsterdam"); }
        catch { }
        // Windows and Linux spell the same zone differently.
        try { return TimeZoneInfo.FindSystemTimeZoneById("W. Europe Standard Time"); }
        catch { return TimeZoneInfo.Local; }
    }

    private static long EndOfDayMs(DateTime date)
    {
        // Unspecified kind, so the offset is looked up for that wall-clock time. In summer
        // 2026-10-20 23:59:59 is +02:00, which gives 21:59:59 UTC. In winter it is +01:00.
        var t = new DateTime(date.Year, date.Month, date.Day, 23, 59, 59, DateTimeKind.Unspecified);
        return new DateTimeOffset(t, Amsterdam().GetUtcOffset(t)).ToUnixTimeMilliseconds();
    }

    private static string AmsterdamDate(long ms)
    {
        // Written in the same yyyy-MM-dd form that TryParseDate accepts, so an unchanged date
        // field always parses back.
        return TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeMilliseconds(ms), Amsterdam()).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    private static bool TryParseDate(string text, out DateTime day)
    {
        // Exact format only: "2026-1-5" or "20-10-2026" is refused. Surrounding spaces are trimmed
        // first.
        return System.DateTime.TryParseExact((text ?? "").Trim(), "yyyy-MM-dd",
            CultureInfo.InvariantCulture, DateTimeStyles.None, out day);
    }

    private static string Date(long ms)
    {
        // Zero or a negative value means no date and gives an empty string, so callers can join it
        // into text without a check.
        return ms <= 0 ? "" : TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeMilliseconds(ms), Amsterdam()).ToString("dd-MM-yyyy", CultureInfo.InvariantCulture);
    }

    private static string DateTime(long ms)
    {
        // en-GB gives month names like "20 Oct 2026 14:05", whatever the machine's culture is.
        return ms <= 0 ? "" : TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeMilliseconds(ms), Amsterdam()).ToString("d MMM yyyy HH:mm", CultureInfo.GetCultureInfo("en-GB"));
    }

    private static string PrizeLine(EventPrize p)
    {
        // A missing amount leaves just the prize line, with no dangling separator.
        return string.IsNullOrWhiteSpace(p.Amount) ? p.Prize : p.Prize + "  ·  " + p.Amount;
    }

    private static Border Panel(UIElement child)
    {
        return new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(20, 255, 255, 255)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(38, 255, 255, 255)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(18, 16, 18, 18),
            Margin = new Thickness(0, 0, 0, 14),
            MaxWidth = 720,
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = child
        };
    }

    /// <summary>
    /// Overwrites any margin set earlier on the button.
    /// </summary>
    private static UIElement Spaced(Border b) { b.Margin = new Thickness(0, 0, 8, 8); return b; }

    private static TextBlock Label(string text)
    {
        return new TextBlock { Text = text, Foreground = Brushes.White, FontSize = 11.5, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 12, 0, 6) };
    }

    private static TextBlock Muted(string text, double size, Thickness margin)
    {
        return new TextBlock { Text = text, Foreground = Brush(Grey), FontSize = size, Margin = margin, TextWrapping = TextWrapping.Wrap };
    }

    private static TextBox Input(string text, double width)
    {
        // No explicit Foreground, so the app's implicit TextBox style applies.
        return new TextBox { Text = text ?? "", Width = width, HorizontalAlignment = HorizontalAlignment.Left, Padding = new Thickness(10, 6, 10, 6) };
    }

    /// <summary>
    /// Draws a button as a Border. Click handling is only MouseLeftButtonUp, with no keyboard focus
    /// or press state.
    /// </summary>
    private static Border Button(string text, Color color, bool filled, Action onClick)
    {
        var b = new Border
        {
            Background = filled ? Brush(color) : Brush(color, 24),
            BorderBrush = Brush(color, 204), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6), Padding = new Thickness(18, 8, 18, 9),
            Cursor = Cursors.Hand, HorizontalAlignment = HorizontalAlignment.Left,
            Child = new TextBlock { Text = text, FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = filled ? new SolidColorBrush(Color.FromRgb(26, 20, 8)) : Brush(color) }
        };
        // Marking the click as handled is what stops it from reaching the row card around the
        // button. The row's own handler checks e.Handled, so a COPY or MARK AS PAID click inside a
        // list row does not also open that prize on the right.
        b.MouseLeftButtonUp += (_, e) => { e.Handled = true; onClick(); };
        return b;
    }

    private static Border StatusPill(EventPrize p)
    {
        string word;
        Color color;
        // The supporter wording replaces only open and handled. Other statuses share the cash
        // words.
        if (p.IsSupporter && p.Status == "open") { color = Sky; word = "NOT ACTIVATED YET"; }
        else if (p.IsSupporter && p.Status == "handled") { color = Moss; word = "ACTIVATED"; }
        else switch (p.Status)
        {
            case "claimed": (word, color) = ("TO PAY", Gold); break;
            case "open": (word, color) = ("WAITING FOR PLAYER", Sky); break;
            case "expired": (word, color) = ("EXPIRED", Red); break;
            case "handled": (word, color) = ("PAID", Moss); break;
            default: (word, color) = ("CANCELLED", Grey); break;
        }
        var pill = new Border
        {
            Background = Brush(color, 38), BorderBrush = Brush(color, 136), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8), Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
            Padding = new Thickness(6, 0, 6, 1),
            Child = new TextBlock { Text = word, FontSize = 9.5, FontWeight = FontWeights.Bold, Foreground = Brush(color) }
        };
        return pill;
    }

    private static void Repaint(Border b, Color color, bool filled)
    {
        b.Background = filled ? Brush(color) : Brush(color, 24);
        // Uses the same colours as Button, so a repainted button looks the same as a freshly built
        // one.
        if (b.Child is TextBlock t) t.Foreground = filled ? new SolidColorBrush(Color.FromRgb(26, 20, 8)) : Brush(color);
    }

    /// <summary>
    /// Builds a new brush every call. The alpha replaces the colour's own, so Brush(Gold, 30) is a
    /// faint gold wash.
    /// </summary>
    private static SolidColorBrush Brush(Color c, byte a = 255) => new SolidColorBrush(Color.FromArgb(a, c.R, c.G, c.B));

    private static readonly Color Gold = Color.FromRgb(0xE5, 0xB1, 0x4D);
    private static readonly Color Moss = Color.FromRgb(0x8A, 0xD7, 0x8F);
    private static readonly Color Red = Color.FromRgb(0xF9, 0x82, 0x82);
    private static readonly Color Sky = Color.FromRgb(0x7F, 0xC8, 0xF0);
    private static readonly Color Grey = Color.FromRgb(0x9A, 0xA0, 0xA8);
}
