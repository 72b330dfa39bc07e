/*
 * Exits with code 2 unless started with exactly "--request <path>"; otherwise it stores that path
 * for the app and runs the Avalonia desktop lifetime.
 */
using Avalonia;

namespace GarroRo.Updater;

internal static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        if (args.Length != 2 || args[0] != "--request") return 2;
        UpdaterApp.RequestPath = args[1];

        return AppBuilder.Configure<UpdaterApp>()
            .UsePlatformDetect()
            .WithInterFont()
            .StartWithClassicDesktopLifetime(args);
    }
}
