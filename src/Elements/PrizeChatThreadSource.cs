using QuabeVio.Shared.API;
using QuabeVio.Shared.Data.Accounts;
using QuabeVio.SharedUi.Elements.Chat;

namespace QuabeVio.MissionControl.Elements;

/// <summary>
/// The conversation of one event prize, for a CommentThreadView: read from and written to the prize chat endpoints.
/// While the conversation is not open it can be read but not written.
/// </summary>
public class PrizeChatThreadSource : ICommentThreadSource
{
    private readonly PlayerAuthenticationInfo _auth;
    private readonly string _prizeId;

    public PrizeChatThreadSource(PlayerAuthenticationInfo auth, string prizeId)
    {
        _auth = auth;
        _prizeId = prizeId;
    }

    public async Task<CommentThread> Load()
    {
        // The view reports a failed load, so a refused or vanished prize is thrown rather than shown as an empty chat.
        var chat = await EventPrizesApi.GetChat(_auth, _prizeId) ?? throw new InvalidOperationException("the prize could not be read");
        return new CommentThread
        {
            ReadOnly = chat.ChatState != "open",
            Messages = chat.Messages.Select(m => new CommentThreadMessage { AuthorUuid = m.AuthorUuid, AuthorName = m.AuthorName, Text = m.Text, AtMs = m.AtMs }).ToList()
        };
    }

    /// <summary>"ok", or the server's reason (not_open while the conversation is closed).</summary>
    public Task<string> Post(string text) => EventPrizesApi.PostChat(_auth, _prizeId, text);
}
