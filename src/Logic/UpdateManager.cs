/*
 * Updates the mission control executable in place by comparing MD5 hashes of local files with the
 * hash published for a branch. CheckForUpdates only reports a difference against main. Update
 * first moves a copy running under another name to the canonical path, then reuses a pending
 * download that is still current, or downloads into a staging folder, checks it and copies it into
 * place. Successful paths end in Restart, which starts the chosen executable and exits this
 * process, so code after a Restart call runs only if starting throws.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using QuabeVio.HttpInstruments;
using QuabeVio.Shared.API;
using QuabeVio.Shared.Utils;

namespace QuabeVio.MissionControl.Logic
{
    public static class UpdateManager
    {
        private const string AppLabel = "OBTENO MissionControl Update";

        private static string CurrentExePath => Environment.ProcessPath ?? Process.GetCurrentProcess().MainModule?.FileName ?? "";
        private static string CurrentExeDirectory => Path.GetDirectoryName(CurrentExePath) ?? "";
        private static string CanonicalExePath => SelfUpdateFiles.CanonicalPathFor(CurrentExePath);
        private static string NewExePath => SelfUpdateFiles.NewPathFor(CurrentExePath);
        private static string StagingDirectory => SelfUpdateFiles.StagingDirectoryFor(AppLabel);
        private static string StagedExePath => Path.Combine(StagingDirectory, Path.GetFileName(NewExePath));

        public static void CleanUpLeftovers() => SelfUpdateFiles.CleanUpLeftovers(CurrentExePath, AppLabel);

        /// <summary>True when the installed build differs from the latest published main build.</summary>
        public static async Task<bool> CheckForUpdates()
        {
            var canonical = CanonicalExePath;
            // A missing canonical file hashes to empty, which differs from any non-empty published
            // hash and so reports an update.
            var currentHash = File.Exists(canonical) ? await Task.Run(() => FileUtils.GetFileMd5Hash(canonical)) : "";
            var latestHash = await ApplicationsApi.GetAppVersionHash("mission-control", "main");
            return currentHash != latestHash;
        }

        public static async Task Update(string branch, Action<double> progressChanged)
        {
            // Hashes the running file, whereas CheckForUpdates hashes the canonical path.
            var runningHash = await Task.Run(() => FileUtils.GetFileMd5Hash(CurrentExePath));
            var publishedHash = await ApplicationsApi.GetAppVersionHash("mission-control", branch);

            // A copy running under another name first moves itself into place and starts from there.
            if (!string.Equals(CurrentExePath, CanonicalExePath, StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    // Overwrites whatever is at the canonical path. A failed move or start is
                    // swallowed, and the method returns without updating.
                    File.Move(CurrentExePath, CanonicalExePath, true);
                    Restart(CanonicalExePath);
                }
                catch { }
                return;
            }

            // Already running the published build, so there is nothing to do.
            if (runningHash == publishedHash)
                return;

            // A previously downloaded build that is still current only needs to be swapped in.
            if (File.Exists(NewExePath))
            {
                var latestHash = await ApplicationsApi.GetAppVersionHash("mission-control", branch);
                var pendingHash = await Task.Run(() => FileUtils.GetFileMd5Hash(NewExePath));
                if (pendingHash == latestHash)
                {
                    try
                    {
                        File.Move(NewExePath, CanonicalExePath, true);
                        Restart(CanonicalExePath);
                    }
                    catch
                    {
                        // When the move fails, the pending file is started directly, unless the
                        // running file is a staged image, in which case nothing starts.
                        if (SelfUpdateFiles.IsStagedImage(CurrentExePath))
                            return;
                        Restart(NewExePath);
                    }
                    return;
                }

                // A pending build that no longer matches is deleted before downloading; a failed
                // delete is ignored.
                try
                {
                    File.Delete(NewExePath);
                }
                catch { }
            }

            try
            {
                Directory.CreateDirectory(StagingDirectory);
                await HttpMarshal.GetFile($"https://arena-files.arena-host.example/application-builds/mission-control-{branch}", StagedExePath,
                    new Dictionary<string, string>(), downloadProgress => progressChanged?.Invoke(downloadProgress));

                // Only a build matching the published hash is put in place and started.
                var downloadedHash = await Task.Run(() => FileUtils.GetFileMd5Hash(StagedExePath));
                // An empty published hash or a mismatch deletes the download and stops, so an
                // unmatched file is never copied into place.
                if (string.IsNullOrEmpty(publishedHash) || downloadedHash != publishedHash)
                {
                    try
                    {
                        File.Delete(StagedExePath);
                    }
                    catch { }
                    Console.WriteLine("UpdateManager.Update downloaded build does not match the published hash.");
                    return;
                }

                // When running from the pending path, the build goes to the canonical path;
                // otherwise it becomes the pending file.
                var target = string.Equals(CurrentExePath, NewExePath, StringComparison.OrdinalIgnoreCase) ? CanonicalExePath : NewExePath;
                File.Copy(StagedExePath, target, true);
                try
                {
                    File.Delete(StagedExePath);
                }
                catch { }
                Restart(target);
            }
            catch (Exception ex)
            {
                Console.WriteLine("UpdateManager.Update download/restart failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Starts the executable through the shell with its own folder as working directory, then
        /// ends this instance with exit code 0.
        /// </summary>
        private static void Restart(string exePath)
        {
            Process.Start(new ProcessStartInfo
            {
                UseShellExecute = true,
                WorkingDirectory = Path.GetDirectoryName(exePath) ?? CurrentExeDirectory,
                FileName = exePath,
            });
            Environment.Exit(0);
        }
    }
}
