/*
 * Carries out the Windows steps of an update described by a request file: checking packages,
 * stopping the running app, running a silent installer, relaunching and waiting for an
 * acknowledgement, and deleting leftover files after a rollback. VerifyAsync takes the exclusive
 * install.lock, keeps read handles on both cached setup.exe files, and records the installed file
 * inventory. CleanNewFilesAsync compares that inventory against the one InstallAsync reads just
 * before a rollback. All handles stay open until Dispose.
 */
using System.Diagnostics;
using GarroRo.Core.Updates;

namespace GarroRo.Updater;

internal sealed class WindowsUpdateExecution : IUpdateExecution, IDisposable
{
    // Held for the whole transaction; serializes separate elevated updaters.
    private FileStream? _transactionLock;

    private readonly UpdateTrust _trust = UpdateTrust.LoadEmbedded();

    private readonly string _requestPath;
    private readonly UpdateRequest _request;
    private readonly string _session;
    private readonly string _app;
    /// <summary>
    /// Read-shared handles on both setup.exe files, opened in VerifyAsync so that the installers
    /// already hashed cannot be overwritten before they run.
    /// </summary>
    private readonly List<FileStream> _locks = [];
    private string[] _previousFiles = [];
    private string[] _newFiles = [];

    public WindowsUpdateExecution(string path)
    {
        // The request path must sit under the sessions root, and this returned form is what
        // StartAndConfirmAsync passes to the relaunched app; the request's folder becomes the
        // session folder for logs and the acknowledgement.
        _requestPath = UpdatePaths.Within(Path.Combine(UpdatePaths.Root, "sessions"), path);
        _request = UpdatePaths.ReadRequest(path);
        _session = Path.GetDirectoryName(path)!;
        _app = UpdatePaths.Within(_request.InstallDirectory, Path.Combine(_request.InstallDirectory, "GarroRo.exe"));
    }

    public async Task VerifyAsync(CancellationToken ct)
    {
        // FileShare.None makes this open throw while another updater holds the file, and the
        // handle is kept until Dispose.
        _transactionLock = new FileStream(
            Path.Combine(UpdatePaths.Root, "install.lock"),
            FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        if (!_trust.IsConfigured)
            throw new InvalidDataException("Update trust is not configured.");
        // File versions carry four parts, so a request version of 1.4.2 must match a file version
        // of exactly 1.4.2.0.
        if (FileVersionInfo.GetVersionInfo(_app).FileVersion?.Trim() != _request.CurrentVersion + ".0")
            throw new InvalidDataException("Installed application version changed.");
        // The previous package must carry the current version, since rollback reinstalls it.
        foreach (var (directory, version) in new[] {
            (_request.NextDirectory, _request.NextVersion),
            (_request.PreviousDirectory, _request.CurrentVersion) })
        {
            var release = await UpdatePaths.ReadCachedAsync(directory, _trust, ct);
            if (release.Manifest.Version != version)
                throw new InvalidDataException("Wrong cached package.");
            var setup = UpdatePaths.Within(
                Path.Combine(UpdatePaths.Root, "packages"),
                Path.Combine(directory, "setup.exe"));
            // The handle is opened before hashing so that the file hashed is the same file that
            // later runs.
            _locks.Add(new FileStream(setup, FileMode.Open, FileAccess.Read, FileShare.Read));
            await UpdateTransport.VerifyHashAsync(setup, release.Manifest.Installer, ct);
        }
        _previousFiles = ReadPayloadFiles();
        if (_previousFiles.Length == 0)
            throw new InvalidDataException("Installed payload inventory is missing.");
        // Because overwrite is false, the copy throws if previous-payload.json already exists in
        // the session folder.
        File.Copy(Path.Combine(_request.InstallDirectory, "payload-files.json"),
            Path.Combine(_session, "previous-payload.json"), false);
    }

    public async Task StopApplicationAsync(CancellationToken ct)
    {
        var running = false;
        // Only GarroRo processes in this session whose main module is the installed executable
        // count; processes whose module cannot be read with InvalidOperationException are skipped.
        foreach (var process in Process.GetProcessesByName("GarroRo"))
        {
            using (process)
            {
                if (process.SessionId != Process.GetCurrentProcess().SessionId) continue;
                try { if (string.Equals(process.MainModule?.FileName, _app, StringComparison.OrdinalIgnoreCase)) running = true; }
                catch (InvalidOperationException) { }
            }
        }
        if (!running) return;
        // A run past 90 seconds throws a TimeoutException from WaitAsync, and a nonzero exit code
        // throws an IOException.
        if (await RunAsync(_app, ["--exit"], TimeSpan.FromSeconds(90), ct) != 0)
            throw new IOException("Application could not safely disconnect and exit.");
    }

    public async Task<int> InstallAsync(bool previous, CancellationToken ct)
    {
        if (previous)
        {
            // Before rolling back, the new version's inventory is captured so its extra files can
            // be removed; an unreadable or invalid inventory means nothing is removed.
            try { _newFiles = ReadPayloadFiles(); }
            catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException or InvalidDataException)
            { _newFiles = []; }
            await File.WriteAllTextAsync(Path.Combine(UpdatePaths.Root, "failed-version.txt"), _request.NextVersion, ct);
        }
        // No timeout is passed, so the installer runs as long as it needs, and its exit code is
        // returned with 3010 requested for a restart-needed result. The trailing backslash is
        // trimmed, so "C:\Apps\GarroRo\" is passed as "C:\Apps\GarroRo".
        return await RunAsync(Path.Combine(previous ? _request.PreviousDirectory : _request.NextDirectory, "setup.exe"),
            ["/SP-", "/VERYSILENT", "/SUPPRESSMSGBOXES", "/NORESTART", "/RESTARTEXITCODE=3010",
                "/DIR=" + Path.GetFullPath(_request.InstallDirectory).TrimEnd('\\'), "/LOG=" + Path.Combine(_session, previous ? "rollback.log" : "install.log")], null, ct);
    }

    public async Task<bool> StartAndConfirmAsync(bool previous, CancellationToken ct)
    {
        var ack = Path.Combine(_session, "ready.json");
        // Deleting any earlier acknowledgement first means only a file written after this launch
        // can be accepted.
        if (File.Exists(ack)) File.Delete(ack);
        var info = new ProcessStartInfo(_app) { UseShellExecute = false, WorkingDirectory = _request.InstallDirectory };
        info.ArgumentList.Add("--update-request");
        info.ArgumentList.Add(_requestPath);
        using var process = Process.Start(info) ?? throw new IOException("Cannot start application.");
        var timeout = Stopwatch.StartNew();
        // Polls every 250 ms for up to 90 seconds; if the app exits before a match, the result is
        // false.
        while (timeout.Elapsed < TimeSpan.FromSeconds(90) && !process.HasExited)
        {
            if (File.Exists(ack))
            {
                try
                {
                    var result = System.Text.Json.JsonSerializer.Deserialize<UpdateAcknowledgement>(
                        await File.ReadAllTextAsync(ack, ct), UpdateJson.Options);
                    // The acknowledgement must echo the request nonce, the version expected from
                    // this launch, and the PID of the process just started; a mismatch keeps
                    // polling.
                    if (result?.Nonce == _request.Nonce &&
                        result.Version == (previous ? _request.CurrentVersion : _request.NextVersion) && result.ProcessId == process.Id)
                        return true;
                }
                catch (IOException) { }
                catch (System.Text.Json.JsonException) { }
            }
            await Task.Delay(250, ct);
        }
        return false;
    }

    public Task CleanNewFilesAsync(CancellationToken ct)
    {
        // Compared case-insensitively: with old [a.dll] and new [A.DLL, b.dll], only b.dll is
        // deleted.
        foreach (var relative in _newFiles.Except(_previousFiles, StringComparer.OrdinalIgnoreCase))
        {
            ct.ThrowIfCancellationRequested();
            var destination = PayloadPath(relative);
            if (File.Exists(destination)) File.Delete(destination);
        }
        return Task.CompletedTask;
    }

    private string PayloadPath(string relative)
    {
        // Rejects rooted paths and any empty, "." or ".." segment, so both "a/../b" and "a//b"
        // fail.
        if (Path.IsPathRooted(relative) || relative.Split('/', '\\').Any(p => p is "" or "." or ".."))
            throw new InvalidDataException("Invalid payload path.");
        return UpdatePaths.Within(_request.InstallDirectory, Path.Combine(_request.InstallDirectory, relative));
    }

    private string[] ReadPayloadFiles()
    {
        const long MaxInventorySize = 1024 * 1024;
        var path = Path.Combine(_request.InstallDirectory, "payload-files.json");
        // A missing file throws FileNotFoundException here, and an inventory larger than 1 MiB is
        // refused before it is read.
        if (new FileInfo(path).Length > MaxInventorySize)
            throw new InvalidDataException("Invalid inventory.");
        var list = System.Text.Json.JsonSerializer.Deserialize<string[]>(File.ReadAllText(path))
            ?? throw new InvalidDataException("Missing inventory.");
        // Every entry goes through PayloadPath, so a single bad entry rejects the whole inventory.
        foreach (var item in list) PayloadPath(item);
        return list;
    }

    /// <summary>
    /// Runs the program from its own folder with no window and returns its exit code; when a
    /// timeout is given, WaitAsync stops waiting after that span without ending the process.
    /// </summary>
    private static async Task<int> RunAsync(string exe, string[] args, TimeSpan? timeout, CancellationToken ct)
    {
        var info = new ProcessStartInfo(exe) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Path.GetDirectoryName(exe) };
        foreach (var a in args) info.ArgumentList.Add(a);
        using var process = Process.Start(info) ?? throw new IOException("Cannot start update operation.");
        if (timeout is { } value) await process.WaitForExitAsync(ct).WaitAsync(value, ct);
        else await process.WaitForExitAsync(ct);
        return process.ExitCode;
    }

    /// <summary>
    /// Records the next version together with the transaction outcome; UpdaterApp calls this once
    /// the transaction returns.
    /// </summary>
    public void SaveResult(string outcome) => UpdateJson.WriteAtomic(Path.Combine(UpdatePaths.Root, "last-result.json"), new UpdateResult(_request.NextVersion, outcome, DateTimeOffset.UtcNow, null));

    public void Dispose() {
        foreach (var stream in _locks) stream.Dispose();
        _transactionLock?.Dispose();
    }
}
