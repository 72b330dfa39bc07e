/*
 * Drives the update check end to end. Each test starts ReleaseStandIn for a version and joins one
 * or more app instances to it with Join. A check is then triggered through the view model's
 * CheckCommand or its Start schedule. Assertions read back the view model's Status, VersionText
 * and command availability, the service's Current snapshot, and the recorded Network requests and
 * Launcher calls. Faults are injected before Join, either by handing Join a different trust or
 * clock or by tampering with the served feed.
 */
using System.Security.Cryptography;
using GarroRo.Core.Localization;
using GarroRo.Core.Updates;
using GarroRo.StandIns.Releases;
using Microsoft.Extensions.Time.Testing;
using Xunit;

namespace GarroRo.Tests.Updates;

/// <summary>
/// Checking for an update from Settings or on the schedule, against the stand-in release feed.
/// </summary>
public class UpdateCheckTests
{
    /// <summary>
    /// The running test's token from xUnit, passed to every wait, delay and I/O call so they stop
    /// when the test run is cancelled.
    /// </summary>
    private static CancellationToken Ct => TestContext.Current.CancellationToken;

    [Fact]
    public async Task AutomaticCheckRunsAfterStartOnlyWithConsent()
    {
        await using var standIn = await ReleaseStandIn.StartAsync("1.0.0");
        var consenting = standIn.Join("1.0.0");
        var declining = standIn.Join("1.0.0");
        // Turning Automatic off before Start is what withholds consent for this instance.
        declining.ViewModel.Automatic = false;
        var checkedOnce = new TaskCompletionSource();
        // Completes on the first snapshot that ends a check either way, so a failed check also
        // ends the wait instead of running into the timeout.
        consenting.Service.Changed += (_, snapshot) =>
        {
            if (snapshot.State is UpdateState.Available or UpdateState.Failed) checkedOnce.TrySetResult();
        };

        consenting.ViewModel.Start();
        declining.ViewModel.Start();
        // The first check comes 45 s after start; both schedules wake together.
        await checkedOnce.Task.WaitAsync(TimeSpan.FromSeconds(90), Ct);
        // The declining instance's schedule wakes at the same moment, so this pause gives it time
        // to send a request if it were going to; without it the empty-requests assertion could
        // pass too early.
        await Task.Delay(TimeSpan.FromSeconds(1), Ct);

        Assert.Equal(Strings.UpdateAvailable, consenting.ViewModel.Status);
        Assert.Equal("v1.1.0", consenting.ViewModel.VersionText);
        Assert.True(consenting.ViewModel.InstallCommand.CanExecute(null));
        Assert.Empty(declining.Network.Requests);
        Assert.Equal(Strings.UpdateIdle, declining.ViewModel.Status);
        consenting.ViewModel.Dispose();
        declining.ViewModel.Dispose();
    }

    /// <summary>
    /// The feed started for 1.9.0 offers 1.10.0. Row one: 10 &gt; 9 numerically, so it is offered,
    /// although as text "1.10.0" sorts before "1.9.0". Rows two and three run the same and a newer
    /// version, so nothing is offered.
    /// </summary>
    [Theory]
    [InlineData("1.9.0", "1.9.0", true)]  // offers 1.10.0: compared as numbers, not as text
    [InlineData("1.9.0", "1.10.0", false)] // the same version
    [InlineData("1.9.0", "2.0.0", false)]  // an older one
    public async Task ManualCheckOffersOnlyAStrictlyNewerVersion(string feedFor, string running, bool offered)
    {
        await using var standIn = await ReleaseStandIn.StartAsync(feedFor);
        var app = standIn.Join(running);

        Assert.True(app.ViewModel.CheckCommand.CanExecute(null));
        await app.ViewModel.CheckCommand.ExecuteAsync(null);

        Assert.Equal(offered ? Strings.UpdateAvailable : Strings.UpdateCurrent, app.ViewModel.Status);
        // VersionText prefixes the offered version with "v" and is empty when nothing is offered.
        Assert.Equal(offered ? "v1.10.0" : "", app.ViewModel.VersionText);
        Assert.Equal(offered, app.ViewModel.InstallCommand.CanExecute(null));
    }

    [Fact]
    public async Task CheckReportsAVersionThatFailedToInstallAsBlocked()
    {
        await using var standIn = await ReleaseStandIn.StartAsync("1.0.0");
        var app = standIn.Join("1.0.0");
        // Written by the updater when it rolled this version back.
        await File.WriteAllTextAsync(Path.Combine(app.Root, "failed-version.txt"), "1.1.0\r\n", Ct);

        await app.ViewModel.CheckCommand.ExecuteAsync(null);

        Assert.Equal(Strings.UpdateBlocked, app.ViewModel.Status);
        Assert.False(app.ViewModel.InstallCommand.CanExecute(null));
        Assert.False(app.ViewModel.NotesCommand.CanExecute(null));
    }

    [Theory]
    [InlineData("tampered")]    // the payload changed after it was signed
    [InlineData("foreign-key")] // signed, but not by a key the build trusts
    [InlineData("expired")]
    [InlineData("plain-http")]
    [InlineData("unreachable")]
    public async Task CheckRefusesAFeedItCannotBelieve(string fault)
    {
        await using var standIn = await ReleaseStandIn.StartAsync("1.0.0");
        // foreign-key trusts a freshly generated P-256 key, so the feed's real signature fails;
        // the other two keep the real key but point at a plain-http or unserved URL. A null trust
        // leaves the choice to Join.
        var trust = fault switch
        {
            "foreign-key" => ReleaseStandIn.Trust(ReleaseStandIn.FeedUrl, ECDsa.Create(ECCurve.NamedCurves.nistP256)),
            "plain-http" => ReleaseStandIn.Trust("http://203.0.113.2/p/feed/latest.json", standIn.Key),
            "unreachable" => ReleaseStandIn.Trust("https://203.0.113.2/gone/feed/latest.json", standIn.Key),
            _ => null,
        };
        if (fault == "tampered") standIn.Feed.Tamper("manifest");
        var app = standIn.Join("1.0.0", trust,
            fault == "expired" ? new FakeTimeProvider(DateTimeOffset.UtcNow.AddDays(ReleaseFeed.FeedLifetimeDays + 1)) : null);

        await app.ViewModel.CheckCommand.ExecuteAsync(null);

        Assert.Equal(Strings.UpdateFailed, app.ViewModel.Status);
        // All five faults collapse to the same error code, and the check stays available to retry.
        Assert.Equal("check-failed", app.Service.Current.Error);
        Assert.False(app.ViewModel.InstallCommand.CanExecute(null));
        Assert.True(app.ViewModel.CheckCommand.CanExecute(null));
    }

    [Fact]
    public async Task UpdatesAreDisabledInABuildWithoutTrust()
    {
        await using var standIn = await ReleaseStandIn.StartAsync("1.0.0");
        // The tests build GarroRo.Core without -p:UpdateTrustFile, so nothing is embedded.
        var app = standIn.Join("1.0.0", UpdateTrust.LoadEmbedded());

        Assert.Equal(Strings.UpdateDisabled, app.ViewModel.Status);
        Assert.False(app.ViewModel.CheckCommand.CanExecute(null));
        // Calling the service directly bypasses the disabled command; both calls must leave the
        // state Disabled and send nothing over the network.
        await app.Service.CheckAsync(Ct);
        await app.Service.InstallAsync(Ct);
        Assert.Equal(UpdateState.Disabled, app.Service.Current.State);
        Assert.Empty(app.Network.Requests);
    }

    [Fact]
    public async Task NotesOpenTheReleasePageInTheBrowser()
    {
        await using var standIn = await ReleaseStandIn.StartAsync("1.0.0");
        var app = standIn.Join("1.0.0");
        await app.ViewModel.CheckCommand.ExecuteAsync(null);

        Assert.True(app.ViewModel.NotesCommand.CanExecute(null));
        await app.ViewModel.NotesCommand.ExecuteAsync(null);

        // The launcher only records the URI, so the test then fetches that URI itself to prove it
        // serves an HTML page.
        var opened = Assert.Single(app.Launcher.Opened);
        Assert.Equal(standIn.Feed.NotesUrl("1.1.0"), opened.AbsoluteUri);
        using var page = await app.Http.GetAsync(opened, Ct);
        Assert.Equal("text/html", page.EnsureSuccessStatusCode().Content.Headers.ContentType?.MediaType);
    }
}
