using System;
using Avalonia;
using Avalonia.Controls;

namespace AutoUpdate
{
    class Program
    {
        // Every way out of the program calls Environment.Exit, so closing the last window must not end it.
        [STAThread]
        public static void Main(string[] args)
        {
            AppBuilder.Configure<App>()
                .UsePlatformDetect()
                .StartWithClassicDesktopLifetime(args, ShutdownMode.OnExplicitShutdown);
        }
    }
}
