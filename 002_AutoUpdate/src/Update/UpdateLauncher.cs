/*
 * Runs the updater executable from the install directory in the requesting client's session. It
 * runs inside a kill-on-close job whose notifications arrive on an I/O completion port. Later it
 * restarts Talviren as the signed-in user in each session where the installed client was running.
 * TryStart holds _gate, launches, records the single active UpdateSession and hands it to a
 * long-running Monitor task. Monitor polls the port and the job's process count, replaces shell or
 * client children through RestoreClients and enforces a 30-minute limit. Finally it clears _active
 * and disposes every handle the session owns.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Talviren.UpdateService.Configuration;
using Talviren.UpdateService.Security;
using Microsoft.Extensions.Logging;
using Microsoft.Win32.SafeHandles;
using static Talviren.UpdateService.Security.NativeMethods;

namespace Talviren.UpdateService.Update;

internal sealed class UpdateLauncher
{
    /// <summary>
    /// Measured from the start of Monitor; once exceeded, the whole job is terminated.
    /// </summary>
    private static readonly TimeSpan UpdaterTimeout = TimeSpan.FromMinutes(30);
    private const string ShellExecutableName = "explorer.exe";
    private const string ClientExecutableName = "Talviren-Client.exe";
    /// <summary>
    /// Wait limit for each GetQueuedCompletionStatus call, so the job's process count and the
    /// deadline are checked about once per second even without notifications.
    /// </summary>
    private const uint PollMilliseconds = 1_000;
    private const int WaitTimeoutError = 258;
    /// <summary>
    /// WaitForSingleObject result for a signaled handle, meaning the process has exited.
    /// </summary>
    private const uint WaitObject0 = 0;

    /// <summary>
    /// Process.GetProcessesByName takes the name without extension, so this is Talviren-Client.
    /// </summary>
    private static readonly string ClientProcessName = Path.GetFileNameWithoutExtension(ClientExecutableName);

    private readonly ILogger<UpdateLauncher> _logger;
    /// <summary>
    /// Guards _active; Monitor takes it too when it clears and disposes a session, so disposal
    /// cannot overlap a TryStart that reads that session.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// The one tracked session. Only TryStart sets it. It is cleared when TryStart replaces a
    /// finished session, or by Monitor.
    /// </summary>
    private UpdateSession? _active;

    public UpdateLauncher(ILogger<UpdateLauncher> logger)
    {
        _logger = logger;
    }

    public bool HasActiveUpdate
    {
        get
        {
            lock (_gate)
            {
                return _active is not null;
            }
        }
    }

    /// <summary>
    /// Returns AlreadyRunning while the tracked session still has clients to restore, Started once
    /// Launch succeeds and monitoring is queued, and Failed for the four filtered exception types;
    /// other exceptions propagate.
    /// </summary>
    public UpdateLaunchResult TryStart(InstallationInfo installation, ValidatedClient client)
    {
        lock (_gate)
        {
            // A session stays active until monitoring also restores Talviren.
            // This keeps client requests from racing with that restoration.
            if (_active is { ClientsRestored: false })
            {
                return UpdateLaunchResult.AlreadyRunning;
            }

            // A session whose clients are already restored may still be tracked;
            // close its job before starting another update.
            if (_active is not null)
            {
                _logger.LogInformation(
                    "Closing the finished AutoUpdate PID {UpdaterProcessId} before starting a new update",
                    _active.UpdaterProcessId);
                // Only the job is ended here; the old Monitor task still owns that session, sees
                // zero active processes and disposes it, and its ReferenceEquals check keeps it
                // from clearing the new session.
                _ = TerminateJobObject(_active.Job, 0);
                _active = null;
            }

            try
            {
                var session = Launch(installation, client);
                _active = session;
                // LongRunning gives the blocking poll loop its own thread instead of a pool
                // thread; the task is not awaited, so Monitor logs its own failures.
                _ = Task.Factory.StartNew(
                    () => Monitor(session),
                    CancellationToken.None,
                    TaskCreationOptions.LongRunning,
                    TaskScheduler.Default);
                return UpdateLaunchResult.Started;
            }
            catch (Exception exception) when (
                exception is Win32Exception or InvalidOperationException or IOException or UnauthorizedAccessException)
            {
                _logger.LogError(exception, "Failed to start AutoUpdate");
                return UpdateLaunchResult.Failed;
            }
        }
    }

    /// <summary>
    /// Returns a session owning the completion port, job, updater handle and user tokens; if any
    /// step throws, the catch disposes everything created so far and rethrows.
    /// </summary>
    private UpdateSession Launch(InstallationInfo installation, ValidatedClient client)
    {
        var updaterPath = Path.GetFullPath(installation.UpdaterPath);
        // A missing updater or one outside InstallDirectory throws FileNotFoundException, which
        // TryStart catches as an IOException and reports as Failed.
        if (!PathSecurity.IsStrictlyUnderDirectory(updaterPath, installation.InstallDirectory) ||
            !File.Exists(updaterPath))
        {
            throw new FileNotFoundException("AutoUpdate executable is missing or outside the registered InstallDir.");
        }

        // Session 0 is refused because there the updater would have no interactive user session to
        // run in.
        if (client.SessionId == 0)
        {
            throw new InvalidOperationException("The requesting client is not running in an interactive session.");
        }

        var clientPath = Path.Combine(installation.InstallDirectory, ClientExecutableName);
        var updaterHome = PrepareUpdaterHome(installation.InstallDirectory);
        // Captured before launch, while the clients to be updated are still running, so their
        // sessions are known for the restart.
        var restoreTargets = CaptureRestoreTargets(clientPath, client.SessionId);

        SafeKernelHandle? completionPort = null;
        SafeKernelHandle? job = null;
        SafeProcessHandle? updater = null;
        try
        {
            // Passing the invalid handle value -1 with no existing port creates a new port tied to
            // no file, allowing one concurrent thread.
            completionPort = CreateIoCompletionPort(new IntPtr(-1), IntPtr.Zero, UIntPtr.Zero, 1);
            if (completionPort.IsInvalid)
            {
                throw LastWin32Exception("CreateIoCompletionPort failed.");
            }

            job = CreateJob(completionPort);

            // Example: home C:\Program Files\Talviren\UpdateService\UpdaterHome gives root C:\,
            // trimmed to HOMEDRIVE C:, and HOMEPATH \Program
            // Files\Talviren\UpdateService\UpdaterHome.
            var updaterHomeDrive = Path.GetPathRoot(updaterHome)!.TrimEnd(Path.DirectorySeparatorChar);
            var environment = new Dictionary<string, string>
            {
                ["HOMEDRIVE"] = updaterHomeDrive,
                ["HOMEPATH"] = updaterHome[updaterHomeDrive.Length..]
            };
            // The block is unmanaged memory, freed right after the start call whether it succeeds
            // or throws.
            var environmentBlock = SessionProcess.BuildEnvironmentBlock(environment);
            StartedProcess started;
            try
            {
                using var updaterToken = SessionProcess.CreateServiceTokenForSession(client.SessionId);
                started = SessionProcess.Start(
                    updaterToken,
                    updaterPath,
                    Path.GetDirectoryName(updaterPath),
                    environmentBlock,
                    true);
            }
            finally
            {
                Marshal.FreeHGlobal(environmentBlock);
            }

            // Assigned before job placement so the outer catch disposes the process handle if
            // placement fails.
            updater = started.Process;
            using (started.Thread)
            {
                // Create the process stopped, join the job, then let it run.
                // This closes the window where a child could be missed.
                if (!AssignProcessToJobObject(job, updater) || ResumeThread(started.Thread) == uint.MaxValue)
                {
                    // Captured before TerminateProcess so that call cannot overwrite the last
                    // Win32 error being reported.
                    var exception = LastWin32Exception("Could not place AutoUpdate in its job object.");
                    _ = TerminateProcess(updater, 1);
                    throw exception;
                }
            }

            _logger.LogInformation(
                "Started AutoUpdate as LocalSystem with PID {UpdaterProcessId} in session {SessionId}",
                started.ProcessId,
                client.SessionId);

            return new UpdateSession(
                installation.InstallDirectory,
                clientPath,
                restoreTargets,
                completionPort,
                job,
                updater,
                started.ProcessId);
        }
        catch
        {
            // Closing the only job handle applies kill-on-close to any process already in the job.
            job?.Dispose();
            completionPort?.Dispose();
            updater?.Dispose();
            foreach (var target in restoreTargets)
            {
                target.UserToken.Dispose();
            }

            throw;
        }
    }

    private static string PrepareUpdaterHome(string installDirectory)
    {
        var home = Path.Combine(installDirectory, "UpdateService\\UpdaterHome");
        // CreateDirectory creates every missing level and leaves existing folders alone, so
        // repeated updates reuse the same home.
        Directory.CreateDirectory(Path.Combine(home, "AppData\\Roaming\\talviren-client"));
        // The child receives this private empty user profile instead of the
        // service's LocalSystem AppData.
        return home;
    }

    private static SafeKernelHandle CreateJob(SafeKernelHandle completionPort)
    {
        var job = CreateJobObject(IntPtr.Zero, IntPtr.Zero);
        try
        {
            if (job.IsInvalid)
            {
                throw LastWin32Exception("CreateJobObject failed.");
            }

            var limits = new JobExtendedLimits();
            // With kill-on-close, closing the last job handle, as UpdateSession.Dispose does,
            // terminates every process still in the job.
            limits.BasicLimits.LimitFlags = JobObjectLimitKillOnJobClose;
            if (!SetInformationJobObject(
                    job,
                    JobObjectExtendedLimitInformation,
                    ref limits,
                    (uint)Marshal.SizeOf<JobExtendedLimits>()))
            {
                throw LastWin32Exception("Could not configure the AutoUpdate job object.");
            }

            // Key zero suffices because one job posts to this port; each notification carries the
            // message in the byte count and the process ID in the overlapped pointer, as Monitor
            // reads them.
            var notifications = new JobCompletionPort
            {
                CompletionKey = IntPtr.Zero,
                CompletionPort = completionPort.DangerousGetHandle()
            };
            if (!SetInformationJobObject(
                    job,
                    JobObjectAssociateCompletionPortInformation,
                    ref notifications,
                    (uint)Marshal.SizeOf<JobCompletionPort>()))
            {
                throw LastWin32Exception("Could not attach a completion port to the AutoUpdate job object.");
            }

            return job;
        }
        catch
        {
            job.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Returns one user token per session to restart in, ascending by session ID; the requesting
    /// session is always included or the call throws.
    /// </summary>
    private List<RestoreTarget> CaptureRestoreTargets(string clientPath, uint requestingSessionId)
    {
        // The sorted set keeps each session once; a request from session 2 with installed clients
        // in sessions 1 and 2 yields targets for 1, then 2.
        var sessions = new SortedSet<uint> { requestingSessionId };

        foreach (var process in Process.GetProcessesByName(ClientProcessName))
        {
            using (process)
            {
                // Processes that have exited or run in session 0 are skipped.
                if (!TryGetSessionId(process, out var sessionId) || sessionId == 0)
                {
                    continue;
                }

                // Only processes running the installed client executable count.
                using var clientHandle = OpenInstalledClient((uint)process.Id, clientPath);
                if (clientHandle is not null)
                {
                    sessions.Add(sessionId);
                }
            }
        }

        var targets = new List<RestoreTarget>();
        try
        {
            foreach (var sessionId in sessions)
            {
                try
                {
                    targets.Add(new RestoreTarget(sessionId, SessionProcess.QueryUserToken(sessionId)));
                }
                catch (Win32Exception exception) when (sessionId != requestingSessionId)
                {
                    // Only the requesting session must provide a user token;
                    // other sessions are skipped.
                    _logger.LogWarning(
                        exception,
                        "Talviren will not be restarted in session {SessionId}: its user token is unavailable",
                        sessionId);
                }
            }

            return targets;
        }
        catch
        {
            foreach (var target in targets)
            {
                target.UserToken.Dispose();
            }

            throw;
        }
    }

    /// <summary>
    /// Loops until the job is empty, monitoring fails or the timeout passes. Then it restores
    /// clients if no child triggered that and logs restored clients that have already exited.
    /// </summary>
    private void Monitor(UpdateSession session)
    {
        try
        {
            var stopWatch = Stopwatch.StartNew();

            while (true)
            {
                if (GetQueuedCompletionStatus(
                        session.CompletionPort,
                        out var message,
                        out _,
                        out var pid,
                        PollMilliseconds))
                {
                    // Notifications about the updater itself are ignored; every other new process
                    // in the job goes to OnChildStarted.
                    if (message == JobObjectMsgNewProcess && pid.ToInt64() != session.UpdaterProcessId)
                    {
                        OnChildStarted(session, (uint)pid);
                    }
                }
                else if (Marshal.GetLastWin32Error() != WaitTimeoutError)
                {
                    // An unexpected port close still needs the same monitoring path
                    // and timeout enforcement. Avoid turning it into a busy loop.
                    Thread.Sleep((int)PollMilliseconds);
                }

                // Runs after every wait, message or not, so the exit check and timeout apply even
                // while notifications keep arriving.
                if (!QueryInformationJobObject(
                        session.Job,
                        JobObjectBasicAccountingInformation,
                        out JobBasicAccounting accounting,
                        (uint)Marshal.SizeOf<JobBasicAccounting>(),
                        IntPtr.Zero))
                {
                    _logger.LogError(
                        LastWin32Exception("QueryInformationJobObject failed."),
                        "Could not monitor AutoUpdate PID {UpdaterProcessId}; stopping it",
                        session.UpdaterProcessId);
                    _ = TerminateJobObject(session.Job, 1);
                    break;
                }

                // Zero means the updater and every process it started in the job have exited.
                if (accounting.ActiveProcesses == 0)
                {
                    break;
                }

                if (stopWatch.Elapsed > UpdaterTimeout)
                {
                    _logger.LogWarning(
                        "AutoUpdate PID {UpdaterProcessId} is still open after {TimeoutMinutes} minutes; stopping it",
                        session.UpdaterProcessId,
                        UpdaterTimeout.TotalMinutes);
                    _ = TerminateJobObject(session.Job, 1);
                    break;
                }
            }

            if (GetExitCodeProcess(session.Updater, out var exitCode))
            {
                _logger.LogInformation(
                    "AutoUpdate PID {UpdaterProcessId} exited with code {UpdaterExitCode}",
                    session.UpdaterProcessId,
                    exitCode);
            }

            // Makes every update end with a restore attempt, including one that never launched the
            // shell or client.
            if (!session.ClientsRestored)
            {
                RestoreClients(session);
            }

            foreach (var restored in session.RestoredClients)
            {
                // A zero timeout only tests whether the restarted client's handle is signaled,
                // that is, whether it has already exited.
                if (WaitForSingleObject(restored.Process, 0) == WaitObject0)
                {
                    _logger.LogWarning(
                        "Talviren PID {ClientProcessId} started in session {SessionId} is no longer running",
                        restored.ProcessId,
                        restored.SessionId);
                }
            }
        }
        catch (Exception exception) when (
            exception is Win32Exception or InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            _logger.LogError(exception, "Monitoring AutoUpdate PID {UpdaterProcessId} failed", session.UpdaterProcessId);
        }
        finally
        {
            // Clears _active only if it still holds this session, since TryStart may have replaced
            // it; disposing under the lock keeps TryStart from using this session's job after
            // disposal.
            lock (_gate)
            {
                if (ReferenceEquals(_active, session))
                {
                    _active = null;
                }

                session.Dispose();
            }
        }
    }

    /// <summary>
    /// Runs on the Monitor thread for each process the job reports. Only explorer.exe or the
    /// Talviren client started inside the job is killed, and the first such kill triggers the
    /// restore as the signed-in user.
    /// </summary>
    private void OnChildStarted(UpdateSession session, uint processId)
    {
        // NEW_PROCESS is informational. A process may already be gone when we
        // inspect it, and its PID can be reused, so verify the actual image.
        using var processHandle = OpenProcess(ProcessQueryLimitedInformation | ProcessTerminate, 0, processId);
        if (processHandle.IsInvalid || !SessionProcess.TryGetImagePath(processHandle, out var imagePath))
        {
            return;
        }

        var executableName = Path.GetFileName(imagePath);
        if (!executableName.Equals(ShellExecutableName, StringComparison.OrdinalIgnoreCase) &&
            !executableName.Equals(ClientExecutableName, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        _ = TerminateProcess(processHandle, 1);

        // Later matching children are only terminated, since the restore runs once per session.
        if (!session.ClientsRestored)
        {
            _logger.LogInformation(
                "AutoUpdate PID {UpdaterProcessId} requested a Talviren restart",
                session.UpdaterProcessId);
            RestoreClients(session);
        }
    }

    /// <summary>
    /// Tries each target once. A Win32 failure for one session is logged and the rest continue, and
    /// the session is marked restored even if starts failed, so no retry is made.
    /// </summary>
    private void RestoreClients(UpdateSession session)
    {
        foreach (var target in session.Targets)
        {
            try
            {
                if (IsClientRunning(session, target.SessionId))
                {
                    _logger.LogInformation("Talviren is already running in session {SessionId}", target.SessionId);
                    continue;
                }

                var started = SessionProcess.StartAsUser(
                    target.UserToken,
                    session.ClientPath,
                    session.InstallDirectory);
                // Only the process handle is kept, so Monitor can later check whether the client
                // is still running.
                started.Thread.Dispose();
                session.RestoredClients.Add(new RestoredClient(
                    target.SessionId,
                    started.ProcessId,
                    started.Process));

                _logger.LogInformation(
                    "Started Talviren as the signed-in user with PID {ClientProcessId} in session {SessionId}",
                    started.ProcessId,
                    target.SessionId);
            }
            catch (Win32Exception exception)
            {
                _logger.LogError(exception, "Could not start Talviren in session {SessionId}", target.SessionId);
            }
        }

        session.ClientsRestored = true;
    }

    /// <summary>
    /// True only if an installed client in the given session is alive and outside the updater's
    /// job; running copies inside the job are terminated instead of counted.
    /// </summary>
    private bool IsClientRunning(UpdateSession session, uint sessionId)
    {
        var visibleClient = false;

        foreach (var process in Process.GetProcessesByName(ClientProcessName))
        {
            using (process)
            {
                if (!TryGetSessionId(process, out var processSessionId) || processSessionId != sessionId)
                {
                    continue;
                }

                using var handle = OpenInstalledClient((uint)process.Id, session.ClientPath);
                if (handle is null || WaitForSingleObject(handle, 0) == WaitObject0)
                {
                    continue;
                }

                // If IsProcessInJob fails, the process is treated as a visible client and left
                // running.
                if (IsProcessInJob(handle, session.Job, out var inUpdaterJob) && inUpdaterJob)
                {
                    // A client started inside the updater's job runs as LocalSystem;
                    // stop it so it can be started as the signed-in user.
                    _logger.LogWarning(
                        "Stopping Talviren PID {ClientProcessId} that AutoUpdate started as LocalSystem",
                        process.Id);
                    _ = TerminateProcess(handle, 1);
                }
                else
                {
                    visibleClient = true;
                }
            }
        }

        return visibleClient;
    }

    /// <summary>
    /// Process.SessionId throws InvalidOperationException for an exited process, reported here as
    /// false.
    /// </summary>
    private static bool TryGetSessionId(Process process, out uint sessionId)
    {
        try
        {
            sessionId = unchecked((uint)process.SessionId);
            return true;
        }
        catch (InvalidOperationException)
        {
            sessionId = 0;
            return false;
        }
    }

    /// <summary>
    /// Returns an open handle only when the full image path equals clientPath, ignoring case; the
    /// caller owns and disposes it, and every other outcome closes the handle and returns null.
    /// </summary>
    private static SafeProcessHandle? OpenInstalledClient(uint processId, string clientPath)
    {
        var handle = OpenProcess(
            ProcessQueryLimitedInformation | ProcessTerminate | Synchronize,
            0,
            processId);
        if (!handle.IsInvalid &&
            SessionProcess.TryGetImagePath(handle, out var imagePath) &&
            string.Equals(imagePath, clientPath, StringComparison.OrdinalIgnoreCase))
        {
            return handle;
        }

        handle.Dispose();
        return null;
    }

    /// <summary>
    /// Owns every native handle for one update; Dispose releases them all, and closing Job ends any
    /// process still in the kill-on-close job.
    /// </summary>
    private sealed class UpdateSession : IDisposable
    {
        public UpdateSession(
            string installDirectory,
            string clientPath,
            List<RestoreTarget> restoreTargets,
            SafeKernelHandle completionPort,
            SafeKernelHandle job,
            SafeProcessHandle updater,
            uint updaterProcessId)
        {
            InstallDirectory = installDirectory;
            ClientPath = clientPath;
            Targets = restoreTargets;
            RestoredClients = new List<RestoredClient>();
            CompletionPort = completionPort;
            Job = job;
            Updater = updater;
            UpdaterProcessId = updaterProcessId;
        }

        public string InstallDirectory { get; }
        public string ClientPath { get; }
        public List<RestoreTarget> Targets { get; }
        public List<RestoredClient> RestoredClients { get; }
        public SafeKernelHandle CompletionPort { get; }
        public SafeKernelHandle Job { get; }
        public SafeProcessHandle Updater { get; }
        public uint UpdaterProcessId { get; }
        /// <summary>
        /// Volatile because Monitor sets it on its own thread without the lock, while TryStart
        /// reads it under _gate.
        /// </summary>
        private volatile bool _clientsRestored;

        public bool ClientsRestored
        {
            get => _clientsRestored;
            set => _clientsRestored = value;
        }

        public void Dispose()
        {
            Job.Dispose();
            CompletionPort.Dispose();
            Updater.Dispose();
            foreach (var target in Targets)
            {
                target.UserToken.Dispose();
            }

            foreach (var restored in RestoredClients)
            {
                restored.Process.Dispose();
            }
        }
    }

    private sealed record RestoreTarget(uint SessionId, SafeKernelHandle UserToken);
    private sealed record RestoredClient(uint SessionId, uint ProcessId, SafeProcessHandle Process);
}
