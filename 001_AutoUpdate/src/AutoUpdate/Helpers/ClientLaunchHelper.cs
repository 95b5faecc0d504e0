/*
 * Finds the install folder and starts the client or the updater from it, with that folder as the
 * working directory. Both public start methods go through Start. Start logs the started path with
 * its process id, and it logs any exception instead of throwing it. Only the updater launch is
 * skipped quietly when its file is absent.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace AutoUpdate.Helpers
{
    static class ClientLaunchHelper
    {
        /// <summary>
        /// The folder of the installed Talviren-Client: on Windows the folder above AutoUpdate's own folder.
        /// </summary>
        public static string GetInstallDirectory()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // Two GetDirectoryName steps climb from the executable to the folder above its
                // own, e.g. C:\X\AutoUpdate\AutoUpdate.exe gives C:\X\AutoUpdate and then C:\X.
                return Path.GetDirectoryName(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName));
            }
            return "/usr/local/bin/Talviren-Client";
        }

        public static void StartTalvirenClient()
        {
            string client = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "Talviren-Client.exe" : "Talviren-Client";
            Start(client);
        }

        public static void TryStartAutoUpdateUpdaterIfPresent()
        {
            Start("Autoupdate-Updater.exe", onlyIfPresent: true);
        }

        private static void Start(string fileName, bool onlyIfPresent = false)
        {
            try
            {
                string installDir = GetInstallDirectory();
                string path = Path.Combine(installDir, fileName);
                // The client launch passes no existence check, so a missing client reaches
                // Process.Start and ends up in the catch log.
                if (onlyIfPresent && !File.Exists(path))
                {
                    return;
                }

                using Process process = Process.Start(new ProcessStartInfo(path)
                {
                    WorkingDirectory = installDir,
                    UseShellExecute = false
                });
                AutoUpdate.logger.WriteLog($"Started {path}, Pid={process.Id}");
            }
            catch (Exception ex)
            {
                AutoUpdate.logger.WriteLog($"Failed to start {fileName}: {ex.Message}");
            }
        }
    }
}
