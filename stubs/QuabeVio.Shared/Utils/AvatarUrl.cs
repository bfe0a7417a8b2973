// Stand-in for QuabeVio.Shared's avatar address: where an account's avatar is shown from, served by the backend
// stand-in's file store as a local file.
using QuabeVio.Shared.API;

namespace QuabeVio.Shared.Utils;

public static class AvatarUrl
{
    /// <summary>An absolute URI of the account's avatar, or of the default one when it has none.</summary>
    public static string For(string uuid, bool hasAvatar) => LocalFiles.AvatarUri(uuid ?? "", hasAvatar);
}
