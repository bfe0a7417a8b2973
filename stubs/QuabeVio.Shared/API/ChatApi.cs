// Stand-in for the backend's chat endpoints: the in-game chat the relay logged per game session, answered from the
// in-process store. Other areas add their endpoints to this partial class.
using QuabeVio.Shared.Data.Accounts;
using QuabeVio.Shared.Data.Chat;

namespace QuabeVio.Shared.API;

public static partial class ChatApi
{
    internal static List<GameChatLog> Logs => Store.Table<GameChatLog>("game_chat");

    /// <summary>The chat logged for the session, newest game first; empty logs when none was kept.</summary>
    public static Task<GameChatView?> GetGame(PlayerAuthenticationInfo auth, string sessionId) =>
        Store.Run<GameChatView?>(auth, null, caller => new GameChatView
        {
            Logs = Logs.Where(l => l.SessionId == sessionId).OrderByDescending(l => l.StartedAtMs).ToList(),
            Supported = true,
        });
}
