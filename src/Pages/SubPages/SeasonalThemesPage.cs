/*
 * An admin page for the yearly seasonal theme schedule: it loads the schedule from the server and
 * lets the user edit each theme's on/off and sound flags, its date window and a global override.
 * It can also send theme previews to the user's own Arena and save the schedule back. All edits
 * change _schedule in place. _savedJson keeps a JSON snapshot of the last load or save, and
 * comparing the two is how unsaved changes are found. Render rebuilds every card from _schedule.
 * While dates are being picked, RefreshDerived only swaps the status card, the date card and the
 * window notes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using QuabeVio.MissionControl.Elements;
using QuabeVio.MissionControl.Logic;
using QuabeVio.Shared.API;
using QuabeVio.Shared.Data.Seasons;
using Newtonsoft.Json;

namespace QuabeVio.MissionControl.Pages.SubPages;

/// <summary>
/// Seasonal themes. Holiday looks that switch on by themselves every year, with an override for
/// everyone, previews on your own Arena and a check of what players see on any date.
/// </summary>
public class SeasonalThemesPage : UserControl
{
    /// <summary>
    /// Base palette. Brush adds an alpha to these, so Brush(Gold, 46) is the faint fill of a
    /// selected toggle and Brush(Gold) is fully opaque.
    /// </summary>
    private static readonly Color Gold = Color.FromRgb(0xE5, 0xB1, 0x4D);
    private static readonly Color Pumpkin = Color.FromRgb(0xFF, 0x8A, 0x2B);
    private static readonly Color Moss = Color.FromRgb(0x8A, 0xD7, 0x8F);
    private static readonly Color Red = Color.FromRgb(0xF9, 0x82, 0x82);
    private static readonly Color Grey = Color.FromRgb(0x9A, 0xA0, 0xA8);

    /// <summary>
    /// Holds every card. Render clears and refills it, so elements kept in fields, like the two
    /// slots, are added again on each pass.
    /// </summary>
    private readonly StackPanel _body = new()
    {
        MaxWidth = 900,
        HorizontalAlignment = HorizontalAlignment.Left,
    };

    /// <summary>
    /// Working copy that the toggles and pickers change directly. It starts as whatever Normalize
    /// returns for null and is replaced by the server copy on each successful reload.
    /// </summary>
    private SeasonalThemeSchedule _schedule = SeasonalThemeCatalog.Normalize(null);
    /// <summary>
    /// Serialised schedule from the last successful load or save. An empty string means nothing has
    /// been loaded yet, and both Dirty and the loading placeholder test for that.
    /// </summary>
    private string _savedJson = "";
    /// <summary>
    /// Both text blocks are created anew by SaveBar on every Render, so they stay null only until
    /// the first Render.
    /// </summary>
    private TextBlock? _saveHint;
    private TextBlock? _saveResult;
    private bool _loading;
    /// <summary>
    /// These two slots outlive each Render, so RefreshDerived can replace their Content without
    /// touching the rest of the page.
    /// </summary>
    private readonly ContentControl _statusSlot = new();
    private readonly ContentControl _dateSlot = new();
    /// <summary>
    /// Maps an entry Id to the note under that entry's date pickers. Only entries that have pickers
    /// (entries that are not computed) get a note.
    /// </summary>
    private readonly Dictionary<string, TextBlock> _windowNotes = [];

    public SeasonalThemesPage()
    {
        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        var header = new StackPanel { Margin = new Thickness(0, 0, 0, 14) };
        header.Children.Add(new McHeader { Title = "SEASONAL THEMES" });
        header.Children.Add(Muted("Holiday looks the Arena and the website put on by themselves every year: art, weather, decorations and sounds. Players can tone them down or switch them off in their settings.", 12.5, new Thickness(0, 4, 0, 0)));
        root.Children.Add(header);

        var scroll = new ScrollViewer { Content = _body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Grid.SetRow(scroll, 1);
        root.Children.Add(scroll);

        Content = root;
        // Loaded fires again whenever the page is shown again. The reload is skipped while there
        // are unsaved edits so that it does not overwrite them. The returned task is discarded,
        // and ReloadAsync catches its own errors.
        Loaded += (_, _) => { if (!Dirty) _ = ReloadAsync(); };

        // This first render runs before any data has arrived. With _loading false it shows the
        // cards for the normalized schedule rather than the placeholder.
        Render();
    }

    // ---------------------------------------------------------------------
    // Data
    // ---------------------------------------------------------------------

    private async Task ReloadAsync()
    {
        // This render shows "Loading..." only on the first load. On later reloads _savedJson is
        // set, so the current page stays visible while the request runs.
        _loading = true;
        Render();
        try
        {
            // The snapshot is taken from the freshly fetched schedule, so Dirty is false right
            // after the load. If the request fails, both _schedule and _savedJson keep their
            // earlier values.
            _schedule = await SeasonalThemesApi.GetSchedule(AuthManager.CurentUser.AuthInfo());
            _savedJson = JsonConvert.SerializeObject(_schedule);
        }
        catch (Exception e) { AdminUi.Toast($"Could not load seasonal themes: {e.Message}", AdminUi.ToastKind.Error); }
        _loading = false;

        Render();
    }

    /// <summary>
    /// Serialises the working copy and compares it with the snapshot. An empty snapshot always
    /// counts as clean. For example, turning Sounds off marks the page dirty, and turning it back
    /// on makes it clean again because the JSON matches once more.
    /// </summary>
    private bool Dirty => _savedJson != "" && JsonConvert.SerializeObject(_schedule) != _savedJson;

    /// <summary>
    /// The single source of "today" for the status card, the Easter window and the date check.
    /// </summary>
    private static DateTime Today => DateTime.Today;

    // ---------------------------------------------------------------------
    // Rendering
    // ---------------------------------------------------------------------

    private void Render()
    {
        _body.Children.Clear();

        // Shows the placeholder only while the first load is running.
        if (_loading && _savedJson == "")
        {
            _body.Children.Add(Muted("Loading...", 13, new Thickness(0)));
            return;
        }

        // Cleared because ThemeCard registers a fresh note for each entry that has pickers.
        _windowNotes.Clear();
        _statusSlot.Content = StatusCard();
        _body.Children.Add(_statusSlot);
        _body.Children.Add(OverrideCard());

        foreach (var entry in _schedule.Entries)
            _body.Children.Add(ThemeCard(entry));

        _body.Children.Add(SaveBar());
        _dateSlot.Content = DateCard();
        _body.Children.Add(_dateSlot);
        // Runs after SaveBar has created _saveHint, so the hint matches the state that was just
        // rendered.
        UpdateSaveBar();
    }

    /// <summary>
    /// Runs while dates are being picked, so it replaces what it shows instead of building a new
    /// page, which would close the combo box if it was open.
    /// </summary>
    private void RefreshDerived()
    {
        // DateCard builds new combo boxes that start on today, so a date the user was checking
        // goes back to today after each picker change.
        _statusSlot.Content = StatusCard();
        _dateSlot.Content = DateCard();

        // Computed entries have no pickers and so no note; TryGetValue skips them.
        foreach (var entry in _schedule.Entries)
            if (_windowNotes.TryGetValue(entry.Id, out var note))
                SetWindowNote(note, entry);

        UpdateSaveBar();
    }

    private static void SetWindowNote(TextBlock note, SeasonalThemeEntry entry)
    {
        // Validate returns an empty string for a valid entry, and otherwise an error code that
        // Explain turns into a sentence.
        var error = SeasonalThemeCatalog.Validate(entry);
        note.Text = error == ""
            ? $"{SeasonalThemeCatalog.WindowDays(entry)} days, every year. At most {45}."
            : Explain(error);
        // Uses the app's muted resource brush when the entry is valid and red when it is not.
        note.Foreground = error == "" ? Res("MutedTextBrush") : Brush(Red);
    }

    private Border StatusCard()
    {
        var inner = new StackPanel();

        // A null result means no theme is active. Otherwise the result carries the theme id and
        // the last day of its window.
        var active = SeasonalThemeCatalog.Resolve(_schedule, Today, false);
        var live = new StackPanel { Orientation = Orientation.Horizontal };
        live.Children.Add(Pill(active is null ? "NO THEME" : "LIVE", active is null ? Grey : Pumpkin));
        // When no theme is active, the text tells an override of "none" apart from a day that
        // simply falls outside every window. A To of DateTime.MaxValue marks a theme that the
        // override forces on.
        var line = active is null
            ? (_schedule.Override == "none" ? "All themes are switched off." : "No theme today.")
            : $"{SeasonalThemeCatalog.Name(active.Value.Theme)} ({SeasonalThemeCatalog.Holiday(active.Value.Theme)})"
              + (active.Value.To == DateTime.MaxValue ? ", forced on for everyone" : ", until the end of " + active.Value.To.ToString("d MMMM", CultureInfo.InvariantCulture));
        live.Children.Add(new TextBlock
        {
            Text = line,
            Foreground = Brushes.White,
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(10, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        });
        inner.Children.Add(live);

        var next = SeasonalThemeCatalog.NextStart(_schedule, Today);
        // The next start is shown only while the calendar decides, that is while Override is the
        // empty string.
        if (next is not null && _schedule.Override == "")
            inner.Children.Add(Muted($"Next: {SeasonalThemeCatalog.Holiday(next.Value.Theme)} starts {next.Value.On.ToString("dddd d MMMM", CultureInfo.InvariantCulture)}.", 12.5, new Thickness(0, 8, 0, 0)));

        // Both the status and the date check are worked out from the working copy, so they already
        // include unsaved edits.
        if (Dirty) inner.Children.Add(Muted("This includes your unsaved changes.", 11.5, new Thickness(0, 4, 0, 0)));
        inner.Children.Add(Muted("Days change at midnight in Amsterdam.", 11.5, new Thickness(0, 4, 0, 0)));

        return Card("PLAYERS SEE NOW", inner);
    }

    private Border OverrideCard()
    {
        var inner = new StackPanel();

        var row = new WrapPanel();
        // Override holds one of three kinds of value: "" for the calendar, a theme id from Known,
        // or "none". Exactly the toggle whose value matches is drawn as selected.
        row.Children.Add(Toggle("Follow the calendar", _schedule.Override == "", () => SetOverride("")));
        foreach (var id in SeasonalThemeCatalog.Known)
            row.Children.Add(Toggle($"{SeasonalThemeCatalog.Holiday(id)} now, for everyone", _schedule.Override == id, () => SetOverride(id)));
        row.Children.Add(Toggle("No theme, for everyone", _schedule.Override == "none", () => SetOverride("none")));
        inner.Children.Add(row);
        inner.Children.Add(Muted("For a tournament final or a stream. Set it back to the calendar afterwards.", 12, new Thickness(0, 4, 0, 0)));

        return Card("OVERRIDE", inner);
    }

    private void SetOverride(string value)
    {
        // This only changes the working copy, so nothing reaches players until Save. Render moves
        // the highlight and updates the status card and the dirty hint.
        _schedule.Override = value;
        Render();
    }

    private Border ThemeCard(SeasonalThemeEntry e)
    {
        var inner = new StackPanel();

        var toggles = new WrapPanel();
        // Each toggle flips a flag on the entry and calls Render, so the label, the highlight and
        // the card's border alpha follow the new value.
        toggles.Children.Add(Toggle(e.Enabled ? "On every year" : "Off", e.Enabled, () => { e.Enabled = !e.Enabled; Render(); }));
        toggles.Children.Add(Toggle(e.Sounds ? "Themed sounds on" : "Themed sounds off", e.Sounds, () => { e.Sounds = !e.Sounds; Render(); }));
        inner.Children.Add(toggles);

        if (SeasonalThemeCatalog.IsComputed(e.Id))
        {
            // The window is computed for the current year. If it has already ended, next year's
            // window is shown instead, so the card always names an upcoming or current window.
            var (from, to) = SeasonalThemeCatalog.WindowStartingIn(e, Today.Year);
            if (to < Today) (from, to) = SeasonalThemeCatalog.WindowStartingIn(e, Today.Year + 1);
            inner.Children.Add(Muted($"Good Friday to the Sunday after Easter, worked out every year. Next: {from.ToString("d MMMM", CultureInfo.InvariantCulture)} to {to.ToString("d MMMM yyyy", CultureInfo.InvariantCulture)}.", 12.5, new Thickness(0, 8, 0, 0)));
        }
        else
        {
            var window = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
            // Each picker writes back through its callback, so the entry changes as soon as either
            // combo box changes.
            window.Children.Add(DayPicker("First day", e.StartDay, e.StartMonth, (d, m) => { e.StartDay = d; e.StartMonth = m; }));
            window.Children.Add(DayPicker("Last day", e.EndDay, e.EndMonth, (d, m) => { e.EndDay = d; e.EndMonth = m; }));
            inner.Children.Add(window);

            var note = new TextBlock { FontSize = 12, Margin = new Thickness(0, 6, 0, 0), TextWrapping = TextWrapping.Wrap };
            SetWindowNote(note, e);
            // Registered so that RefreshDerived can update this note without rebuilding the card.
            _windowNotes[e.Id] = note;
            inner.Children.Add(note);
        }

        inner.Children.Add(Label("TEST ON YOUR ARENA"));
        inner.Children.Add(Muted("Shown only on Arenas signed in with your account, for ten minutes. Open the Arena first. Sounds play even when they are off above.", 12, new Thickness(0, 0, 0, 8)));

        var row = new WrapPanel();
        // One result line is shared by all the preview buttons on this card. It stays hidden until
        // a button is first pressed.
        var result = new TextBlock { FontSize = 12, Margin = new Thickness(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };
        // The lambda discards the Task that PreviewAsync returns. PreviewAsync catches its own
        // errors.
        row.Children.Add(Spaced(Button("Preview for 10 minutes", Pumpkin, true, () => PreviewAsync(e.Id, "start", result))));
        row.Children.Add(Spaced(Button("Play match found moment", Pumpkin, false, () => PreviewAsync(e.Id, "moment", result))));
        // The countdown test is offered only for themes whose look is "newyear".
        if (SeasonalThemeCatalog.Look(e.Id) == "newyear")
            row.Children.Add(Spaced(Button("Play the midnight countdown", Pumpkin, false, () => PreviewAsync(e.Id, "midnight", result))));
        row.Children.Add(Spaced(Button("End preview", Grey, false, () => PreviewAsync(e.Id, "end", result))));
        inner.Children.Add(row);
        inner.Children.Add(result);

        var card = Card($"{SeasonalThemeCatalog.Holiday(e.Id).ToUpperInvariant()} · {SeasonalThemeCatalog.Name(e.Id).ToUpperInvariant()}", inner);
        // The border takes the look colour at alpha 102 when the theme is enabled and 34 when it
        // is off, so disabled themes look faded.
        card.BorderBrush = Brush(LookColor(e.Id), (byte)(e.Enabled ? 102 : 34));
        return card;
    }

    private FrameworkElement DayPicker(string label, int day, int month, Action<int, int> set)
    {
        var panel = new StackPanel { Margin = new Thickness(0, 0, 24, 0) };
        panel.Children.Add(Label(label));

        var row = new StackPanel { Orientation = Orientation.Horizontal };

        var dayBox = new ComboBox { Width = 70 };
        // The day list always runs from 1 to 31 whatever the month. A date like 31 April is caught
        // by Validate and shown in the note, not blocked here.
        for (var d = 1; d <= 31; d++) dayBox.Items.Add(d);
        // The selection is matched against boxed ints, so a stored day outside 1 to 31 leaves the
        // box empty.
        dayBox.SelectedItem = day;

        var monthBox = new ComboBox { Width = 130, Margin = new Thickness(6, 0, 0, 0) };
        for (var m = 1; m <= 12; m++) monthBox.Items.Add(CultureInfo.InvariantCulture.DateTimeFormat.GetMonthName(m));
        // A stored month of 0 or less shows as January.
        monthBox.SelectedIndex = Math.Max(0, month - 1);

        AutomationName(dayBox, $"{label} day");
        AutomationName(monthBox, $"{label} month");

        // The initial selections are set before this handler is attached, so building the picker
        // never writes back into the entry.
        void Changed(object _, SelectionChangedEventArgs __)
        {
            // The handler does nothing while either box has no selection.
            if (monthBox.SelectedIndex < 0 || dayBox.SelectedItem is not int picked) return;
            set(picked, monthBox.SelectedIndex + 1);
            // Calls RefreshDerived rather than Render, so the drop-down that was just used stays
            // in place.
            RefreshDerived();
        }

        dayBox.SelectionChanged += Changed;
        monthBox.SelectionChanged += Changed;

        row.Children.Add(dayBox);
        row.Children.Add(monthBox);
        panel.Children.Add(row);
        return panel;
    }

    private async Task PreviewAsync(string themeId, string action, TextBlock result)
    {
        result.Visibility = Visibility.Visible;
        result.Foreground = Brush(Grey);
        result.Text = "Sending...";
        string code;
        try
        {
            // The server answers with a code string that starts with "ok:" on success. An
            // exception becomes "error: ..." and falls through to the default branch of Explain,
            // which shows "Not done (error: ...)".
            code = await SeasonalThemesApi.Preview(AuthManager.CurentUser.AuthInfo(), themeId, action);
        }
        catch (Exception e) { code = "error: " + e.Message; }

        var ok = code.StartsWith("ok:");
        result.Foreground = Brush(ok ? Moss : Red);
        // Success text depends on the action. Any action other than end, moment or midnight gets
        // the ten-minute wording.
        result.Text = !ok ? Explain(code)
            : action == "end" ? "Preview ended on your Arena."
            : action == "moment" ? "Sent. Your Arena shows the theme and plays the match found moment now."
            : action == "midnight" ? "Sent. Your Arena counts down from ten and plays the midnight show."
            : "Sent. Your Arena wears the theme for 10 minutes. Nobody else sees it.";
    }

    private FrameworkElement SaveBar()
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 18) };
        row.Children.Add(Spaced(Button("Save", Gold, true, () => SaveAsync())));
        // Discard fetches the schedule again, which replaces both the working copy and the
        // snapshot.
        row.Children.Add(Spaced(Button("Discard changes", Grey, false, () => ReloadAsync())));

        // These text blocks are rebuilt on every Render, so the last save result disappears
        // whenever the page is rebuilt.
        _saveHint = new TextBlock { Foreground = Brush(Gold), FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14, 0, 0, 0) };
        _saveResult = new TextBlock { FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14, 0, 0, 0) };
        row.Children.Add(_saveHint);
        row.Children.Add(_saveResult);
        return row;
    }

    private void UpdateSaveBar()
    {
        // Returns early if the save bar has not been built yet.
        if (_saveHint is null) return;
        _saveHint.Text = Dirty ? "Unsaved changes" : "";
    }

    private async Task SaveAsync()
    {
        // Checks every entry in order and keeps the first error code. FirstOrDefault yields null
        // when all entries pass, and ?? "" turns that into the empty "valid" code.
        var error = _schedule.Entries.Select(SeasonalThemeCatalog.Validate).FirstOrDefault(x => x != "") ?? "";
        if (error != "") { ShowSaveResult(Explain(error), Red); return; }

        string code;
        try { code = await SeasonalThemesApi.Save(AuthManager.CurentUser.AuthInfo(), _schedule); }
        catch (Exception e) { code = "error: " + e.Message; }

        // Save succeeds only on the exact string "ok", unlike the "ok:" prefix that preview uses.
        if (code == "ok")
        {
            // The snapshot is updated before Render so that the rebuilt page shows as clean. The
            // result is written after Render because Render replaces _saveResult.
            _savedJson = JsonConvert.SerializeObject(_schedule);
            Render();
            ShowSaveResult("Saved. Open Arenas pick up the change within a few seconds.", Moss);
            AdminUi.Toast("Seasonal themes saved", AdminUi.ToastKind.Success);
        }
        else
        {
            ShowSaveResult(Explain(code), Red);
        }
    }

    private void ShowSaveResult(string text, Color color)
    {
        // Never null at this point: both callers run from the Save button, which SaveBar creates
        // together with _saveResult.
        _saveResult!.Text = text;
        _saveResult.Foreground = Brush(color);
    }

    private Border DateCard()
    {
        var inner = new StackPanel();

        var row = new StackPanel { Orientation = Orientation.Horizontal };
        var dayBox = new ComboBox { Width = 70 };
        for (var d = 1; d <= 31; d++) dayBox.Items.Add(d);

        var monthBox = new ComboBox { Width = 130, Margin = new Thickness(6, 0, 0, 0) };
        for (var m = 1; m <= 12; m++) monthBox.Items.Add(CultureInfo.InvariantCulture.DateTimeFormat.GetMonthName(m));

        var yearBox = new ComboBox { Width = 90, Margin = new Thickness(6, 0, 0, 0) };
        // Offers the current year and the next three, four years in all.
        for (var y = Today.Year; y <= Today.Year + 3; y++) yearBox.Items.Add(y);

        // Today is preselected before the handlers are attached, and Update is then called once by
        // hand so the answer shows at once.
        dayBox.SelectedItem = Today.Day;
        monthBox.SelectedIndex = Today.Month - 1;
        yearBox.SelectedItem = Today.Year;
        AutomationName(dayBox, "Check day");
        AutomationName(monthBox, "Check month");
        AutomationName(yearBox, "Check year");

        row.Children.Add(dayBox);
        row.Children.Add(monthBox);
        row.Children.Add(yearBox);

        var answer = new TextBlock { Foreground = Brushes.White, FontSize = 13, Margin = new Thickness(0, 10, 0, 0), TextWrapping = TextWrapping.Wrap };

        void Update()
        {
            if (dayBox.SelectedItem is not int picked || yearBox.SelectedItem is not int year || monthBox.SelectedIndex < 0) return;
            var month = monthBox.SelectedIndex + 1;
            // Checked before building the DateTime, which would throw for a date that does not
            // exist. For example, 29 February in a year that is not a leap year gives this
            // message.
            if (picked > DateTime.DaysInMonth(year, month)) { answer.Text = "That date does not exist."; return; }

            var when = new DateTime(year, month, picked);
            // Resolves against the working copy, so unsaved edits and the current override both
            // affect the answer.
            var active = SeasonalThemeCatalog.Resolve(_schedule, when, false);
            answer.Text = $"On {when.ToString("dddd d MMMM yyyy", CultureInfo.InvariantCulture)} players see " +
                          (active is null ? "the normal Arena" : $"{SeasonalThemeCatalog.Name(active.Value.Theme)} ({SeasonalThemeCatalog.Holiday(active.Value.Theme)})") +
                          (_schedule.Override != "" ? ". The override decides while it is set." : ".") +
                          (Dirty ? " Counts your unsaved changes." : "");
        }

        dayBox.SelectionChanged += (_, _) => Update();
        monthBox.SelectionChanged += (_, _) => Update();
        yearBox.SelectionChanged += (_, _) => Update();
        Update();

        inner.Children.Add(row);
        inner.Children.Add(answer);
        return Card("CHECK A DATE", inner);
    }

    /// <summary>
    /// Any look key that is not listed falls back to Pumpkin.
    /// </summary>
    private static Color LookColor(string id) => SeasonalThemeCatalog.Look(id) switch
    {
        "anniversary" => Gold,
        "yule" => Color.FromRgb(0xA9, 0xD8, 0xFF),
        "newyear" => Color.FromRgb(0xFF, 0xD2, 0x7A),
        "ring" => Color.FromRgb(0xFF, 0x6A, 0x2B),
        "easter" => Color.FromRgb(0xF4, 0xA9, 0xC8),
        "party" => Color.FromRgb(0x9B, 0xD3, 0x6A),
        _ => Pumpkin,
    };

    /// <summary>
    /// Turns error codes from Validate and from the server into sentences. Any code not listed is
    /// shown as it is, in parentheses.
    /// </summary>
    private static string Explain(string code) => code switch
    {
        "not_connected" => "Your account has no Arena open. Sign in to the Arena with this account, then press the button again.",
        "bad_date" => "One of the dates does not exist, like 31 April.",
        "too_long" => $"A theme can run for at most {45} days.",
        "unauthorized" => "Seasonal themes need general admin or the Event Organizer role.",
        "unknown_theme" => "That theme does not exist.",
        "bad_action" => "That test does not exist for this theme. Update MissionControl.",
        _ => $"Not done ({code}).",
    };

    // ---------------------------------------------------------------------
    // Building blocks
    // ---------------------------------------------------------------------

    private static void AutomationName(DependencyObject d, string name) => AutomationProperties.SetName(d, name);

    /// <summary>
    /// FindResource throws if the key is missing from the application's resources.
    /// </summary>
    private static System.Windows.Media.Brush Res(string key) => (System.Windows.Media.Brush)Application.Current.FindResource(key);

    private static Border Card(string title, UIElement inner)
    {
        var stack = new StackPanel();
        stack.Children.Add(new TextBlock
        {
            Text = title,
            Foreground = Brush(Grey),
            FontSize = 11,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 10),
        });
        stack.Children.Add(inner);

        var border = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(13, 255, 255, 255)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(31, 255, 255, 255)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(18, 14, 18, 16),
            Margin = new Thickness(0, 0, 0, 14),
            Child = stack,
        };
        return border;
    }

    /// <summary>
    /// Replaces any margin the element already had.
    /// </summary>
    private static FrameworkElement Spaced(FrameworkElement e) { e.Margin = new Thickness(0, 0, 8, 6); return e; }

    private static TextBlock Label(string text) => new()
    {
        Text = text,
        Foreground = Brushes.White,
        FontSize = 11.5,
        FontWeight = FontWeights.SemiBold,
        Margin = new Thickness(0, 12, 0, 6),
    };

    private static TextBlock Muted(string text, double size, Thickness margin) => new()
    {
        Text = text,
        Foreground = Res("MutedTextBrush"),
        FontSize = size,
        TextWrapping = TextWrapping.Wrap,
        Margin = margin,
    };

    private static Border Pill(string text, Color color)
    {
        var border = new Border
        {
            Background = Brush(color, 38),
            BorderBrush = Brush(color, 136),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(7, 1, 7, 2),
            VerticalAlignment = VerticalAlignment.Center,
        };
        border.Child = new TextBlock { Text = text, FontSize = 10, FontWeight = FontWeights.Bold, Foreground = Brush(color) };
        return border;
    }

    /// <summary>
    /// Selected toggles are drawn in gold with semibold text, and unselected ones in faint white.
    /// </summary>
    private static Border Toggle(string text, bool on, Action onClick)
    {
        var border = new Border
        {
            Background = on ? Brush(Gold, 46) : new SolidColorBrush(Color.FromArgb(16, 255, 255, 255)),
            BorderBrush = on ? Brush(Gold, 204) : new SolidColorBrush(Color.FromArgb(48, 255, 255, 255)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(12, 4, 12, 5),
            Margin = new Thickness(0, 0, 6, 6),
            Cursor = Cursors.Hand,
            Child = new TextBlock { Text = text, FontSize = 12, FontWeight = on ? FontWeights.SemiBold : FontWeights.Normal, Foreground = on ? Brush(Gold) : Brushes.White },
        };
        AutomationName(border, text);
        // The click action runs when the left mouse button is released over the border.
        border.MouseLeftButtonUp += (_, _) => onClick();
        return border;
    }

    private static Border Button(string text, Color color, bool filled, Action onClick)
    {
        var border = new Border
        {
            Background = filled ? Brush(color) : Brush(color, 24),
            BorderBrush = Brush(color, 204),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(18, 8, 18, 9),
            Cursor = Cursors.Hand,
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = new TextBlock
            {
                Text = text,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = filled ? new SolidColorBrush(Color.FromRgb(0x1A, 0x14, 0x08)) : Brush(color),
            },
        };
        AutomationName(border, text);
        border.MouseLeftButtonUp += (_, _) => onClick();
        return border;
    }

    /// <summary>
    /// Returns a new brush on each call. The alpha defaults to 255, which is fully opaque.
    /// </summary>
    private static SolidColorBrush Brush(Color c, byte a = 255) => new(Color.FromArgb(a, c.R, c.G, c.B));
}
