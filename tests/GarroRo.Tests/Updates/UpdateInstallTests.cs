/*
 * Covers the install path that follows a successful check: the package is downloaded or reused
 * from the cache under packages/<version>, checked against its signed manifest, and the next and
 * previous releases are handed to the recording installer. Each test checks first, since install
 * needs an offered version, then reads the outcome from Installer.Calls, Network.Requests, the
 * files under app.Root and the view model's status and commands. Faults are introduced by
 * tampering with the package after the check, seeding a damaged cache or cancelling a slowed
 * download.
 */
using System.Collections.Concurrent;
using GarroRo.Core.Localization;
using GarroRo.Core.Updates;
using GarroRo.StandIns.Releases;
using Xunit;

namespace GarroRo.Tests.Updates;

/// <summary>
/// Installing from Settings: download, verification and the hand-over to the updater, against the
/// stand-in release feed with the updater's start recorded.
/// </summary>
public class UpdateInstallTests
{
    private static CancellationToken Ct => TestContext.Current.CancellationToken;

    [Fact]
    public async Task InstallDownloadsVerifiesAndHandsBothReleasesToTheUpdater()
    {
        await using var standIn = await ReleaseStandIn.StartAsync("1.0.0");
        var app = standIn.Join("1.0.0");
        // A concurrent queue, because Changed may be raised from another thread while the install
        // runs.
        var states = new ConcurrentQueue<UpdateSnapshot>();
        app.Service.Changed += (_, snapshot) => states.Enqueue(snapshot);
        await app.ViewModel.CheckCommand.ExecuteAsync(null);

        await app.ViewModel.InstallCommand.ExecuteAsync(null);

        // One installer call carries both releases, so the updater can roll back to the running
        // version.
        var (next, previous) = Assert.Single(app.Installer.Calls);
        Assert.Equal(Path.Combine(app.Root, "packages", "1.1.0"), next.Directory);
        Assert.Equal(Path.Combine(app.Root, "packages", "1.0.0"), previous.Directory);
        // What the updater checks again before it runs anything.
        foreach (var (prepared, version) in new[] { (next, "1.1.0"), (previous, "1.0.0") })
        {
            // Re-reads each prepared directory with the app's trust and rehashes setup.exe, as the
            // updater would, so a directory that only looks right fails here.
            var cached = await UpdatePaths.ReadCachedAsync(prepared.Directory, app.Trust, Ct);
            Assert.Equal(version, cached.Manifest.Version);
            await UpdateTransport.VerifyHashAsync(Path.Combine(prepared.Directory, "setup.exe"), cached.Manifest.Installer, Ct);
        }
        // The last Downloading snapshot must show Received equal to Total, both PackageSize,
        // proving the download ran to completion for 1.1.0.
        var downloaded = states.Last(snapshot => snapshot.State == UpdateState.Downloading);
        Assert.Equal(("1.1.0", ReleaseFeed.PackageSize, ReleaseFeed.PackageSize),
            (downloaded.Version, downloaded.Received, downloaded.Total));
        Assert.Equal(Strings.UpdateInstalling, app.ViewModel.Status);
        Assert.False(app.ViewModel.CancelCommand.CanExecute(null));
    }

    [Fact]
    public async Task InstallRefusesAPackageThatDoesNotMatchItsManifest()
    {
        await using var standIn = await ReleaseStandIn.StartAsync("1.0.0");
        var app = standIn.Join("1.0.0");
        await app.ViewModel.CheckCommand.ExecuteAsync(null);
        // Tampering after the check means the signed manifest is accepted but the package bytes no
        // longer match its hash.
        standIn.Feed.Tamper("package");

        await app.ViewModel.InstallCommand.ExecuteAsync(null);

        Assert.Equal(Strings.UpdateFailed, app.ViewModel.Status);
        Assert.Equal("install-failed", app.Service.Current.Error);
        Assert.Empty(app.Installer.Calls);
    }

    [Theory]
    [InlineData(true, 0)]
    [InlineData(false, 1)] // a damaged copy is fetched again
    public async Task InstallReusesACachedPackageOnlyWhileItMatches(bool intact, int downloads)
    {
        await using var standIn = await ReleaseStandIn.StartAsync("1.0.0");
        var app = standIn.Join("1.0.0");
        var package = standIn.Feed.Package("1.1.0")!;
        var cached = Path.Combine(app.Root, "packages", "1.1.0", "setup.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(cached)!);
        // An intact copy is written whole; a damaged one drops the last byte, so a 1,000-byte
        // package is cached as 999 bytes.
        await File.WriteAllBytesAsync(cached, intact ? package : package[..^1], Ct);
        await app.ViewModel.CheckCommand.ExecuteAsync(null);

        await app.ViewModel.InstallCommand.ExecuteAsync(null);

        Assert.Single(app.Installer.Calls);
        // Counts only requests for the 1.1.0 package itself: zero when the cache matched, one when
        // the damaged copy had to be replaced.
        Assert.Equal(downloads, app.Network.Requests.Count(path => path == "/p/releases/1.1.0/setup.exe"));
        // Either way the cache ends holding exactly the published package bytes.
        Assert.Equal(package, await File.ReadAllBytesAsync(cached, Ct));
    }

    [Fact]
    public async Task CancelDuringTheDownloadStopsBeforeTheUpdaterStarts()
    {
        await using var standIn = await ReleaseStandIn.StartAsync("1.0.0");
        var app = standIn.Join("1.0.0");
        await app.ViewModel.CheckCommand.ExecuteAsync(null);
        // Trickle slows the download so the cancel lands while it is still in progress.
        app.Network.Trickle = true;
        var downloading = new TaskCompletionSource();
        app.Service.Changed += (_, snapshot) =>
        {
            if (snapshot.State == UpdateState.Downloading) downloading.TrySetResult();
        };

        // Not awaited yet, so the cancel can be issued while the install is running.
        var install = app.ViewModel.InstallCommand.ExecuteAsync(null);
        await downloading.Task.WaitAsync(TimeSpan.FromSeconds(30), Ct);
        Assert.True(app.ViewModel.CancelCommand.CanExecute(null));
        app.ViewModel.CancelCommand.Execute(null);
        await install;

        Assert.Equal(Strings.UpdateCancelled, app.ViewModel.Status);
        Assert.Empty(app.Installer.Calls);
        // After a cancel the offer remains and can be installed again.
        Assert.True(app.ViewModel.InstallCommand.CanExecute(null));
    }
}
