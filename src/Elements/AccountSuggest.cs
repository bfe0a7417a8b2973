/*
 * Shows a dropdown of account suggestions under a text box as the user types, merging local
 * substring matches with results of a debounced server search. Each text change re-renders from
 * local data at once and restarts a 300 ms timer whose tick runs the server search. A generation
 * counter, bumped by keystrokes, searches and unload, makes stale server replies be dropped.
 * Render rebuilds rows only when the set of accounts changes, and Highlight paints the current
 * row. OnKey and the row mouse handlers move the highlight or call Pick, which closes the list and
 * hands the account to the caller's callback.
 */
using QuabeVio.MissionControl.Database;
using QuabeVio.MissionControl.Logic;
using QuabeVio.Shared.API;
using QuabeVio.Shared.Data.Accounts;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Brushes = System.Windows.Media.Brushes;

namespace QuabeVio.MissionControl.Elements
{
    /// <summary>A display-name autosuggest over the locally known <see cref="AccountDatabase"/>.</summary>
    public sealed class AccountSuggest
    {
        /// <summary>
        /// Caps both the number of suggestions and, with RowHeight, the scroll viewer's height: 8
        /// rows × 30 = 240 units before it scrolls.
        /// </summary>
        private const int MaxRows = 8;
        private const double RowHeight = 30;
        private static readonly SolidColorBrush HighlightBrush = MakeHighlight();

        private readonly TextBox _box;
        private readonly Func<string> _query;
        private readonly Action<PlayerAccount> _onPick;
        private readonly StackPanel _rows = new StackPanel();
        private readonly Popup _popup;
        private readonly Border _drop;
        /// <summary>
        /// Accounts in row order, so _highlight indexes both this list and _rows.Children;
        /// _shownKey is the pipe-joined UUID sequence used to skip rebuilding identical rows.
        /// </summary>
        private List<PlayerAccount> _shown = [];
        private string _shownKey = "";
        /// <summary>
        /// -1 means no row is highlighted, in which case Enter and Tab pass through to the box.
        /// </summary>
        private int _highlight = -1;
        private readonly DispatcherTimer _debounce = new() { Interval = TimeSpan.FromMilliseconds(300) };
        /// <summary>
        /// Last server result and the trimmed query it was for; Render uses these hits only while
        /// the current query equals that query ignoring case.
        /// </summary>
        private List<PlayerAccount> _serverHits = [];
        private string _serverHitsFor = "";
        /// <summary>
        /// A search whose captured value no longer matches this counter discards its reply.
        /// </summary>
        private int _generation;
        /// <summary>
        /// UUID of the row the left button went down on; a release picks only on that same row, so
        /// a press dragged onto another row picks nothing.
        /// </summary>
        private string _downOn = "";
        private bool _pending;

        private AccountSuggest(TextBox box, Func<string> query, Action<PlayerAccount> onPick)
        {
            this._box = box;
            this._query = query;
            this._onPick = onPick;
            this._drop = new Border()
            {
                Background = new SolidColorBrush(Color.FromArgb(250, 22, 24, 30)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(85, 255, 255, 255)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(3),
                Child = new ScrollViewer()
                {
                    Content = this._rows,
                    MaxHeight = AccountSuggest.MaxRows * AccountSuggest.RowHeight,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
                }
            };
            AutomationProperties.SetAutomationId(this._drop, "AccountSuggestList");
            // StaysOpen keeps outside clicks from closing the popup, leaving closing to the focus,
            // Escape and pick paths.
            this._popup = new Popup()
            {
                Child = this._drop,
                PlacementTarget = box,
                Placement = PlacementMode.Bottom,
                VerticalOffset = 2,
                AllowsTransparency = true,
                StaysOpen = true,
                Focusable = false
            };

            box.TextChanged += (_, _) =>
            {
                this._debounce.Stop();
                this._generation++;
                // Queries under two trimmed characters start no server search; Stop then Start
                // restarts the wait, so the search fires only after 300 ms without typing.
                if ((this._query() ?? "").Trim().Length >= 2)
                    this._debounce.Start();
                // Local matches show immediately, without waiting for the server.
                this.Render();
            };
            this._debounce.Tick += (_, _) =>
            {
                this._debounce.Stop();
                this.SearchServer();
            };
            // Server hits arriving while the cursor is over the list (a pick may be mid-flight)
            // wait until the list is left, so a row never moves under the pointer.
            this._pending = false;
            this._drop.MouseLeave += (_, _) =>
            {
                if (!this._pending)
                    return;
                this._pending = false;
                // The deferred render is skipped if focus has left the box, so an inactive field's
                // list does not reappear.
                if (box.IsKeyboardFocusWithin)
                    this.Render();
            };
            // Caret or selection moves re-run Render, which also reopens a list closed by Escape
            // while the query still has matches.
            box.SelectionChanged += (_, _) =>
            {
                if (box.IsKeyboardFocusWithin)
                    this.Render();
            };
            box.PreviewKeyDown += this.OnKey;
            // Only an actual focus move away closes the list: the focus moves of a mouse click on the list resolve on a later dispatcher cycle,
            // and closing there would eat the click; Escape goes through OnKey.
            box.LostKeyboardFocus += (_, _) => box.Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
            {
                // Runs after pending input is processed; it closes only if focus has not come back
                // and the left button is not held over the list.
                if (!box.IsKeyboardFocusWithin && (!this._drop.IsMouseOver || Mouse.LeftButton != MouseButtonState.Pressed))
                    this.Close();
            }));
            box.Unloaded += (_, _) =>
            {
                this._debounce.Stop();
                // Bumping the generation makes an in-flight search discard its reply once the box
                // is gone.
                this._generation++;
                this.Close();
            };
        }

        /// <summary>Wires suggestions onto a display-name box; the query is read fresh per keystroke, the callback runs on a pick.</summary>
        public static AccountSuggest Attach(TextBox box, Func<string> query, Action<PlayerAccount> onPick) => new(box, query, onPick);

        /// <summary>Hides the list.</summary>
        public void Close()
        {
            this._popup.IsOpen = false;
            this._highlight = -1;
            // Clearing the key makes the next Render rebuild the rows and reset the highlight.
            this._shownKey = "";
        }

        /// <summary>Display names are also matched by the server; its rows complete the local list, already shown ones kept.</summary>
        // Search errors are never app errors, so the catch stays and the suggestion is simply skipped.
        private async void SearchServer()
        {
            var q = (this._query() ?? "").Trim();
            // Capturing the incremented value lets any later keystroke or search invalidate this
            // request while it is awaited.
            int my = ++this._generation;
            List<Dictionary<string, string>> rows = null;
            try
            {
                rows = await StatsApi.TrySearchPlayers(AuthManager.CurentUser.AuthInfo(), q);
            }
            catch
            {
            }
            // If the call threw, rows stays null and the previous server hits are kept.
            if (my != this._generation || rows == null)
                return;
            // Only rows carrying a non-empty uuid and displayName become accounts.
            this._serverHits = rows.Where(r => r.TryGetValue("uuid", out string u) && !string.IsNullOrEmpty(u) && r.TryGetValue("displayName", out string n) && !string.IsNullOrEmpty(n))
                .Select(r => new PlayerAccount() { Uuid = r["uuid"], DisplayName = r["displayName"] }).ToList();
            this._serverHitsFor = q;
            if (this._popup.IsOpen && this._drop.IsMouseOver)
            {
                this._pending = true;
                return;
            }
            if (this._box.IsKeyboardFocusWithin)
                this.Render();
        }

        private void Render()
        {
            var q = (this._query() ?? "").Trim();
            if (q.Length < 2)
            {
                this.Close();
                return;
            }
            List<PlayerAccount> matches;
            try
            {
                // Local ranking puts an exact match (ignoring case) first, then prefix matches,
                // then shorter names, then alphabetical order; for "an" that gives "An", "Anna",
                // then "Dan".
                matches = AccountDatabase.Accounts.Where(a => !string.IsNullOrEmpty(a.DisplayName) && a.DisplayName.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0)
                    .OrderByDescending(a => string.Equals(a.DisplayName, q, StringComparison.OrdinalIgnoreCase))
                    .ThenByDescending(a => a.DisplayName.StartsWith(q, StringComparison.OrdinalIgnoreCase))
                    .ThenBy(a => a.DisplayName.Length)
                    .ThenBy(a => a.DisplayName, StringComparer.OrdinalIgnoreCase).Take(AccountSuggest.MaxRows).ToList();
                // Server hits only fill free slots: with 3 local matches, up to 5 server rows are
                // added, UUIDs already listed skipped, ranked the same way minus the length step.
                if (matches.Count < AccountSuggest.MaxRows && string.Equals(this._serverHitsFor, q, StringComparison.OrdinalIgnoreCase))
                {
                    var have = new HashSet<string>(matches.Select(h => h.Uuid));
                    matches.AddRange(this._serverHits.Where(h => !have.Contains(h.Uuid))
                        .OrderByDescending(a => string.Equals(a.DisplayName, q, StringComparison.OrdinalIgnoreCase))
                        .ThenByDescending(a => a.DisplayName.StartsWith(q, StringComparison.OrdinalIgnoreCase))
                        .ThenBy(a => a.DisplayName, StringComparer.OrdinalIgnoreCase).Take(AccountSuggest.MaxRows - matches.Count));
                }
            }
            catch { return; }
            // No matches, or a single match that is exactly what is typed (case-sensitive), leaves
            // nothing to suggest, so the list closes.
            if (matches.Count == 0 || matches.Count == 1 && string.Equals(matches[0].DisplayName, q, StringComparison.Ordinal))
            {
                this.Close();
                return;
            }
            var key = string.Join("|", matches.Select(a => a.Uuid));
            // Rows are rebuilt only when the UUID sequence changed or the popup was closed, so
            // re-renders from caret moves keep the highlighted row.
            if (key != this._shownKey || !this._popup.IsOpen)
            {
                this._shownKey = key;
                this._shown = matches;
                this._rows.Children.Clear();
                foreach (var a in matches)
                    this._rows.Children.Add(this.Row(a));
                this._highlight = -1;
            }
            this._drop.MinWidth = Math.Max(220, this._box.ActualWidth);
            this._popup.IsOpen = true;
            this.Highlight(false);
        }

        private Border Row(PlayerAccount a)
        {
            var row = new Border()
            {
                Height = AccountSuggest.RowHeight,
                Padding = new Thickness(10, 0, 10, 0),
                CornerRadius = new CornerRadius(4),
                Cursor = System.Windows.Input.Cursors.Hand,
                Background = Brushes.Transparent,
                Tag = a.Uuid,
                Child = new TextBlock()
                {
                    Text = a.DisplayName,
                    Foreground = System.Windows.Media.Brushes.White,
                    FontSize = 13,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis
                }
            };
            AutomationProperties.SetName(row, a.DisplayName);
            row.MouseEnter += (_, _) =>
            {
                // The index is looked up by UUID in the current list when the pointer enters the
                // row.
                this._highlight = this._shown.FindIndex(x => x.Uuid == a.Uuid);
                this.Highlight(false);
            };
            row.MouseLeftButtonDown += (_, e) =>
            {
                e.Handled = true;
                this._downOn = a.Uuid;
            };
            row.MouseLeftButtonUp += (_, e) =>
            {
                if (this._downOn != a.Uuid)
                    return;
                this._downOn = "";
                e.Handled = true;
                this.Pick(a);
            };
            return row;
        }

        private void Pick(PlayerAccount a)
        {
            // The list is closed again after the callback and the refocus: if these change the box
            // text or selection, those handlers re-render and may reopen it.
            this.Close();
            this._onPick(a);
            this._box.Focus();
            this.Close();
        }

        private void OnKey(object sender, KeyEventArgs e)
        {
            // Keys pass through untouched while the list is hidden or empty.
            if (!this._popup.IsOpen || this._shown.Count == 0)
                return;
            switch (e.Key)
            {
                case Key.Up:
                    // Up from no highlight or from the first row wraps to the last; with 3 rows,
                    // -1 or 0 becomes 2.
                    this._highlight = this._highlight <= 0 ? this._shown.Count - 1 : this._highlight - 1;
                    this.Highlight(true);
                    e.Handled = true;
                    break;
                case Key.Down:
                    // Down wraps via modulo: with 3 rows, 2 becomes 0 and -1 becomes 0.
                    this._highlight = (this._highlight + 1) % this._shown.Count;
                    this.Highlight(true);
                    e.Handled = true;
                    break;
                case Key.Enter:
                case Key.Tab:
                    if (this._highlight >= 0 && this._highlight < this._shown.Count)
                    {
                        this.Pick(this._shown[this._highlight]);
                        e.Handled = true;
                    }
                    break;
                case Key.Escape:
                    this.Close();
                    e.Handled = true;
                    break;
            }
        }

        private void Highlight(bool scroll)
        {
            // Every row is repainted, so only one is ever highlighted; scrolling is requested only
            // for keyboard moves.
            for (int i = 0; i < this._rows.Children.Count; i++)
                if (this._rows.Children[i] is Border row)
                {
                    var on = i == this._highlight;
                    row.Background = on ? AccountSuggest.HighlightBrush : Brushes.Transparent;
                    if (on && scroll)
                        row.BringIntoView();
                }
        }

        private static SolidColorBrush MakeHighlight()
        {
            var b = new SolidColorBrush(Color.FromArgb(51, 212, 165, 116));
            // Freezing makes the shared static brush immutable so every row can use the same
            // instance.
            b.Freeze();
            return b;
        }
    }
}
