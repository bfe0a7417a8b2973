// Stand-in for the backend's admin message endpoints: messages, blocking notices and warnings moderators send players,
// answered from the in-process store.
using QuabeVio.Shared.Data.Accounts;
using QuabeVio.Shared.Data.AdminMessages;

namespace QuabeVio.Shared.API;

public static partial class AdminMessagesApi
{
    internal static List<AdminMessage> Messages => Store.Table<AdminMessage>("admin_messages");

    /// <summary>Every message, keyed by id.</summary>
    public static Task<Dictionary<string, AdminMessage>> GetMessages(PlayerAuthenticationInfo auth) =>
        Store.Run(auth, new Dictionary<string, AdminMessage>(), caller => Messages.ToDictionary(m => m.Id));

    /// <summary>Id "" sends a new message from the caller; any other id updates that message. null when refused.</summary>
    public static Task<AdminMessage?> SendOrUpdate(PlayerAuthenticationInfo auth, AdminMessage message) =>
        Store.Run<AdminMessage?>(auth, null, caller =>
        {
            if (string.IsNullOrEmpty(message.Id))
            {
                if (string.IsNullOrWhiteSpace(message.Body) || !Store.Table<PlayerAccount>("accounts").Any(a => a.Uuid == message.ToPlayerAccountUuid))
                    return null;
                var sent = Store.Copy(message);
                sent.Id = Store.NewId();
                sent.Date = Store.Now;
                sent.FromPlayerAccountUuid = caller.Uuid;
                sent.AcknowledgedDate = 0;
                sent.AdminReleased = false;
                sent.PlayerReply = "";
                Messages.Add(sent);
                return sent;
            }
            int index = Messages.FindIndex(m => m.Id == message.Id);
            if (index < 0) return null;
            var stored = Messages[index];
            stored.Subject = message.Subject;
            stored.Body = message.Body;
            stored.IsBlocking = message.IsBlocking;
            stored.AdminReleased = message.AdminReleased;
            Messages[index] = stored;
            return stored;
        });
}
