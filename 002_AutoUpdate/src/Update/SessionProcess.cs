using System.Collections;
using System.Runtime.InteropServices;
using System.Text;
using Talviren.UpdateService.Security;
using Microsoft.Win32.SafeHandles;
using static Talviren.UpdateService.Security.NativeMethods;

namespace Talviren.UpdateService.Update;

internal sealed record StartedProcess(SafeProcessHandle Process, SafeKernelHandle Thread, uint ProcessId);

/// <summary>
/// Starts processes in an interactive session, with the service's token or a signed-in user's.
/// </summary>
internal static class SessionProcess
{
    private const string InteractiveDesktop = @"winsta0\default";
    private const int MaxPath = 32768;

    /// <summary>
    /// This process's environment with the overrides applied, as a sorted Unicode environment block
    /// in HGlobal memory that the caller frees.
    /// </summary>
    public static IntPtr BuildEnvironmentBlock(IReadOnlyDictionary<string, string> overrides)
    {
        var variables = new SortedDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (DictionaryEntry variable in Environment.GetEnvironmentVariables())
        {
            variables[(string)variable.Key] = (string?)variable.Value ?? string.Empty;
        }

        foreach (var (name, value) in overrides)
        {
            variables[name] = value;
        }

        var block = new StringBuilder();
        foreach (var (name, value) in variables)
        {
            block.Append(name).Append('=').Append(value).Append('\0');
        }

        // The block ends with an empty entry; StringToHGlobalUni adds the final terminator.
        return Marshal.StringToHGlobalUni(block.Append('\0').ToString());
    }

    /// <summary>
    /// A primary copy of the service's own token, moved into the given session.
    /// </summary>
    public static SafeKernelHandle CreateServiceTokenForSession(uint sessionId)
    {
        if (!OpenProcessToken(GetCurrentProcess(), TokenDuplicate | TokenQuery, out var serviceToken))
        {
            throw LastWin32Exception("OpenProcessToken failed.");
        }

        using (serviceToken)
        {
            if (!DuplicateTokenEx(serviceToken, MaximumAllowed, IntPtr.Zero, SecurityImpersonation, TokenPrimary, out var token))
            {
                throw LastWin32Exception("DuplicateTokenEx failed.");
            }

            if (!SetTokenInformation(token, TokenSessionId, ref sessionId, sizeof(uint)))
            {
                var exception = LastWin32Exception("Could not move the service token into the client's session.");
                token.Dispose();
                throw exception;
            }

            return token;
        }
    }

    public static SafeKernelHandle QueryUserToken(uint sessionId)
    {
        if (!WTSQueryUserToken(sessionId, out var token))
        {
            var exception = LastWin32Exception($"WTSQueryUserToken failed for session {sessionId}.");
            token.Dispose();
            throw exception;
        }

        return token;
    }

    public static StartedProcess Start(
        SafeKernelHandle token,
        string path,
        string? workingDirectory,
        IntPtr environment,
        bool suspended)
    {
        var startup = new StartupInfo
        {
            Size = Marshal.SizeOf<StartupInfo>(),
            Desktop = InteractiveDesktop
        };
        var flags = CreateUnicodeEnvironment | (suspended ? CreateSuspended : 0u);

        if (!CreateProcessAsUser(
                token,
                path,
                new StringBuilder($"\"{path}\""),
                IntPtr.Zero,
                IntPtr.Zero,
                false,
                flags,
                environment,
                workingDirectory,
                ref startup,
                out var info))
        {
            throw LastWin32Exception($"CreateProcessAsUser failed for {path}.");
        }

        return new StartedProcess(
            new SafeProcessHandle(info.Process, ownsHandle: true),
            new SafeKernelHandle(info.Thread),
            info.ProcessId);
    }

    /// <summary>
    /// Starts the program as the token's user, with that user's own environment.
    /// </summary>
    public static StartedProcess StartAsUser(SafeKernelHandle userToken, string path, string? workingDirectory)
    {
        if (!CreateEnvironmentBlock(out var environment, userToken, false))
        {
            throw LastWin32Exception("CreateEnvironmentBlock failed.");
        }

        try
        {
            return Start(userToken, path, workingDirectory, environment, false);
        }
        finally
        {
            DestroyEnvironmentBlock(environment);
        }
    }

    public static bool TryGetImagePath(SafeProcessHandle process, out string path)
    {
        var buffer = Marshal.AllocHGlobal(MaxPath * sizeof(char));
        try
        {
            var length = (uint)MaxPath;
            path = QueryFullProcessImageName(process, 0, buffer, ref length)
                ? Marshal.PtrToStringUni(buffer, checked((int)length))
                : string.Empty;
            return path.Length > 0;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }
}
