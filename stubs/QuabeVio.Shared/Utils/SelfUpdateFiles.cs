// Stand-in for QuabeVio.Shared's self-update file naming: where a program keeps the build it is about to swap in.
namespace QuabeVio.Shared.Utils;

public static class SelfUpdateFiles
{
    private const string NewSuffix = ".new";

    /// <summary>The path the program is installed under: the running path without the ".new" of a swapped-in build.</summary>
    public static string CanonicalPathFor(string exePath)
    {
        var name = Path.GetFileNameWithoutExtension(exePath);
        if (name.EndsWith(NewSuffix, StringComparison.OrdinalIgnoreCase))
            name = name.Substring(0, name.Length - NewSuffix.Length);
        return Path.Combine(Path.GetDirectoryName(exePath) ?? "", name + Path.GetExtension(exePath));
    }

    /// <summary>Where a downloaded build waits beside the installed one.</summary>
    public static string NewPathFor(string exePath)
    {
        var canonical = CanonicalPathFor(exePath);
        return Path.Combine(Path.GetDirectoryName(canonical) ?? "", Path.GetFileNameWithoutExtension(canonical) + NewSuffix + Path.GetExtension(canonical));
    }

    public static string StagingDirectoryFor(string appLabel) => Path.Combine(Path.GetTempPath(), appLabel);

    /// <summary>True when this path is a downloaded build rather than the installed one.</summary>
    public static bool IsStagedImage(string exePath) =>
        !string.Equals(exePath, CanonicalPathFor(exePath), StringComparison.OrdinalIgnoreCase)
        || exePath.StartsWith(Path.GetTempPath(), StringComparison.OrdinalIgnoreCase);

    /// <summary>Removes what an earlier update left behind: its staging folder, and the waiting build once the installed one runs.</summary>
    public static void CleanUpLeftovers(string exePath, string appLabel)
    {
        try
        {
            var staging = StagingDirectoryFor(appLabel);
            if (Directory.Exists(staging))
                Directory.Delete(staging, true);
            if (!IsStagedImage(exePath) && File.Exists(NewPathFor(exePath)))
                File.Delete(NewPathFor(exePath));
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
