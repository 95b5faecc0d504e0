/*
 * Runs the update service as a Windows service named TalvirenUpdateService. Its only log output
 * goes to daily files in a Logs folder beside the executable. The four helpers are registered as
 * singletons, so the host creates each one once. UpdatePipeServer runs as the hosted background
 * service, and Run blocks until the host stops.
 */
using Talviren.UpdateService;
using Talviren.UpdateService.Configuration;
using Talviren.UpdateService.Ipc;
using Talviren.UpdateService.Logging;
using Talviren.UpdateService.Security;
using Talviren.UpdateService.Update;

var builder = Host.CreateApplicationBuilder(args);
builder.Services.AddWindowsService(options => options.ServiceName = "TalvirenUpdateService");

builder.Logging.ClearProviders();
builder.Logging.AddProvider(new DailyFileLoggerProvider(
    Path.Combine(AppContext.BaseDirectory, "Logs"),
    ServiceConstants.LogRetentionDays));

builder.Services.AddSingleton<InstallRegistry>();
builder.Services.AddSingleton<ClientProcessValidator>();
builder.Services.AddSingleton<UpdateLauncher>();
builder.Services.AddSingleton<SecurePipeFactory>();
builder.Services.AddHostedService<UpdatePipeServer>();

builder.Build().Run();
