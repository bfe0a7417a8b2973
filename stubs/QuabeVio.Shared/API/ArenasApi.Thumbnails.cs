// Stand-in for the backend's arena image uploads (the square and the wide thumbnail of an arena or a category),
// kept in the in-process store.
using QuabeVio.Shared.Data.Accounts;
using QuabeVio.Shared.Data.Arenas;

namespace QuabeVio.Shared.API;

public static partial class ArenasApi
{
    internal class ArenaThumbnail
    {
        // An arena id or a category id.
        public string Id { get; set; } = "";
        public bool Wide { get; set; }
        public byte[] Content { get; set; } = Array.Empty<byte>();
    }

    internal static List<ArenaThumbnail> Thumbnails => Store.Table<ArenaThumbnail>("arena_thumbnails");

    /// <summary>Whether the caller may change the settings of this arena (or, with "*", of anything arena-related).</summary>
    internal static bool MayEdit(PlayerAccount caller, string id)
    {
        var scope = caller.ArenaSettingsEditableScope();
        return scope.Contains("*") || scope.Contains(id);
    }

    internal static bool Exists(string arenaId) => Arenas.Any(a => a.Id == arenaId);

    /// <summary>Replaces the square thumbnail with the .png at localPngPath; a refused or unreadable upload changes nothing.</summary>
    public static Task UploadThumbnailImage(PlayerAuthenticationInfo auth, string arenaId, string localPngPath, Action<int> onProgress) =>
        Upload(auth, arenaId, false, localPngPath, onProgress);

    /// <summary>The same for the wide thumbnail.</summary>
    public static Task UploadHorizontalThumbnailImage(PlayerAuthenticationInfo auth, string arenaId, string localPngPath, Action<int> onProgress) =>
        Upload(auth, arenaId, true, localPngPath, onProgress);

    private static async Task Upload(PlayerAuthenticationInfo auth, string id, bool wide, string path, Action<int> onProgress)
    {
        onProgress?.Invoke(0);
        byte[] content;
        try { content = await File.ReadAllBytesAsync(path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) { return; }
        await Store.Run(auth, false, caller =>
        {
            if (!MayEdit(caller, id)) return false;
            Thumbnails.RemoveAll(t => t.Id == id && t.Wide == wide);
            Thumbnails.Add(new ArenaThumbnail { Id = id, Wide = wide, Content = content });
            return true;
        });
        onProgress?.Invoke(100);
    }
}
