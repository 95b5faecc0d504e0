/*
 * Creates the update pipe by calling CreateNamedPipe directly, so that an explicit DACL and open
 * flags can be applied, and then wraps the handle in a NamedPipeServerStream.
 */
using System.IO.Pipes;
using System.Runtime.InteropServices;
using Talviren.UpdateService.Security;

namespace Talviren.UpdateService.Ipc;

/// <summary>
/// Creates the local-only server pipe with a narrowly scoped access-control descriptor.
/// </summary>
internal sealed class SecurePipeFactory
{
    /// <summary>
    /// SDDL with a protected DACL: full access for LocalSystem and Administrators, read/write for
    /// authenticated users.
    /// </summary>
    private const string PipeSecurityDescriptor = "D:P(A;;GA;;;SY)(A;;GA;;;BA)(A;;GRGW;;;AU)";

    /// <summary>
    /// With firstInstance set, creation fails if a pipe with this name already exists.
    /// </summary>
    public NamedPipeServerStream Create(bool firstInstance)
    {
        if (!NativeMethods.ConvertStringSecurityDescriptorToSecurityDescriptor(
            PipeSecurityDescriptor,
            1u,
            out var descriptor,
            out _))
        {
            throw NativeMethods.LastWin32Exception("Could not create the named-pipe security descriptor.");
        }

        try
        {
            var pipeSecurity = new NativeMethods.SecurityAttributes
            {
                Length = Marshal.SizeOf<NativeMethods.SecurityAttributes>(),
                SecurityDescriptor = descriptor,
                InheritHandle = 0
            };

            // PIPE_ACCESS_DUPLEX | FILE_FLAG_OVERLAPPED
            var openMode = 0x40000003u;
            // Byte-mode pipe that waits for clients and rejects remote ones; at most two
            // instances, 4096-byte buffers, default timeout.
            if (firstInstance)
            {
                // FILE_FLAG_FIRST_PIPE_INSTANCE
                openMode |= 0x00080000u;
            }

            // Byte-mode pipe that waits for clients and rejects remote ones.
            var handle = NativeMethods.CreateNamedPipe(
                @"\\.\pipe\TalvirenUpdatePipe",
                openMode,
                8u,
                2u,
                4096u,
                4096u,
                0u,
                ref pipeSecurity);

            if (handle.IsInvalid)
            {
                // The Win32 error is captured before Dispose runs, so closing the handle cannot
                // overwrite it.
                var exception = NativeMethods.LastWin32Exception("Could not create the Talviren update pipe.");
                handle.Dispose();
                throw exception;
            }

            // The stream takes ownership of the handle from here on.
            return new NamedPipeServerStream(PipeDirection.InOut, isAsync: true, isConnected: false, handle);
        }
        finally
        {
            // The descriptor is needed only for the CreateNamedPipe call, so it is freed on every
            // path, including the failure paths.
            NativeMethods.LocalFree(descriptor);
        }
    }
}
