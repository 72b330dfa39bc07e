/*
 * Runs the bundled service executable with the install argument, elevated on Windows, and reports
 * success only when it exits with code zero.
 */
namespace GarroRo.Platform;

using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

internal sealed class ServiceInstaller : GarroRo.Core.Privileged.IServiceInstaller
{
    private static string ServiceExe =>
        Path.Combine(AppContext.BaseDirectory, "service",
            "GarroRo.Service.exe");

    public async Task<bool> InstallAsync(CancellationToken cancellationToken)
    {
        // A missing executable reports false instead of throwing.
        if (!File.Exists(ServiceExe)) return false;
        try
        {
            // The runas verb requires shell execution; it triggers the elevation prompt (Windows
            // only: elsewhere no verb is allowed).
            var startInfo = new ProcessStartInfo(ServiceExe, "install")
            {
                UseShellExecute = true,
                Verb = OperatingSystem.IsWindows() ? "runas" : string.Empty,
                WindowStyle = ProcessWindowStyle.Hidden,
            };
            using var process = Process.Start(startInfo);
            // With shell execution, Process.Start can return null when no new process is created;
            // this counts as failure.
            if (process is null) return false;
            // Cancelling ends only the wait by throwing OperationCanceledException; the started
            // process is not stopped.
            await process.WaitForExitAsync(cancellationToken);
            return process.ExitCode == 0;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // Win32Exception covers a declined elevation prompt or a failed start, and both count
            // as not installed.
            return false;
        }
    }
}
