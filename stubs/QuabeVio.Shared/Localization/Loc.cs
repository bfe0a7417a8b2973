// Stand-in for QuabeVio.Shared's localization: English wording for the message keys the backend answers with.
namespace QuabeVio.Shared.Localization;

public static class Loc
{
    private static readonly Dictionary<string, string> English = new()
    {
        ["clans.errNotFound"] = "That player or arena was not found.",
        ["clans.errNoPermission"] = "Clan war rulings need full admin rights in the war's arena.",
        ["clans.errNotClanWarArena"] = "That arena has no clan wars this season.",
        ["clans.errReasonRequired"] = "A reason is required, the player sees it.",
        ["clans.errNoBan"] = "The player has no clan war ban in that arena.",
        ["clans.errNoMedal"] = "The player does not have that medal.",
        ["thread.writeMessage"] = "Write a message",
        ["thread.emptyConversation"] = "No messages yet.",
    };

    /// <summary>The wording for a key, or the key itself when it has none.</summary>
    public static string T(string key) => English.TryGetValue(key ?? "", out var text) ? text : key ?? "";
}
