/*
 * Appends each exception to errors.log under the per-user local application data folder. Each
 * entry is stamped with the local time, UTC offset and assembly version. I/O and permission
 * failures are swallowed.
 */
namespace GarroRo.Platform;

using System;
using System.IO;

internal static class ErrorLog
{
    private static readonly System.Threading.Lock Sync = new();
    private const long MaxBytes = 1024 * 1024;

    public static void Write(Exception exception)
    {
        try
        {
            var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify),
                "GarroRo",
                "logs");
            Directory.CreateDirectory(directory);
            var path = Path.Combine(directory, "errors.log");
            // The lock makes the size check, delete and append one step across threads, so two
            // writers cannot interleave entries or both delete the file.
            using var _ = Sync.EnterScope();
            // A file over 1 MiB is deleted and started again rather than rotated. Since the check
            // comes before the append, the file can pass the limit by one entry.
            if (File.Exists(path) && new FileInfo(path).Length > MaxBytes) File.Delete(path);
            var version = typeof(ErrorLog).Assembly.GetName().Version;
            File.AppendAllText(path, $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz} {version}{Environment.NewLine}{exception}{Environment.NewLine}{Environment.NewLine}");
        }
        catch (Exception logException) when (logException is IOException or UnauthorizedAccessException)
        {
            // The log must never mask the original unhandled failure.
        }
    }
}
