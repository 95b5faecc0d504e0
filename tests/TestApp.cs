using Avalonia;
using Avalonia.Headless;
using Avalonia.Threading;

[assembly: AvaloniaTestApplication(typeof(Talviren.Tests.TestApp))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Talviren.Tests;

public static class TestApp
{
    // AutoUpdate reads its data folder from HOME once: give the whole run a folder of its own.
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void UseOwnHome()
    {
        var home = Directory.CreateTempSubdirectory("talviren-home-").FullName;
        Directory.CreateDirectory(Path.Combine(home, ".talviren-client"));
        Environment.SetEnvironmentVariable("HOME", home);
    }

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<global::AutoUpdate.App>()
        .UseSkia()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });

    /// <summary>
    /// Returns without failing once the deadline passes, so callers must assert the condition
    /// themselves. UI jobs are pumped every 50 ms while waiting.
    /// </summary>
    public static void WaitUntil(Func<bool> condition, int seconds)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition() && DateTime.UtcNow < deadline)
        {
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(50);
        }
        // One last pump, so work queued after the final check still runs before the caller
        // asserts.
        Dispatcher.UIThread.RunJobs();
    }
}
