/*
 * The gamemode being edited lives in _value, and the field editors show its values. The FieldValue
 * getter deep-copies _value and lays the fields on top, so properties no field shows come back
 * unchanged. Rebuild draws the map rows from _value. Every path that rebuilds (the free-for-all
 * tick, a player-count tick, setting Patch) first stores FieldValue into _value, so typed edits
 * survive the redraw. The season schedule is kept apart from FieldValue and is read and written
 * through SeasonConfigValue.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json;
using QuabeVio.ObtenoKit.Data;
using QuabeVio.Shared.Data.Arenas.Quickmatch;
using QuabeVio.Shared.Data.Ladders;
using QuabeVio.Shared.Data.Maps;
using QuabeVio.SharedUi.Elements;
using QuabeVio.WorkshopKit.Data;

namespace QuabeVio.MissionControl.Elements
{
    /// <summary>
    /// One gamemode of a quickmatch arena: its matching settings, its map pool (in free for all, one pool per player
    /// count), and its ladder's season schedule. The buttons only raise events; QuickmatchArenaConfigEditor acts on them.
    /// </summary>
    public class QuickmatchGamemodeEditor : UserControl
    {
        /// <summary>
        /// Inclusive bounds, so free for all shows six player counts, 3 through 8.
        /// </summary>
        const int FfaMinPlayers = 3, FfaMaxPlayers = 8;

        readonly StringTypeEditor _name = new() { FieldName = "Name (the ladder's name)" };
        readonly StringTypeEditor _matchingMode = new() { FieldName = "Matching" };
        readonly StringTypeEditor _ladderTarget = new() { FieldName = "Counts on the ladder of (another gamemode's name, empty for its own)" };
        readonly Int32TypeEditor _players = new(), _minOffset = new(), _maxOffset = new(), _recurMonths = new();
        readonly CheckBox _ffa = new() { Content = "Free for all", Margin = new Thickness(0, 6, 0, 6) };
        readonly StackPanel _maps = new();
        readonly StringTypeEditor _seasonMode = new() { FieldName = "Season" };
        readonly StringTypeEditor _seasonDate = new() { FieldName = "Next wipe (YYYY-MM-DD)" };

        QuickmatchGamemode _value = new();
        ObtenoWorkshopEntry? _patch;
        // The map rows on screen, per pool: the player count (0 outside free for all), the count's tick, the rows.
        readonly List<(int Count, CheckBox? On, List<MapReferenceEditor> Rows)> _pools = new();
        /// <summary>
        /// The layout _pools was built for at the last Rebuild. The getter reads pools by this flag
        /// and not by the tick, so after a click on "Free for all" the old rows are still read
        /// correctly before the redraw.
        /// </summary>
        bool _poolsAreFfa;

        public event EventHandler? OnRemove;
        public event EventHandler? OnMoveUp;
        public event EventHandler? OnWipeLadder;
        public event EventHandler? OnSetSeasonConfig;

        public QuickmatchGamemodeEditor()
        {
            _matchingMode.Options = new Dictionary<string, string> { { "balanced", "Balanced: close ratings first" }, { "random", "Random: first come, first served" } }.ToList();
            _seasonMode.Options = new Dictionary<string, string> { { "none", "No scheduled wipe" }, { "date", "Wipe once, on a date" }, { "recurring", "Wipe every N months, from a date" } }.ToList();
            // FieldValue is read while the rows still match the old layout, and it also picks up
            // the new tick into FreeForAll. Rebuild then switches layout from that.
            _ffa.Click += (_, _) => { _value = FieldValue; Rebuild(); };

            var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
            buttons.Children.Add(MiniButton("Move up", () => OnMoveUp?.Invoke(this, EventArgs.Empty)));
            buttons.Children.Add(MiniButton("Remove", () => OnRemove?.Invoke(this, EventArgs.Empty)));
            buttons.Children.Add(MiniButton("Wipe this ladder", () => OnWipeLadder?.Invoke(this, EventArgs.Empty)));

            var numbers = new WrapPanel();
            numbers.Children.Add(Labeled("Players needed", _players));
            numbers.Children.Add(Labeled("Min search offset", _minOffset));
            numbers.Children.Add(Labeled("Max search offset", _maxOffset));

            var season = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
            season.Children.Add(Labeled("", _seasonMode, 240));
            season.Children.Add(Labeled("", _seasonDate, 180));
            season.Children.Add(Labeled("Every N months", _recurMonths));
            season.Children.Add(MiniButton("Save season", () => OnSetSeasonConfig?.Invoke(this, EventArgs.Empty)));

            var body = new StackPanel();
            foreach (UIElement part in new UIElement[] { buttons, _name, _matchingMode, numbers, _ladderTarget, _ffa, _maps, season }) body.Children.Add(part);
            var card = new Border { Child = body, Margin = new Thickness(0, 0, 0, 8) };
            card.SetResourceReference(StyleProperty, "Card");
            Content = card;

            // Runs Rebuild once, so _pools always holds at least one pool; the non free-for-all
            // getter reads _pools[0].
            FieldValue = new QuickmatchGamemode();
        }

        public ObtenoWorkshopEntry? Patch
        {
            get => _patch;
            set
            {
                // Edits are saved before the patch changes, so the rows are redrawn against the
                // new patch's maps without losing what was ticked.
                _value = FieldValue;
                _patch = value;
                Rebuild();
            }
        }

        /// <summary>The gamemode as on screen; what no field edits comes back as it was set.</summary>
        public QuickmatchGamemode FieldValue
        {
            get
            {
                // The JSON round trip gives a separate copy. Edits to the returned object do not
                // touch _value, and the pool of the layout not shown is carried over as it was.
                var value = JsonConvert.DeserializeObject<QuickmatchGamemode>(JsonConvert.SerializeObject(_value))!;
                value.Name = _name.FieldValue;
                value.MatchingMode = _matchingMode.FieldValue;
                value.LadderTarget = _ladderTarget.FieldValue;
                value.PlayersNeeded = _players.FieldValue;
                value.BalancedMatchingModeMinSearchOffset = _minOffset.FieldValue;
                value.BalancedMatchingModeMaxSearchOffset = _maxOffset.FieldValue;
                value.FreeForAll = _ffa.IsChecked == true;
                // The pool of the layout not shown stays as it was.
                if (_poolsAreFfa)
                    value.FfaPerCount = _pools.Where(p => p.On?.IsChecked == true).Select(p => new FfaPerCountConfig { PlayerCount = p.Count, MapPool = Picked(p.Rows) }).ToList();
                else
                    value.MapPool = Picked(_pools[0].Rows);
                return value;
            }
            set
            {
                // The object passed in is kept as it is, not copied.
                _value = value;
                _name.FieldValue = value.Name;
                _matchingMode.FieldValue = value.MatchingMode;
                _ladderTarget.FieldValue = value.LadderTarget;
                _players.FieldValue = value.PlayersNeeded;
                _minOffset.FieldValue = value.BalancedMatchingModeMinSearchOffset;
                _maxOffset.FieldValue = value.BalancedMatchingModeMaxSearchOffset;
                _ffa.IsChecked = value.FreeForAll;
                Rebuild();
            }
        }

        /// <summary>"none", "date" or "recurring", as picked.</summary>
        public string SeasonMode => _seasonMode.FieldValue;

        /// <summary>The schedule as entered; Mode "none" when a dated mode has no valid YYYY-MM-DD date.</summary>
        public LadderSeasonConfig SeasonConfigValue
        {
            get
            {
                // Any mode other than "date" or "recurring", or a date not in exact yyyy-MM-dd
                // form, gives None. The date is taken as midnight UTC.
                if ((SeasonMode != "date" && SeasonMode != "recurring") ||
                    !DateTime.TryParseExact(_seasonDate.FieldValue.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var day))
                    return LadderSeasonConfig.None;
                return new LadderSeasonConfig
                {
                    Mode = SeasonMode,
                    NextWipeMs = new DateTimeOffset(day, TimeSpan.Zero).ToUnixTimeMilliseconds(),
                    RecurMonths = SeasonMode == "recurring" ? _recurMonths.FieldValue : 0,
                };
            }
            set
            {
                // Any unknown mode is shown as "none".
                _seasonMode.FieldValue = value.Mode == "date" || value.Mode == "recurring" ? value.Mode : "none";
                // A NextWipeMs of zero or less shows an empty date.
                _seasonDate.FieldValue = value.NextWipeMs > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(value.NextWipeMs).UtcDateTime.ToString("yyyy-MM-dd") : "";
                // With no month count saved, the field starts at 3.
                _recurMonths.FieldValue = value.RecurMonths > 0 ? value.RecurMonths : 3;
            }
        }

        /// <summary>
        /// Only ticked rows, in row order: saved maps first in their saved order, then any newly
        /// ticked patch maps.
        /// </summary>
        static List<MapReference> Picked(List<MapReferenceEditor> rows) =>
            rows.Where(r => r.Include).Select(r => new MapReference(r.Map.Id, r.Chance)).ToList();

        // Draws the map rows for _value: one pool, or in free for all a tick per player count with a pool under each ticked one.
        void Rebuild()
        {
            _maps.Children.Clear();
            _pools.Clear();
            _poolsAreFfa = _value.FreeForAll;
            if (!_poolsAreFfa)
            {
                _maps.Children.Add(new TextBlock { Text = "MAP POOL (tick a map; the number is its chance)", Margin = new Thickness(0, 4, 0, 2) });
                AddPool(0, null, _value.MapPool);
                return;
            }
            for (int count = FfaMinPlayers; count <= FfaMaxPlayers; count++)
            {
                // A count with no saved entry starts unticked; if a count appears twice, the first
                // entry is used.
                var saved = _value.FfaPerCount?.FirstOrDefault(f => f.PlayerCount == count);
                var on = new CheckBox { Content = count + " players", IsChecked = saved != null, Margin = new Thickness(0, 6, 0, 2) };
                // Ticking or unticking a count saves the screen and redraws, so the pool under
                // that count appears or goes away.
                on.Click += (_, _) => { _value = FieldValue; Rebuild(); };
                _maps.Children.Add(on);
                AddPool(count, on, saved?.MapPool);
            }
        }

        // Saved maps first, in their order (those the patch lacks are marked), then the patch's other maps, unticked.
        void AddPool(int count, CheckBox? on, List<MapReference>? pool)
        {
            var rows = new List<MapReferenceEditor>();
            // Unticked counts are still recorded, with no rows, so the getter can check their
            // tick.
            _pools.Add((count, on, rows));
            // An unticked count's pool is not drawn.
            if (on != null && on.IsChecked != true) return;
            pool ??= new List<MapReference>();
            // Maps with no id are dropped, and for a repeated id only the first is kept.
            var maps = (_patch?.Maps ?? new List<ObtenoMap>()).Where(m => !string.IsNullOrEmpty(m.Id)).GroupBy(m => m.Id).Select(g => g.First()).ToList();
            foreach (var saved in pool)
            {
                var map = maps.FirstOrDefault(m => m.Id == saved.MapId);
                // A saved map not found in the patch comes back with a null Id. It is kept,
                // ticked, under its saved id with a note, so saving does not drop it.
                rows.Add(new MapReferenceEditor { Map = map.Id == null ? new ObtenoMap { Id = saved.MapId, Name = saved.MapId + " (not in this patch)" } : map with { Name = map.Name ?? map.Id }, Include = true, Chance = saved.Chance });
            }
            foreach (var map in maps.Where(m => !pool.Any(p => p.MapId == m.Id)))
                rows.Add(new MapReferenceEditor { Map = map with { Name = map.Name ?? map.Id }, Include = false, Chance = 100 });
            foreach (var row in rows) _maps.Children.Add(row);
        }

        static FrameworkElement Labeled(string caption, FrameworkElement editor, double width = 150)
        {
            var panel = new StackPanel { Width = width, Margin = new Thickness(0, 0, 10, 4), VerticalAlignment = VerticalAlignment.Bottom };
            // An empty caption adds no label, which lets the season editors show their own
            // FieldName.
            if (caption != "") panel.Children.Add(new TextBlock { Text = caption, Opacity = 0.7, Margin = new Thickness(0, 0, 0, 3) });
            panel.Children.Add(editor);
            return panel;
        }

        static Button MiniButton(string text, Action click)
        {
            var button = new Button { Content = text, Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Bottom };
            button.SetResourceReference(StyleProperty, "MiniButton");
            button.Click += (_, _) => click();
            return button;
        }
    }
}
