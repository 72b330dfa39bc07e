/*
 * Runs the app's update cycle: CheckAsync reads the signed feed and keeps a newer release, and
 * InstallAsync prepares that release plus a recovery copy of the running version, then hands both
 * to the installer. Both operations share one single-permit gate, so a call made while the other
 * runs returns at once. Every state change goes through Publish, which stores it in Current and
 * raises Changed. A version named in the cache's failed-version file is refused at both steps.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace GarroRo.Core.Updates;

public sealed class AppUpdateService : IAppUpdateService
{
    /// <summary>
    /// Taken with a zero timeout, so an overlapping Check or Install does nothing rather than wait.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly UpdateTrust _trust;
    private readonly UpdateTransport _transport;
    private readonly IUpdateInstaller _installer;
    private readonly string _currentVersion;
    private readonly string _cache;
    private readonly TimeProvider _time;
    /// <summary>
    /// Set by CheckAsync and read by InstallAsync and ReleaseNotes; null means there is nothing to
    /// install.
    /// </summary>
    private VerifiedRelease? _available;

    public UpdateSnapshot Current { get; private set; }
    public Uri? ReleaseNotes => _available is null ? null
        : new Uri(_available.Manifest.ReleaseNotesUrl);
    public event EventHandler<UpdateSnapshot>? Changed;

    public AppUpdateService(UpdateTrust trust, UpdateTransport transport,
        IUpdateInstaller installer, string currentVersion, string cache, TimeProvider time)
    {
        _trust = trust;
        _transport = transport;
        _installer = installer;
        _currentVersion = currentVersion;
        _cache = cache;
        _time = time;
        // Without a configured trust the service starts Disabled, and both operations return
        // immediately.
        Current = new(trust.IsConfigured ? UpdateState.Idle : UpdateState.Disabled);
    }

    public async Task CheckAsync(CancellationToken ct)
    {
        if (!_trust.IsConfigured || !await _gate.WaitAsync(0, ct)) return;
        try
        {
            Publish(new(UpdateState.Checking));
            var release = await _transport.ReadReleaseAsync(
                new(_trust.FeedUrl), _time.GetUtcNow(), false, ct);
            // The release is kept only if its parsed version compares greater than the running
            // one; an equal or older feed gives UpToDate.
            _available = ReleaseVersion.Parse(release.Manifest.Version)
                > ReleaseVersion.Parse(_currentVersion) ? release : null;
            // A newer release equal to the recorded failed version is dropped, so a later
            // InstallAsync throws "No update selected." and ends as install-failed.
            if (_available is not null && FailedVersion() == release.Manifest.Version)
            {
                _available = null;
                Publish(new(UpdateState.Failed, Error: "blocked-release"));
                return;
            }
            Publish(new(_available is null ? UpdateState.UpToDate : UpdateState.Available,
                _available?.Manifest.Version));
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        { Publish(new(UpdateState.Cancelled)); }
        catch (Exception ex) when (IsExpected(ex))
        { _available = null; Publish(new(UpdateState.Failed, Error: "check-failed")); }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Exceptions that IsExpected rejects still release the gate but reach the caller instead of
    /// becoming a Failed snapshot.
    /// </summary>
    public async Task InstallAsync(CancellationToken ct)
    {
        if (!_trust.IsConfigured || !await _gate.WaitAsync(0, ct)) return;
        try
        {
            var release = _available ?? throw new InvalidOperationException(
                "No update selected.");
            // The stored manifest bytes are checked again with the current time, because time may
            // have passed since the check.
            _trust.VerifyManifest(release.ManifestBytes, _time.GetUtcNow(), false);
            if (FailedVersion() == release.Manifest.Version)
                throw new InvalidDataException("Release previously failed.");
            var prepared = await PrepareAsync(release, false, ct);
            Publish(new(UpdateState.Preparing, release.Manifest.Version));
            // Resolved against the feed address: a feed path of /feed/latest.json with current
            // version 2.0.0 gives /releases/2.0.0/manifest.json.
            var recoveryAddress = new Uri(new Uri(_trust.FeedUrl),
                "../releases/" + _currentVersion + "/manifest.json");
            var recoveryRelease = await _transport.ReadReleaseAsync(
                recoveryAddress, _time.GetUtcNow(), true, ct);
            if (recoveryRelease.Manifest.Version != _currentVersion)
                throw new InvalidDataException("Wrong recovery release.");
            // The target is prepared first, then the recovery copy; the cancellation check after
            // both keeps the installer from starting once Cancel was requested.
            var recovery = await PrepareAsync(recoveryRelease, true, ct);
            ct.ThrowIfCancellationRequested();
            Publish(new(UpdateState.Installing, release.Manifest.Version));
            await _installer.StartAsync(prepared, recovery, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        { Publish(new(UpdateState.Cancelled, _available?.Manifest.Version)); }
        catch (Exception ex) when (IsExpected(ex))
        { Publish(new(UpdateState.Failed, _available?.Manifest.Version, Error: "install-failed")); }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Packages are cached per version under packages/&lt;version&gt;, so the recovery copy of the
    /// running version lives apart from the target.
    /// </summary>
    private async Task<PreparedRelease> PrepareAsync(VerifiedRelease release,
        bool recovery, CancellationToken ct)
    {
        var directory = Path.Combine(_cache, "packages", release.Manifest.Version);
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, "setup.exe");
        var cached = false;
        if (File.Exists(path))
        {
            // An IOException or CryptographicException from the hash check is taken to mean a
            // stale or broken copy, which is then downloaded again.
            try { await UpdateTransport.VerifyHashAsync(path, release.Manifest.Installer, ct); cached = true; }
            catch (Exception ex) when (ex is IOException or CryptographicException) { }
        }
        if (!cached)
            await _transport.DownloadAsync(release.Manifest.Installer, path,
                (bytes, speed) => Publish(new(recovery ? UpdateState.Preparing : UpdateState.Downloading,
                    _available?.Manifest.Version, bytes, release.Manifest.Installer.SizeBytes, speed)), ct);
        Publish(new(UpdateState.Verifying, _available?.Manifest.Version));
        // Runs even for a cached file or a fresh download, so setup.exe is only ever used after a
        // passing hash.
        await UpdateTransport.VerifyHashAsync(path, release.Manifest.Installer, ct);
        await File.WriteAllBytesAsync(Path.Combine(directory, "manifest.json"), release.ManifestBytes, ct);
        return new(directory, release);
    }
    /// <summary>
    /// Returns the trimmed file text, or null when the file is absent or cannot be read.
    /// </summary>
    private string? FailedVersion()
    {
        try
        {
            return File.Exists(Path.Combine(_cache, "failed-version.txt"))
                ? File.ReadAllText(Path.Combine(_cache, "failed-version.txt")).Trim() : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }
    /// <summary>
    /// The types listed here become a Failed snapshot; any other exception escapes the operation.
    /// </summary>
    private static bool IsExpected(Exception ex) => ex is IOException or HttpRequestException
        or JsonException or CryptographicException or UnauthorizedAccessException
        or ArgumentException or InvalidOperationException or OperationCanceledException
        or TimeoutException or System.ComponentModel.Win32Exception
        or InvalidDataException or FormatException;
    private void Publish(UpdateSnapshot state)
    {
        Current = state;
        // Raised on whichever thread the operation runs on, so handlers must marshal to their own
        // thread.
        Changed?.Invoke(this, state);
    }
}
