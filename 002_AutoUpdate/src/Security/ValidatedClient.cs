namespace Talviren.UpdateService.Security
{
    /// <summary>
    /// Identifies a client process that has passed validation.
    /// </summary>
    internal sealed record ValidatedClient(uint ProcessId, string ExecutablePath, uint SessionId);
}
