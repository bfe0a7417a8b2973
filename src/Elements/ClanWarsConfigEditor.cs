/*
 * Builds a collapsible WPF card that edits one arena's clan wars settings. It turns a
 * ClanWarsArenaConfig into checkboxes, text boxes and map pools by team size, and reads them back
 * again. SetValue loads a config into the controls and into in-memory sets, SetPatch supplies the
 * workshop entry whose maps and armies the lists are built from, and GetValue reads everything
 * back, clamping numbers and falling back to defaults. Army ids and the four map pools live in
 * fields rather than in controls, so their tick lists are rebuilt whenever the patch, the shown
 * team size or the own-armies choice changes. Edits inside the body bubble up to handlers that
 * rewrite the header summary, and SizeProblems and DateProblem let a save dialog refuse settings
 * that cannot be played or stored.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using QuabeVio.ObtenoKit.Data;
using QuabeVio.Shared.Data.Arenas.Quickmatch;
using QuabeVio.Shared.Data.Clans;
using QuabeVio.Shared.Data.Ladders;
using QuabeVio.Shared.Data.Maps;
using QuabeVio.WorkshopKit.Data;

namespace QuabeVio.MissionControl.Elements
{
    /// <summary>
    /// The clan wars section of an arena's quickmatch settings.
    ///
    /// A collapsible card: a header with a one-line summary, and the settings beneath.
    /// </summary>
    public class ClanWarsConfigEditor : UserControl
    {
        /// <summary>
        /// The boxes _size1 to _size4 stand for 1v1 to 4v4. TickedSizes reads them in that order,
        /// so every list of sizes built from them is ascending.
        /// </summary>
        private readonly CheckBox _enabled;
        private readonly CheckBox _offer;
        private readonly CheckBox _size1;
        private readonly CheckBox _size2;
        private readonly CheckBox _size3;
        private readonly CheckBox _size4;
        private readonly CheckBox _reduceRepeats;
        private readonly CheckBox _randomArmies;
        private readonly CheckBox _ownArmies;
        /// <summary>
        /// Holds one labeled tick per patch army, plus orange lines for saved army ids the patch
        /// lacks. RebuildArmies clears and refills it.
        /// </summary>
        private readonly WrapPanel _armyTicks;
        /// <summary>
        /// Army ids ticked for clan wars. The ticks add and remove ids here directly. GetValue
        /// saves this set only when the own-armies box is ticked; otherwise it saves null.
        /// </summary>
        private HashSet<int> _armies = new HashSet<int>();

        /// <summary>True while the army ticks are still to be filled with this patch's armies.</summary>
        private bool _armiesFromPatch = true;
        /// <summary>
        /// These text fields hold raw text and are not checked while the user types. GetValue
        /// parses each one with Int, which gives a fallback and clamps to a range.
        /// </summary>
        private readonly TextBox _veto;
        private readonly TextBox _spot;
        private readonly TextBox _army;
        private readonly TextBox _grace;
        private readonly TextBox _pause;
        private readonly TextBox _preseason;
        private readonly TextBox _minSeries;
        private readonly TextBox _medalMin;
        private readonly TextBox _maxGap;
        private readonly TextBox _minUnique;
        /// <summary>
        /// The Tag of each item (none, date or recurring) is the season mode that GetValue saves.
        /// The shown Content is never read back.
        /// </summary>
        private readonly ComboBox _seasonMode;
        private readonly TextBox _seasonDate;
        private readonly TextBox _recurMonths;
        /// <summary>
        /// _maps lists the map ticks for the pool of _poolSize, _poolSizes holds one button per
        /// team size, and _mapCount states how many maps the shown pool has.
        /// </summary>
        private readonly StackPanel _maps;
        private readonly WrapPanel _poolSizes;
        private readonly TextBlock _mapCount;

        /// <summary>One map pool per team size.</summary>
        private Dictionary<int, HashSet<string>> _pools = NewPools();

        /// <summary>
        /// The team size whose pool the map list currently shows and edits. It is always one of the
        /// keys 1 to 4 of _pools.
        /// </summary>
        private int _poolSize = 1;

        /// <summary>
        /// Creates four empty pools keyed 1 to 4. SetValue replaces _pools with a fresh set on each
        /// load, so no map carries over from an earlier config.
        /// </summary>
        private static Dictionary<int, HashSet<string>> NewPools() =>
            Enumerable.Range(1, 4).ToDictionary(z => z, z => new HashSet<string>());

        /// <summary>A pool saved before the pools were split by team size. Null once split.</summary>
        private List<string> _legacyPool;

        /// <summary>
        /// The workshop entry whose Maps and Factions feed the map and army lists. SetPatch sets
        /// it.
        /// </summary>
        private ObtenoWorkshopEntry _patch;

        /// <summary>Start spots per map, loaded from the patch.</summary>
        public static readonly Dictionary<string, Dictionary<string, int>> SpotsByArena =
            new Dictionary<string, Dictionary<string, int>>();

        /// <summary>
        /// _body is what IsExpanded shows or hides, and _card wraps the header and the body.
        /// _summary, _toggleText and _chevron make up the header.
        /// </summary>
        private readonly StackPanel _body;
        private readonly Border _card;
        private readonly TextBlock _summary;
        private readonly TextBlock _toggleText;
        private readonly System.Windows.Shapes.Path _chevron;

        public bool IsExpanded
        {
            // The expanded state is read straight from the body's visibility, so no separate flag
            // has to be kept in step.
            get => _body.Visibility == Visibility.Visible;
            set
            {
                _body.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
                // Expanded, the card gets a solid dark grey background; collapsed, it gets a 10%
                // white overlay.
                _card.Background = value
                    ? new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x37, 0x37, 0x37))
                    : new SolidColorBrush(Colors.White) { Opacity = 0.10 };
                // The chevron path points down. Turning it 180 degrees about its centre makes it
                // point up while the body is open.
                _chevron.RenderTransform = new System.Windows.Media.RotateTransform(value ? 180 : 0);
                _toggleText.Text = value ? "Hide settings" : "Show all settings";
            }
        }

        public ClanWarsConfigEditor()
        {
            // Check only sets the tooltip. The visible label and the accessible name come from
            // Labeled when each box is placed below.
            _enabled = Check("Clan wars are on in this arena");
            _offer = Check("Offer \"accept as clan war\" on quickmatch matches between two clans");
            _size1 = Check("1v1");
            _size2 = Check("2v2");
            _size3 = Check("3v3");
            _size4 = Check("4v4");
            _reduceRepeats = Check("Repeat wars against the same clan count for less");
            _randomArmies = Check("Random armies only");
            _ownArmies = Check("Choose the clan wars armies here");
            _armyTicks = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
            _armies = new HashSet<int>();
            _armiesFromPatch = true;
            _veto = Box();
            _spot = Box();
            _army = Box();
            _grace = Box();
            _pause = Box();
            _preseason = Box();
            _minSeries = Box();
            _medalMin = Box();
            _maxGap = Box();
            _minUnique = Box();
            _seasonMode = new ComboBox { Width = 200, HorizontalAlignment = HorizontalAlignment.Left };
            _seasonDate = Box(160);
            _recurMonths = Box();
            _maps = new StackPanel();
            _poolSizes = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
            _mapCount = Hint("");

            // The body starts collapsed. The IsExpanded = false further down also sets the
            // matching card colour, chevron angle and button text.
            _body = new StackPanel { Margin = new Thickness(12, 0, 12, 12), Visibility = Visibility.Collapsed };
            _card = new Border
            {
                CornerRadius = new CornerRadius(4),
                Margin = new Thickness(0, 14, 0, 4),
            };
            _summary = new TextBlock
            {
                FontSize = 12,
                Foreground = new SolidColorBrush(Color.FromArgb(0x99, 0xFF, 0xFF, 0xFF)),
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, 2, 0, 0),
            };
            _toggleText = new TextBlock
            {
                FontSize = 13,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(6, 0, 0, 0),
            };
            // The path is fitted uniformly into 12 by 12 with its transform origin at the centre,
            // so IsExpanded spins it in place.
            _chevron = new System.Windows.Shapes.Path
            {
                Stretch = System.Windows.Media.Stretch.Uniform,
                Width = 12,
                Height = 12,
                Fill = new SolidColorBrush(Color.FromArgb(0xA5, 0xFF, 0xFF, 0xFF)),
                VerticalAlignment = VerticalAlignment.Center,
                RenderTransformOrigin = new System.Windows.Point(0.5, 0.5),
                Data = System.Windows.Media.Geometry.Parse(
                    "M1.646,4.646 A0.5,0.5 0 0 1 2.354,4.646L8,10.293 L13.646,4.646 A0.5,0.5 0 0 1 14.354,5.354L8.354,11.354 A0.5,0.5 0 0 1 7.646,11.354L1.646,5.354 A0.5,0.5 0 0 1 1.646,4.646"),
            };

            _body.Children.Add(
                Labeled(_enabled, "Clan wars are on in this arena"));
            _body.Children.Add(
                Labeled(_offer, "Offer \"accept as clan war\" on quickmatch matches between two clans"));

            _body.Children.Add(Label("TEAM SIZES"));
            var sizes = new StackPanel { Orientation = Orientation.Horizontal };
            sizes.Children.Add(Labeled(_size1, "1v1"));
            sizes.Children.Add(Labeled(_size2, "2v2"));
            sizes.Children.Add(Labeled(_size3, "3v3"));
            sizes.Children.Add(Labeled(_size4, "4v4"));
            _body.Children.Add(sizes);
            _body.Children.Add(Hint(
                "A party of N searches NvN. Sizes left unticked are refused. Each ticked size needs at least 3 maps in its own pool below."));

            // Ticking or unticking a size changes whether its pool is in use. UpdateCount
            // therefore refreshes the count line, the pool buttons and the summary.
            foreach (var box in new[] { _size1, _size2, _size3, _size4 })
            {
                box.Checked += (_, _) => UpdateCount();
                box.Unchecked += (_, _) => UpdateCount();
            }

            _body.Children.Add(Label("MATCHING"));
            _body.Children.Add(Row(
                "Largest rating gap (0 = no limit)", _maxGap, null, null));
            _body.Children.Add(Hint(
                "With no limit, a clan is matched straight away with the closest-rated clan searching at the same size. Only set a gap when enough clans play that waiting for a closer match makes sense."));
            _body.Children.Add(Labeled(_reduceRepeats, "Repeat wars against the same clan count for less"));
            _body.Children.Add(Hint(
                "Within 7 days, wars 1 to 3 against the same clan count fully, 4 to 6 half, from the 7th a quarter. They are always matched. Untick to count every war fully."));

            _body.Children.Add(Label("ARMIES"));
            _body.Children.Add(Labeled(_randomArmies, "Random armies only"));
            _body.Children.Add(Hint(
                "Every player gets a random army from the allowed ones and nobody picks. Quickmatch here is not affected."));

            _body.Children.Add(Labeled(_ownArmies, "Choose the clan wars armies here"));
            _body.Children.Add(Hint(
                "Unticked, a clan war allows the armies the quickmatch mode of the same size allows. Ticked, only the armies ticked below can be picked or rolled."));
            _body.Children.Add(_armyTicks);
            // The army ticks are enabled only while this box is ticked, so they are rebuilt
            // whenever it changes.
            _ownArmies.Checked += (_, _) => RebuildArmies();
            _ownArmies.Unchecked += (_, _) => RebuildArmies();

            _body.Children.Add(Label("TIMERS (SECONDS)"));
            _body.Children.Add(Row(
                "Map veto per side", _veto,
                "Spot placement", _spot, "Army pick", _army));
            _body.Children.Add(Row(
                "Wait for absent players", _grace, "Pause between games", _pause, null, null));
            // The numbers in this hint and in the unique-player hint below only go into the text.
            // The values saved when a box cannot be parsed come from GetValue's own fallbacks.
            int arm = 45;
            _body.Children.Add(Hint($"Veto and spot placement default to 20 seconds and the army pick to {arm}. A player who has not picked an army in time gets a random one. A player still missing when the wait runs out forfeits the war for their side. Between games any player can ask for a pause of this length; it starts when most of the players in the war vote yes. 0 turns the pause off."));

            _body.Children.Add(Label("SEASON"));
            // SetValue picks the index from the stored mode, and GetValue reads the Tag of the
            // selected item back.
            _seasonMode.Items.Add(new ComboBoxItem { Content = "No end date", Tag = "none" });
            _seasonMode.Items.Add(new ComboBoxItem { Content = "Ends on a date", Tag = "date" });
            _seasonMode.Items.Add(new ComboBoxItem { Content = "Recurring every N months", Tag = "recurring" });
            _seasonMode.SelectedIndex = 0;
            _body.Children.Add(_seasonMode);
            _body.Children.Add(
                Row("End date (YYYY-MM-DD)", _seasonDate,
                    "Every N months", _recurMonths,
                    "Pre-season days", _preseason));
            _body.Children.Add(Hint(
                "When a season ends the top three clans and players get medals, and the next season opens after the pre-season. Clans that played are entered automatically."));

            _body.Children.Add(Row(
                "Wars to be ranked", _minSeries,
                "Wars for a member's medal", _medalMin));

            _body.Children.Add(Label("WHO CAN PLAY"));
            _body.Children.Add(
                Row("Different players a chapter needs (0 = no rule)", _minUnique, null, null));
            int uniq = 4;
            int uniqDays = 60, uniqGames = 5;
            _body.Children.Add(Hint(
                $"A chapter can only search or accept clan wars here with this many different people who each played {uniqGames} games in this arena in the last {uniqDays} days. Accounts linked by a shared device count as one person, and alt-immune accounts count on their own. Default {uniq}."));

            _body.Children.Add(Label("CLAN WARS MAP POOLS"));
            _body.Children.Add(Hint(
                "Each team size has its own pool. Three maps are drawn from it for each game and each side vetoes one, so every ticked size needs at least three. Only maps with a start spot for every player are listed, smallest first."));
            _body.Children.Add(_poolSizes);
            _body.Children.Add(_mapCount);
            var mapScroll = new Border
            {
                BorderBrush = new SolidColorBrush(Color.FromArgb(0x33, 0xFF, 0xFF, 0xFF)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(8),
                Child = _maps,
                Margin = new Thickness(0, 4, 0, 0),
            };
            _body.Children.Add(mapScroll);

            // A left click anywhere on the header row toggles the card, not only a click on the
            // button.
            var chevronWrap = new Grid
            {
                Margin = new Thickness(12, 10, 8, 10),
                Cursor = System.Windows.Input.Cursors.Hand,
                Background = System.Windows.Media.Brushes.Transparent,
            };
            chevronWrap.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            chevronWrap.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var headerText = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            headerText.Children.Add(new TextBlock { Text = "CLAN WARS", FontSize = 14 });
            headerText.Children.Add(_summary);
            chevronWrap.Children.Add(headerText);

            var markContent = new StackPanel { Orientation = Orientation.Horizontal };
            markContent.Children.Add(_chevron);
            markContent.Children.Add(_toggleText);
            var mark = new Button
            {
                Style = (Style)Application.Current.FindResource("MiniButton"),
                Content = markContent,
                Padding = new Thickness(12, 5, 12, 5),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(12, 0, 0, 0),
            };
            AutomationProperties.SetName(mark, "Show or hide clan wars settings");
            mark.Click += (_, _) => IsExpanded = !IsExpanded;
            Grid.SetColumn(mark, 1);
            chevronWrap.Children.Add(mark);

            chevronWrap.MouseLeftButtonUp += (_, _) => IsExpanded = !IsExpanded;

            var stack = new StackPanel();
            stack.Children.Add(chevronWrap);
            stack.Children.Add(_body);
            _card.Child = stack;

            // Setting IsExpanded here, after _card, _chevron and _toggleText exist, gives the card
            // its collapsed colours and text.
            IsExpanded = false;

            // Any edit renews the one-line summary of what this arena's clan wars are set to.
            _body.AddHandler(CheckBox.CheckedEvent, new RoutedEventHandler((_, _) => UpdateSummary()));
            // These are bubbling handlers on the body, so they also cover the map and army ticks
            // that RebuildMaps and RebuildArmies add later. Each runs after the tick's own handler
            // has updated _armies or the pool, so the summary sees the new counts.
            _body.AddHandler(CheckBox.UncheckedEvent, new RoutedEventHandler((_, _) => UpdateSummary()));
            _body.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler((_, _) => UpdateSummary()));
            _body.AddHandler(Selector.SelectionChangedEvent, new SelectionChangedEventHandler((_, _) => UpdateSummary()));

            Content = _card;
            // Loading a null config puts the controls into the off state, with the default
            // numbers.
            SetValue(null);
        }

        /// <summary>
        /// The collapsed summary: what this arena's clan wars are set to, read at a glance.
        /// </summary>
        private void UpdateSummary()
        {
            // When clan wars are off, the summary says only that, in the normal grey, whatever the
            // other settings are.
            if (_enabled.IsChecked != true)
            {
                _summary.Text = "Off in this arena";
                _summary.Foreground = new SolidColorBrush(Color.FromArgb(0x99, 0xFF, 0xFF, 0xFF));
                return;
            }
            var sizes = TickedSizes();
            var parts = new List<string> { "On" };
            // With 1v1 and 3v3 ticked, this part reads "1v1, 3v3".
            parts.Add(sizes.Count == 0
                ? "no team size ticked"
                : string.Join(", ", sizes.Select(z => z + "v" + z)));
            if (_offer.IsChecked == true)
            {
                parts.Add("offered on quickmatch");
            }
            // With own armies ticked and 3 ids this gives "3 armies", and with 1 id "1 army".
            // Random armies only turns it into "random 3 armies".
            string armies = _ownArmies.IsChecked == true
                ? _armies.Count + " arm" + (_armies.Count == 1 ? "y" : "ies")
                : "quickmatch armies";
            parts.Add(_randomArmies.IsChecked == true ? "random " + armies : armies);
            if (sizes.Count > 0)
            {
                // The counts come from the pools of the ticked sizes, for example "maps 2v2 4, 3v3
                // 2". Unticked sizes are left out.
                parts.Add("maps " + string.Join(
                    ", ", sizes.Select(z => z + "v" + z + " " + _pools[z].Count)));
            }
            string smode = (_seasonMode.SelectedItem as ComboBoxItem)?.Tag as string ?? "none";
            string sdate = (_seasonDate.Text ?? "").Trim();
            // "no season end" is shown when the mode is none or the date box is blank. The date is
            // shown as typed, not parsed, so the summary can show a date that GetValue would drop.
            parts.Add(smode == "none" || sdate == ""
                ? "no season end"
                : smode == "recurring"
                    ? "season ends " + sdate + ", then every " + (_recurMonths.Text ?? "").Trim() + " months"
                    : "season ends " + sdate);
            _summary.Text = string.Join("  ·  ", parts);
            // The summary turns orange red when no size is ticked, or when any ticked size has
            // fewer than 3 maps in its pool.
            var low = sizes.Count == 0 || sizes.Any(z => _pools[z].Count < 3);
            _summary.Foreground = low
                ? System.Windows.Media.Brushes.OrangeRed
                : new SolidColorBrush(Color.FromArgb(0x99, 0xFF, 0xFF, 0xFF));
            // The line is trimmed with an ellipsis, so the tooltip carries the full text.
            _summary.ToolTip = _summary.Text;
        }

        /// <summary>
        /// Creates a bare 20 by 20 checkbox with no content; the name only becomes its tooltip.
        /// </summary>
        private static CheckBox Check(string name) => new CheckBox
        {
            Width = 20,
            Height = 20,
            VerticalAlignment = VerticalAlignment.Center,
            ToolTip = name,
        };

        private static FrameworkElement Labeled(
            CheckBox box, string text, System.Windows.Media.Brush foreground = null, double width = double.NaN)
        {
            // The box has no content of its own, so the label text also serves as its accessible
            // name.
            AutomationProperties.SetName(box, text);
            var label = new TextBlock
            {
                Text = text,
                FontSize = 14,
                Foreground = foreground ?? System.Windows.Media.Brushes.White,
                Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Cursor = System.Windows.Input.Cursors.Hand,
            };
            // Clicking the label toggles the box: checked becomes unchecked, and unchecked or null
            // becomes checked. The box then raises its Checked or Unchecked event as it would for
            // a direct click.
            label.MouseLeftButtonUp += (_, _) => box.IsChecked = box.IsChecked != true;
            // The width defaults to NaN, which WPF treats as automatic size. Army and map ticks
            // pass fixed widths so that they line up in columns.
            var row = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 4, 18, 4),
                Width = width,
                Background = System.Windows.Media.Brushes.Transparent,
            };
            row.Children.Add(box);
            row.Children.Add(label);
            return row;
        }

        private static TextBox Box(double width = 90) => new TextBox
        {
            Width = width,
            Height = 32,
            FontSize = 14,
            Padding = new Thickness(6, 4, 6, 4),
            HorizontalAlignment = HorizontalAlignment.Left,
        };

        private static TextBlock Label(string t) => new TextBlock
        {
            Text = t, FontSize = 14, Margin = new Thickness(0, 12, 0, 5),
        };

        private static TextBlock Hint(string t) => new TextBlock
        {
            Text = t,
            FontSize = 13,
            FontStyle = FontStyles.Italic,
            Foreground = new SolidColorBrush(Color.FromArgb(0x66, 0xFF, 0xFF, 0xFF)),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 0),
        };

        /// <summary>
        /// Lays out up to three labeled text boxes side by side. A pair whose box is null is
        /// skipped, so callers pass null, null for unused slots.
        /// </summary>
        private static FrameworkElement Row(string l1, TextBox b1, string l2, TextBox b2, string l3 = null, TextBox b3 = null)
        {
            var panel = new WrapPanel();
            foreach (var (l, b) in new (string, TextBox)[] { (l1, b1), (l2, b2), (l3, b3) })
            {
                if (b == null)
                {
                    continue;
                }
                var col = new StackPanel { Margin = new Thickness(0, 0, 20, 6) };
                col.Children.Add(new TextBlock
                {
                    Text = l,
                    FontSize = 12,
                    Foreground = new SolidColorBrush(Color.FromArgb(0x99, 0xFF, 0xFF, 0xFF)),
                });
                col.Children.Add(b);
                panel.Children.Add(col);
            }
            return panel;
        }

        // ---------- patch wiring ----------

        public void SetPatch(ObtenoWorkshopEntry patch, string arenaId)
        {
            // _patch must be set before SplitLegacyPool runs, because it reads the patch's maps to
            // place a pending flat pool.
            _patch = patch;
            SplitLegacyPool();
            // The spot table is stored only when at least one map reports start spots. Otherwise
            // any earlier table for this arena is removed, so SizeProblems gets no table at all
            // rather than one full of zeros.
            if (!string.IsNullOrEmpty(arenaId) && patch.Maps != null &&
                patch.Maps.Any(m => (m.Spots?.Count ?? 0) > 0))
            {
                // Map ids can repeat, and each id keeps the largest spot count among its copies.
                // For example, two entries with the same id and 4 and 6 spots store 6.
                var spots = patch.Maps
                    .Where(m => !string.IsNullOrEmpty(m.Id))
                    .GroupBy(m => m.Id)
                    .ToDictionary(g => g.Key, g => g.Max(m => m.Spots?.Count ?? 0));
                SpotsByArena[arenaId] = spots;
            }
            else if (!string.IsNullOrEmpty(arenaId))
            {
                SpotsByArena.Remove(arenaId);
            }
            // Both lists depend on the patch, so they are rebuilt only after the spot table and
            // any pending split are settled.
            RebuildMaps();
            RebuildArmies();
        }

        /// <summary>
        /// Armies with negative ids are dropped, and a repeated id keeps its first entry, so each
        /// id gets exactly one tick.
        /// </summary>
        private List<ObtenoFaction> PatchArmies() =>
            (_patch.Factions ?? new List<ObtenoFaction>())
                .Where(f => f.Id >= 0)
                .GroupBy(f => f.Id)
                .Select(g => g.First())
                .ToList();

        private void RebuildArmies()
        {
            _armyTicks.Children.Clear();
            var armies = PatchArmies();
            // After a load with no saved army list, the first rebuild ticks every patch army and
            // then clears the flag, so later rebuilds keep the user's choices. If the patch has no
            // armies, the flag stays set until a patch with armies arrives.
            if (_armiesFromPatch && armies.Count > 0)
            {
                _armies = armies.Select(f => f.Id).ToHashSet();
                _armiesFromPatch = false;
            }
            bool own = _ownArmies.IsChecked == true;
            foreach (var f in armies)
            {
                int id = f.Id;
                var c = Check(f.Name);
                // Ticks show the contents of _armies even while disabled, so the saved choice
                // stays visible when own armies is off. id is copied on each loop pass, so each
                // handler edits its own army.
                c.IsChecked = _armies.Contains(id);
                c.IsEnabled = own;
                c.Checked += (_, _) => _armies.Add(id);
                c.Unchecked += (_, _) => _armies.Remove(id);
                var l = Labeled(c, f.Name,
                    own ? System.Windows.Media.Brushes.White
                        : new SolidColorBrush(Color.FromArgb(0x66, 0xFF, 0xFF, 0xFF)),
                    width: 160);
                l.IsEnabled = own;
                _armyTicks.Children.Add(l);
            }
            // Saved ids that are missing from the patch get an orange line instead of a tick, but
            // they stay in _armies and are still saved. Nothing is listed while the patch has no
            // armies, since then every id would look missing.
            foreach (int id in _armies.Where(id => armies.Count > 0 &&
                        !armies.Any(f => f.Id == id)).OrderBy(id => id))
            {
                _armyTicks.Children.Add(new TextBlock
                {
                    Text = $"Army {id} (not in this patch)",
                    FontSize = 13,
                    Foreground = System.Windows.Media.Brushes.OrangeRed,
                    Margin = new Thickness(0, 4, 18, 4),
                    VerticalAlignment = VerticalAlignment.Center,
                });
            }
        }

        /// <summary>
        /// Why one size can not be played here, for the save dialog: a ticked size
        /// needs three maps whose start spots are all used. Empty when all is well.
        /// </summary>
        public static List<string> SizeProblems(string arenaId, ClanWarsArenaConfig c)
        {
            var problems = new List<string>();
            // A null config yields no problems.
            if (c == null)
            {
                return problems;
            }
            // Without an arena id or a stored spot table, spots stays null and is passed to
            // PoolFor as it is.
            Dictionary<string, int> spots = null;
            if (!string.IsNullOrEmpty(arenaId))
            {
                SpotsByArena.TryGetValue(arenaId, out spots);
            }
            // Each ticked size is checked once, smallest first, even if the list repeats a size.
            foreach (int size in (c.TeamSizes ?? new List<int>()).Distinct().OrderBy(x => x))
            {
                // n counts what PoolFor returns for this size with the spot table. For example, a
                // 3v3 pool that counts 2 gives the message asking for 3 maps with 6 or more start
                // spots.
                int n = c.PoolFor(size, spots).Count;
                if (n < 3)
                {
                    problems.Add(
                        $"Clan wars: the {size}v{size} pool needs at least 3 maps " +
                        $"with {size * 2} or more start spots (it has {n}). " +
                        $"Add maps or untick {size}v{size}.");
                }
            }
            // Only an explicit empty army list counts here, since null means the quickmatch armies
            // are used. The check applies only while clan wars are on.
            if (c.Enabled && c.AllowedArmies != null && c.AllowedArmies.Count == 0)
            {
                problems.Add(
                    "Clan wars: tick at least one army, or untick \"Choose the clan wars armies here\".");
            }
            return problems;
        }

        // ---------- map pools by team size ----------

        private static int SpotsOf(ObtenoMap m) => m.Spots?.Count ?? 0;

        /// <summary>
        /// A pool saved before the pools were split by team size goes into every
        /// size it really fits: exactly its spot count, or the smaller one while
        /// the patch's spot counts are not known yet.
        /// </summary>
        private void SplitLegacyPool()
        {
            // Nothing happens until there is both a pending pool and a patch with maps. Until then
            // the pool stays pending, and GetValue saves it as a flat pool.
            var maps = _patch.Maps ?? new List<ObtenoMap>();
            if (_legacyPool == null || maps.Count == 0)
            {
                return;
            }
            // If no map reports spots, every pending id goes into all four pools.
            bool spotsKnown = maps.Any(m => SpotsOf(m) > 0);
            foreach (int size in _pools.Keys)
            {
                // Otherwise an id goes only into the size whose player count equals its spot
                // count. A map with 4 spots goes into 2v2, while a map with 5 spots, or an id not
                // in the patch, goes into no pool.
                foreach (string id in _legacyPool.Where(id => !spotsKnown ||
                         maps.Any(m => m.Id == id && SpotsOf(m) == size * 2)))
                {
                    _pools[size].Add(id);
                }
            }
            // Clearing the pending pool makes the split happen only once. From then on, GetValue
            // saves the pools by size.
            _legacyPool = null;
        }

        private List<int> TickedSizes()
        {
            // Returns the ticked sizes in ascending order, or an empty list when none is ticked.
            return new[] { (_size1, 1), (_size2, 2), (_size3, 3), (_size4, 4) }
                .Where(t => t.Item1.IsChecked == true).Select(t => t.Item2).ToList();
        }

        private void RebuildPoolSizes()
        {
            // One button is made for each of the four pools, ticked or not. The shown size is
            // drawn at full opacity in semibold, and the others are dimmed to 0.55.
            _poolSizes.Children.Clear();
            var ticked = TickedSizes();
            foreach (int size in _pools.Keys)
            {
                // For example, an unticked size with one map reads "2v2 · 1 map (off)". A ticked
                // size with fewer than three maps is drawn in orange red.
                int n = _pools[size].Count;
                bool on = ticked.Contains(size);
                var b = new Button
                {
                    Style = (Style)Application.Current.FindResource("MiniButton"),
                    Content = $"{size}v{size} · {n} map{(n == 1 ? "" : "s")}{(on ? "" : " (off)")}",
                    Padding = new Thickness(12, 4, 12, 4),
                    FontSize = 13,
                    Margin = new Thickness(0, 0, 8, 6),
                    Opacity = size == _poolSize ? 1 : 0.55,
                    FontWeight = size == _poolSize
                        ? FontWeights.SemiBold : FontWeights.Normal,
                    Foreground = on && n < 3
                        ? System.Windows.Media.Brushes.OrangeRed : System.Windows.Media.Brushes.White,
                };
                AutomationProperties.SetName(b, $"{size}v{size} pool");
                int pick = size;
                // Switching size only changes _poolSize and rebuilds the list; the pools
                // themselves are left as they are.
                b.Click += (_, _) => { _poolSize = pick; RebuildMaps(); };
                _poolSizes.Children.Add(b);
            }
        }

        private void RebuildMaps()
        {
            _maps.Children.Clear();
            var pool = _pools[_poolSize];
            // Each side has _poolSize players, so a map needs twice that many start spots; 3v3
            // needs 6.
            int players = _poolSize * 2;

            // A repeated id keeps its first entry here, while the spot table in SetPatch keeps the
            // largest count.
            var all = (_patch.Maps ?? new List<ObtenoMap>())
                .Where(m => !string.IsNullOrEmpty(m.Id))
                .GroupBy(m => m.Id)
                .Select(g => g.First())
                .ToList();
            // When no map reports spots, nothing can be filtered. Every map is then listed in a
            // single group whose key is 0.
            bool spotsKnown = all.Any(m => SpotsOf(m) > 0);
            var usable = all.Where(m => !spotsKnown || SpotsOf(m) >= players).ToList();

            // Groups run from the smallest spot count up. Maps inside a group are sorted by name
            // without regard to case, using the id when a map has no name.
            foreach (var g in usable.GroupBy(SpotsOf).OrderBy(g => g.Key))
            {
                _maps.Children.Add(GroupHeader(
                    (spotsKnown ? $"{g.Key} PLAYER MAPS" : "START SPOTS UNKNOWN") +
                    $"  ·  {g.Count()}", null));
                var wrap = new WrapPanel();
                foreach (var m in g.OrderBy(m => m.Name ?? m.Id, StringComparer.OrdinalIgnoreCase))
                {
                    wrap.Children.Add(MapTick(m.Id, m.Name ?? m.Id, System.Windows.Media.Brushes.White,
                        "Start spots: " + SpotsOf(m)));
                }
                _maps.Children.Add(wrap);
            }

            // Maps kept in the pool but not usable at this size go at the
            // bottom with their reason.
            var stale = pool
                .Where(id => !usable.Any(m => m.Id == id))
                .OrderBy(id => id).ToList();
            // A pool id is stale when no usable map has it, either because its map has too few
            // spots for this size or because it is not in the patch. Stale ids stay ticked, so
            // unticking one removes it from the pool.
            if (stale.Count > 0)
            {
                _maps.Children.Add(GroupHeader(
                    $"NOT USABLE AT {_poolSize}V{_poolSize}", System.Windows.Media.Brushes.OrangeRed));
                var wrap = new WrapPanel();
                foreach (string id in stale)
                {
                    var m = all.FirstOrDefault(x => x.Id == id);
                    // When the looked-up map's Id is null, the map is reported as not in this
                    // patch; otherwise its spot count is given as the reason.
                    string why = m.Id == null ? "not in this patch" : $"{SpotsOf(m)} start spots";
                    wrap.Children.Add(MapTick(id, (m.Name ?? id) + $"  ({why})",
                        System.Windows.Media.Brushes.OrangeRed));
                }
                _maps.Children.Add(wrap);
            }
            // UpdateCount refreshes the count line, the pool buttons and the summary for the newly
            // shown pool.
            UpdateCount();
        }

        private static TextBlock GroupHeader(string text, System.Windows.Media.Brush foreground) =>
            new TextBlock
            {
                Text = text,
                FontSize = 12,
                Foreground = foreground
                    ?? new SolidColorBrush(Color.FromArgb(0x99, 0xFF, 0xFF, 0xFF)),
                Margin = new Thickness(0, 10, 0, 2),
            };

        private FrameworkElement MapTick(string id, string text, System.Windows.Media.Brush foreground, string tip = null)
        {
            // The pool set is captured here, so the tick edits the pool that was shown when it was
            // built. RebuildMaps runs on every size switch, so that is always the visible pool.
            var pool = _pools[_poolSize];
            var box = Check(text);
            box.IsChecked = pool.Contains(id);
            box.ToolTip = tip ?? text;
            box.Checked += (_, _) => { pool.Add(id); UpdateCount(); };
            box.Unchecked += (_, _) => { pool.Remove(id); UpdateCount(); };
            var row = Labeled(box, text, foreground, width: 260);
            row.Margin = new Thickness(0, 2, 8, 2);
            return row;
        }

        private void UpdateCount()
        {
            // For example, a ticked 4v4 with 2 maps reads "4v4: 2 maps picked. Needs at least 3."
            // in orange red. An unticked size is never flagged.
            int n = _pools[_poolSize].Count;
            bool ticked = TickedSizes().Contains(_poolSize);
            _mapCount.Text = $"{_poolSize}v{_poolSize}: {n} map{(n == 1 ? "" : "s")} picked" +
                (!ticked ? $". This size is unticked, so its pool is not used."
                    : n < 3 ? ". Needs at least 3." : ".");
            _mapCount.Foreground = ticked && n < 3
                ? System.Windows.Media.Brushes.OrangeRed
                : new SolidColorBrush(Color.FromArgb(0x99, 0xFF, 0xFF, 0xFF));
            // The pool buttons are rebuilt each time, so their counts and colours follow every
            // tick.
            RebuildPoolSizes();
            UpdateSummary();
        }

        // ---------- value ----------

        public void SetValue(ClanWarsArenaConfig cfg)
        {
            // A null config loads as clan wars off, with the config type's other defaults.
            cfg ??= new ClanWarsArenaConfig { Enabled = false };
            _enabled.IsChecked = cfg.Enabled;
            _offer.IsChecked = cfg.OfferInQuickmatch;
            var sizes = cfg.TeamSizes ?? new List<int>();
            _size1.IsChecked = sizes.Contains(1);
            _size2.IsChecked = sizes.Contains(2);
            _size3.IsChecked = sizes.Contains(3);
            _size4.IsChecked = sizes.Contains(4);
            _reduceRepeats.IsChecked = cfg.ReduceRepeats;
            _randomArmies.IsChecked = cfg.RandomArmiesOnly;
            // With no saved army list, the next rebuild fills the ticks from the patch and own
            // armies stays unticked. A saved list, even an empty one, ticks own armies.
            _armiesFromPatch = cfg.AllowedArmies == null;
            _armies = (cfg.AllowedArmies ?? new List<int>()).ToHashSet();
            _ownArmies.IsChecked = cfg.AllowedArmies != null;
            _army.Text = cfg.ArmySeconds.ToString();
            // A negative gap, pause or unique-player value is shown as 0, the value that means no
            // limit or off.
            _maxGap.Text = Math.Max(0, cfg.MaxRatingGap).ToString();
            _veto.Text = cfg.VetoSeconds.ToString();
            _spot.Text = cfg.SpotSeconds.ToString();
            _grace.Text = cfg.GraceSeconds.ToString();
            _pause.Text = Math.Max(0, cfg.PauseSeconds).ToString();
            _preseason.Text = cfg.PreseasonDays.ToString();
            _minSeries.Text = cfg.MinSeriesRanked.ToString();
            _medalMin.Text = cfg.MedalMinSeries.ToString();
            _minUnique.Text = Math.Max(0, cfg.MinUniquePlayers).ToString();
            var season = cfg.Season;
            string mode = string.IsNullOrEmpty(season.Mode) ? "none" : season.Mode;
            _seasonMode.SelectedIndex = mode == "date" ? 1 : mode == "recurring" ? 2 : 0;
            // A stored wipe time is shown as its UTC calendar day, and a value of 0 or less leaves
            // the box blank.
            _seasonDate.Text = season.NextWipeMs > 0
                ? DateTimeOffset.FromUnixTimeMilliseconds(season.NextWipeMs).UtcDateTime.ToString("yyyy-MM-dd")
                : "";
            // The months box shows 3 when no month count is stored.
            _recurMonths.Text = season.RecurMonths > 0 ? season.RecurMonths.ToString() : "3";
            // The pools are rebuilt from scratch and any pending flat pool is dropped, so nothing
            // from the previous config survives.
            _pools = NewPools();
            _legacyPool = null;
            // Pools by size take priority over the flat pool. Keys other than 1 to 4 and blank map
            // ids are skipped.
            if (cfg.MapPoolBySize != null && cfg.MapPoolBySize.Count > 0)
            {
                foreach (var kv in cfg.MapPoolBySize)
                {
                    if (_pools.TryGetValue(kv.Key, out var pool))
                    {
                        foreach (var m in kv.Value ?? new List<MapReference>())
                        {
                            if (!string.IsNullOrEmpty(m.MapId))
                            {
                                pool.Add(m.MapId);
                            }
                        }
                    }
                }
            }
            else
            {
                // A config with only a flat pool keeps its ids pending, made distinct and
                // non-blank. They are split at once if a patch with maps is already set.
                _legacyPool = (cfg.MapPool ?? new List<MapReference>())
                    .Select(m => m.MapId).Where(id => !string.IsNullOrEmpty(id)).Distinct().ToList();
                SplitLegacyPool();
            }
            // The map list opens on the smallest ticked size, or on 1v1 when no size is ticked.
            _poolSize = TickedSizes().DefaultIfEmpty(1).First();
            // The rebuilds run after the pools and the army set are replaced, so the lists show
            // the loaded values.
            RebuildMaps();
            RebuildArmies();
            UpdateSummary();
        }

        private static int Int(TextBox b, int fallback, int min, int max)
        {
            // Blank or unparsable text gives the fallback, which is not clamped; any other number
            // is clamped. With fallback 45 and range 10 to 120, "abc" gives 45, "5" gives 10 and
            // "300" gives 120.
            if (!int.TryParse((b.Text ?? "").Trim(), out int n))
            {
                return fallback;
            }
            return Math.Clamp(n, min, max);
        }

        public ClanWarsArenaConfig GetValue()
        {
            var sizes = new List<int>();
            if (_size1.IsChecked == true)
            {
                sizes.Add(1);
            }
            if (_size2.IsChecked == true)
            {
                sizes.Add(2);
            }
            if (_size3.IsChecked == true)
            {
                sizes.Add(3);
            }
            if (_size4.IsChecked == true)
            {
                sizes.Add(4);
            }

            string mode = (_seasonMode.SelectedItem as ComboBoxItem)?.Tag as string ?? "none";
            long wipeMs = 0;
            // The date is read as a UTC day, so a typed date becomes midnight UTC of that day in
            // Unix milliseconds. Any other format leaves wipeMs at 0.
            if (DateTime.TryParseExact(
                    (_seasonDate.Text ?? "").Trim(), "yyyy-MM-dd",
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                    out var d))
            {
                wipeMs = new DateTimeOffset(d, TimeSpan.Zero).ToUnixTimeMilliseconds();
            }
            // A season that can end needs a date to end on.
            if (mode != "none" && wipeMs <= 0)
            {
                mode = "none";
            }
            // Own armies unticked saves AllowedArmies as null, which SetValue reads back as
            // unticked; ticked with no armies, it saves an empty list. Only non-empty pools are
            // saved by size, with their ids sorted.
            var cfg = new ClanWarsArenaConfig
            {
                Enabled = _enabled.IsChecked == true,
                OfferInQuickmatch = _offer.IsChecked == true,
                ReduceRepeats = _reduceRepeats.IsChecked == true,
                RandomArmiesOnly = _randomArmies.IsChecked == true,
                AllowedArmies = _ownArmies.IsChecked == true
                    ? _armies.OrderBy(id => id).ToList()
                    : null,
                ArmySeconds = Int(_army, 45, 10, 120),
                MaxRatingGap = Int(_maxGap, 0, 0, 3000),
                TeamSizes = sizes,
                VetoSeconds = Int(_veto, 20, 5, 120),
                SpotSeconds = Int(_spot, 20, 5, 120),
                GraceSeconds = Int(_grace, 180, 30, 900),
                PauseSeconds = Int(_pause, 180, 0, 900),
                PreseasonDays = Int(_preseason, 7, 0, 60),
                MinSeriesRanked = Int(_minSeries, 15, 1, 200),
                MedalMinSeries = Int(_medalMin, 5, 1, 200),
                MinUniquePlayers = Int(_minUnique, 4, 0, ClanLimits.MaxMembers),
                Season = new LadderSeasonConfig
                {
                    Mode = mode,
                    NextWipeMs = mode == "none" ? 0 : wipeMs,
                    RecurMonths = mode == "recurring" ? Int(_recurMonths, 3, 1, 24) : 0,
                },
                MapPoolBySize = _legacyPool != null ? new Dictionary<int, List<MapReference>>() : _pools
                    .Where(kv => kv.Value.Count > 0)
                    .ToDictionary(
                        kv => kv.Key,
                        kv => kv.Value.OrderBy(id => id)
                            .Select(id => new MapReference(id, 100)).ToList()),
            };
            // A pool not yet split by team size is saved as the old flat pool,
            // with no pools by size.
            cfg.MapPool = (_legacyPool ?? _pools.Values
                .SelectMany(p => p).Distinct().OrderBy(id => id).ToList())
                .Select(id => new MapReference(id, 100)).ToList();
            // The flat pool is the sorted union of all four pools, ticked or not, so a map that is
            // in two pools appears in it once.
            return cfg;
        }

        /// <summary>
        /// Empty when the season end date is usable. The save dialog refuses a
        /// date it cannot store rather than silently dropping it.
        /// </summary>
        public string DateProblem()
        {
            // With clan wars off, no date problem is reported, whatever has been typed.
            if (_enabled.IsChecked != true)
            {
                return "";
            }
            string mode = (_seasonMode.SelectedItem as ComboBoxItem)?.Tag as string ?? "none";
            // GetValue turns a mode other than none into none when the date is missing or
            // unparsable. Seeing that here means the typed date would be lost, so the message is
            // returned.
            return mode != "none" && GetValue().Season.Mode == "none"
                ? "Clan wars: enter the season end date as YYYY-MM-DD."
                : "";
        }
    }
}
