using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using AutoUpdate;
using Updater = AutoUpdate.AutoUpdate;

namespace Talviren.Tests.AutoUpdate;

public class UpdationTests
{
    private const string InstallDir = "/usr/local/bin/Talviren-Client";
    private const string Client = InstallDir + "/Talviren-Client";
    private readonly string marker = Path.Combine(Updater.talviren, "client-started");

    public UpdationTests()
    {
        Updater.staticPercentage = -1;
        Updater.isInternet = true;
        File.Delete(marker);
        Directory.CreateDirectory(InstallDir);
    }

    private string ClientScript(string name, string tail = "") => $"#!/bin/sh\necho {name} >> '{marker}'\n{tail}";

    private static void Install(string path, string content)
    {
        File.WriteAllText(path, content);
        File.SetUnixFileMode(path, (UnixFileMode)0b111_101_101);
    }

    [AvaloniaFact]
    public void Start_StopsRunningClient_AndLinuxUpdateInstallsAndStartsTheNewOne()
    {
        Install(Client, ClientScript("old", "sleep 60\n"));
        using var running = Process.Start(Client);
        TestApp.WaitUntil(() => File.Exists(marker), 5);
        File.Delete(marker);
        File.WriteAllText(Path.Combine(InstallDir, "Autoupdate-Updater.exe"), "left over");
        File.WriteAllText(Path.Combine(InstallDir, "Autoupdate-Updater.pdb"), "left over");

        var served = new Dictionary<string, byte[]>
        {
            ["/updations/dotnet/linux/Talviren-Client"] = System.Text.Encoding.UTF8.GetBytes(ClientScript("new")),
            ["/updations/dotnet/linux/Talviren-Client.pdb"] = [1, 2, 3],
        };
        using var server = Serve(served, out var baseUrl);
        Environment.SetEnvironmentVariable("TALVIREN_UPDATE_SERVER", baseUrl);

        var opened = new List<object?>();
        using var watch = Window.WindowOpenedEvent.AddClassHandler(typeof(Window), (window, _) => opened.Add(window));
        new App { ApplicationLifetime = new ClassicDesktopStyleApplicationLifetime() }.OnFrameworkInitializationCompleted();
        TestApp.WaitUntil(() => File.Exists(marker), 20);

        Assert.True(running.HasExited);
        Assert.False(File.Exists(Path.Combine(InstallDir, "Autoupdate-Updater.exe")));
        Assert.False(File.Exists(Path.Combine(InstallDir, "Autoupdate-Updater.pdb")));
        Assert.Equal(served["/updations/dotnet/linux/Talviren-Client"], File.ReadAllBytes(Client));
        Assert.True(File.GetUnixFileMode(Client).HasFlag(UnixFileMode.UserExecute));
        Assert.Equal(served["/updations/dotnet/linux/Talviren-Client.pdb"], File.ReadAllBytes(Client + ".pdb"));
        Assert.Equal("new", File.ReadAllText(marker).Trim());
        Assert.Equal(100, UpdationForm.updatePanel.Children.OfType<ProgressBar>().Single().Value);
        Assert.True(Assert.IsType<SuccessMesg>(opened.Last()).IsVisible);
        var log = string.Concat(Directory.GetFiles(Path.Combine(Updater.talviren, "logs")).Select(File.ReadAllText));
        Assert.Contains("Autoupdate initialization started", log);
        Assert.Contains("Talviren Application updated successfully", log);
    }

    [AvaloniaTheory]
    [InlineData(false, 20)] // a server that never answers: failed by the 10 s stall check
    [InlineData(true, 5)] // a server that answers 404: failed by the download error, at once
    public void FailedDownload_ShowsFailedPanel_AndStartsInstalledClientOnce(bool answers, int seconds)
    {
        Install(Client, ClientScript("installed"));
        var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        using var server = Serve([], out var baseUrl);
        Environment.SetEnvironmentVariable("TALVIREN_UPDATE_SERVER", answers ? baseUrl : $"http://{silent.LocalEndpoint}");

        new Updater().Updation();
        TestApp.WaitUntil(() => UpdationForm.failedPanel.IsVisible, seconds);

        Assert.True(UpdationForm.failedPanel.IsVisible);
        Assert.False(UpdationForm.updatePanel.IsVisible);
        silent.Stop();
        TestApp.WaitUntil(() => false, 11); // the stall check has woken up by now
        Assert.Equal("installed", File.ReadAllText(marker).Trim());
    }

    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private static HttpListener Serve(Dictionary<string, byte[]> files, out string baseUrl)
    {
        baseUrl = $"http://127.0.0.1:{FreePort()}";
        var listener = new HttpListener();
        listener.Prefixes.Add(baseUrl + "/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                if (files.TryGetValue(context.Request.Url!.AbsolutePath, out var body))
                {
                    context.Response.ContentLength64 = body.Length;
                    await context.Response.OutputStream.WriteAsync(body);
                }
                else
                {
                    context.Response.StatusCode = 404;
                }
                context.Response.Close();
            }
        });
        return listener;
    }
}
