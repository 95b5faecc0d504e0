/*
 * Drives the update: Updation starts Run as a watchdog thread and shows the progress window, while
 * staticPercentage is the shared progress value. Run samples that value every 10 seconds and, if
 * it has not moved, flips isInternet to false, switches the window to its failure panel and
 * launches the client. CopyFile installs the new files once staticPercentage has reached 100.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Avalonia.Threading;
using System.IO.Compression;
using System.Runtime.InteropServices;
using AutoUpdate.Helpers;

namespace AutoUpdate
{
    class AutoUpdate
    {
        /// <summary>
        /// Per-user data folder: $HOME/.talviren-client on Linux and macOS, otherwise Roaming
        /// AppData under %HOMEDRIVE%%HOMEPATH%. The logger and the Windows temp folder are built
        /// from it.
        /// </summary>
        public static readonly string talviren = RuntimeInformation.IsOSPlatform(OSPlatform.Linux) || RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? Environment.GetEnvironmentVariable("HOME") + "/.talviren-client" : Environment.ExpandEnvironmentVariables("%HOMEDRIVE%%HOMEPATH%") + @"\AppData\Roaming\talviren-client";
        /// <summary>
        /// Cleared once the update is declared failed; Run uses an atomic exchange on it so the
        /// failure is handled only once.
        /// </summary>
        public static bool isInternet = true; 
        /// <summary>
        /// Starts at -1 before any progress; Run stops watching, and CopyFile installs, only when
        /// it is 100 or more.
        /// </summary>
        public static long staticPercentage=-1;
        public static bool applicationIsOk = false;
        public static Logging logger = new Logging();
        /// <summary>
        /// Window icon path in the working directory: talviren.ico on Windows and macOS,
        /// talviren.png elsewhere.
        /// </summary>
        public static readonly string icon = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) || RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? Directory.GetCurrentDirectory() + "/talviren.ico" : Directory.GetCurrentDirectory() + "/talviren.png";
        public void Updation()
        {
            try
            {
                // Run executes on its own thread so its 10-second sleeps never block the UI thread
                // that shows the form.
                Thread thread = new Thread(Run);
                thread.Start();
                new UpdationForm().Show();
            }
            catch (Exception ex)
            {
                logger.WriteLog("AutoUpdate.Updation:" + ex.Message);
            }
        }

        /// <summary>
        /// Watchdog loop: it records the progress, sleeps 10 seconds and compares; any change keeps
        /// it going, and reaching 100 ends it. For example, 40 before the sleep and 40 after counts
        /// as a stall and fails the update, while 40 then 55 loops again.
        /// </summary>
        public void Run()
        {
            try
            {
                logger.WriteLog("Starting AutoUpdate...");
                while (staticPercentage < 100)
                {
                    try
                    {
                        long percentage = staticPercentage;
                        Thread.Sleep(10000);
                        if (percentage == staticPercentage)
                        {
                            // Exchange sets the flag to false and returns the previous value, so
                            // only the first path to declare failure shows the failure panel and
                            // launches the client.
                            if (!Interlocked.Exchange(ref isInternet, false)) break; // a download error has already failed it
                            // Panel visibility must change on the UI thread, so it is posted to
                            // the dispatcher rather than set from this worker thread.
                            Dispatcher.UIThread.Post(() =>
                            {

                                UpdationForm.updatePanel.IsVisible = false;
                                UpdationForm.failedPanel.IsVisible = true;

                            });
                            ClientLaunchHelper.StartTalvirenClient();
                            break;
                        }
                    }
                    catch (Exception ex)
                    {
                        // An exception inside one iteration is logged and the loop keeps watching.
                        logger.WriteLog($"@AutoUpdate-main1: {ex} ");
                    }
                }
            }
            catch (Exception ex)
            {
                logger.WriteLog("AutoUpdate.Run:" + ex.Message);
            }
        }

        /// <summary>
        /// Returns true only when progress is at least 100 and the install step completes without
        /// throwing. Below 100 only the platform preparation runs and the result is false.
        /// </summary>
        public static Boolean CopyFile()
        {
            try
            {

                if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                {

                    try {
                        // On Linux the binary is first copied from /tmp into the install folder
                        // through bash; the exit code is not checked, and exceptions only log.
                        string copyCommand = "cp -rf /tmp/Talviren-Client /usr/local/bin/Talviren-Client/Talviren-Client";
                        var process = new Process
                        {
                            StartInfo = new ProcessStartInfo
                            {
                                FileName = "/bin/bash",
                                Arguments = $"-c \"{copyCommand}\"",
                                RedirectStandardOutput = true,
                                UseShellExecute = false,
                                CreateNoWindow = true
                            }
                        };
                        process.Start();
                        process.WaitForExit();
                    }
                    catch (Exception ex)
                    {
                        logger.WriteLog("@AutoUpdate.CopyFile1:" + ex.Message);
                    }
                }
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {

                    try {

                        var process = new Process
                        {
                            StartInfo = new ProcessStartInfo
                            {
                                FileName = "attrib.exe",
                                ArgumentList = { "-r", Directory.GetCurrentDirectory() },
                                RedirectStandardOutput = true,
                                Verb = "runas",
                                UseShellExecute = false,
                                CreateNoWindow = true
                            }
                        };
                        process.Start();
                        process.WaitForExit();
                    }
                    catch (Exception ex)
                    {
                        logger.WriteLog("@AutoUpdate.CopyFile1:" + ex.Message);
                    }
                }

                if (staticPercentage >= 100)
                {
                    try
                    {

                        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                        {
                            // The install folder is two levels above the executable: for
                            // C:\App\Updater\AutoUpdate.exe it is C:\App.
                            string installDir = Path.GetDirectoryName(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName));
                            string tempDir = talviren + @"\temp";
                            if (Directory.Exists(tempDir))
                            {
                                string sourcePath = tempDir;
                                
                                // Check if the ZIP contained a nested folder
                                string[] subDirs = Directory.GetDirectories(tempDir);
                                string[] files = Directory.GetFiles(tempDir);
                                // An archive with one top folder and no loose files is unwrapped,
                                // so temp\pkg becomes the copy source instead of temp.
                                if (subDirs.Length == 1 && files.Length == 0)
                                {
                                    sourcePath = subDirs[0];
                                    logger.WriteLog("Detected nested folder in ZIP, using source: " + sourcePath);
                                }

                                logger.WriteLog("Deleting DLLs in " + installDir);
                                // DLLs are removed before the copy so ones absent from the new
                                // package do not stay behind; files that are in it are overwritten
                                // anyway.
                                DeleteAllDlls(installDir);
                                
                                logger.WriteLog("Copying files from " + sourcePath + " to " + installDir);
                                // An exception here skips the temp cleanup and makes CopyFile
                                // return false.
                                CopyFilesRecursively(sourcePath, installDir);
                                
                                // Cleanup temp directory
                                try
                                {
                                    if (Directory.Exists(tempDir))
                                    {
                                        // A cleanup failure is only logged and does not change the
                                        // true result.
                                        Directory.Delete(tempDir, true);
                                        logger.WriteLog("Deleted temp directory successfully.");
                                    }
                                }
                                catch (Exception ex)
                                {
                                    logger.WriteLog("Failed to delete temp directory: " + ex.Message);
                                }
                            }
                            else
                            {
                                logger.WriteLog("Temp directory not found: " + tempDir);
                            }
                        }
                        else
                        {
                            string sourceFilePath = "/tmp/Talviren-Client";
                            string destinationFilePath = "/usr/local/bin/Talviren-Client/Talviren-Client";
                            string sourcePdbFilePath = "/tmp/Talviren-Client.pdb";
                            string destinationPdbFilePath = "/usr/local/bin/Talviren-Client/Talviren-Client.pdb";
                            // Non-Windows installs move the binary and its .pdb out of /tmp,
                            // overwriting existing files; a missing source throws and returns
                            // false.
                            File.Move(sourceFilePath, destinationFilePath, true);
                            File.Move(sourcePdbFilePath, destinationPdbFilePath, true);
                        }
                        return true;
                    }
                    catch (Exception ex)
                    {
                        logger.WriteLog("@AutoUpdate.CopyFile.Moving:" + ex.Message);
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                logger.WriteLog("AutoUpdate.CopyFile:" + ex.Message);
                return false;
            }

            return false;
        }

        /// <summary>
        /// Removes top-level DLLs from the install folder and its x64 and x86 subfolders; deeper
        /// folders are not touched. Each file is deleted separately, so one failed deletion is
        /// logged and the rest still go.
        /// </summary>
        private static void DeleteAllDlls(string installDir)
        {
            try
            {
                var dllsToDelete = new System.Collections.Generic.List<string>();
                
                // Add Root Dlls
                if (Directory.Exists(installDir))
                    dllsToDelete.AddRange(Directory.GetFiles(installDir, "*.dll", SearchOption.TopDirectoryOnly));
                
                // Add Subfolders Dlls
                string[] subDirs = { "x64", "x86" };
                foreach (var subDir in subDirs)
                {
                    string subPath = Path.Combine(installDir, subDir);
                    if (Directory.Exists(subPath))
                        dllsToDelete.AddRange(Directory.GetFiles(subPath, "*.dll", SearchOption.TopDirectoryOnly));
                }

                foreach (var dll in dllsToDelete)
                {
                    try
                    {
                        File.Delete(dll);
                    }
                    catch (Exception ex)
                    {
                        logger.WriteLog($"Failed to delete {dll}: {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                logger.WriteLog($"AutoUpdate.DeleteAllDlls error: {ex.Message}");
            }
        }

        private static void CopyFilesRecursively(string sourcePath, string targetPath)
        {
            // Target paths swap sourcePath for targetPath, so temp\pkg\x64\a.dll lands at
            // installDir\x64\a.dll. Folders are created first so each File.Copy has its
            // destination directory; existing files are overwritten, and any exception propagates
            // to CopyFile.
            foreach (string dirPath in Directory.GetDirectories(sourcePath, "*", SearchOption.AllDirectories))
                Directory.CreateDirectory(dirPath.Replace(sourcePath, targetPath));

            foreach (string newPath in Directory.GetFiles(sourcePath, "*.*", SearchOption.AllDirectories))
                File.Copy(newPath, newPath.Replace(sourcePath, targetPath), true);
        }
    }
}
