/*
 * Signs an operator in to mission control and out again, keeping the signed-in account in static
 * fields that other code reads. Authenticate reports progress and failure only through its
 * callbacks. After a permitted login it saves a reusable credential, loads the databases the
 * account's permissions call for, then swaps the main window to the mission control page. SignOut
 * deletes that saved credential and empties the loaded account and report data.
 */
using System.IO;
using System.Threading.Tasks;
using QuabeVio.MissionControl.Database;
using QuabeVio.Shared.API;
using QuabeVio.Shared.Data.Accounts;
using QuabeVio.Shared.Utils;
using QuabeVio.MissionControl.Pages;
using Newtonsoft.Json;

namespace QuabeVio.MissionControl.Logic
{
    public static class AuthManager
    {

        public static bool IsAuthenticated = false;
        public static PlayerAccount CurentUser = PlayerAccount.Empty;

        /// <summary>Path of the saved-credential file the auto-login reads at startup.</summary>
        public static string SavedCredentialsPath => Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
            "OBTENO Competetive Arena", "Settings", "arena_loginCredentials.json");

        /// <summary>
        /// Forgets the locally remembered login and drops the signed-in operator's loaded accounts and reports,
        /// so the next launch does not retry an old password.
        /// </summary>
        public static void SignOut()
        {
            try
            {
                // A missing file is fine. A failed delete is only logged, and sign-out carries on.
                if (File.Exists(SavedCredentialsPath))
                    File.Delete(SavedCredentialsPath);
            }
            catch (System.Exception ex)
            {
                System.Console.WriteLine("Failed to clear saved credentials: " + ex.Message);
            }
            IsAuthenticated = false;
            CurentUser = PlayerAccount.Empty;

            // Drop the signed-in operator's data so whoever logs in next can never act on it with their own account.
            AccountDatabase.Accounts.Clear();
            // Rebuilt after clearing so uuid lookups match the now empty account list.
            AccountDatabase.RebuildUuidIndex();
            AccountDatabase.AccountAltAccounts.Clear();
            ReportsDatabase.Reports.Clear();
        }

        /// <summary>
        /// The password arrives in one of three forms: a token string passed on unchanged, a stored
        /// hash carrying the seven-character marker written below, or a plain password hashed here.
        /// Because it is async void, control returns to the caller at the first await.
        /// </summary>
        public static async void Authenticate(string email, string password, System.Action<string> OnStatusUpdate, System.Action<string> OnFailed)
        {
            OnStatusUpdate.Invoke("AUTHENTICATING");
            string HashedPassword_FromLaunch;

            if (password.StartsWith("TOKEN:"))
            {
                HashedPassword_FromLaunch = password;
            }
            else if (password.StartsWith("H******"))
            {
                HashedPassword_FromLaunch = password.Substring(7);
            }
            else
            {
                // SHA-256 applied twice, run off the calling thread.
                HashedPassword_FromLaunch = await Task.Run(() => SecurityUtils.GetStringSha256Hash(SecurityUtils.GetStringSha256Hash(password)));
            }

            var AuthenticationResponseWithError = await AuthApi.Authenticate(email, HashedPassword_FromLaunch);

            // Non-empty error text or a missing account counts as failure, and that error text is
            // what OnFailed receives.
            if (AuthenticationResponseWithError.Item1 != "" || AuthenticationResponseWithError.Item2 == null)
            {
                OnFailed.Invoke(AuthenticationResponseWithError.Item1);
                return;
            }

            CurentUser = (PlayerAccount)AuthenticationResponseWithError.Item2;
            IsAuthenticated = true;

            // Either mission-control permissions or tournament-organizing rights are enough to
            // continue.
            if (!(CurentUser.HasPermissionsForMissionControl() || CurentUser.MayOrganizeTournaments()))
            {
                OnFailed.Invoke("no_permissions");
                return;
            }

            // Only a confirmed login is worth remembering, so the next launch can sign itself in.
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(SavedCredentialsPath)!);
                // Stores the email and the marked hash as a two-element JSON array. A later call
                // given that marked value skips hashing and sends the same hash. A failed write is
                // only logged, and login continues.
                File.WriteAllText(SavedCredentialsPath, JsonConvert.SerializeObject(new[] { email, "H******" + HashedPassword_FromLaunch }));
            }
            catch (System.Exception ex)
            {
                System.Console.WriteLine("Failed to persist credentials: " + ex.Message);
            }

            OnStatusUpdate.Invoke("LOADING DATA");
            // Accounts always load. Arenas and applications load only when the account may edit
            // some of them, and all loads run at once.
            var tasks = new System.Collections.Generic.List<Task> { AccountDatabase.Reload() };
            if (CurentUser.ArenaSettingsEditableScope().Count > 0)
                tasks.Add(ArenaDatabase.Reload());
            if (CurentUser.AppEditPermissions.Count > 0)
                tasks.Add(ApplicationDatabase.Reload());
            await Task.WhenAll(tasks);

            OnStatusUpdate.Invoke("LOADING UI");
            await Task.Delay(100);
            MainWindow.Instance.content.Child = new MissionControlPage();
            // The version manager starts only in release builds.
            if (App.IsReleaseBuild)
                VersionManager.StartVersionManager();
        }
    }
}
