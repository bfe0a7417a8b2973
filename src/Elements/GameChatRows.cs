/*
 * Fill rebuilds the target panel from scratch on every call, so it can be called again whenever
 * new logs arrive. It walks the logs from the last in the list to the first and adds a bordered
 * row per chat line. The reported player's and the reporter's rows get a coloured left border and
 * a small tag. One brush comes from the host's resources and the others are fixed colours.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using QuabeVio.Shared.Data.Chat;

namespace QuabeVio.MissionControl.Elements;

/// <summary>
/// The rows of an in-game chat, one per line: its UTC time, the sender, "to allies" for team chat and
/// the text. The reported player's and the reporter's lines are marked. With several games, each
/// game's lines sit under its title, oldest game first.
/// </summary>
public static class GameChatRows
{
    public static void Fill(Panel target, FrameworkElement host, List<GameChatLog> logs, string? markUuid, string? reporterUuid)
    {
        target.Children.Clear();
        // FindResource throws if no "MutedTextBrush" can be found from the host, so Fill needs a
        // host that is already in the app's resource tree.
        var muted = (Brush)host.FindResource("MutedTextBrush");
        var gold = new SolidColorBrush(Color.FromRgb(0xE5, 0xB1, 0x4D));
        // A null list is drawn as no games, which leaves the target empty after the Clear above.
        logs ??= new();
        foreach (var log in Enumerable.Reverse(logs))
        {
            // A title row is added only when there are several games; a single game's lines are
            // drawn with no heading.
            if (logs.Count > 1)
                target.Children.Add(new TextBlock
                {
                    Text = GameChatText.Title(log.Context, log.StartedAtMs),
                    FontSize = 12,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = muted,
                    Margin = new Thickness(0, 8, 0, 4),
                });
            // A log with null Lines adds its title but no rows.
            foreach (var line in log.Lines ?? new())
            {
                // An empty or null id never marks anyone, so lines whose SenderUuid is also empty
                // are not tagged as reported when no player is given.
                var isReported = !string.IsNullOrEmpty(markUuid) && line.SenderUuid == markUuid;
                var isReporter = !string.IsNullOrEmpty(reporterUuid) && line.SenderUuid == reporterUuid;
                var header = new StackPanel { Orientation = Orientation.Horizontal };
                // AtMs is read as Unix milliseconds and shown in UTC, for example 3723000 gives
                // "01:02:03".
                header.Children.Add(new TextBlock { Text = DateTimeOffset.FromUnixTimeMilliseconds(line.AtMs).UtcDateTime.ToString("HH:mm:ss"), FontSize = 13, Foreground = muted });
                header.Children.Add(new TextBlock { Text = string.IsNullOrEmpty(line.SenderName) ? "(unknown)" : line.SenderName, FontWeight = FontWeights.Bold, FontSize = 13, Margin = new Thickness(8, 0, 0, 0) });
                // If both ids match the same sender, the "reported" tag and gold styling win over
                // "reporter".
                if (isReported) header.Children.Add(Tag("reported", gold));
                else if (isReporter) header.Children.Add(Tag("reporter", muted));
                // Only the exact lowercase value "allies" marks team chat; any other audience
                // shows no tag.
                if (line.Audience == "allies") header.Children.Add(Tag("to allies", muted));
                if (line.Flagged) header.Children.Add(Tag("filtered", new SolidColorBrush(Color.FromRgb(0xFF, 0x8A, 0x8A))));
                var body = new StackPanel();
                body.Children.Add(header);
                body.Children.Add(new TextBlock { Text = line.Body ?? "", FontSize = 14, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) });
                // Unmarked rows still get a transparent 3-pixel left border, so their text lines
                // up with the marked ones.
                target.Children.Add(new Border
                {
                    BorderThickness = new Thickness(3, 0, 0, 0),
                    BorderBrush = isReported ? gold : isReporter ? muted : Brushes.Transparent,
                    Background = new SolidColorBrush(isReported ? Color.FromArgb(0x24, 0xE5, 0xB1, 0x4D) : Color.FromArgb(0x14, 0xFF, 0xFF, 0xFF)),
                    CornerRadius = new CornerRadius(4),
                    Padding = new Thickness(8, 5, 8, 5),
                    Margin = new Thickness(0, 0, 0, 3),
                    Child = body,
                });
            }
        }
    }

    private static TextBlock Tag(string text, Brush colour) =>
        new TextBlock { Text = text, FontSize = 11, Foreground = colour, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
}
