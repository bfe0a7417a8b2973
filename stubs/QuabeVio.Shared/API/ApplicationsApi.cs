// Stand-in for the backend's application endpoints, answered from the in-process store. Published builds are kept as files
// (LocalFiles.BuildPath), so a later run still answers and serves them.
using QuabeVio.Shared.Data.Accounts;
using QuabeVio.Shared.Data.Applications;
using QuabeVio.Shared.Utils;

namespace QuabeVio.Shared.API;

public static class ApplicationsApi
{
    private static List<ApplicationInfo> Applications => Store.Table<ApplicationInfo>("applications");

    public static Task<Dictionary<string, ApplicationInfo>> GetApplications(PlayerAuthenticationInfo auth) =>
        Store.Run(auth, new Dictionary<string, ApplicationInfo>(), caller => Applications.ToDictionary(a => a.Id));

    /// <summary>Replaces every application; throws when refused.</summary>
    public static async Task UpdateApplications(PlayerAuthenticationInfo auth, List<ApplicationInfo> applications)
    {
        var copy = Store.Copy(applications);
        if (!await Store.Run(auth, false, caller =>
            {
                if (caller.AppEditPermissions.Count == 0) return false;
                Applications.Clear();
                Applications.AddRange(copy);
                return true;
            }))
            throw new UnauthorizedAccessException("unauthorized");
    }

    /// <summary>Publishes the file at localPath as the branch's build.</summary>
    public static async Task UploadBuild(PlayerAuthenticationInfo auth, ApplicationInfo application, ApplicationBranch branch, string localPath, Action<int> onProgress)
    {
        onProgress?.Invoke(0);
        if (!await Store.Run(auth, false, caller =>
            {
                var path = LocalFiles.BuildPath(application.Id + "-" + branch.Name);
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.Copy(localPath, path, true);
                return true;
            }))
            throw new UnauthorizedAccessException("unauthorized");
        onProgress?.Invoke(100);
    }

    /// <summary>The MD5 of the build published for this app and branch.</summary>
    public static Task<string> GetAppVersionHash(string appId, string branch) =>
        Store.Use(() => PublishedPath(appId + "-" + branch) is var path && File.Exists(path) ? FileUtils.GetFileMd5Hash(path) : "");

    /// <summary>
    /// The build published under appId-branch: the one last uploaded, else the one this machine runs, which was installed
    /// from it (the path the updater hashes as the installed build).
    /// </summary>
    internal static string PublishedPath(string name) =>
        File.Exists(LocalFiles.BuildPath(name)) ? LocalFiles.BuildPath(name) : SelfUpdateFiles.CanonicalPathFor(Environment.ProcessPath ?? "");
}
