using Microsoft.Extensions.Logging;
using Talviren.UpdateService.Logging;

namespace Talviren.Tests.UpdateService;

public class DailyFileLoggerProviderTests
{
    [Fact]
    public void WritesInformationToTodaysFile_AndDeletesFilesPastTheRetention()
    {
        var folder = Directory.CreateTempSubdirectory("talviren-service-logs-").FullName;
        string Dated(int daysAgo) => Path.Combine(folder, $"talviren-update-{DateTime.Now.AddDays(-daysAgo):yyyyMMdd}.log");
        File.WriteAllText(Dated(3), "old");
        File.WriteAllText(Dated(2), "kept");

        // With retainedDays 3, the file dated three days back must be deleted and the one two days
        // back kept.
        using (var provider = new DailyFileLoggerProvider(folder, retainedDays: 3))
        {
            var logger = provider.CreateLogger("Test");
            logger.LogInformation("Update {Result}", "Started");
            // Debug is below the level written, so it must not reach the file.
            logger.LogDebug("Hidden detail");
        }

        var today = File.ReadAllText(Dated(0));
        Assert.Contains("[Information] Test [0] Update Started", today);
        Assert.DoesNotContain("Hidden detail", today);
        Assert.False(File.Exists(Dated(3)));
        Assert.True(File.Exists(Dated(2)));
    }
}
