// Stand-in for QuabeVio.Shared's in-game chat records (what the relay logged during a game) and the text helpers for
// them and for report chat evidence.
namespace QuabeVio.Shared.Data.Chat;

/// <summary>The chat of one or more games. Logs is null when the load failed.</summary>
public struct GameChatView
{
    // Newest game first.
    public List<GameChatLog>? Logs { get; set; }
    // False when this kind of game is not recorded.
    public bool Supported { get; set; }
}

/// <summary>The chat of one game session.</summary>
public class GameChatLog
{
    public string SessionId { get; set; } = "";
    public string ReplayId { get; set; } = "";
    public long StartedAtMs { get; set; }
    public GameChatContext Context { get; set; } = new();
    public List<GameChatLine> Lines { get; set; } = new();
}

public class GameChatContext
{
    // The mode as players saw it, for example "Ranked 1v1"; "" when unknown.
    public string Mode { get; set; } = "";
    public string ArenaName { get; set; } = "";
    public string MapName { get; set; } = "";
}

public class GameChatLine
{
    public long AtMs { get; set; }
    public string SenderUuid { get; set; } = "";
    public string SenderName { get; set; } = "";
    public string Body { get; set; } = "";
    // all, or allies for team chat.
    public string Audience { get; set; } = "all";
    public bool Flagged { get; set; }
}

public static class GameChatText
{
    public static int LineCount(List<GameChatLog> logs) => (logs ?? new()).Sum(l => l.Lines?.Count ?? 0);

    /// <summary>"Ranked 1v1 on Fords of Isen, 2026-12-04 14:00 UTC".</summary>
    public static string Title(GameChatContext context, long startedAtMs)
    {
        var title = string.IsNullOrEmpty(context?.Mode) ? "A game" : context.Mode;
        if (!string.IsNullOrEmpty(context?.MapName))
            title += " on " + context.MapName;
        if (startedAtMs > 0)
            title += ", " + DateTimeOffset.FromUnixTimeMilliseconds(startedAtMs).UtcDateTime.ToString("yyyy-MM-dd HH:mm") + " UTC";
        return title;
    }

    /// <summary>Every game oldest first, each under its title, one line per message with its UTC time.</summary>
    public static string PlainText(List<GameChatLog> logs)
    {
        var text = new System.Text.StringBuilder();
        foreach (var log in Enumerable.Reverse(logs ?? new()))
        {
            if (text.Length > 0)
                text.AppendLine();
            text.AppendLine(Title(log.Context, log.StartedAtMs));
            foreach (var line in log.Lines ?? new())
                text.AppendLine(DateTimeOffset.FromUnixTimeMilliseconds(line.AtMs).UtcDateTime.ToString("HH:mm:ss") + " "
                    + (string.IsNullOrEmpty(line.SenderName) ? "(unknown)" : line.SenderName)
                    + (line.Audience == "allies" ? " (to allies)" : "") + ": " + line.Body);
        }
        return text.ToString().TrimEnd();
    }
}

public static class ChatEvidenceText
{
    /// <summary>Where a chat line was written, as a place: "in " + this reads as a sentence.</summary>
    public static string SurfaceLabel(string surface) => surface switch
    {
        "arena" => "the arena lobby",
        "party" => "party chat",
        "freeplay_room" => "a freeplay room",
        "dm" => "direct messages",
        "clan" => "clan chat",
        "tournament" => "tournament chat",
        "game" or "in_game" => "the game",
        _ => string.IsNullOrEmpty(surface) ? "chat" : surface.Replace('_', ' '),
    };

    /// <summary>One line per message with its UTC time, where it was written and the markers the report page shows.</summary>
    public static string PlainText(List<ChatEvidenceLine> lines) => string.Join(Environment.NewLine, (lines ?? new()).Select(l =>
        DateTimeOffset.FromUnixTimeMilliseconds(l.AtMs).UtcDateTime.ToString("HH:mm:ss") + " [" + SurfaceLabel(l.Surface) + "] "
        + (string.IsNullOrEmpty(l.SenderName) ? "(unknown)" : l.SenderName)
        + (l.Role == "reported" ? " (reported)" : l.Role == "reporter" ? " (reporter)" : "")
        + (l.Flagged ? " (filtered)" : "") + ": " + l.Body));
}
