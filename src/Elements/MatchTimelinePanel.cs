/*
 * Fetches a MatchListView through an injected async loader and rebuilds this StackPanel's children
 * from it. Reload bumps a generation counter so that an earlier, slower load cannot overwrite a
 * later one. Render then chooses between the dodge-case layout and the plain match list. Cards are
 * assembled by nested helpers (MatchCard into BuildBody into PlayerRow, RulingBlock, ChipRow and
 * Chip) that create elements and wire click handlers over captured locals, sharing nothing but the
 * constructor fields and the tone palette. Ruling buttons go through Rule, which sends the
 * decision to MatchesApi and, on success, reloads the panel and fires the optional onRuled
 * callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using QuabeVio.MissionControl.Logic;
using QuabeVio.Shared;
using QuabeVio.Shared.API;
using QuabeVio.Shared.Data.Matches;
using QuabeVio.SharedUi.Elements;
using QuabeVio.SharedUi.Elements.BuiltInPopups;

namespace QuabeVio.MissionControl.Elements;

// Each match is a card: a strip on the left takes the colour of its
// incident (red for a dodge, amber for a dropped game, blue for a
// comeback), the day and mode sit at the top, who played for whom is
// the heading, and the verdict and every reading are chips. Dodge cases
// render differently: one card per case, with the ruling controls on
// the card and the full timeline a click away.
public class MatchTimelinePanel : StackPanel
{
    /// <summary>
    /// Tone palette shared by chips, card strips, step values and verdict boxes; translucent
    /// variants are rebuilt from these RGB components at each use with their own alpha.
    /// </summary>
    private static readonly Color Ok = Color.FromRgb(0x7C, 0xC0, 0x60);
    private static readonly Color Warn = Color.FromRgb(0xE5, 0xB1, 0x4D);
    private static readonly Color Danger = Color.FromRgb(0xE0, 0x6C, 0x6C);
    private static readonly Color Info = Color.FromRgb(0x7D, 0xB4, 0xFF);

    /// <summary>
    /// Supplies the data each Reload renders and is invoked once per Reload, so calling Reload
    /// again (as Rule does after a ruling) fetches fresh data.
    /// </summary>
    private readonly Func<Task<MatchListView>> _load;
    /// <summary>
    /// When true, match cards that report an incident start expanded; when false, every match card
    /// starts collapsed.
    /// </summary>
    private readonly bool _openIncidents;
    /// <summary>
    /// Optional hook invoked after a successful ruling, right after Reload has been started, so an
    /// owner can refresh anything else that depends on the ruling.
    /// </summary>
    private readonly Action? _onRuled;

    /// <summary>
    /// Incremented by each Reload; a load captures the value at its start and renders only if no
    /// later Reload has begun since.
    /// </summary>
    private int _generation;

    /// <summary>
    /// Construction does not load anything; the panel stays empty until the owner calls Reload.
    /// </summary>
    public MatchTimelinePanel(Func<Task<MatchListView>> load, bool openIncidents, Action? onRuled = null)
    {
        _load = load;
        _openIncidents = openIncidents;
        _onRuled = onRuled;
    }

    /// <summary>
    /// Example: Reload A takes generation 1, then Reload B takes 2 before A's loader returns; when
    /// A finishes, 1 differs from 2, so A's view is dropped and only B's is drawn. Being async
    /// void, it cannot be awaited, and loader exceptions are absorbed below.
    /// </summary>
    public async void Reload()
    {
        var gen = ++_generation;
        // The loading text replaces whatever was shown, so old cards disappear as soon as a reload
        // starts.
        Children.Clear();
        Children.Add(Quiet("Loading..."));
        MatchListView? view = null;
        // A thrown loader and a null result both leave view null, so both end on the same failure
        // text.
        try { view = await _load(); }
        catch { /* shown as failure below */ }

        // Children are touched only on the UI thread, and the generation check runs there too, so
        // it compares against the most recent counter value.
        Dispatcher.Invoke(() =>
        {
            if (gen != _generation) return;
            Children.Clear();
            if (view == null)
            {
                Children.Add(Quiet("Could not load the matches."));
                return;
            }
            Render(view);
        });
    }

    /// <summary>
    /// Dodge data wins: when Dodges holds any entry, the subtitle, rates and plain match list are
    /// not drawn here, and the matches move behind the disclosure button in RenderDodges.
    /// </summary>
    private void Render(MatchListView v)
    {
        if (v.Dodges != null && v.Dodges.Count > 0)
        {
            RenderDodges(v);
            return;
        }

        if (!string.IsNullOrEmpty(v.Subtitle))
        {
            Children.Add(new TextBlock
            {
                Text = v.Subtitle,
                FontSize = 13,
                Opacity = 0.75,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 6)
            });
        }

        // The first two rates are skipped and only those from index 2 on become chips; three rates
        // give one chip, two or fewer give none.
        if (v.Rates.Count > 2)
        {
            Children.Add(ChipRow(v.Rates.Skip(2)));
        }

        if (v.Matches.Count == 0)
        {
            // Quiet turns a null EmptyText into an empty string, so a missing empty-text yields a
            // blank line rather than an exception.
            Children.Add(Quiet(v.EmptyText));
            return;
        }

        foreach (var match in v.Matches)
        {
            Children.Add(MatchCard(match));
        }

        // the read reports its own ceiling rather than letting rows
        // disappear below the fold without comment
        if (v.Total > v.Matches.Count)
        {
            // Example: Total 250 with 100 matches listed reads "Showing the newest 100 of 250.";
            // when every match is listed, no line is added.
            Children.Add(Quiet("Showing the newest " + v.Matches.Count +
                               " of " + v.Total + "."));
        }
    }

    // The dodgers page: one card per case, not one per match. The
    // matches themselves sit behind a disclosure, so the timeline is
    // still one click away.
    private void RenderDodges(MatchListView v)
    {
        // the headline goes first: it says what the list holds
        var tone = ToneColor(v.HeadlineTone);
        // Alpha 34 of 255 (about 13%) fills the banner faintly in the headline tone, while alpha
        // 102 (40%) gives a clearly visible border in the same hue.
        var banner = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(34, tone.R, tone.G, tone.B)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(102, tone.R, tone.G, tone.B)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(12, 10, 12, 10),
            Margin = new Thickness(0, 0, 0, 10)
        };

        var bannerStack = new StackPanel();
        bannerStack.Children.Add(new TextBlock
        {
            Text = v.Headline,
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap
        });
        bannerStack.Children.Add(new TextBlock
        {
            Text = v.HeadlineHelp,
            FontSize = 12,
            Opacity = 0.75,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 0)
        });
        banner.Child = bannerStack;
        Children.Add(banner);

        // The null-forgiving operator holds because Render calls this method only after checking
        // that Dodges is non-null and non-empty.
        foreach (var dodge in v.Dodges!)
        {
            Children.Add(DodgeCard(dodge));
        }

        // The count in the label is taken from the view's match list when the button is built,
        // before any match card exists.
        var button = new Button
        {
            Content = "FULL TIMELINE: EVERY MATCH IN THE 24 HOURS BEFORE (" +
                      v.Matches.Count + ")",
            Style = (Style)Application.Current.FindResource("MiniButton"),
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 6, 0, 0),
            Padding = new Thickness(10, 4, 10, 4),
            FontSize = 11
        };
        // The timeline container starts collapsed and empty; its cards are built only on the first
        // click.
        var full = new StackPanel { Visibility = Visibility.Collapsed, Margin = new Thickness(0, 8, 0, 0) };
        button.Click += (_, _) =>
        {
            // First click fills the container, later clicks only toggle it, so each render builds
            // the full timeline at most once. With no matches the empty text is added instead,
            // which also makes the count nonzero so this branch never repeats.
            if (full.Children.Count == 0)
            {
                if (v.Matches.Count == 0)
                {
                    full.Children.Add(Quiet(v.EmptyText));
                }

                foreach (var match in v.Matches)
                {
                    full.Children.Add(MatchCard(match));
                }
            }

            // Flips between visible and collapsed on each click, starting from collapsed.
            full.Visibility = full.Visibility == Visibility.Visible
                ? Visibility.Collapsed
                : Visibility.Visible;
        };
        Children.Add(button);
        Children.Add(full);
    }

    // one dodge: when and what was played, the decision named in its own
    // colour, the rosters with the dodger lit, why it is this ruling,
    // the player's facts, and the ruling controls
    private UIElement DodgeCard(DodgeCaseView c)
    {
        // Tone strings other than the four known ones fall back to light grey through ToneColor.
        var tone = ToneColor(c.Tone);
        var card = new Border
        {
            // a strip in the decision's colour on the left, so the verdict
            // is legible at a glance down the page
            Background = (Brush)Application.Current.FindResource("Surface2Brush"),
            BorderBrush = new SolidColorBrush(tone),
            BorderThickness = new Thickness(4, 1, 1, 1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(12, 10, 12, 12),
            Margin = new Thickness(0, 0, 0, 8)
        };

        // The card's single child is this vertical stack, filled in order: header, rosters,
        // reason, facts, then the ruling controls.
        var body = new StackPanel();
        card.Child = body;

        // head: when the match was played, then the decision named in its
        // own colour
        var head = new Grid();
        // The star column holds the when, mode and arena line, which trims with an ellipsis when
        // space runs short; the auto column sizes itself to the decision label on the right.
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The three parts are joined with a spaced dot; a null part concatenates as empty text,
        // leaving the separators in place.
        head.Children.Add(new TextBlock
        {
            Text = c.WhenText + "  ·  " + c.ModeLabel + "  ·  " + c.ArenaLabel,
            FontSize = 12,
            Opacity = 0.7,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        // a chip in the same family as the strip on the card: slightly
        // filled, with a border of its own
        var label = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(38, tone.R, tone.G, tone.B)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(112, tone.R, tone.G, tone.B)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(10, 3, 10, 3),
            Margin = new Thickness(8, 0, 0, 0),
            Child = new TextBlock
            {
                Text = c.Label,
                FontSize = 13,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(tone)
            }
        };
        // Column 1 is the auto-width column, keeping the decision label pinned to the right edge.
        Grid.SetColumn(label, 1);
        head.Children.Add(label);
        body.Children.Add(head);

        // the rosters, with the player in focus lit in red wherever their
        // name appears
        var roster = new TextBlock { FontSize = 15, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 4) };
        // Teams are separated by dimmed "vs" runs and names within a team by commas; teams [A, B]
        // and [C] produce "A, B  vs  C".
        for (var i = 0; i < c.Teams.Count; i++)
        {
            if (i > 0) roster.Inlines.Add(new Run("  vs  ")
            {
                Foreground = new SolidColorBrush(Color.FromArgb(0x80, 0xFF, 0xFF, 0xFF)),
                FontSize = 12
            });
            for (var j = 0; j < c.Teams[i].Count; j++)
            {
                var row = c.Teams[i][j];
                if (j > 0) roster.Inlines.Add(new Run(", "));
                var run = new Run(row.Name);
                // Here the focus player is drawn in the Danger colour as well as semibold, and
                // IsHighlight is not consulted, unlike the match-card heading.
                if (row.IsFocus)
                {
                    run.FontWeight = FontWeights.SemiBold;
                    run.Foreground = new SolidColorBrush(Danger);
                }
                roster.Inlines.Add(run);
            }
        }
        body.Children.Add(roster);

        // why this is this ruling
        body.Children.Add(new TextBlock
        {
            Text = c.Why,
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 2, 0, 4)
        });

        // one quiet line of the player's facts, separated by a dot
        if (c.Facts.Count > 0)
        {
            // Drawn only when there is at least one fact, so a case without facts leaves no empty
            // gap.
            body.Children.Add(new TextBlock
            {
                Text = string.Join("   •   ", c.Facts),
                FontSize = 12,
                Opacity = 0.65,
                TextWrapping = TextWrapping.Wrap
            });
        }

        // Ruling controls appear only when the case carries a ruling; otherwise the card ends
        // after the reason and facts.
        if (c.Ruling != null) body.Children.Add(RulingBlock(c.Ruling));

        return card;
    }

    /// <summary>
    /// Exact, case-sensitive match on the tone string; any other value, including "bad" or an
    /// uppercase variant, gets light grey. Chip applies the same mapping to chips.
    /// </summary>
    private static Color ToneColor(string tone) => tone switch
    {
        "danger" => Danger,
        "warn" => Warn,
        "ok" => Ok,
        "info" => Info,
        _ => Color.FromRgb(0xC8, 0xC8, 0xC8),
    };

    // one match: the heading carries who played for whom, the day and
    // mode sit beside it, the incident keeps its colour on the strip,
    // and open incidents start expanded
    private UIElement MatchCard(MatchView m)
    {
        // what colour there is flags the incident
        var tint = m.Incident switch
        {
            "dodge" => Danger,
            "drop" => Warn,
            "back" => Info,
            _ => Color.FromArgb(0x40, 0xFF, 0xFF, 0xFF),
        };

        // The faint white brush set here is replaced right below by the incident tint, so the tint
        // alone decides the border colour; a match with no recognised incident gets a faint white
        // strip from the fallback.
        var card = new Border
        {
            Background = (Brush)Application.Current.FindResource("Surface2Brush"),
            BorderBrush = new SolidColorBrush(Color.FromArgb(0x1F, 0xFF, 0xFF, 0xFF)),
            BorderThickness = new Thickness(3, 1, 1, 1),
            CornerRadius = new CornerRadius(6),
            Margin = new Thickness(0, 0, 0, 8)
        };
        // The tint covers all four sides, but the left side is three times thicker than the
        // others, which is what reads as the strip.
        card.BorderBrush = new SolidColorBrush(tint);

        var stack = new StackPanel();
        card.Child = stack;

        // The transparent background makes the whole header hit-testable, so clicks in the gaps
        // between texts still toggle the card; with no background those clicks would pass through.
        var head = new Grid
        {
            Margin = new Thickness(10, 8, 10, 8),
            Cursor = System.Windows.Input.Cursors.Hand,
            Background = System.Windows.Media.Brushes.Transparent
        };
        // Column layout: 18 for the caret, 120 for date and mode, a star column for the players,
        // and an auto column for badges sized to their content.
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(18) });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var caret = new TextBlock
        {
            Text = "▸",
            Opacity = 0.6,
            VerticalAlignment = VerticalAlignment.Center
        };
        head.Children.Add(caret);

        var when = new StackPanel();
        when.Children.Add(new TextBlock { Text = m.WhenText, FontSize = 12, Opacity = 0.75 });
        when.Children.Add(new TextBlock
        {
            Text = m.ModeLabel,
            FontSize = 11,
            Opacity = 0.55,
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        Grid.SetColumn(when, 1);
        head.Children.Add(when);

        // who played for whom, in the centre
        var players = new TextBlock
        {
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 8, 0)
        };
        for (var t = 0; t < m.Teams.Count; t++)
        {
            if (t > 0) players.Inlines.Add(new Run("  vs  ")
            {
                Foreground = new SolidColorBrush(Color.FromArgb(0x80, 0xFF, 0xFF, 0xFF)),
                FontSize = 11
            });
            for (var i = 0; i < m.Teams[t].Count; i++)
            {
                var row = m.Teams[t][i];
                if (i > 0) players.Inlines.Add(new Run(", "));
                var run = new Run(row.Name);
                // Focus and highlight are applied independently: a player who is both is semibold
                // and drawn in Info blue.
                if (row.IsFocus) run.FontWeight = FontWeights.SemiBold;
                // highlighted players share one colour: "the player being
                // looked at"
                if (row.IsHighlight) run.Foreground = new SolidColorBrush(Info);
                players.Inlines.Add(run);
            }
        }
        Grid.SetColumn(players, 2);
        head.Children.Add(players);

        // Badges sit in the right-hand auto column, aligned to the right and vertically centred
        // against the header text.
        var badges = ChipRow(m.Badges);
        badges.HorizontalAlignment = HorizontalAlignment.Right;
        badges.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(badges, 3);
        head.Children.Add(badges);

        stack.Children.Add(head);

        var body = new StackPanel { Margin = new Thickness(12, 0, 12, 12) };
        // Expanded only when the panel opts in and this match has an incident; the caret and
        // visibility are set together so they agree from the start.
        var expanded = _openIncidents && m.HasIncident;
        body.Visibility = expanded ? Visibility.Visible : Visibility.Collapsed;
        caret.Text = expanded ? "▾" : "▸";
        // The toggle reads the body's current visibility rather than keeping a flag, and sets the
        // caret to match, so the two cannot drift apart.
        head.MouseLeftButtonUp += (_, _) =>
        {
            var open = body.Visibility != Visibility.Visible;
            body.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
            caret.Text = open ? "▾" : "▸";
        };
        stack.Children.Add(body);

        // The body is built even when collapsed, so every card's details exist before the card is
        // first opened.
        BuildBody(body, m);
        return card;
    }

    private void BuildBody(StackPanel body, MatchView m)
    {
        // Any VerdictTone other than exactly "ok" is tinted with Warn, so "danger" or a null tone
        // shows amber here rather than red.
        var verdict = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(0x22, m.VerdictTone == "ok" ? Ok.R : Warn.R,
                m.VerdictTone == "ok" ? Ok.G : Warn.G, m.VerdictTone == "ok" ? Ok.B : Warn.B)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(0x55, m.VerdictTone == "ok" ? Ok.R : Warn.R,
                m.VerdictTone == "ok" ? Ok.G : Warn.G, m.VerdictTone == "ok" ? Ok.B : Warn.B)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(10, 8, 10, 8),
            Margin = new Thickness(0, 4, 0, 8)
        };
        var verdictText = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 13 };
        foreach (var part in m.Verdict)
        {
            // Each verdict part starts on a new line; the break is added only before the second
            // and later parts, because the first finds no inlines yet.
            if (verdictText.Inlines.Count > 0) verdictText.Inlines.Add(new LineBreak());
            verdictText.Inlines.Add(new Run(part.Who + " ") { FontWeight = FontWeights.SemiBold });
            verdictText.Inlines.Add(new Run(part.Text));
        }
        if (!string.IsNullOrEmpty(m.VerdictTail))
        {
            // The tail joins the last part's line, with a leading space only when there were
            // parts; part ("A", "left") with tail "early" gives "A left early".
            verdictText.Inlines.Add(new Run((m.Verdict.Count > 0 ? " " : "") + m.VerdictTail));
        }
        verdict.Child = verdictText;
        body.Children.Add(verdict);

        // Each attempt contributes its label as a heading, when it has one, followed by one row
        // per player; rows of an unlabelled attempt follow the previous attempt's rows without a
        // heading.
        foreach (var attempt in m.Attempts)
        {
            if (!string.IsNullOrEmpty(attempt.Label))
            {
                body.Children.Add(Eyebrow(attempt.Label, top: 10));
            }
            foreach (var row in attempt.Rows)
            {
                body.Children.Add(PlayerRow(row));
            }
        }

        if (m.Signals.Count > 0)
        {
            body.Children.Add(Eyebrow("SIGNALS", top: 10));
            foreach (var signal in m.Signals)
            {
                // The player's name is inserted at index 0 so it precedes that player's chips in
                // the same wrapping row.
                var row = ChipRow(signal.Chips);
                row.Children.Insert(0, new TextBlock
                {
                    Text = signal.Who,
                    FontWeight = FontWeights.SemiBold,
                    FontSize = 12,
                    Margin = new Thickness(0, 2, 8, 2),
                    VerticalAlignment = VerticalAlignment.Center
                });
                body.Children.Add(row);
            }
        }

        // A match-level ruling uses the same RulingBlock as dodge cases, placed after the signals.
        if (m.Ruling != null)
        {
            body.Children.Add(RulingBlock(m.Ruling));
        }

        if (m.Log.Count > 0)
        {
            // The button label shows how many log lines lie behind it.
            var showLog = new Button
            {
                Content = "EVERY EVENT (" + m.Log.Count + ")",
                Style = (Style)Application.Current.FindResource("MiniButton"),
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 10, 0, 0),
                Padding = new Thickness(10, 4, 10, 4),
                FontSize = 11
            };
            // The log goes into a read-only TextBox so its lines can be selected and copied;
            // height is capped at 260 with a scroll bar appearing only when needed.
            var log = new TextBox
            {
                Text = string.Join(Environment.NewLine, m.Log),
                IsReadOnly = true,
                TextWrapping = TextWrapping.Wrap,
                FontFamily = new FontFamily("Consolas"),
                FontSize = 11,
                MaxHeight = 260,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Visibility = Visibility.Collapsed,
                Margin = new Thickness(0, 6, 0, 0),
                Background = System.Windows.Media.Brushes.Transparent,
                Foreground = new SolidColorBrush(Color.FromArgb(0xC0, 0xFF, 0xFF, 0xFF)),
                BorderThickness = new Thickness(0)
            };
            // Each click flips the log between collapsed and visible, starting collapsed.
            showLog.Click += (_, _) =>
                log.Visibility = log.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
            body.Children.Add(showLog);
            body.Children.Add(log);
        }

        // Footer line: the arena always, and the result id only when ReplayId is non-empty.
        body.Children.Add(new TextBlock
        {
            Text = m.ArenaLabel + (string.IsNullOrEmpty(m.ReplayId) ? "" : "  ·  result " + m.ReplayId),
            FontSize = 11,
            Opacity = 0.45,
            Margin = new Thickness(0, 10, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis
        });
    }

    // one player's whole matchup on one row: who they were, then each of
    // the named steps with its value underneath, and whatever happened to
    // them in a column at the right
    private UIElement PlayerRow(MatchPlayerRow row)
    {
        // Focus wins over highlight: a row carrying both flags gets only the faint red focus tint.
        var grid = new Grid { Margin = new Thickness(0, 2, 0, 2) };
        if (row.IsFocus)
        {
            grid.Background = new SolidColorBrush(Color.FromArgb(0x14, 0xDC, 0x35, 0x45));
        }
        else if (row.IsHighlight)
        {
            // the same colour highlighted players are marked with in the
            // match headings
            grid.Background = new SolidColorBrush(Color.FromArgb(0x18, Info.R, Info.G, Info.B));
        }

        // One 150-wide name column, one 92-wide column per step, then a star column for
        // happenings; three steps give five columns, with happenings in column 4.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
        foreach (var _ in row.Steps) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(92) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var who = new StackPanel { Margin = new Thickness(6, 4, 6, 4) };
        who.Children.Add(new TextBlock
        {
            Text = row.Name,
            FontSize = 13,
            FontWeight = row.IsFocus ? FontWeights.SemiBold : FontWeights.Normal,
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        if (!string.IsNullOrEmpty(row.TeamText))
        {
            who.Children.Add(new TextBlock { Text = row.TeamText, FontSize = 10, Opacity = 0.5 });
        }
        grid.Children.Add(who);

        // Starts after the name column and ends, after the loop, pointing at the star column used
        // for happenings.
        var column = 1;
        foreach (var step in row.Steps)
        {
            var cell = new StackPanel { Margin = new Thickness(4, 4, 4, 4) };
            cell.Children.Add(new TextBlock
            {
                Text = step.Label.ToUpperInvariant(),
                FontSize = 9,
                Opacity = 0.45
            });
            // Step tone: "ok" shows green, "bad" shows red and semibold, any other value shows dim
            // white.
            cell.Children.Add(new TextBlock
            {
                Text = step.Value,
                FontSize = 12,
                FontWeight = step.Tone == "bad" ? FontWeights.SemiBold : FontWeights.Normal,
                Foreground = new SolidColorBrush(step.Tone == "ok" ? Ok
                    : step.Tone == "bad" ? Danger
                    : Color.FromArgb(0x70, 0xFF, 0xFF, 0xFF))
            });
            if (!string.IsNullOrEmpty(step.Sub))
            {
                cell.Children.Add(new TextBlock { Text = step.Sub, FontSize = 10, Opacity = 0.5 });
            }
            Grid.SetColumn(cell, column++);
            grid.Children.Add(cell);
        }

        // Both branches yield a WrapPanel, so margin and alignment are set once below for either
        // case; only the empty case gets the placeholder text.
        var verdict = row.Happenings.Count == 0
            ? new WrapPanel()
            : ChipRow(row.Happenings);
        if (row.Happenings.Count == 0)
        {
            verdict.Children.Add(new TextBlock
            {
                Text = "Nothing went wrong",
                FontSize = 11,
                Opacity = 0.45,
                Margin = new Thickness(0, 6, 0, 0)
            });
        }
        verdict.Margin = new Thickness(4, 2, 4, 2);
        verdict.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(verdict, column);
        grid.Children.Add(verdict);

        return grid;
    }

    /// <summary>
    /// Shows the current state as a chip with its explanation; the note box and ruling buttons are
    /// added only when the ruling allows it.
    /// </summary>
    private UIElement RulingBlock(MatchRuling r)
    {
        var block = new Border
        {
            Background = (Brush)Application.Current.FindResource("SurfaceBrush"),
            BorderBrush = new SolidColorBrush(Color.FromArgb(0x30, 0xFF, 0xFF, 0xFF)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(10),
            Margin = new Thickness(0, 10, 0, 0)
        };
        var stack = new StackPanel();
        block.Child = stack;

        stack.Children.Add(Eyebrow("RULING", top: 0));

        // The single state chip is wrapped in an array so ChipRow can be reused; the explanation
        // is then appended into the same WrapPanel so it flows beside the chip.
        var state = ChipRow(new[] { r.State });
        state.Children.Add(new TextBlock
        {
            Text = r.StateText,
            FontSize = 12,
            Opacity = 0.65,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(6, 0, 0, 0)
        });
        stack.Children.Add(state);

        // Without permission to rule, the block ends after the state line.
        if (!r.CanRule) return block;

        stack.Children.Add(new TextBlock
        {
            Text = "NOTE FOR THE RECORD (OPTIONAL)",
            FontSize = 10,
            Opacity = 0.5,
            Margin = new Thickness(0, 8, 0, 4)
        });
        // Limited to 300 characters; its text is read when a ruling is triggered, so whatever it
        // holds at that moment is what gets sent.
        var note = new TextBox { MaxLength = 300, FontSize = 13, Padding = new Thickness(6, 4, 6, 4) };
        stack.Children.Add(note);

        var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        // Each button is shown only when its label is non-empty, so a ruling can offer either,
        // both or neither action.
        if (!string.IsNullOrEmpty(r.AccidentalLabel))
        {
            var acc = new Button
            {
                Content = r.AccidentalLabel.ToUpperInvariant(),
                Style = (Style)Application.Current.FindResource("MiniButton"),
                Padding = new Thickness(12, 6, 12, 6),
                Margin = new Thickness(0, 0, 10, 0),
                FontSize = 12,
                FontWeight = FontWeights.SemiBold
            };
            // The accidental ruling goes through a confirmation popup carrying the case's confirm
            // text; Rule is called from the callback handed to ShowPopup, not by the click itself.
            acc.Click += (_, _) => PopupVisualizer.ShowPopup(new ConfirmPopup(
                "RULE IT AN ACCIDENT",
                r.AccidentalConfirmText,
                "TAKE IT BACK",
                "CANCEL",
                false), c =>
            {
                Rule(r, "accidental", note.Text, acc);
            }, null);
            row.Children.Add(acc);
        }
        if (!string.IsNullOrEmpty(r.ConfirmLabel))
        {
            var con = new Button
            {
                // the destructive style: confirming a dodge is a serious,
                // deliberate action and should look like one
                Content = r.ConfirmLabel.ToUpperInvariant(),
                Style = (Style)Application.Current.FindResource("DestructiveMiniButton"),
                Padding = new Thickness(12, 6, 12, 6),
                FontSize = 12,
                FontWeight = FontWeights.SemiBold
            };
            // Confirming calls Rule straight from the click with no confirmation popup; the
            // destructive style is the only signal.
            con.Click += (_, _) => Rule(r, "confirmed", note.Text, con);
            row.Children.Add(con);
        }
        stack.Children.Add(row);

        stack.Children.Add(new TextBlock
        {
            Text = r.Help,
            FontSize = 11,
            Opacity = 0.5,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 0)
        });
        return block;
    }

    /// <summary>
    /// The pressed button is made unclickable and dimmed while the request runs, so a second click
    /// cannot send a duplicate ruling; any exception is turned into a failed result carrying its
    /// message.
    /// </summary>
    private async void Rule(MatchRuling r, string ruling, string? note, System.Windows.Controls.Button sender)
    {
        sender.IsHitTestVisible = false;
        sender.Opacity = 0.4;
        (bool ok, string error) done = (false, "");
        try
        {
            done = await MatchesApi.Rule(AuthManager.CurentUser.AuthInfo(),
                r.TargetKind, r.TargetId, ruling, note);
        }
        catch (Exception ex)
        {
            done = (false, ex.Message);
        }

        Dispatcher.Invoke(() =>
        {
            sender.IsHitTestVisible = true;
            sender.Opacity = 1;
            // The message is the error text when one exists, otherwise "Done." on success or a
            // generic refusal on failure; a result of (false, "") shows "The server refused the
            // ruling."
            PopupVisualizer.ShowPopup(new MessagePopup(
                done.ok ? "RULED" : "NOT RULED",
                string.IsNullOrEmpty(done.error)
                    ? (done.ok ? "Done." : "The server refused the ruling.")
                    : done.error!,
                false
            ), null, null);
            // On success the whole panel reloads, rebuilding this card from fresh data, and then
            // the owner's callback runs.
            if (done.ok)
            {
                Reload();
                _onRuled?.Invoke();
            }
        });
    }

    /// <summary>
    /// One chip per item, in order; an empty sequence gives an empty panel that still keeps its
    /// margin.
    /// </summary>
    private static WrapPanel ChipRow(IEnumerable<MatchChip> chips)
    {
        var panel = new WrapPanel { Margin = new Thickness(0, 2, 0, 2) };
        foreach (var chip in chips)
        {
            panel.Children.Add(Chip(chip));
        }
        return panel;
    }

    /// <summary>
    /// Chip fill uses alpha 0x26 (about 15%) and the border 0x60 (about 38%) of the tone, with the
    /// text in the full tone; unknown tones get light grey.
    /// </summary>
    private static UIElement Chip(MatchChip c)
    {
        var tone = c.Tone switch
        {
            "ok" => Ok,
            "warn" => Warn,
            "danger" => Danger,
            "info" => Info,
            _ => Color.FromRgb(0xC8, 0xC8, 0xC8),
        };
        var border = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(0x26, tone.R, tone.G, tone.B)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(0x60, tone.R, tone.G, tone.B)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(6, 1, 6, 1),
            Margin = new Thickness(0, 2, 6, 2),
            Child = new TextBlock
            {
                Text = c.Text,
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(tone)
            }
        };
        return border;
    }

    /// <summary>
    /// Section heading in small caps style: text is uppercased, and the top margin lets callers
    /// tighten it, as RulingBlock does with zero.
    /// </summary>
    private static TextBlock Eyebrow(string text, double top = 10) => new()
    {
        Text = text.ToUpperInvariant(),
        FontSize = 10,
        FontWeight = FontWeights.SemiBold,
        Opacity = 0.5,
        Margin = new Thickness(0, top, 0, 4)
    };

    /// <summary>
    /// Small, dimmed wrapping line for placeholders and notes; a null text becomes empty rather
    /// than throwing.
    /// </summary>
    private static TextBlock Quiet(string text) => new()
    {
        Text = text ?? "",
        FontSize = 12,
        Opacity = 0.55,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 4, 0, 4)
    };
}
