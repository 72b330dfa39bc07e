/*
 * Exercises CachedLatencyProbe. Results, null ones included, are reused until FreshFor has passed.
 * Invalidate drops them and raises Invalidated. Callers that overlap share one inner pass, and an
 * invalidation during a pass forces another. FakeTimeProvider moves the clock without waiting. The
 * first test goes through EngineRig and a real loopback listener to show that changing the ping
 * method in settings invalidates the cache and switches measurement.
 */
using System.Net;
using System.Net.Sockets;
using GarroRo.Core.Connection;
using GarroRo.Core.Domain;
using GarroRo.Core.Services;
using Microsoft.Extensions.Time.Testing;
using Xunit;

namespace GarroRo.Tests.Connection;

public class LatencyTests
{
    private static CancellationToken Ct => TestContext.Current.CancellationToken;

    [Fact]
    public async Task ServersAreMeasuredByTheChosenMethodAndAgainWhenItChanges()
    {
        // A real listener, so the TCP measurement has something to connect to; its port goes into
        // the share link below.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        await using var rig = new EngineRig(new AppSettings(PingMethod: PingMethod.Tcp));
        var server = rig.Server($"vless://0b1c1b5e-5d4f-4a55-9e3c-2b8a1f0e6d21@127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}#Local");
        var invalidated = 0;
        rig.Latency.Invalidated += (_, _) => invalidated++;

        // Measured by TCP while the port is open; closing it right after makes any later TCP dial
        // fail.
        var byTcp = await rig.Latency.MeasureAsync([server], Ct);
        listener.Stop();
        // Fresh for five minutes: the closed port is not dialled again.
        Assert.Equal(byTcp, await rig.Latency.MeasureAsync([server], Ct));

        // Picking ICMP on the settings page saves the method and invalidates the cache once, which
        // is why the next call measures again.
        rig.SettingsPage.SelectPingMethodCommand.Execute(rig.SettingsPage.PingOptions.Single(o => o.Method == PingMethod.Icmp));
        var byIcmp = await rig.Latency.MeasureAsync([server], Ct);

        Assert.True(byTcp[server.Id] > 0);
        Assert.Equal(PingMethod.Icmp, rig.Settings.Load().PingMethod);
        Assert.Equal(1, invalidated);
        // The port is closed now, so only a ping can have answered.
        Assert.True(byIcmp[server.Id] > 0);
    }

    [Fact]
    public async Task ResultsAreReusedForFiveMinutesUnreachableOnesToo()
    {
        var inner = new FakeLatency { Results = { ["a"] = 30, ["b"] = null } };
        var time = new FakeTimeProvider();
        var probe = new CachedLatencyProbe(inner, time);
        IReadOnlyList<VpnServer> servers = [Net.Server("a"), Net.Server("b")];

        await probe.MeasureAsync(servers, Ct);
        // One second short of FreshFor, the cached pass is still used: Passes stays 1, and b's
        // null is served from the cache instead of being retried.
        time.Advance(CachedLatencyProbe.FreshFor - TimeSpan.FromSeconds(1));
        var cached = await probe.MeasureAsync(servers, Ct);
        Assert.Equal(1, inner.Passes);
        Assert.Equal(new Dictionary<string, int?> { ["a"] = 30, ["b"] = null }, cached);

        // One more second reaches FreshFor exactly and forces a second pass, so results count as
        // fresh only while younger than FreshFor.
        time.Advance(TimeSpan.FromSeconds(1));
        await probe.MeasureAsync(servers, Ct);
        Assert.Equal(2, inner.Passes);
    }

    [Fact]
    public async Task InvalidateDropsResultsAndTellsListeners()
    {
        var inner = new FakeLatency { Results = { ["a"] = 30 } };
        var probe = new CachedLatencyProbe(inner, new FakeTimeProvider());
        var invalidated = 0;
        probe.Invalidated += (_, _) => invalidated++;

        await probe.MeasureAsync([Net.Server("a")], Ct);
        probe.Invalidate();
        // Changed after the invalidation, so only a new inner pass can return 80.
        inner.Results["a"] = 80;

        Assert.Equal(80, (await probe.MeasureAsync([Net.Server("a")], Ct))["a"]);
        // Two inner passes, one Invalidate forwarded to the inner probe, and one listener
        // notification.
        Assert.Equal((2, 1, 1), (inner.Passes, inner.Invalidations, invalidated));
    }

    [Fact]
    public async Task ConcurrentCallersShareOnePass()
    {
        var hold = new TaskCompletionSource();
        var inner = new FakeLatency { Results = { ["a"] = 30 }, Hold = hold.Task };
        var probe = new CachedLatencyProbe(inner, new FakeTimeProvider());

        // Both calls begin while the inner pass is held. Waiting until Passes is 1 ensures the
        // pass has started before it is released.
        var first = probe.MeasureAsync([Net.Server("a")], Ct);
        var second = probe.MeasureAsync([Net.Server("a")], Ct);
        await Net.Until(() => inner.Passes == 1);
        hold.SetResult();

        Assert.Equal((await first)["a"], (await second)["a"]);
        // The second caller joined the first pass instead of starting its own.
        Assert.Equal(1, inner.Passes);
    }

    [Fact]
    public async Task PassInvalidatedWhileRunningIsMeasuredAgain()
    {
        var hold = new TaskCompletionSource();
        var inner = new FakeLatency { Results = { ["a"] = 30 }, Hold = hold.Task };
        var probe = new CachedLatencyProbe(inner, new FakeTimeProvider());

        // The invalidation lands while the inner pass is held, and the new value is set before it
        // is released.
        var waiting = probe.MeasureAsync([Net.Server("a")], Ct);
        await Net.Until(() => inner.Passes == 1);
        probe.Invalidate();
        inner.Results["a"] = 80;
        hold.SetResult();

        Assert.Equal(80, (await waiting)["a"]);
        // The pass count is what shows the second measurement: FakeLatency reads Results after
        // Hold, so even the held pass returns 80.
        Assert.Equal(2, inner.Passes);
    }
}
