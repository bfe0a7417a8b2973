/*
 * Holds the application list in memory, fetched from ApplicationsApi with the current user's auth
 * info. Edits made to that list are sent back whole by SaveLocalChanges, builds are uploaded
 * through the API with progress reported to the caller, and Clear empties the list.
 */
using QuabeVio.MissionControl.Logic;
using QuabeVio.Shared.API;
using QuabeVio.Shared.Data.Applications;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace QuabeVio.MissionControl.Database;

public static class ApplicationDatabase
{
    public static List<ApplicationInfo> Applications = new();

    public static async Task Reload()
    {
        // Reload swaps in a new list object, so code still holding the old list keeps the stale
        // contents.
        Applications = (await ApplicationsApi.GetApplications(AuthManager.CurentUser.AuthInfo())).Values.ToList();
    }

    public static async Task SaveLocalChanges()
    {
        await ApplicationsApi.UpdateApplications(AuthManager.CurentUser.AuthInfo(), Applications);
    }

    public static async Task UploadApplicationVersion(ApplicationInfo application, ApplicationBranch applicationBranch, string localPath, System.Action<int> OnProgressUpdate)
    {
        await ApplicationsApi.UploadBuild(AuthManager.CurentUser.AuthInfo(), application, applicationBranch, localPath, OnProgressUpdate);
    }

    public static void Clear()
    {
        Applications.Clear();
    }

}
