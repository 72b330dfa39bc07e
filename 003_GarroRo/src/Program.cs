/*
 * Entry point that passes a --exit argument on to a running instance. On Windows it starts the UI
 * only after acquiring the single-instance handle, whose show and exit callbacks are posted to the
 * UI thread.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Threading;
using GarroRo.Platform;

namespace GarroRo
{
    internal class Program
    {
        [System.Runtime.Versioning.SupportedOSPlatform("windows")]
        [STAThread]
        public static int Main(string[] args)
        {
            // Returns exit code 0 when RequestExit reports success within its 75-second limit, and
            // 1 otherwise.
            if (args.Any(a => string.Equals(a, "--exit", StringComparison.OrdinalIgnoreCase))) return SingleInstance.RequestExit(TimeSpan.FromSeconds(75)) ? 0 : 1;
            // Named events exist only on Windows; elsewhere the UI starts without the
            // single-instance channel.
            if (!OperatingSystem.IsWindows()) return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
            using var singleInstance = SingleInstance.TryAcquire(() => Dispatcher.UIThread.Post(App.ShowMainWindow), () => Dispatcher.UIThread.Post(App.ExitApplication));
            // A null handle means the handle wasn't acquired; the process then ends with 0 without
            // starting the UI.
            return singleInstance is null ? 0 : BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        }

        public static AppBuilder BuildAvaloniaApp()
            => AppBuilder.Configure<App>()
                .UsePlatformDetect()
                .WithInterFont()
                .LogToTrace();
    }
}
