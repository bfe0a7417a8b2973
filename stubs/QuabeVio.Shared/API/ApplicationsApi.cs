// Stand-in for the backend's application endpoints, answered from the in-process store. Published builds are kept in memory.
using QuabeVio.Shared.Data.Accounts;
using QuabeVio.Shared.Data.Applications;
using QuabeVio.Shared.Utils;

namespace QuabeVio.Shared.API;

public static class ApplicationsApi
{
    /// <summary>A build uploaded for one branch of one app.</summary>
    internal class PublishedBuild
    {
        public string AppId { get; set; } = "";
        public string Branch { get; set; } = "";
        public string Md5Hash { get; set; } = "";
        public byte[] Content { get; set; } = Array.Empty<byte>();
    }

    private static List<ApplicationInfo> Applications => Store.Table<ApplicationInfo>("applications");
    internal static List<PublishedBuild> Builds => Store.Table<PublishedBuild>("builds");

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
        var content = await File.ReadAllBytesAsync(localPath);
        var md5 = FileUtils.GetFileMd5Hash(localPath);
        if (!await Store.Run(auth, false, caller =>
            {
                Builds.RemoveAll(b => b.AppId == application.Id && b.Branch == branch.Name);
                Builds.Add(new PublishedBuild { AppId = application.Id, Branch = branch.Name, Md5Hash = md5, Content = content });
                return true;
            }))
            throw new UnauthorizedAccessException("unauthorized");
        onProgress?.Invoke(100);
    }

    /// <summary>The MD5 of the build last uploaded for this app and branch, or "" when there is none.</summary>
    public static Task<string> GetAppVersionHash(string appId, string branch) =>
        Store.Use(() => Builds.FirstOrDefault(b => b.AppId == appId && b.Branch == branch)?.Md5Hash ?? "");
}
