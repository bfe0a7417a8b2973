/*
 * Builds a chat archive query from the filter boxes, refuses to send one with no filter, and pages
 * through the results that ChatApi.Search returns. RunSearch is the single entry point: a fresh
 * search reads the boxes and stores the query in _active, while the pager buttons reuse _active
 * and change only its page. LoadAsync sets _loading and disables the search button while one
 * request runs, so a search started meanwhile is dropped rather than queued. Render rebuilds the
 * list from scratch on each result, with BuildRow turning each archive row into a card. Arena
 * options are filled at once from whatever ArenaDatabase holds, then refilled after a background
 * load.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using QuabeVio.MissionControl.Database;
using QuabeVio.MissionControl.Elements.Popups;
using QuabeVio.MissionControl.Logic;
using QuabeVio.Shared.API;
using QuabeVio.Shared.Data.Chat;
using QuabeVio.SharedUi.Elements;

namespace QuabeVio.MissionControl.Pages.SubPages;

/// <summary>
/// Searches the server's chat archive.
///
/// Every box is optional, but a search has to have at least one filter, so an empty
/// search says so instead of running.
/// </summary>
public partial class ChatPage : UserControl
{
    /// <summary>
    /// Zero-based page as reported back by the server, not as requested; the pager buttons step
    /// from this value.
    /// </summary>
    private int _page;
    /// <summary>
    /// True while a request is in flight; RunSearch ignores every call then, including Enter
    /// presses and pager clicks.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Query of the last search that passed the filter check; null until the first such search.
    /// </summary>
    private ChatSearchQuery? _active;

    public ChatPage()
    {
        InitializeComponent();

        surfaceField.InputMode = StringTypeEditor.InputType.Option;
        // An empty key stands for no surface filter, and the filter check treats it as unset.
        surfaceField.Options = new List<KeyValuePair<string, string>>
        {
            new("", "Anywhere"),
            new("arena", "Arena chat"),
            new("party", "Party chat"),
            new("freeplay_room", "Game rooms"),
            new("dm", "Private messages"),
            new("clan", "Clan chat"),
            new("in_game", "In-game chat"),
        };
        surfaceField.FieldValue = "";

        arenaField.InputMode = StringTypeEditor.InputType.Option;
        FillArenaOptions();
        // Not awaited; the list filled just above is what shows until the load finishes.
        _ = LoadArenaOptionsAsync();

        flaggedField.FieldValue = false;

        // Enter in any box searches.
        foreach (StringTypeEditor editor in new[] { playerField, textField, fromField, toField })
            editor.OnKey += (_, e) =>
            {
                // Starts a fresh query at page 0, reading the boxes again.
                if (e.Key == Key.Enter) RunSearch(0);
            };
    }

    private void OnLoad(object sender, RoutedEventArgs e)
    {
        statusLine.Text =
            "Give at least one filter, then search. Nothing is read from the archive until you do.";
    }

    private void OnSearch(object sender, RoutedEventArgs e) => RunSearch(0);

    private void OnClear(object sender, RoutedEventArgs e)
    {
        // Clears the boxes and the results but leaves _active and _page as they were; the pager is
        // hidden, so they cannot be reused from here.
        playerField.FieldValue = "";
        textField.FieldValue = "";
        surfaceField.FieldValue = "";
        arenaField.FieldValue = "";
        fromField.FieldValue = "";
        toField.FieldValue = "";
        flaggedField.FieldValue = false;
        results.Children.Clear();
        pager.Visibility = Visibility.Collapsed;
        statusLine.Text = "Give at least one filter, then search. Nothing is read from the archive until you do.";
    }

    private void OnPrevPage(object sender, RoutedEventArgs e)
    {
        // Stops at page 0. Next has no such check; Render disables its button when the last page
        // came back short.
        if (_page > 0) RunSearch(_page - 1, reuseActive: true);
    }

    private void OnNextPage(object sender, RoutedEventArgs e) => RunSearch(_page + 1, reuseActive: true);

    private void RunSearch(int page, bool reuseActive = false)
    {
        if (_loading) return;

        ChatSearchQuery query;
        if (reuseActive)
        {
            // Paging keeps the filters of the original search, even if the boxes were edited
            // since.
            query = _active!;
        }
        else
        {
            query = new ChatSearchQuery
            {
                Player = (playerField.FieldValue ?? "").Trim(),
                Text = (textField.FieldValue ?? "").Trim(),
                Surface = surfaceField.FieldValue ?? "",
                ArenaId = arenaField.FieldValue ?? "",
                FromMs = ParseUtc(fromField.FieldValue),
                ToMs = ParseUtc(toField.FieldValue),
                FlaggedOnly = flaggedField.FieldValue,
            };

            // The time bounds count only when ParseUtc returned nonzero, so text it cannot read
            // acts as no filter at all. For example, "yesterday" in the From box gives 0, and with
            // nothing else filled the search is refused.
            bool hasAnyFilter =
                query.Player.Length > 0 ||
                query.Text.Length > 0 ||
                query.Surface.Length > 0 ||
                query.ArenaId.Length > 0 ||
                query.FromMs != 0 ||
                query.ToMs != 0 ||
                query.FlaggedOnly;

            if (!hasAnyFilter)
            {
                results.Children.Clear();
                pager.Visibility = Visibility.Collapsed;
                statusLine.Text = "Give at least one filter. The archive is not browsable without one.";
                return;
            }

            // Stored only after the check passes, so paging never resends a query without a
            // filter.
            _active = query;
        }

        // query is the same object as _active when paging, so this also changes the stored page.
        query.Page = Math.Max(0, page);
        _ = LoadAsync(query);
    }

    private async Task LoadAsync(ChatSearchQuery query)
    {
        _loading = true;
        AdminUi.SetEnabled(searchButton, false);
        statusLine.Text = "Searching...";

        try
        {
            ChatSearchResult result = await ChatApi.Search(AuthManager.CurentUser.AuthInfo(), query);
            // Takes the page the server answered with, which Render and the pager use from here
            // on.
            _page = result.Page;
            Render(result);
        }
        catch (Exception ex)
        {
            results.Children.Clear();
            pager.Visibility = Visibility.Collapsed;
            // On failure _page keeps its old value and the list is emptied.
            statusLine.Text = "The search could not be run: " + ex.Message;
        }
        finally
        {
            _loading = false;
            // Runs on success and on failure alike, so the page never stays locked after an error.
            AdminUi.SetEnabled(searchButton, true);
        }
    }

    private void Render(ChatSearchResult result)
    {
        results.Children.Clear();

        if (result.Rows.Count == 0)
        {
            pager.Visibility = Visibility.Collapsed;
            // Zero rows on a later page can follow a click on Next after a page that was exactly
            // full.
            statusLine.Text = _page > 0
                ? "No more messages on this page."
                : "Nothing matched. Either it was not said, or it was said outside the 180 days the archive keeps.";
            return;
        }

        foreach (ChatArchiveRow row in result.Rows)
            results.Children.Add(BuildRow(row));

        // A capped total is only a lower bound, so it is shown as "more than" that count.
        string total = result.TotalIsCapped
            ? "more than " + result.TotalMatched
            : result.TotalMatched.ToString();

        statusLine.Text = $"Showing {result.Rows.Count} of {total} matching messages. Times are UTC.";

        // The pager shows when there is a page behind or the current page was full. A full final
        // page still enables Next, which then leads to the empty-page message.
        bool morePages = _page > 0 || result.Rows.Count >= result.PageSize;
        pager.Visibility = morePages ? Visibility.Visible : Visibility.Collapsed;
        AdminUi.SetEnabled(prevButton, _page > 0);
        AdminUi.SetEnabled(nextButton, result.Rows.Count >= result.PageSize);
        // _page is zero-based, so page 0 is labelled "Page 1".
        pageLabel.Text = "Page " + (_page + 1);
    }

    private Border BuildRow(ChatArchiveRow row)
    {
        StackPanel header = new StackPanel { Orientation = Orientation.Horizontal };

        header.Children.Add(new TextBlock
        {
            Text = DateTimeOffset.FromUnixTimeMilliseconds(row.SentAtMs).UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss"),
            FontSize = 12,
            Foreground = (Brush)FindResource("MutedTextBrush"),
            VerticalAlignment = VerticalAlignment.Center,
        });

        header.Children.Add(new TextBlock
        {
            Text = string.IsNullOrEmpty(row.SenderName) ? "(deleted account)" : row.SenderName,
            FontSize = 13,
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(10, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        });

        // Only in-game rows get the allies tag, the game line and the whole-game button.
        bool inGame = row.Surface == "in_game";

        header.Children.Add(Tag("in " + SurfaceLabel(row.Surface), (Brush)FindResource("MutedTextBrush")));

        // The allies tag shows only for in-game rows whose audience is "allies"; rows with any
        // other audience get no audience tag.
        if (inGame && row.Audience == "allies")
        {
            header.Children.Add(Tag("to allies", (Brush)FindResource("AccentBrush")));
        }

        if (row.Flagged)
        {
            header.Children.Add(Tag("filtered", new SolidColorBrush(Color.FromRgb(255, 138, 138))));
        }

        StackPanel stack = new StackPanel();
        stack.Children.Add(header);

        // Which game the message was said in.
        if (inGame)
        {
            stack.Children.Add(new TextBlock
            {
                Text = string.IsNullOrEmpty(row.ScopeLabel) ? "A game" : row.ScopeLabel,
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                Foreground = (Brush)FindResource("MutedTextBrush"),
                Margin = new Thickness(0, 2, 0, 0),
            });
        }

        stack.Children.Add(new TextBlock
        {
            Text = row.Body ?? "",
            FontSize = 14,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 3, 0, 0),
        });

        // Opens the whole chat of the game the message was said in.
        if (inGame && !string.IsNullOrEmpty(row.ScopeId))
        {
            Button wholeGame = new Button
            {
                Content = "WHOLE GAME",
                FontWeight = FontWeights.SemiBold,
                FontSize = 11,
                Padding = new Thickness(10, 4, 10, 4),
                Margin = new Thickness(0, 6, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Left,
            };
            wholeGame.SetResourceReference(StyleProperty, "MiniButton");

            // The row's ScopeId, captured in a local for the click handler.
            var session = row.ScopeId;

            wholeGame.Click += (_, _) =>
                PopupVisualizer.ShowPopup(new GameChatPopup(session), null, null);

            stack.Children.Add(wholeGame);
        }

        // Flagged rows get a faint red background; all others get a faint white one.
        return new Border
        {
            Background = row.Flagged
                ? new SolidColorBrush(Color.FromArgb(28, 255, 138, 138))
                : new SolidColorBrush(Color.FromArgb(18, 255, 255, 255)),
            CornerRadius = new CornerRadius(5),
            Padding = new Thickness(12, 8, 12, 8),
            Margin = new Thickness(0, 0, 0, 4),
            Child = stack,
        };
    }

    private TextBlock Tag(string text, Brush colour)
    {
        return new TextBlock
        {
            Text = text,
            FontSize = 11,
            Foreground = colour,
            Margin = new Thickness(10, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
    }

    /// <summary>
    /// Maps any value without a case, such as a new surface, to "an unknown place". "tournament"
    /// has a label here but no entry in the surface filter.
    /// </summary>
    private static string SurfaceLabel(string surface)
    {
        return surface switch
        {
            "arena" => "arena chat",
            "party" => "party chat",
            "freeplay_room" => "a game room",
            "dm" => "a private message",
            "clan" => "clan chat",
            "tournament" => "tournament chat",
            "in_game" => "a game",
            _ => "an unknown place",
        };
    }

    private void FillArenaOptions()
    {
        // The empty key means any arena and is the value the filter check treats as unset.
        List<KeyValuePair<string, string>> options = new() { new KeyValuePair<string, string>("", "Any arena") };

        options.AddRange(
            ArenaDatabase.Arenas
                .OrderBy(a => a.Game, StringComparer.OrdinalIgnoreCase)
                .ThenBy(a => a.Name, StringComparer.OrdinalIgnoreCase)
                .Select(a => new KeyValuePair<string, string>(a.Id, $"[{a.Game}] {a.Name}")));

        // A refill keeps the chosen arena if it is still listed and falls back to any arena
        // otherwise.
        string keep = arenaField.FieldValue ?? "";
        arenaField.Options = options;
        arenaField.FieldValue = options.Any(o => o.Key == keep) ? keep : "";
    }

    private async Task LoadArenaOptionsAsync()
    {
        // Skips the load when arenas are already present or ArenaDatabase.CanLoad reports it
        // cannot load them.
        if (ArenaDatabase.Arenas.Count > 0 || !ArenaDatabase.CanLoad()) return;

        try
        {
            await ArenaDatabase.EnsureLoaded();
        }
        catch
        {
            // A failed load is ignored, leaving the options as the constructor filled them.
            return;
        }

        // Dispatcher.Invoke runs the refill on the thread that owns arenaField.
        Dispatcher.Invoke(FillArenaOptions);
    }

    /// <summary>
    /// Sets the start of the range to the button's number of hours ago and clears the end.
    /// </summary>
    private void OnRangePreset(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button) return;
        // The button's Tag holds the hour count as text; a Tag of "24" sets From to 24 hours
        // before the current UTC time. A Tag that is not a whole number does nothing.
        if (!int.TryParse(button.Tag as string, out int hours)) return;

        // Written in the first format ParseUtc accepts, so the next search reads it back as UTC.
        fromField.FieldValue = DateTime.UtcNow.AddHours(-hours).ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        toField.FieldValue = "";
    }

    private static long ParseUtc(string? text)
    {
        // Blank input gives 0, the value that means no bound.
        if (string.IsNullOrWhiteSpace(text)) return 0;

        string[] formats =
        {
            "yyyy-MM-dd HH:mm",
            "yyyy-MM-dd HH:mm:ss",
            "yyyy-MM-ddTHH:mm",
            "yyyy-MM-dd",
        };

        // A typed time is read as UTC.

        if (DateTime.TryParseExact(text.Trim(), formats, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTime utc))
        {
            return new DateTimeOffset(utc, TimeSpan.Zero).ToUnixTimeMilliseconds();
        }

        // Text in no listed format also gives 0, the same as a blank box.
        return 0;
    }
}
