/*
 * Builds a WPF admin page for scheduling XP multiplier events, with a list grouped by status on
 * the left and an editor form on the right. ReloadAsync fetches every event together with the
 * server time and keeps the server-minus-local offset, so every status and countdown check goes
 * through NowMs. Picking a row or a preset copies an event into _draft. BuildEditor then rebuilds
 * the whole form from _draft, and each keystroke or toggle writes back into _draft before calling
 * Refresh or BuildEditor again. A one-second timer runs only while the page is loaded; it redraws
 * the list when a boundary is crossed and moves the countdowns. SaveAsync and EndAsync send the
 * draft to the server, then reload and reselect it.
 */
using QuabeVio.MissionControl.Elements;
using QuabeVio.MissionControl.Logic;
using QuabeVio.Shared.API;
using QuabeVio.Shared.Data.Accounts;
using QuabeVio.Shared.Data.XpEvents;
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
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace QuabeVio.MissionControl.Pages.SubPages;

/*
    ============================================================
    Mission Control > XP Events
    ============================================================
    Schedule the announced multiplier events (double XP weekends,
    clan wars launches, ...). One list and one form.

    The announcement is automatic and lives on the SERVER clock,
    so the gap between "saved" and "starts" is the countdown and
    the warning everyone sees. Nothing else to press.
*/

public class XpEventsPage : UserControl {

    // ---------- State ----------

    // server minus local, half a round trip included, sampled on every load. The SERVER is the only
    // clock event timing is judged by, and it is the same for everyone.
    private long _serverOffsetMs;

    /// <summary>
    /// Local UTC milliseconds shifted by the sampled offset. Until the first load succeeds the
    /// offset is zero, so this equals the local clock.
    /// </summary>
    private long NowMs => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + _serverOffsetMs;

    // The form. Rebuilt from the event whenever one is chosen; read back into the event on save.
    private TextBox _name, _tagline, _startDate, _startTime, _endDate, _endTime;
    /// <summary>
    /// _startUtc and _endUtc show the parsed times in UTC under each date box. _summary, _warnings
    /// and _preview are refilled by Refresh, and _result shows the outcome of the last save or end.
    /// All of them are replaced on every BuildEditor.
    /// </summary>
    private TextBlock _startUtc, _endUtc, _summary, _warnings, _result;
    /// <summary>
    /// _preview holds the card built by Preview, and _previewClock is the countdown inside that
    /// card. A new clock replaces the old one each time Preview runs.
    /// </summary>
    private Border _preview;
    private TextBlock _previewClock;

    // The status the editor was last built for.
    private XpEventStatus _renderedStatus;

    /// <summary>
    /// _list receives the grouped rows, and _listStatus shows loading, an error or the
    /// live/upcoming/past counts. _editor is cleared and refilled by BuildEditor.
    /// </summary>
    private readonly StackPanel _list = new();
    private readonly TextBlock _listStatus = new();
    private readonly StackPanel _editor = new();
    /// <summary>
    /// Ticks on the UI thread once a second. It is started on Loaded and stopped on Unloaded, so
    /// countdowns only move while the page is shown.
    /// </summary>
    private readonly DispatcherTimer _clock = new() { Interval = TimeSpan.FromSeconds(1) };

    /// <summary>
    /// The last snapshot from the server, replaced only by ReloadAsync. It feeds the list and the
    /// overlap warnings.
    /// </summary>
    private List<XpEvent> _events = new();
    /// <summary>
    /// The event being edited. Controls write into it directly, and BuildEditor reads it back to
    /// draw the form.
    /// </summary>
    private XpEvent _draft = XpEvent.Blank();
    /// <summary>
    /// Chooses between the create form and the edit form. The create form treats the status as
    /// Scheduled, shows the preset buttons and has no end button.
    /// </summary>
    private bool _isNew = true;

    // "any" | "fixed" (Draft.Factions) | "rotation" (Draft.Rotation).
    private string _factionMode = "any";

    // ---------- Building ----------

    public XpEventsPage() {
        // Two rows: the header sized to its content, and the list/editor grid taking the rest of
        // the height.
        var content = new Grid();
        content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        content.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        var head = new StackPanel { Margin = new Thickness(0, 0, 0, 14) };
        head.Children.Add(new McHeader { Title = "XP EVENTS" });
        head.Children.Add(Muted(
            "Double XP weekends, launch events and faction days. Players see a countdown when an event is announced, a gold strip and x2 badges while it runs, the bonus stamped on every match report, and a recap afterwards.",
            12.5, new Thickness(0, 4, 0, 0)));
        content.Children.Add(head);

        var grid = new Grid();
        // Columns: a fixed 330-pixel list, a 22-pixel gap, and the editor filling the remaining
        // width.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(330) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(22) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetRow(grid, 1);
        content.Children.Add(grid);

        // Left: the list, grouped by status.
        var left = new DockPanel();
        // This button always starts from the weekend preset; the other presets are picked inside
        // the editor.
        Border newBtn = Button("+  New event", Gold, true, () => StartNew("weekend"));
        newBtn.Margin = new Thickness(0, 0, 0, 12);
        DockPanel.SetDock(newBtn, Dock.Top);
        left.Children.Add(newBtn);

        _listStatus.Foreground = Brush(Grey);
        _listStatus.FontSize = 12;
        _listStatus.Margin = new Thickness(2, 0, 0, 8);
        // The button and the status text both dock to the top, so the last child, the scrolling
        // list, fills the space below them.
        DockPanel.SetDock(_listStatus, Dock.Top);
        left.Children.Add(_listStatus);
        left.Children.Add(new ScrollViewer { Content = _list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        grid.Children.Add(left);

        // Right: the editor.
        var right = new ScrollViewer { Content = _editor, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Grid.SetColumn(right, 2);
        grid.Children.Add(right);

        Content = content;

        _clock.Tick += (_, _) => OnClockTick();
        // Every load restarts the clock and refetches, which also resamples the server offset. The
        // task is discarded; ReloadAsync catches its own failures and shows them in _listStatus.
        Loaded += (_, _) => { _clock.Start(); _ = ReloadAsync(); };
        Unloaded += (_, _) => _clock.Stop();

        // Gives the editor a draft before the first fetch completes, so the form is never empty.
        StartNew("weekend");
    }

    // ---------- Loading ----------

    private async Task ReloadAsync(string selectId = "") {
        // When selectId is non-empty, that event is reopened in the editor after the fetch. An
        // empty id leaves the current draft and editor as they are.
        _listStatus.Text = "Loading...";
        try {
            // Sampled around the call: half the round trip is taken as the delay one way.
            long sent = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            XpEventsSnapshot snap = await XpEventsApi.GetAll(AuthManager.CurentUser.AuthInfo());
            long recv = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // Example: sent at 1000, received at 1200, server time 5000. The midpoint 1100 is
            // taken as the moment the server read its clock, so the offset becomes 3900 ms. A zero
            // server time keeps the previous offset.
            if (snap.ServerNowMs > 0) _serverOffsetMs = snap.ServerNowMs - (sent + recv) / 2;

            // A null event list counts as empty, so the list shows the no-events hint.
            _events = snap.Events ?? new List<XpEvent>();
            RenderList();

            if (!string.IsNullOrEmpty(selectId)) {
                // XpEvent is a value type, so casting to its nullable form lets FirstOrDefault
                // return null when no id matches, instead of a default event. If the id is gone,
                // the editor keeps its current draft.
                XpEvent? keep = _events.Cast<XpEvent?>().FirstOrDefault(e => e.Value.Id == selectId);
                if (keep != null) Edit(keep.Value);
            }
        }
        catch (Exception ex) {
            // Only the list status shows the failure; _events and the editor keep their previous
            // contents.
            _listStatus.Text = "Could not load events: " + ex.Message;
        }
    }

    // ---------- List ----------

    private void RenderList() {
        // Rows are rebuilt from scratch, so selection highlights and status lines reflect the
        // current draft and clock.
        _list.Children.Clear();
        // The key built below includes now / 30000, which changes every 30 seconds. So even
        // without a status change the list redraws twice a minute and its "Starts in" texts stay
        // roughly current. Per-second countdowns exist only in the editor preview.
        long now = NowMs;

        // A fingerprint of everything that has a clock on it, so the 1s tick does not tear the list
        // down and redraw it every second. Rebuilt always on a real change.
        _listKey = string.Join("|", _events.Select(e => e.Id + e.StatusAt(now) + e.IsLastHourAt(now))) + "|" + (now / 30000);

        // All groups use the single now above, so an event cannot land in two groups during one
        // redraw. Live events are sorted by soonest end.
        var live = _events.Where(e => e.StatusAt(now) == XpEventStatus.Live).OrderBy(e => e.EndsAtMs).ToList();
        // Scheduled and Announced both count as upcoming, sorted by soonest start; the row's pill
        // tells them apart.
        var upcoming = _events.Where(e => { var s = e.StatusAt(now); return s == XpEventStatus.Scheduled || s == XpEventStatus.Announced; }).OrderBy(e => e.StartsAtMs).ToList();
        // Ended and Cancelled share the past group, sorted with the most recent start first.
        var past = _events.Where(e => { var s = e.StatusAt(now); return s == XpEventStatus.Ended || s == XpEventStatus.Cancelled; }).OrderByDescending(e => e.StartsAtMs).ToList();

        // The counts appear only when there is at least one event; an empty snapshot shows the
        // hint to start from a preset.
        _listStatus.Text = _events.Count == 0
            ? "No events yet. Start one from a preset."
            : $"{live.Count} live · {upcoming.Count} upcoming · {past.Count} past";

        AddGroup("LIVE", live, now);
        AddGroup("UPCOMING", upcoming, now);
        AddGroup("PAST", past, now);
    }

    /// <summary>
    /// Adds a heading and one row per event. An empty group adds nothing, not even its heading.
    /// </summary>
    private void AddGroup(string title, List<XpEvent> events, long now) {
        if (events.Count == 0) return;
        _list.Children.Add(new TextBlock {
            Text = title,
            Foreground = (Brush)Application.Current.FindResource("AccentBrush"),
            FontSize = 11, FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(2, 10, 0, 6)
        });

        foreach (XpEvent e in events) _list.Children.Add(ListRow(e, now));
    }

    /// <summary>
    /// Builds one clickable card: the multiplier coin, the name with a status pill, the scope line
    /// and a status line. Clicking opens the event in the editor, which also redraws the list so
    /// the highlight moves.
    /// </summary>
    private FrameworkElement ListRow(XpEvent e, long now) {
        XpEventStatus status = e.StatusAt(now);
        // A row is highlighted only while an existing event with this id is being edited; a new
        // draft highlights nothing.
        bool selected = !_isNew && _draft.Id == e.Id;

        var card = new Border {
            Background = new SolidColorBrush(Color.FromArgb((byte)(selected ? 42 : 18), 255, 255, 255)),
            BorderBrush = selected ? Brush(Gold, 170) : (Brush)Application.Current.FindResource("CardBorderBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 10, 12, 10),
            Margin = new Thickness(0, 0, 0, 8),
            Cursor = Cursors.Hand
        };
        card.MouseLeftButtonUp += (_, _) => Edit(e);

        var row = new Grid();
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // The coin glows only while the event is live. The list coin always uses the default gold
        // colour, because no theme is passed.
        row.Children.Add(Coin(34, e.MultiplierLabel, status == XpEventStatus.Live));

        var info = new StackPanel { Margin = new Thickness(10, 0, 0, 0) };
        Grid.SetColumn(info, 1);

        var titleLine = new StackPanel { Orientation = Orientation.Horizontal };
        titleLine.Children.Add(new TextBlock {
            Text = e.Name, Foreground = Brushes.White, FontSize = 13.5,
            FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = 180
        });
        titleLine.Children.Add(StatusPill(status, e.IsLastHourAt(now)));
        info.Children.Add(titleLine);

        // Live events count down to their end and upcoming ones to their start. The default arm
        // covers Ended: it shows the recap numbers when any players took part, otherwise the end
        // in local time.
        string line = status switch {
            XpEventStatus.Live => "Ends in " + Duration(e.EndsAtMs - now),
            XpEventStatus.Scheduled or XpEventStatus.Announced => "Starts in " + Duration(e.StartsAtMs - now),
            XpEventStatus.Cancelled => "Cancelled",
            _ => e.StatPlayers > 0
                ? $"{e.StatPlayers:N0} players · {e.StatGames:N0} games · {e.StatBonusXp:N0} bonus XP"
                : "Ended " + Local(e.EndsAtMs)
        };
        info.Children.Add(Muted(Scope(e), 11.5, new Thickness(0, 3, 0, 0)));
        info.Children.Add(Muted(line, 11.5, new Thickness(0, 2, 0, 0)));

        row.Children.Add(info);
        card.Child = row;
        return card;
    }

    /// <summary>
    /// The fingerprint of the list as last drawn. OnClockTick compares against it to decide whether
    /// to redraw.
    /// </summary>
    private string _listKey = "";

    // ---------- Editor ----------

    private void StartNew(string preset) {
        _isNew = true;
        // Make receives NowMs, so any times it derives come from the server-adjusted clock.
        _draft = XpEventPresets.Make(preset, NowMs);
        // The army mode is derived from the lists: a non-empty rotation wins, then a non-empty
        // fixed list, otherwise any.
        _factionMode = _draft.Rotation.Count > 0 ? "rotation" : _draft.Factions.Count > 0 ? "fixed" : "any";
        BuildEditor(preset);
        // Redrawn so the previously selected row loses its highlight.
        RenderList();
    }

    private void Edit(XpEvent e) {
        _isNew = false;
        // Assigning copies the value-type event, but its list fields would still point at the
        // listed event's lists, hence the copies below.
        _draft = e;
        // The lists are copied, so toggles change the draft and not the listed event until Save,
        // and null lists become empty. The editor and PruneFactions call Count, Contains and
        // Remove on them without checking.
        _draft.Games = e.Games?.ToList() ?? new();
        _draft.Factions = e.Factions?.ToList() ?? new();
        _draft.Arenas = e.Arenas?.ToList() ?? new();
        _draft.Rotation = e.Rotation?.ToList() ?? new();
        _factionMode = _draft.Rotation.Count > 0 ? "rotation" : _draft.Factions.Count > 0 ? "fixed" : "any";
        // An empty preset name leaves every preset toggle unlit; the preset row is shown only for
        // new drafts anyway.
        BuildEditor("");
        RenderList();
    }

    /// <summary>
    /// Rebuilds the whole form from _draft. Every toggle handler changes _draft and calls
    /// BuildEditor again with the same preset, so no control keeps state of its own. The form field
    /// references are reassigned here, so handlers and Refresh always reach the current controls.
    /// </summary>
    private void BuildEditor(string preset) {
        _editor.Children.Clear();
        long now = NowMs;
        // A new draft counts as Scheduled whatever its times, so nothing is locked while creating,
        // even with a start in the past.
        XpEventStatus status = _isNew ? XpEventStatus.Scheduled : _draft.StatusAt(now);
        // started covers Live and both finished states, while over covers only the finished ones.
        // That makes Live the only status that is started but not over.
        bool started = status == XpEventStatus.Live || status == XpEventStatus.Ended || status == XpEventStatus.Cancelled;
        bool over = status == XpEventStatus.Ended || status == XpEventStatus.Cancelled;
        // Rules are locked once it has started, unless the user is a general admin.
        bool rulesLocked = started && AuthManager.CurentUser.GetAdminRank() < AdminRank.EventAdmin;

        _editor.Children.Add(new TextBlock {
            Text = _isNew ? "NEW EVENT" : "EDIT EVENT",
            Foreground = Brushes.White, FontSize = 16, FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 10)
        });

        // Only new drafts can switch preset. Switching discards the current draft for a fresh one
        // from StartNew.
        if (_isNew) {
            _editor.Children.Add(Label("START FROM"));
            var presets = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
            foreach ((string key, string name) in new[] {
                ("weekend", "Double XP Weekend"), ("clanwars", "Clan Wars Launch"), ("factionday", "Faction of the Day"),
                ("happyhour", "Happy Hour"), ("customgames", "Custom Games Weekend"), ("blank", "Blank")
            })
                presets.Children.Add(Toggle(name, key == preset, () => StartNew(key)));
            _editor.Children.Add(presets);
        }
        else if (started && !over) {
            _editor.Children.Add(Note(rulesLocked
                ? "This event is live. Its multiplier, start and filters are locked, because games have already been paid under them. You can still move the end, end it now, or change the text."
                : "This event is live. You are a general admin, so you can still change its rules, but doing that rewrites XP that games already earned and triggers a full XP rebuild.", Gold));
        }
        else if (over) {
            // Cancelled and ended events get a grey note; their controls are disabled below.
            _editor.Children.Add(Note(status == XpEventStatus.Cancelled
                ? "This event was cancelled before it started."
                : "This event is over. Only the text can still change.", Grey));
        }

        // The event.
        Card("THE EVENT", panel => {
            panel.Children.Add(Label("NAME"));
            _name = Input(_draft.Name, 420);
            // Name and tagline write into the draft on every keystroke and only refresh the
            // feedback. A full rebuild would replace the box being typed in. These two boxes are
            // never disabled.
            _name.TextChanged += (_, _) => { _draft.Name = _name.Text; Refresh(); };
            panel.Children.Add(_name);

            panel.Children.Add(Label("TAGLINE (ONE LINE UNDER THE NAME)"));
            _tagline = Input(_draft.Tagline, 560);
            _tagline.TextChanged += (_, _) => { _draft.Tagline = _tagline.Text; Refresh(); };
            panel.Children.Add(_tagline);
        });

        // What it pays.
        Card("WHAT IT PAYS", panel => {
            panel.Children.Add(Label("MULTIPLIER"));
            var mult = new WrapPanel();
            // Only these percentages are offered. Every rules toggle is disabled when the event is
            // over or its rules are locked, and a disabled Toggle gets no click handler.
            foreach (int m in new[] { 150, 200, 300 })
                mult.Children.Add(Toggle(XpEvent.FormatMultiplier(m) + " XP", _draft.MultiplierPct == m,
                    () => { _draft.MultiplierPct = m; BuildEditor(preset); }, !rulesLocked && !over));
            panel.Children.Add(mult);

            panel.Children.Add(Label("GAMES THAT COUNT"));
            var scope = new WrapPanel();
            // Each kind of game is an independent flag. Turning all of them off triggers the
            // pick-at-least-one warning.
            scope.Children.Add(Toggle("Ranked (valid ladder games)", _draft.ScopeLadder,
                () => { _draft.ScopeLadder = !_draft.ScopeLadder; BuildEditor(preset); }, !rulesLocked && !over));
            scope.Children.Add(Toggle("Clan wars", _draft.ScopeClanWars,
                () => { _draft.ScopeClanWars = !_draft.ScopeClanWars; BuildEditor(preset); }, !rulesLocked && !over));
            scope.Children.Add(Toggle("Custom games", _draft.ScopeCustom,
                () => { _draft.ScopeCustom = !_draft.ScopeCustom; BuildEditor(preset); }, !rulesLocked && !over));
            panel.Children.Add(scope);

            panel.Children.Add(Label("GAME"));
            var games = new WrapPanel();
            // "Any" is represented by an empty Games list; PruneFactions returns at once when the
            // list is empty.
            games.Children.Add(Toggle("Any", _draft.Games.Count == 0,
                () => { _draft.Games.Clear(); PruneFactions(); BuildEditor(preset); }, !rulesLocked && !over));
            foreach (string g in new[] { "OBTENO1", "OBTENO2", "RotWK" }) {
                string game = g;
                games.Children.Add(Toggle(game, _draft.Games.Contains(game), () => {
                    // Remove returns false when the game was not chosen, and the same click then
                    // adds it, so one toggle works both ways.
                    if (!_draft.Games.Remove(game)) _draft.Games.Add(game);
                    if (_draft.Games.Count == 3) _draft.Games.Clear(); // all three is the same as any
                    // Pruning runs after every game change, so armies of a game just deselected
                    // disappear. Example: with Games = [OBTENO1], an OBTENO2:Elves entry is
                    // dropped.
                    PruneFactions(); BuildEditor(preset);
                }, !rulesLocked && !over));
            }
            panel.Children.Add(games);

            panel.Children.Add(Label("ARMIES"));
            var mode = new WrapPanel();
            // Switching to any army clears both lists.
            mode.Children.Add(Toggle("Any army", _factionMode == "any",
                () => { _factionMode = "any"; _draft.Factions.Clear(); _draft.Rotation.Clear(); BuildEditor(preset); }, !rulesLocked && !over));
            // Switching between fixed and rotation moves the chosen armies across. Picks survive
            // the switch, and these toggles never leave both lists non-empty.
            mode.Children.Add(Toggle("Only some armies", _factionMode == "fixed",
                () => { _factionMode = "fixed"; _draft.Factions.AddRange(_draft.Rotation); _draft.Rotation.Clear(); BuildEditor(preset); }, !rulesLocked && !over));
            mode.Children.Add(Toggle("Army of the day (rotates)", _factionMode == "rotation",
                () => { _factionMode = "rotation"; _draft.Rotation.AddRange(_draft.Factions); _draft.Factions.Clear(); BuildEditor(preset); }, !rulesLocked && !over));
            panel.Children.Add(mode);

            if (_factionMode != "any") {
                // target is the draft's own list, not a copy, so Add and Remove in the army
                // toggles change the draft directly.
                var target = _factionMode == "rotation" ? _draft.Rotation : _draft.Factions;
                panel.Children.Add(Muted(_factionMode == "rotation"
                    ? "Click the armies in the order they should take their turn. Days change at midnight Amsterdam time; after the last one the list starts over."
                    : "Only games played as one of these armies get the multiplier.", 11.5, new Thickness(0, 2, 0, 6)));
                foreach ((string game, string[] sides) in FactionsByGame) {
                    // Only games in scope get a row; with Games empty, every game is listed.
                    if (_draft.Games.Count > 0 && !_draft.Games.Contains(game)) continue;
                    var line = new WrapPanel { Margin = new Thickness(0, 0, 0, 4) };
                    line.Children.Add(new TextBlock {
                        Text = game, Width = 56, Foreground = Brush(Grey),
                        FontSize = 11.5, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center
                    });
                    foreach (string side in sides) {
                        // Entries are stored as game:side, so the same side in two games stays as
                        // two entries, e.g. OBTENO2:Mordor and RotWK:Mordor.
                        string entry = game + ":" + side;
                        int at = target.IndexOf(entry);
                        // In rotation mode a chosen army shows its turn as its index plus one, so
                        // the third entry reads "3. Elves". Removing one renumbers the entries
                        // after it.
                        string label = _factionMode == "rotation" && at >= 0 ? $"{at + 1}. {side}" : side;
                        line.Children.Add(Toggle(label, at >= 0,
                            () => { if (!target.Remove(entry)) target.Add(entry); BuildEditor(preset); },
                            !rulesLocked && !over));
                    }
                    panel.Children.Add(line);
                }
            }
        });

        // When.
        Card("WHEN", panel => {
            var when = new Grid();
            when.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            when.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(36) });
            when.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // The start stays editable before the event starts, or while it is live and its rules
            // are not locked for this user. The end stays editable until the event is over.
            StackPanel startField = DateTimeField("STARTS (YOUR TIME)", _draft.StartsAtMs, out _startDate, out _startTime, out _startUtc, enabled: !over && (!started || !rulesLocked));
            StackPanel endField = DateTimeField("ENDS (YOUR TIME)", _draft.EndsAtMs, out _endDate, out _endTime, out _endUtc, enabled: !over);
            Grid.SetColumn(endField, 2);
            when.Children.Add(startField);
            when.Children.Add(endField);
            panel.Children.Add(when);

            if (!over) {
                panel.Children.Add(Label("LENGTH"));
                var lengths = new WrapPanel();
                // A length toggle is lit only when the window is exactly that long; 53 h is
                // 190,800,000 ms. Clicking reads the typed start first and sets the end from it,
                // so the start stays and the end moves.
                foreach ((string title, long ms) in new[] {
                    ("2 hours", 2L * 3600 * 1000), ("1 day", 24L * 3600 * 1000),
                    ("Weekend (53 h)", 53L * 3600 * 1000), ("7 days", 7L * 24 * 3600 * 1000)
                })
                    lengths.Children.Add(Toggle(title, _draft.EndsAtMs - _draft.StartsAtMs == ms,
                        () => { ReadTimes(); _draft.EndsAtMs = _draft.StartsAtMs + ms; BuildEditor(preset); }));
                panel.Children.Add(lengths);
            }

            // Lead time is editable until it has started.
            panel.Children.Add(Label("ANNOUNCE BEFORE THE START"));
            var leads = new WrapPanel();
            // Each lead toggle reads the typed times before rebuilding, so the new date boxes
            // start from what was typed. Zero means no warning, and all leads are disabled once
            // the event has started.
            foreach ((string title, long ms) in new[] {
                ("No warning", 0L), ("6 hours", 6L * 3600 * 1000), ("1 day", 24L * 3600 * 1000),
                ("2 days", 48L * 3600 * 1000), ("3 days", 72L * 3600 * 1000)
            })
                leads.Children.Add(Toggle(title, _draft.AnnounceLeadMs == ms,
                    () => { ReadTimes(); _draft.AnnounceLeadMs = ms; BuildEditor(preset); }, enabled: !started));
            panel.Children.Add(leads);
            panel.Children.Add(Muted("From this moment players see the event coming: a countdown strip in the Arena, a Discord post and a notification.", 11.5, new Thickness(0, 4, 0, 0)));
        });

        // Look.
        Card("LOOK AND ANNOUNCEMENTS", panel => {
            panel.Children.Add(Label("THEME"));
            var themes = new WrapPanel();
            foreach ((string key, string name) in new[] { ("gold", "Gold"), ("ember", "Ember"), ("frost", "Frost") }) {
                string theme = key;
                // A null theme counts as gold, which matches the default in ThemeColor.
                themes.Children.Add(Toggle(name, (_draft.Theme ?? "gold") == theme, () => { ReadTimes(); _draft.Theme = theme; BuildEditor(preset); }));
            }
            panel.Children.Add(themes);

            panel.Children.Add(Label("ANNOUNCE ON"));
            var chan = new WrapPanel();
            // Announcement channels are independent flags, locked only once the event is over.
            chan.Children.Add(Toggle("Discord #announcements", _draft.NotifyDiscord, () => { ReadTimes(); _draft.NotifyDiscord = !_draft.NotifyDiscord; BuildEditor(preset); }, enabled: !over));
            chan.Children.Add(Toggle("In-app notification", _draft.NotifyInApp, () => { ReadTimes(); _draft.NotifyInApp = !_draft.NotifyInApp; BuildEditor(preset); }, enabled: !over));
            chan.Children.Add(Toggle("Personal recap afterwards", _draft.NotifyRecap, () => { ReadTimes(); _draft.NotifyRecap = !_draft.NotifyRecap; BuildEditor(preset); }, enabled: !over));
            panel.Children.Add(chan);
        });

        // The preview of what players will see.
        _editor.Children.Add(Label("PLAYERS WILL SEE"));
        // The preview, summary and warnings are created empty here and filled by Refresh at the
        // end of the rebuild.
        _preview = new Border { Margin = new Thickness(0, 0, 0, 8) };
        _editor.Children.Add(_preview);

        _summary = new TextBlock { Foreground = Brushes.White, FontSize = 13, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0), MaxWidth = 760, HorizontalAlignment = HorizontalAlignment.Left };
        _editor.Children.Add(_summary);
        _warnings = new TextBlock { Foreground = Brush(Gold), FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0), MaxWidth = 760, HorizontalAlignment = HorizontalAlignment.Left };
        _editor.Children.Add(_warnings);

        // Save is always offered, even for finished events, whose text can still change.
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 18, 0, 0), Children = {
            Button(_isNew ? "Create event" : "Save changes", Gold, true, async () => await SaveAsync())
        } };
        // End or cancel appears only for existing events that are not over. Its label and its
        // confirmation depend on whether the event is live.
        if (!_isNew && !over) {
            Border endBtn = Button(status == XpEventStatus.Live ? "End now" : "Cancel event", Ember, false, async () => await EndAsync());
            endBtn.Margin = new Thickness(10, 0, 0, 0);
            actions.Children.Add(endBtn);
        }
        _editor.Children.Add(actions);

        _result = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0), MaxWidth = 760, HorizontalAlignment = HorizontalAlignment.Left, Visibility = Visibility.Collapsed };
        _editor.Children.Add(_result);

        if (!_isNew) {
            // Shows who created the event. Who changed it last appears only when the update time
            // is later than the creation time; missing names are left out.
            string audit = "Created " + Local(_draft.CreatedAtMs)
                + (string.IsNullOrEmpty(_draft.CreatedByName) ? "" : " by " + _draft.CreatedByName)
                + (_draft.UpdatedAtMs > _draft.CreatedAtMs
                    ? " · last changed " + Local(_draft.UpdatedAtMs) + (string.IsNullOrEmpty(_draft.UpdatedByName) ? "" : " by " + _draft.UpdatedByName)
                    : "");
            _editor.Children.Add(Muted(audit, 11, new Thickness(0, 10, 0, 0)));
        }

        // A spacer, so the last element does not sit flush against the bottom of the scroll area.
        _editor.Children.Add(new Border { Height = 30 });

        // Remembered so OnClockTick can rebuild the editor when the event's status moves on, e.g.
        // from Announced to Live, which changes the locks, the note and the buttons.
        _renderedStatus = _isNew ? XpEventStatus.Scheduled : _draft.StatusAt(NowMs);
        // Must run after the form exists; it fills the UTC lines, the summary, the warnings and
        // the preview.
        Refresh();
    }

    // Factions that no longer belong to a chosen game are dropped rather than silently kept, or the
    // server would reject the save with bad_faction and no way to see which one.
    private void PruneFactions() {
        // With no game chosen every army is valid, so nothing is dropped.
        if (_draft.Games.Count == 0) return;
        // FactionGame gives the game part of an entry. With Games = [RotWK], for example,
        // OBTENO1:Rohan is removed from both lists.
        _draft.Factions.RemoveAll(f => !_draft.Games.Contains(XpEvent.FactionGame(f)));
        _draft.Rotation.RemoveAll(f => !_draft.Games.Contains(XpEvent.FactionGame(f)));
    }

    // ---------- Live feedback ----------

    // Reads the live fields first, so typing does not lose them to a rebuild.
    private void Refresh() {
        // Returns until BuildEditor has created the feedback controls.
        if (_summary == null) return;
        ReadTimes();
        _startUtc.Text = UtcLine(_draft.StartsAtMs);
        _endUtc.Text = UtcLine(_draft.EndsAtMs);
        _summary.Text = Sentence(_draft);
        _warnings.Text = string.Join("\n", Warnings());
        _warnings.Visibility = _warnings.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        // A fresh preview replaces the old one, and with it _previewClock; UpdateClocks then fills
        // the new clock.
        _preview.Child = Preview(_draft);
        UpdateClocks();
    }

    // Both dates and times must parse (yyyy-mm-dd and hh:mm); until then the last good value is kept.
    private void ReadTimes() {
        // Does nothing before the first form exists.
        if (_startDate == null) return;
        // Start and end are read independently, so a bad end does not stop a good start from
        // updating.
        if (TryParseLocal(_startDate.Text, _startTime.Text, out long start)) _draft.StartsAtMs = start;
        if (TryParseLocal(_endDate.Text, _endTime.Text, out long end)) _draft.EndsAtMs = end;
    }

    // Advisory only; the server checks the saved event again.
    private IEnumerable<string> Warnings() {
        long now = NowMs;
        XpEvent e = _draft;

        // Each failing check adds its own line, in this order. Refresh joins them with line breaks
        // and hides the block when there are none.
        if (string.IsNullOrWhiteSpace(e.Name)) yield return "Give the event a name; players see it on the strip and in their match report.";
        if (!e.HasScope) yield return "Pick at least one kind of game (ranked, clan wars or custom games).";
        if (e.EndsAtMs <= e.StartsAtMs) yield return "The end is before the start.";
        // 31 days is 2,678,400,000 ms; a window of exactly 31 days is still allowed.
        if (e.EndsAtMs - e.StartsAtMs > 31L * 24 * 3600 * 1000) yield return "Events can run at most 31 days.";
        // In fixed or rotation mode an empty selection warns, whichever list is in use.
        if (_factionMode != "any" && e.Factions.Count + e.Rotation.Count == 0) yield return "Pick at least one army, or switch back to any army.";

        // Starts up to five minutes in the past are tolerated, so a draft does not warn while it
        // is being filled in. Only new drafts get this warning, and the wording depends on whether
        // the user's rank reaches EventAdmin.
        if (_isNew && e.StartsAtMs < now - 5 * 60 * 1000)
            yield return AuthManager.CurentUser.GetAdminRank() >= AdminRank.EventAdmin
                ? "The start is in the past. Games already played in that window will be paid retroactively and every player's XP is rebuilt."
                : "The start is in the past. Only a general admin can create a back-dated event.";

        // Example: with a 1-day lead and the start 6 hours away, 6 h is less than 24 h and the
        // start is still ahead, so the announcement goes out on save.
        if (_isNew && e.AnnounceLeadMs > 0 && e.StartsAtMs - now < e.AnnounceLeadMs && e.StartsAtMs > now)
            yield return "Starts in " + Duration(e.StartsAtMs - now) + ", sooner than the announcement lead, so players are told right away.";

        // Two events of the same kind at different multipliers overlapping: a game takes the higher
        // one, so the other is invisible for those games, which is rarely what was meant.
        foreach (XpEvent other in _events) {
            // The draft itself, matched by id, and any cancelled event are skipped.
            if (other.Id == e.Id || other.CancelledAtMs > 0) continue;
            // The intervals are half-open, so an event ending exactly when the other starts does
            // not overlap it.
            bool overlap = other.StartsAtMs < e.EndsAtMs && e.StartsAtMs < other.EndsAtMs;
            // Two events clash only when they share at least one kind of game; game and army
            // filters are not compared here.
            bool shared = (other.ScopeLadder && e.ScopeLadder) || (other.ScopeClanWars && e.ScopeClanWars) || (other.ScopeCustom && e.ScopeCustom);
            if (overlap && shared)
                yield return $"Overlaps \"{other.Name}\" ({other.MultiplierLabel}). Events never stack: a game that qualifies for both gets the higher one.";
        }
    }

    // ---------- Saving ----------

    private async Task SaveAsync() {
        // Reads the boxes once more, so the saved times match what is on screen at the click.
        ReadTimes();
        _draft.Name = _name.Text;
        _draft.Tagline = _tagline.Text;
        if (_isNew) _draft.Id = ""; // the server assigns it

        ShowResult("Saving...", Grey);
        // Captured before the await, because the reload opens the saved event and sets _isNew to
        // false.
        bool wasNew = _isNew;
        try {
            string r = await XpEventsApi.Save(AuthManager.CurentUser.AuthInfo(), _draft);
            // A success reply carries the event's id after the three-character prefix. Reloading
            // with it reselects the event, which puts a newly created one into edit mode.
            if (r.StartsWith("ok:")) {
                await ReloadAsync(r[3..]);
                // Shown after the reload, because reloading rebuilds the editor and with it a
                // fresh, hidden _result.
                ShowResult(wasNew ? "Created. Players see it from the announcement time; it is in the list on the left." : "Saved. Every connected player has the change.", Moss);
            }
            else {
                // Any other reply is treated as an error code and explained.
                ShowResult(Explain(r), Red);
            }
        }
        catch (Exception ex) {
            ShowResult("Network error: " + ex.Message, Red);
        }
    }

    // Ending a live event keeps the games it already paid; cancelling a future one removes it.
    private async Task EndAsync() {
        // Whether the event is live is decided at the click, and that drives both the confirmation
        // text and the success text.
        bool live = _draft.StatusAt(NowMs) == XpEventStatus.Live;
        MessageBoxResult choice = MessageBox.Show(
            live
                ? "End \"" + _draft.Name + "\" now? Games already played keep their bonus; games from now on earn normal XP."
                : "Cancel \"" + _draft.Name + "\"? It has not started, so nobody loses anything.",
            live ? "End event" : "Cancel event",
            MessageBoxButton.YesNo, MessageBoxImage.Question);
        // Anything other than Yes, including closing the box, leaves the event untouched.
        if (choice != MessageBoxResult.Yes) return;

        try {
            string r = await XpEventsApi.End(AuthManager.CurentUser.AuthInfo(), _draft.Id);
            // Only the exact reply "ok" counts as success; any other text goes to Explain.
            if (r == "ok") {
                // Reloading with the same id reopens the event in its new state, so its controls
                // come back locked.
                await ReloadAsync(_draft.Id);
                ShowResult(live ? "Ended. The strip is gone for every player." : "Cancelled.", Moss);
            }
            else {
                ShowResult(Explain(r), Red);
            }
        }
        catch (Exception ex) {
            ShowResult("Network error: " + ex.Message, Red);
        }
    }

    /// <summary>
    /// Maps server reply codes to user text, for both save and end replies. An unknown code is
    /// shown as it is, after "Save failed".
    /// </summary>
    private static string Explain(string code) => code switch {
        "name_required" => "The event needs a name.",
        "name_too_long" => "Keep the name under 60 characters.",
        "tagline_too_long" => "Keep the tagline under 140 characters.",
        "bad_multiplier" => "The multiplier must be x1.5, x2 or x3.",
        "bad_game" => "Games are OBTENO1, OBTENO2 or RotWK.",
        "scope_required" => "Pick ranked, clan wars, or both.",
        "end_before_start" => "The end is before the start.",
        "too_long" => "Events can run at most 31 days.",
        "bad_faction" => "One of the armies is not valid.",
        "rotation_and_factions" => "Use either specific armies or army of the day, not both.",
        "backdated_needs_admin" => "The start is in the past. Only a general admin can create a back-dated event.",
        "locked" => "This event has started, so its multiplier, start and filters are locked. Move the end, or end it now.",
        "ended" => "This event is over; its window can no longer change.",
        "end_in_past" => "The new end is in the past. Use End now instead.",
        "cancelled" => "This event was cancelled.",
        "already_over" => "This event is already over.",
        "unauthorized" => "Your account cannot manage XP events.",
        _ => "Save failed: " + code
    };

    // ---------- What players will see ----------

    // A drawn stand-in for the strip players see.
    private FrameworkElement Preview(XpEvent e) {
        // Works from the draft as it stands, so the preview follows every keystroke.
        long now = NowMs;
        // A new draft is never shown as live or finished; it always reads COMING UP, with a
        // countdown to its start.
        bool live = !_isNew && e.StatusAt(now) == XpEventStatus.Live;
        // The theme colour tints the border, the gradient, the pill and the countdown. An alpha of
        // 153 out of 255 is 60%.
        Color tint = ThemeColor(e.Theme);

        var card = new Border {
            CornerRadius = new CornerRadius(12),
            BorderThickness = new Thickness(1),
            BorderBrush = Brush(tint, 153),
            Background = new LinearGradientBrush(Color.FromArgb(60, tint.R, tint.G, tint.B), Color.FromArgb(12, tint.R, tint.G, tint.B), 0),
            Padding = new Thickness(10, 8, 18, 8),
            MaxWidth = 900, HorizontalAlignment = HorizontalAlignment.Left
        };

        var row = new Grid();
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // The preview coin always glows and uses the draft's theme.
        row.Children.Add(Coin(38, e.MultiplierLabel, true, e.Theme));

        var text = new StackPanel { Margin = new Thickness(14, 0, 24, 0), VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(text, 1);

        bool finished = !_isNew && (e.StatusAt(now) == XpEventStatus.Ended || e.StatusAt(now) == XpEventStatus.Cancelled);

        var pillLine = new StackPanel { Orientation = Orientation.Horizontal };
        pillLine.Children.Add(new Border {
            Background = Brush(tint, 38), BorderBrush = Brush(tint, 136), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(9), Padding = new Thickness(8, 1, 8, 2),
            Child = new TextBlock { Text = live ? "LIVE" : finished ? "ENDED" : "COMING UP", FontSize = 10.5, FontWeight = FontWeights.Bold, Foreground = Brush(tint) }
        });
        // An empty name shows a placeholder, so the card keeps its shape.
        pillLine.Children.Add(new TextBlock { Text = string.IsNullOrWhiteSpace(e.Name) ? "Event name" : e.Name, FontSize = 15, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White, Margin = new Thickness(10, 0, 0, 0) });
        text.Children.Add(pillLine);

        text.Children.Add(new TextBlock {
            Text = Scope(e) + " earn " + e.MultiplierLabel + " XP." + (string.IsNullOrWhiteSpace(e.Tagline) ? "" : "  ·  " + e.Tagline),
            FontSize = 12, Foreground = Brush(Color.FromRgb(200, 204, 210)),
            Margin = new Thickness(0, 3, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis
        });

        row.Children.Add(text);

        var time = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(time, 2);
        // Finished events get no label here, and UpdateClocks writes "over" into the clock.
        var timeLabel = new TextBlock {
            FontSize = 10, FontWeight = FontWeights.SemiBold, Foreground = Brush(Grey),
            HorizontalAlignment = HorizontalAlignment.Right,
            Text = live ? "ENDS IN" : finished ? "" : "STARTS IN"
        };
        // Filled in by UpdateClocks on every tick.
        _previewClock = new TextBlock { FontSize = 17, FontWeight = FontWeights.SemiBold, Foreground = Brush(tint), HorizontalAlignment = HorizontalAlignment.Right };
        time.Children.Add(timeLabel);
        time.Children.Add(_previewClock);
        row.Children.Add(time);

        card.Child = row;
        return card;
    }

    // Once a second: redraw what crossed a boundary and move the countdowns.
    private void OnClockTick() {
        // One now for the whole tick, so the list, the editor and the clocks agree.
        long now = NowMs;
        // The list only changes when something crosses a boundary.
        string key = string.Join("|", _events.Select(e => e.Id + e.StatusAt(now) + e.IsLastHourAt(now))) + "|" + (now / 30000);
        // This must match the key RenderList stores, so an unchanged list compares equal and is
        // left alone.
        if (key != _listKey) RenderList();

        // The status pill and preview wording track the clock too.
        if (!_isNew && _draft.StatusAt(now) != _renderedStatus) BuildEditor("");
        // Runs after any rebuild, so the new clock is filled on the same tick.
        UpdateClocks();
    }

    private void UpdateClocks() {
        // Null only before the first preview is built.
        if (_previewClock == null) return;
        long now = NowMs;
        XpEventStatus status = _isNew ? XpEventStatus.Scheduled : _draft.StatusAt(now);
        bool isLive = status == XpEventStatus.Live;
        // Example: 90 minutes before the start the clock reads "1h 30m". A live event counts down
        // to its end instead.
        _previewClock.Text = status == XpEventStatus.Ended || status == XpEventStatus.Cancelled
            ? "over"
            : Duration((isLive ? _draft.EndsAtMs : _draft.StartsAtMs) - now);
    }

    // ---------- Wording and time ----------

    private static string Scope(XpEvent e) {
        // ScopeEnglish gives the base wording, and a rotation takes precedence over a fixed army
        // list. Fixed armies are named through FactionName and deduplicated, so the same side in
        // two games can collapse to one name.
        string s = e.ScopeEnglish();
        if (e.Rotation != null && e.Rotation.Count > 0) s += " as the army of the day";
        else if (e.Factions != null && e.Factions.Count > 0)
            s += " as " + JoinOr(e.Factions.Select(XpEvent.FactionName).Distinct().ToList());
        // Game names are added only for one or two games, since three means the same as any.
        if (e.Games != null && e.Games.Count > 0 && e.Games.Count < 3) s += " in " + JoinOr(e.Games);
        return s;
    }

    private string Sentence(XpEvent e) {
        string who = Scope(e);
        // Both times are in the viewer's local zone, as the sentence itself says.
        string line = $"{who} started between {Local(e.StartsAtMs)} and {Local(e.EndsAtMs)} (your time) earn {e.MultiplierLabel} XP.";
        // With more than one army in the rotation, the sentence adds that it starts over after the
        // last.
        if (e.Rotation != null && e.Rotation.Count > 0)
            line += " Army of the day: " + string.Join(", then ", e.Rotation.Select(XpEvent.FactionName)) + (e.Rotation.Count > 1 ? ", then it starts over." : ".");
        long now = NowMs;
        if (now < e.StartsAtMs) {
            // Example: a start 10 hours away with a 1-day lead gives an announce time 14 hours
            // ago, so players are told on save. With a 6-hour lead the sentence shows the local
            // time 4 hours from now.
            long announce = e.StartsAtMs - e.AnnounceLeadMs;
            line += announce <= now ? " Players are told as soon as it is saved." : " Announced " + Local(announce) + ".";
        }
        return line;
    }

    /// <summary>
    /// Examples: [] gives "", [a] gives "a", and [a, b, c] gives "a, b or c".
    /// </summary>
    private static string JoinOr(List<string> items) => items.Count <= 1
        ? string.Join("", items)
        : string.Join(", ", items.Take(items.Count - 1)) + " or " + items.Last();

    // "53h 12m" / "12m 05s". Clamps at zero so a boundary race never shows "-1s".
    private static string Duration(long ms) {
        if (ms < 0) ms = 0;
        var s = TimeSpan.FromMilliseconds(ms);
        // Smaller units are truncated, not rounded. 90,061,000 ms shows "1d 1h", 3,725,000 ms
        // shows "1h 2m", 65,000 ms shows "1m 05s", and 9,000 ms shows "9s".
        if (s.TotalDays >= 1) return $"{(int)s.TotalDays}d {s.Hours}h";
        if (s.TotalHours >= 1) return $"{(int)s.TotalHours}h {s.Minutes}m";
        if (s.TotalMinutes >= 1) return $"{(int)s.TotalMinutes}m {s.Seconds:00}s";
        return $"{s.Seconds}s";
    }

    /// <summary>
    /// The running machine's local wall-clock time. Fixed en-GB names keep the day and month words
    /// independent of the machine's culture.
    /// </summary>
    private static string Local(long ms) => DateTimeOffset.FromUnixTimeMilliseconds(ms).LocalDateTime.ToString("ddd d MMM HH:mm", CultureInfo.GetCultureInfo("en-GB"));

    /// <summary>
    /// The same format in UTC, shown under each date box so the admin sees the absolute time.
    /// </summary>
    private static string UtcLine(long ms) => DateTimeOffset.FromUnixTimeMilliseconds(ms).UtcDateTime.ToString("ddd d MMM HH:mm", CultureInfo.GetCultureInfo("en-GB")) + " UTC";

    // Both parts are required.
    private static bool TryParseLocal(string date, string time, out long ms) {
        ms = 0;
        // The trimmed parts are joined with one space and must match the exact pattern, with a
        // 24-hour clock. The result is read as local time and converted to Unix ms. A null part
        // counts as empty and fails.
        bool ok = DateTime.TryParseExact(
            (date ?? "").Trim() + " " + (time ?? "").Trim(),
            "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out DateTime parsed);
        if (ok) ms = new DateTimeOffset(parsed).ToUnixTimeMilliseconds();
        return ok;
    }

    // ---------- Small helpers ----------

    private void Card(string title, Action<StackPanel> fill) {
        // fill adds its contents before the card is wrapped, and cards are appended to the editor
        // in call order.
        var body = new StackPanel();
        body.Children.Add(new TextBlock {
            Text = title,
            Foreground = (Brush)Application.Current.FindResource("AccentBrush"),
            FontSize = 11, FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 4)
        });
        fill(body);

        _editor.Children.Add(new Border {
            Background = (Brush)Application.Current.FindResource("Surface2Brush"),
            BorderBrush = (Brush)Application.Current.FindResource("CardBorderBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(18, 14, 18, 16),
            Margin = new Thickness(0, 0, 0, 12),
            Width = 860,
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = body
        });
    }

    /// <summary>
    /// Fills both boxes from ms in local time and hands them back through out parameters.
    /// BuildEditor stores them in the fields that ReadTimes reads. enabled applies to both boxes
    /// together.
    /// </summary>
    private StackPanel DateTimeField(string label, long ms, out TextBox date, out TextBox time, out TextBlock utc, bool enabled) {
        var f = new StackPanel();
        f.Children.Add(Label(label));

        // A date box and a time box, with the format in their tooltips.
        var pair = new StackPanel { Orientation = Orientation.Horizontal };
        DateTime t = DateTimeOffset.FromUnixTimeMilliseconds(ms).LocalDateTime;
        date = Input(t.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), 120);
        time = Input(t.ToString("HH:mm", CultureInfo.InvariantCulture), 70);
        time.Margin = new Thickness(8, 0, 0, 0);
        date.IsEnabled = time.IsEnabled = enabled;
        date.ToolTip = "yyyy-mm-dd";
        time.ToolTip = "24-hour time, hh:mm";
        // Typing in either box refreshes; an unparsable value leaves the previous time in the
        // draft.
        date.TextChanged += (_, _) => Refresh();
        time.TextChanged += (_, _) => Refresh();
        pair.Children.Add(date);
        pair.Children.Add(time);
        f.Children.Add(pair);

        // Left empty here; Refresh writes the UTC line.
        utc = Muted("", 11, new Thickness(0, 4, 0, 0));
        f.Children.Add(utc);
        return f;
    }

    /// <summary>
    /// Writes into the _result of the current form; a later rebuild replaces it with a hidden one.
    /// </summary>
    private void ShowResult(string text, Color color) {
        _result.Text = text;
        _result.Foreground = Brush(color);
        _result.Visibility = Visibility.Visible;
    }

    private static TextBlock Label(string text) => new()
    {
        Text = text, Foreground = Brushes.White, FontSize = 11.5, FontWeight = FontWeights.SemiBold,
        Margin = new Thickness(0, 10, 0, 6)
    };

    private static TextBlock Muted(string text, double size, Thickness margin) => new()
    {
        Text = text, Foreground = (Brush)Application.Current.FindResource("MutedTextBrush"),
        FontSize = size, TextWrapping = TextWrapping.Wrap, Margin = margin
    };

    private static Border Note(string text, Color color) => new()
    {
        Background = Brush(color, 30), BorderBrush = Brush(color, 102), BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(8), Padding = new Thickness(14, 10, 14, 10),
        Margin = new Thickness(0, 0, 0, 12), MaxWidth = 860, HorizontalAlignment = HorizontalAlignment.Left,
        Child = new TextBlock { Text = text, Foreground = Brushes.White, FontSize = 12.5, TextWrapping = TextWrapping.Wrap }
    };

    private static TextBox Input(string text, double width) => new()
    {
        Text = text ?? "", Width = width, HorizontalAlignment = HorizontalAlignment.Left,
        Padding = new Thickness(10, 6, 10, 6)
    };

    /// <summary>
    /// A disabled toggle is dimmed to 45% and gets no click handler at all.
    /// </summary>
    private static Border Toggle(string text, bool on, Action onClick, bool enabled = true) {
        var b = new Border {
            Background = on ? Brush(Gold, 46) : new SolidColorBrush(Color.FromArgb(16, 255, 255, 255)),
            BorderBrush = on ? Brush(Gold, 204) : new SolidColorBrush(Color.FromArgb(48, 255, 255, 255)),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(14),
            Padding = new Thickness(12, 4, 12, 5), Margin = new Thickness(0, 0, 6, 6),
            Cursor = enabled ? Cursors.Hand : Cursors.Arrow, Opacity = enabled ? 1 : 0.45,
            Child = new TextBlock { Text = text, FontSize = 12, FontWeight = on ? FontWeights.SemiBold : FontWeights.Normal, Foreground = on ? Brush(Gold) : Brushes.White }
        };
        if (enabled) b.MouseLeftButtonUp += (_, _) => onClick();
        return b;
    }

    /// <summary>
    /// Unlike Toggle, a button always reacts. Filled buttons put dark text on the solid colour.
    /// </summary>
    private static Border Button(string text, Color color, bool filled, Action onClick) {
        var b = new Border {
            Background = filled ? Brush(color) : Brush(color, 24),
            BorderBrush = Brush(color, 204), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6), Padding = new Thickness(18, 8, 18, 9),
            Cursor = Cursors.Hand, HorizontalAlignment = HorizontalAlignment.Left,
            Child = new TextBlock { Text = text, FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = filled ? new SolidColorBrush(Color.FromRgb(26, 20, 8)) : Brush(color) }
        };
        b.MouseLeftButtonUp += (_, _) => onClick();
        return b;
    }

    /// <summary>
    /// A live event in its last hour gets the ember LAST HOUR pill. Ended, and any value not
    /// listed, falls to the grey ENDED default.
    /// </summary>
    private static Border StatusPill(XpEventStatus status, bool lastHour) {
        (string label, Color color) = status switch {
            XpEventStatus.Live => (lastHour ? "LAST HOUR" : "LIVE", lastHour ? Ember : Gold),
            XpEventStatus.Announced => ("ANNOUNCED", Grey),
            XpEventStatus.Scheduled => ("SCHEDULED", Grey),
            XpEventStatus.Cancelled => ("CANCELLED", Ember),
            _ => ("ENDED", Grey)
        };
        return new Border {
            Background = Brush(color, 38), BorderBrush = Brush(color, 136), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8), Padding = new Thickness(6, 0, 6, 1),
            Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock { Text = label, FontSize = 9.5, FontWeight = FontWeights.Bold, Foreground = Brush(color) }
        };
    }

    // The colour per theme, for the coin and the card.
    private static Color ThemeColor(string theme) => theme switch {
        "ember" => Color.FromRgb(224, 102, 63),
        "frost" => Color.FromRgb(127, 200, 240),
        _ => Gold
    };

    // A shaded coin showing the multiplier, glowing while the event is live.
    private static FrameworkElement Coin(double size, string label, bool glow, string theme = "gold") {
        // Any theme other than ember or frost, null included, falls back to gold.
        Color id = ThemeColor(theme);
        // Light and dark shades are derived from the theme colour, with the light one capped at
        // 255. For gold (229,177,77) light is (255,222,137) and dark is (137,106,42), the casts
        // truncating.
        Color light = Color.FromRgb((byte)Math.Min(255, id.R + 40), (byte)Math.Min(255, id.G + 45), (byte)Math.Min(255, id.B + 60));
        Color dark = Color.FromRgb((byte)(id.R * 0.6), (byte)(id.G * 0.6), (byte)(id.B * 0.55));

        var root = new Grid { Width = size, Height = size, VerticalAlignment = VerticalAlignment.Center };

        // The drop shadow appears only when glowing, and a coin that does not glow is also faded
        // to 70%.
        var disc = new Border {
            CornerRadius = new CornerRadius(size / 2),
            BorderThickness = new Thickness(1.5),
            BorderBrush = new LinearGradientBrush(light, dark, 90),
            Background = new RadialGradientBrush {
                GradientOrigin = new Point(0.35, 0.28), Center = new Point(0.45, 0.4), RadiusX = 0.75, RadiusY = 0.75,
                GradientStops = { new GradientStop(light, 0), new GradientStop(id, 0.55), new GradientStop(dark, 1) }
            },
            Effect = glow ? new DropShadowEffect { Color = id, BlurRadius = size / 3, ShadowDepth = 0, Opacity = 0.6 } : null,
            Opacity = glow ? 1 : 0.7
        };
        root.Children.Add(disc);

        // Labels longer than two characters get the smaller font, 30% instead of 40% of the coin
        // size; at 34 px that is 10.2 versus 13.6.
        root.Children.Add(new TextBlock {
            Text = label,
            FontWeight = FontWeights.Bold,
            FontSize = size * (label.Length > 2 ? 0.3 : 0.4),
            Foreground = new SolidColorBrush(Color.FromRgb(26, 20, 8)),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        });

        return root;
    }

    /// <summary>
    /// The fixed palette: gold for selection and primary actions, moss for success, red for errors,
    /// ember for ending and the last hour, grey for muted states.
    /// </summary>
    private static readonly Color Gold = Color.FromRgb(229, 177, 77);
    private static readonly Color Moss = Color.FromRgb(138, 215, 143);
    private static readonly Color Red = Color.FromRgb(249, 130, 130);
    private static readonly Color Ember = Color.FromRgb(213, 85, 64);
    private static readonly Color Grey = Color.FromRgb(154, 160, 168);

    /// <summary>
    /// Armies per game, in display order. The army toggles build their game:side strings from
    /// these, and rows appear in this order.
    /// </summary>
    private static readonly (string Game, string[] Sides)[] FactionsByGame = {
        ("OBTENO1", new[] { "Rohan", "Gondor", "Isengard", "Mordor" }),
        ("OBTENO2", new[] { "Men", "Elves", "Dwarves", "Isengard", "Mordor", "Goblins" }),
        ("RotWK", new[] { "Men", "Elves", "Dwarves", "Isengard", "Mordor", "Goblins", "Angmar" })
    };

    /// <summary>
    /// Builds a new brush on each call. a is the alpha, so 38 is about 15% opacity.
    /// </summary>
    private static SolidColorBrush Brush(Color c, byte a = 255) => new(Color.FromArgb(a, c.R, c.G, c.B));
}
