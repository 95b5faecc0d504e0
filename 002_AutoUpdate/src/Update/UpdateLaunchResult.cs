/*
 * Outcome of an attempt to launch an update: started, already running, or failed.
 */
namespace Talviren.UpdateService.Update;

internal enum UpdateLaunchResult
{
    Started,
    AlreadyRunning,
    Failed
}
