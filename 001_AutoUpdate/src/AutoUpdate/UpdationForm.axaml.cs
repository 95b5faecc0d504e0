/*
 * Downloads an update package, installs it and relaunches the client in a window that shows
 * progress. The constructor finds the update and failed panels, deletes leftover self-updater
 * files from the install directory, then starts the download. On Windows a zip is fetched into a
 * fresh temp folder under AutoUpdate.talviren; on other platforms the client binary and its pdb go
 * to /tmp. Progress reports and completion both go through ProgressChange, where the completion
 * call makes the binary executable or extracts the zip, runs AutoUpdate.CopyFile, starts the
 * client and shows the success window. Any failure logs, starts the installed client and swaps the
 * update panel for the failed panel, and AutoUpdate.isInternet gates both the fallback and the
 * install.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform;
using Avalonia.Threading;
using AutoUpdate.Helpers;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Runtime.InteropServices;
using System.Timers;

namespace AutoUpdate;

public partial class UpdationForm : Window
{
    /// <summary>
    /// Download status variable declaration.
    /// </summary>
    public bool status;
    /// <summary>
    /// Static, so the fallback paths and dispatcher-posted callbacks can reach the panels; each new
    /// form overwrites them.
    /// </summary>
    public static StackPanel updatePanel;
    public static StackPanel failedPanel;
    public UpdationForm()
    {
        InitializeComponent();
        // FindControl returns null when no control has that name in the loaded XAML, hence the
        // null checks below.
        updatePanel = this.FindControl<StackPanel>("update");
        failedPanel = this.FindControl<StackPanel>("failed");

        if (updatePanel != null)
        {
            updatePanel.IsVisible = true;
        }
        if (failedPanel != null)
        {
            // failed
            failedPanel.IsVisible = false;
        }

        // Best-effort cleanup of self-updater artifacts.
        try
        {
            // These files are removed before the download starts, so the Autoupdate-Updater.exe
            // check after copying sees the file only if it was written after this point.
            var installDir = ClientLaunchHelper.GetInstallDirectory();
            if (!string.IsNullOrWhiteSpace(installDir))
            {
                string exe = Path.Combine(installDir, "Autoupdate-Updater.exe");
                string pdb = Path.Combine(installDir, "Autoupdate-Updater.pdb");
                if (File.Exists(exe)) { File.Delete(exe); AutoUpdate.logger.WriteLog($"Deleted {exe}"); }
                if (File.Exists(pdb)) { File.Delete(pdb); AutoUpdate.logger.WriteLog($"Deleted {pdb}"); }
            }
        }
        catch (Exception ex)
        {
            AutoUpdate.logger.WriteLog("Failed to delete updater exe/pdb: " + ex.Message);
        }

        // Starting Download
        DoInBackground();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public void DoInBackground()
    {
        try
        {
            // The environment variable overrides the default base URL, and the platform path is
            // appended as is, so a server value ending in a slash yields a double slash.
            string server = Environment.GetEnvironmentVariable("TALVIREN_UPDATE_SERVER") ?? "https://downloads.example";
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                //Download url for windows
                string url = server + @"/updations/dotnet/windows/Talviren-Updation.zip";
                string folderPath = AutoUpdate.talviren + "/temp";
                // Recreating the folder leaves the extraction target holding only this download's
                // contents.
                if (Directory.Exists(folderPath))
                {
                    Directory.Delete(folderPath, true);
                }
                Directory.CreateDirectory(folderPath);


                var zipFilePath = folderPath + "/Talviren-Updation.zip";

                using (WebClient webClient = new WebClient())
                {
                    // Both handlers lead to ProgressChange, and the completion handler passes its
                    // args as UserState so the final call can be recognised.
                    webClient.DownloadProgressChanged += ProgressChange;
                    webClient.DownloadFileCompleted += DownloadCompleted;
            
                    // Start the asynchronous download.
                    webClient.DownloadFileAsync(new Uri(url), zipFilePath);
                }

            }
            else
            {

                var clientPath = "/tmp/Talviren-Client";
                var clientPdbPath = "/tmp/Talviren-Client.pdb";

                //Download url for Linux
                string urlLinux = server + "/updations/dotnet/linux/Talviren-Client";
                string urlLinuxPdb = server + "/updations/dotnet/linux/Talviren-Client.pdb";

                using (WebClient webClient = new WebClient())
                {
                    webClient.DownloadProgressChanged += ProgressChange;
                    webClient.DownloadFileCompleted += DownloadCompleted;
                    // Only the client binary download has handlers, so completion and install
                    // follow that file alone; the pdb download below reports neither progress nor
                    // errors.
                    webClient.DownloadFileAsync(new Uri(urlLinux), clientPath);
                }
                using (WebClient webClient = new WebClient())
                {
                    webClient.DownloadFileAsync(new Uri(urlLinuxPdb), clientPdbPath);
                }

            }
        }
        catch (Exception ex)
        {
            // Only exceptions thrown while setting up or starting the downloads land here;
            // transfer failures arrive through DownloadCompleted instead.
            AutoUpdate.logger.WriteLog("UpdationForm.DoInBackground:" + ex.Message);
            // Fall back to starting the installed client
            ClientLaunchHelper.StartTalvirenClient();
            Dispatcher.UIThread.Post(() =>
            {
                updatePanel.IsVisible = false;
                failedPanel.IsVisible = true;
            });

        }
    }

    // The file is whole and closed only now: the install runs from here, not from the last progress report.
    private void DownloadCompleted(object sender, AsyncCompletedEventArgs e)
    {
        // The Interlocked exchange both tests and clears isInternet, so this fallback runs at most
        // once, and any later completion call skips the install.
        if (e.Error != null)
        {
            AutoUpdate.logger.WriteLog($"Download error: {e.Error}");
            // Unless the stall check has already given up, fall back to the installed client.
            if (System.Threading.Interlocked.Exchange(ref AutoUpdate.isInternet, false))
            {
                ClientLaunchHelper.StartTalvirenClient();
                updatePanel.IsVisible = false;
                failedPanel.IsVisible = true;
            }
            return;
        }
        // Re-enters ProgressChange at 100 percent with the completion args as UserState; that type
        // check, not the percentage, triggers the install.
        ProgressChange(sender, new ProgressChangedEventArgs(100, e));
    }

    public void ProgressChange(object sender, ProgressChangedEventArgs e)
    {

        try
        {
            var progressBar = this.FindControl<ProgressBar>("progress");

            if (progressBar != null)
            {              
                progressBar.Value = e.ProgressPercentage;
            }
            // The Windows branch below also requires this value to be exactly 100, which the
            // completion call supplies.
            AutoUpdate.staticPercentage = e.ProgressPercentage;

            // Plain progress reports carry no AsyncCompletedEventArgs state, so they only move the
            // bar; a false isInternet means a fallback has already happened.
            if (e.UserState is AsyncCompletedEventArgs && AutoUpdate.isInternet)
            {
#pragma warning disable
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                {
                    // The downloaded file may lack the execute bit, so it is set through bash
                    // before CopyFile and the client launch.
                    var chmodCommand = "chmod  +x /tmp/Talviren-Client";
                    Process chmodProcess = new Process();
                    chmodProcess.StartInfo = new ProcessStartInfo
                    {
                        FileName = "/bin/bash",
                        Arguments = "-c \"" + chmodCommand + "\"",
                        RedirectStandardOutput = true,
                        UseShellExecute = false,
                        CreateNoWindow = true
                    };
                    chmodProcess.Start();
                    chmodProcess.WaitForExit();
                }

                else if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows) && AutoUpdate.staticPercentage == 100)
                {
                    var folderPath = AutoUpdate.talviren + "/temp";
                    var zipFilePath = folderPath + "/Talviren-Updation.zip";

                    if (File.Exists(zipFilePath))
                    {
                        AutoUpdate.logger.WriteLog("Extracting " + Path.GetFileName(zipFilePath));
                        try
                        {
                            // Extract the contents
                            ZipFile.ExtractToDirectory(zipFilePath, folderPath, overwriteFiles: true);

                            // Delete the zip file
                            File.Delete(zipFilePath);
                        }
                        catch (Exception ex)
                        {
                            // A failed extraction is only logged; CopyFile still runs, and its
                            // result decides between success and fallback.
                            AutoUpdate.logger.WriteLog("Extraction failed: " + ex.Message);
                        }
                    }
                }
#pragma warning restore

                // A false result means the install did not complete, so the previously installed
                // client is started and the failed panel shown.
                if (!AutoUpdate.CopyFile())
                {
                    ClientLaunchHelper.StartTalvirenClient();
                    updatePanel.IsVisible = false;
                    failedPanel.IsVisible = true;
                    return;
                }

                AutoUpdate.logger.WriteLog("Talviren Application updated successfully");
                // The client starts before the updater check, so it runs whether or not a
                // self-updater follows.
                ClientLaunchHelper.StartTalvirenClient();

                var installDir = ClientLaunchHelper.GetInstallDirectory();
                bool hasUpdaterInstalled = false;
                if (!string.IsNullOrWhiteSpace(installDir))
                {
                    hasUpdaterInstalled = File.Exists(Path.Combine(installDir, "Autoupdate-Updater.exe"));
                }

                var success = new SuccessMesg();

                // Reaching here means the updater exe exists again after CopyFile, so it is
                // launched and this process exits shortly after.
                if (hasUpdaterInstalled)
                {
                    // We'll still show the success window briefly.
                    AutoUpdate.logger.WriteLog("Self-updater found. launching updater.");
                    ClientLaunchHelper.TryStartAutoUpdateUpdaterIfPresent();

                    Close();
                    success.Show();

                    // Auto-close success window after 2s
                    var timer = new System.Timers.Timer(2000); // 2 sec
                    // System.Timers.Timer raises Elapsed on a thread-pool thread, so closing the
                    // window and exiting are posted to the UI thread.
                    timer.Elapsed += (s, e) =>
                    {
                        timer.Stop();
                        timer.Dispose();
                        AutoUpdate.logger.WriteLog("Auto Close Success Message window after 2 seconds");
                        Dispatcher.UIThread.Post(() => { success.Close(); Environment.Exit(0); });
                    };

                    // With AutoReset off the timer fires once; the handler still stops and
                    // disposes it.
                    timer.AutoReset = false;
                    timer.Start();
                    return;
                }

                // Without a self-updater the process keeps running, with only the success window
                // open.
                Close();
                success.Show();

            }

        }
        catch (Exception ex)
        {
            // Any exception during the install steps ends here; the panel swap is posted to the UI
            // thread since ProgressChange can be raised off it.
            AutoUpdate.logger.WriteLog("UpdationForm.ProgressChange:" + ex.Message);
            // Fall back to starting the installed client
            ClientLaunchHelper.StartTalvirenClient();
            Dispatcher.UIThread.Post(() =>
            {
                updatePanel.IsVisible = false;
                failedPanel.IsVisible = true;
            });

        }

    }



    private void CloseButtonClicked(object sender, RoutedEventArgs e)
    {
        // close the window and exit
        Close(); 	
		// Environment.Exit ends the whole process, including any windows still open.
		Environment.Exit(0);
    }

    private void TitleBar_PointerPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        // Lets the custom title bar move the window, since dragging starts from the pointer press.
        BeginMoveDrag(e);
    }
}
