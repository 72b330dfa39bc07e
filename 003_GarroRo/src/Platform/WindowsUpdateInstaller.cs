/*
 * Hands an update to a separate updater program and, on the next start, confirms to that updater
 * that an expected build is running. StartAsync copies the updater folder into a fresh session
 * directory, writes request.json there and starts the copy with --request. It then waits, and
 * never returns normally, because the updater is expected to close this process first.
 * AcknowledgeStartup runs when the app is started with --update-request and writes ready.json
 * beside the request file.
 */
namespace GarroRo.Platform;

using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using GarroRo.Core.Updates;

public sealed class WindowsUpdateInstaller : IUpdateInstaller
{
    // The updater's own program file: GarroRo.Updater.exe on Windows, without an extension elsewhere.
    private static readonly string UpdaterProgram = "GarroRo.Updater" + (OperatingSystem.IsWindows() ? ".exe" : "");

    public async System.Threading.Tasks.Task StartAsync(PreparedRelease next, PreparedRelease previous, CancellationToken ct)
    {
        var updater = Path.Combine(AppContext.BaseDirectory, "updater");
        if (!File.Exists(Path.Combine(updater, UpdaterProgram)))
            throw new IOException("Updater is not installed.");
        var session = Path.Combine(UpdatePaths.Root, "sessions", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(session);
        // The helper copy lives under the session directory, outside AppContext.BaseDirectory,
        // which the request names as the install directory.
        var helper = Path.Combine(session, "helper");
        foreach (var source in Directory.EnumerateFiles(updater, "*", SearchOption.AllDirectories))
        {
            ct.ThrowIfCancellationRequested();
            var target = UpdatePaths.Within(session, Path.Combine(helper, Path.GetRelativePath(updater, source)));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(source, target);
        }
        // The service counts as installed when its executable exists under Program Files\GarroRo
        // Service. This flag travels to the updater in the request.
        var serviceInstalled = File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            "GarroRo Service", "GarroRo.Service.exe"));
        var request = new UpdateRequest(AppContext.BaseDirectory, next.Directory, previous.Directory,
            previous.Release.Manifest.Version, next.Release.Manifest.Version, Guid.NewGuid().ToString("N"), serviceInstalled);
        var requestPath = Path.Combine(session, "request.json");
        UpdateJson.WriteAtomic(requestPath, request);
        var exe = Path.Combine(helper, UpdaterProgram);
        ct.ThrowIfCancellationRequested();
        var startInfo = new ProcessStartInfo(exe) { UseShellExecute = false, WorkingDirectory = helper };
        startInfo.ArgumentList.Add("--request"); startInfo.ArgumentList.Add(requestPath);
        using var process = Process.Start(startInfo) ?? throw new IOException("Updater could not start.");
        // The wait cannot be cancelled. If the updater exits while this process is still running,
        // the update is reported as failed.
        await process.WaitForExitAsync(CancellationToken.None);
        throw new IOException("Updater finished without closing this application.");
    }

    public static void AcknowledgeStartup(string[] args)
    {
        var index = Array.IndexOf(args, "--update-request");
        // A missing flag, or a flag given as the last argument, means an ordinary start, and
        // nothing is written.
        if (index < 0 || index + 1 >= args.Length) return;
        var path = args[index + 1];
        var request = UpdatePaths.ReadRequest(path);
        // Paths are compared case-insensitively after trailing backslashes are trimmed, so C:\App\
        // and C:\App match.
        if (!string.Equals(Path.GetFullPath(request.InstallDirectory).TrimEnd('\\'), AppContext.BaseDirectory.TrimEnd('\\'),
            StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Update installation path mismatch.");
        var version = typeof(App).Assembly.GetName().Version!.ToString(3);
        if (version != request.NextVersion && version != request.CurrentVersion)
            throw new InvalidDataException("Unexpected startup version.");
        // ready.json carries the running version, the request nonce and this process ID.
        UpdateJson.WriteAtomic(Path.Combine(Path.GetDirectoryName(path)!, "ready.json"), new UpdateAcknowledgement(version, request.Nonce, Environment.ProcessId));
    }
}
