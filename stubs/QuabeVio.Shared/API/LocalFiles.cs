// Stand-in for the backend's file hosting (avatars, report screenshots, replay files): the store keeps the bytes, and
// pages that show a file by URL get a file:/// URI of a copy in the temp folder, so nothing is fetched from a host.
// Published application builds are kept in that folder only, so they outlive the run that uploaded them.
namespace QuabeVio.Shared.API;

/// <summary>A stored file: an avatar by account uuid, a screenshot by bucket path, a replay by replay id.</summary>
internal class StoredFile
{
    public string Key { get; set; } = "";
    public byte[] Content { get; set; } = Array.Empty<byte>();
}

internal static class LocalFiles
{
    internal static List<StoredFile> Avatars => Store.Table<StoredFile>("avatars");
    internal static List<StoredFile> ReportAttachments => Store.Table<StoredFile>("report_attachments");
    internal static List<StoredFile> ReplayFiles => Store.Table<StoredFile>("replay_files");

    private static readonly string Root = Path.Combine(Path.GetTempPath(), "QuabeVio.MissionControl");

    private static string BuildsFolder => Path.Combine(Root, "application-builds");

    /// <summary>Where the build published under appId-branch is kept.</summary>
    internal static string BuildPath(string name) => Path.Combine(BuildsFolder, name);

    /// <summary>Forgets every uploaded build, for a store that starts over from the seed.</summary>
    internal static void ClearBuilds()
    {
        if (Directory.Exists(BuildsFolder))
            Directory.Delete(BuildsFolder, true);
    }

    /// <summary>Writes the bytes to folder/name when they differ from what is there, and answers its file URI.</summary>
    private static string UriFor(string folder, string name, byte[] content)
    {
        var path = Path.Combine(Root, folder, string.Concat(name.Select(c => char.IsLetterOrDigit(c) || c is '-' or '.' ? c : '_')));
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            if (!File.Exists(path) || !File.ReadAllBytes(path).AsSpan().SequenceEqual(content))
                File.WriteAllBytes(path, content);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        return new Uri(path).AbsoluteUri;
    }

    /// <summary>The uploaded avatar, or the plain default one when there is none.</summary>
    public static string AvatarUri(string uuid, bool hasAvatar)
    {
        var stored = hasAvatar ? Store.Use(() => Avatars.FirstOrDefault(a => a.Key == uuid)?.Content).Result : null;
        return stored != null ? UriFor("avatars", uuid + ".png", stored) : UriFor("avatars", "default.bmp", DefaultAvatar());
    }

    public static string ReportAttachmentUri(string path)
    {
        var stored = Store.Use(() => ReportAttachments.FirstOrDefault(a => a.Key == path)?.Content).Result;
        return stored == null ? "" : UriFor("report-attachments", path, stored);
    }

    /// <summary>A 64x64 grey square as a 24-bit BMP.</summary>
    private static byte[] DefaultAvatar()
    {
        const int size = 64, pixels = size * size * 3;
        using var stream = new MemoryStream();
        using var w = new BinaryWriter(stream);
        w.Write((byte)'B'); w.Write((byte)'M'); w.Write(54 + pixels); w.Write(0); w.Write(54);
        w.Write(40); w.Write(size); w.Write(size); w.Write((short)1); w.Write((short)24); w.Write(0); w.Write(pixels);
        w.Write(2835); w.Write(2835); w.Write(0); w.Write(0);
        for (int i = 0; i < pixels; i++) w.Write((byte)0x55);
        return stream.ToArray();
    }
}
