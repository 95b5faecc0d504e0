/*
 * Owning SafeHandle that releases Win32 kernel handles with CloseHandle and treats both 0 and -1
 * as invalid.
 */
using Microsoft.Win32.SafeHandles;

namespace Talviren.UpdateService.Security;

internal sealed class SafeKernelHandle : SafeHandleZeroOrMinusOneIsInvalid
{
    /// <summary>
    /// The parameterless constructor lets P/Invoke create the handle for native return values.
    /// </summary>
    public SafeKernelHandle()
        : base(ownsHandle: true)
    {
    }

    public SafeKernelHandle(nint handle)
        : base(ownsHandle: true)
    {
        SetHandle(handle);
    }

    protected override bool ReleaseHandle()
    {
        return NativeMethods.CloseHandle(handle);
    }
}
