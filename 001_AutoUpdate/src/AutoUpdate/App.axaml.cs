/*
 * Runs at desktop startup: after logging the current user, it terminates running Talviren-Client
 * processes and then hands off to AutoUpdate.Updation, which starts the progress watchdog thread
 * and shows the update window. Every failure along the way is logged and swallowed, so the update
 * workflow is still attempted.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Themes.Fluent;
using Avalonia.Styling;
using System;
using System.Diagnostics;
using AutoUpdate.Helpers;

namespace AutoUpdate
{
    public class App : Application
    {
        public override void Initialize()
        {
            AvaloniaXamlLoader.Load(this);
        }

        public override void OnFrameworkInitializationCompleted()
        {
            // All startup work is limited to the classic desktop lifetime; under any other
            // lifetime only the base initialization runs.
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime)
            {
                // Autoupdate executable start confirmation log with the actual user.
                try
                {
                    AutoUpdate.logger.WriteLog("Autoupdate initialization started | User=" + Environment.UserDomainName + "\\" + Environment.UserName);
                }
                catch { }

                // Only kill Talviren-Client processes in the same session as the updater
                int currentSessionId = Process.GetCurrentProcess().SessionId;
                foreach (Process proc in Process.GetProcessesByName("Talviren-Client"))
                {
                    try
                    {
                        // Elevated runs skip this session check and kill matching processes in
                        // every session; unelevated runs act only on their own session.
                        if (!InstallScopeHelper.IsProcessElevated() && proc.SessionId != currentSessionId)
                        {
                            AutoUpdate.logger.WriteLog($"Skip process from other session. Pid={proc.Id}, Session={proc.SessionId}");
                            continue;
                        }

                        // Kills the whole process tree, then waits up to 5 seconds; a timeout is
                        // only logged and the loop moves on to the next process.
                        proc.Kill(true);
                        bool exited = proc.WaitForExit(5000);
                        AutoUpdate.logger.WriteLog($"Process {proc.Id} Kill result | Exited={exited}, HasExited={proc.HasExited}");
                    }
                    catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 5)
                    {
                        // Error code 5 is Win32 access denied; it gets its own log line, and
                        // neither this nor any other failure stops the loop.
                        AutoUpdate.logger.WriteLog($"Process Kill failed : Pid={proc.Id}, Message={ex.Message}");
                    }
                    catch (Exception ex)
                    {
                        AutoUpdate.logger.WriteLog($"Process stop failed. Pid={proc.Id}, Error={ex}");
                    }
                }

                try
                {
                    AutoUpdate autoUpdate = new AutoUpdate();
                    autoUpdate.Updation();
                }
                catch (Exception ex)
                {
                    AutoUpdate.logger.WriteLog($"Failed to start update workflow: {ex}");
                }
            }

            base.OnFrameworkInitializationCompleted();
        }
    }
}
