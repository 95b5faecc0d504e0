/*
 * Authenticates the process on the far end of a named pipe. It resolves the process ID, opens the
 * process with limited query rights and reads its full image path. It then requires the file name
 * to be Talviren-Client.exe, compared case-insensitively, and reads the process's session ID. On
 * success it returns ID, path and session in a ValidatedClient. On any failed step it returns
 * false with client null, logging the Win32 error while giving the caller only a short reason.
 */
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using Microsoft.Win32.SafeHandles;

namespace Talviren.UpdateService.Security;

internal sealed class ClientProcessValidator
{
    private const string AllowedClientExecutableName = "Talviren-Client.exe";
    private readonly ILogger<ClientProcessValidator> _logger;

    public ClientProcessValidator(ILogger<ClientProcessValidator> logger)
    {
        _logger = logger;
    }

    public bool TryValidate(
        SafePipeHandle pipeHandle,
        out ValidatedClient? client,
        out string rejectionReason)
    {
        client = null;
        // Shared reason for every failure except a disallowed name, so the caller cannot tell
        // which lookup failed.
        rejectionReason = "The client could not be authenticated.";

        if (!NativeMethods.GetNamedPipeClientProcessId(pipeHandle, out var clientProcessId))
        {
            _logger.LogWarning(
                NativeMethods.LastWin32Exception("GetNamedPipeClientProcessId failed."),
                "Rejected pipe client because its process ID could not be obtained");
            return false;
        }

        // Query rights are sufficient for executable path and session lookups.
        using var processHandle = NativeMethods.OpenProcess(
            NativeMethods.ProcessQueryLimitedInformation,
            0,
            clientProcessId);
        if (processHandle.IsInvalid)
        {
            _logger.LogWarning(
                NativeMethods.LastWin32Exception("OpenProcess failed."),
                "Rejected pipe client PID {ClientProcessId} because the process could not be opened",
                clientProcessId);
            return false;
        }

        // 65536 bytes hold 32768 UTF-16 characters, the capacity passed as length below; finally
        // frees the buffer on every path, including the early return.
        var buffer = Marshal.AllocHGlobal(65536);
        string imagePath;
        try
        {
            // Counted in characters, not bytes; on success the call replaces it with the number of
            // characters written, and exactly that many are read from the buffer.
            var length = 32768u;
            if (!NativeMethods.QueryFullProcessImageName(processHandle, 0, buffer, ref length))
            {
                _logger.LogWarning(
                    NativeMethods.LastWin32Exception("QueryFullProcessImageName failed."),
                    "Rejected pipe client PID {ClientProcessId} because its executable path could not be obtained",
                    clientProcessId);
                return false;
            }

            imagePath = Marshal.PtrToStringUni(buffer, checked((int)length)) ?? string.Empty;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }

        var executableName = Path.GetFileName(imagePath);
        if (!string.Equals(executableName, AllowedClientExecutableName, StringComparison.OrdinalIgnoreCase))
        {
            rejectionReason = "The client executable name is not allowed.";
            _logger.LogWarning(
                "Rejected pipe client PID {ClientProcessId}: executable name {ClientExecutableName} is not allowed",
                clientProcessId,
                executableName);
            return false;
        }

        // A session ID of 0 is accepted here; UpdateLauncher rejects it when launching.
        if (!NativeMethods.ProcessIdToSessionId(clientProcessId, out var sessionId))
        {
            _logger.LogWarning(
                NativeMethods.LastWin32Exception("ProcessIdToSessionId failed."),
                "Rejected pipe client PID {ClientProcessId} because its session could not be obtained",
                clientProcessId);
            return false;
        }

        client = new ValidatedClient(clientProcessId, imagePath, sessionId);
        return true;
    }
}
