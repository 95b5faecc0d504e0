namespace Talviren.UpdateService;

internal static class ServiceConstants
{
    public static readonly TimeSpan CommandTimeout = TimeSpan.FromSeconds(5);
    public const int LogRetentionDays = 14;

    public const string UpdateCommand = "UPDATE";
    public const string StatusCommand = "STATUS";

    public const string ActiveResponse = "Active";
    public const string IdleResponse = "Idle";
    public const string RejectedResponse = "Rejected";
    public const string UnknownResponse = "Unknown";
}
