using AutoUpdate;
using Updater = AutoUpdate.AutoUpdate;

namespace Talviren.Tests.AutoUpdate;

public class LoggingTests
{
    [Fact]
    public void WriteLog_Appends_AndStartKeepsThe21NewestFiles()
    {
        var folder = Path.Combine(Updater.talviren, "logs");
        Directory.Delete(folder, true);
        Directory.CreateDirectory(folder);
        for (var i = 0; i < 25; i++)
        {
            File.WriteAllText(Path.Combine(folder, $"old{i:00}.log"), "old");
            Thread.Sleep(15);
        }

        var logging = new Logging();

        var kept = Directory.GetFiles(folder).Select(Path.GetFileName).Order().ToArray();
        Assert.Equal(Enumerable.Range(4, 21).Select(i => $"old{i:00}.log"), kept);

        logging.WriteLog("first");
        logging.WriteLog("second");
        var log = File.ReadAllText(Directory.GetFiles(folder, "UpdateLog*").Single());
        Assert.Matches("info : first(.|\n)*info : second", log);
    }
}
