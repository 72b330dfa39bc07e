/*
 * Drives EngineConnectionManager over FakeRuntime, FakeProbe and a fake clock, recording every
 * StateChanged snapshot so each test can assert the exact sequence of states. The tests cover
 * connecting, switching and disconnecting; the health monitor noticing a dead engine or a dead
 * tunnel; attempts that fail at the profile, start or tunnel step; and a disconnect cancelling an
 * attempt that is still in progress.
 */
using GarroRo.Core.Connection;
using GarroRo.Core.Domain;
using GarroRo.Core.Formatting;
using GarroRo.Core.Localization;
using Microsoft.Extensions.Time.Testing;
using Xunit;

namespace GarroRo.Tests.Connection;

public class ConnectionTests
{
    private static CancellationToken Ct => TestContext.Current.CancellationToken;

    private readonly FakeRuntime _runtime = new();
    private readonly FakeProbe _probe = new();
    private readonly FakeTimeProvider _time = new();
    private readonly List<ConnectionSnapshot> _states = [];

    private EngineConnectionManager Manager(Func<string, object?>? profiles = null)
    {
        // By default the lookup maps an id to "profile-" + id, so _runtime.Started shows which
        // profile reached the runtime.
        var manager = new EngineConnectionManager(_runtime, profiles ?? (id => "profile-" + id), _probe, _time);
        manager.StateChanged += (_, snapshot) => _states.Add(snapshot);
        return manager;
    }

    [Fact]
    public async Task ConnectSwitchAndDisconnect()
    {
        using var manager = Manager();
        var (a, b) = (Net.Server("a"), Net.Server("b"));
        // The clock is never advanced here, so both connections report this same instant as their
        // start.
        var since = _time.GetUtcNow();

        await manager.ConnectAsync(a, Ct);
        // Traffic is set once connected. The 42 in the expected stats comes from FakeRuntime, not
        // from this test.
        _runtime.Traffic = (5_000, 700);
        var stats = manager.GetStats();
        await manager.ConnectAsync(b, Ct);
        await manager.DisconnectAsync(Ct);

        // Switching from a to b goes straight to Connecting for b; no Disconnected snapshot
        // appears between the two.
        Assert.Equal(
            [
                new(ConnectionState.Connecting, a), new(ConnectionState.Connected, a, since),
                new(ConnectionState.Connecting, b), new(ConnectionState.Connected, b, since),
                ConnectionSnapshot.Disconnected,
            ],
            _states);
        Assert.Equal(["profile-a", "profile-b"], _runtime.Started);
        // The system proxy is turned on for each connect and off once, at the disconnect.
        Assert.Equal([true, true, false], _runtime.SystemProxy);
        Assert.Equal(new TrafficStats(5_000, 700, 42), stats);
        Assert.False(_runtime.Running);
        Assert.Null(manager.GetStats());
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task HealthMonitorNoticesADeadEngineOrADeadTunnel(bool engineDies)
    {
        using var manager = Manager();
        await manager.ConnectAsync(Net.Server("a"), Ct);

        if (engineDies) _runtime.Crash();
        else _probe.TunnelUp = false;
        // Advancing the clock by one check interval on each poll is what makes the health monitor
        // run.
        await Net.Until(() => manager.Current.State == ConnectionState.Failed,
            () => _time.Advance(ConnectionHealthOptions.Default.CoreCheckInterval));

        // Dropped marks a connection that was lost, unlike a failed attempt, which leaves it
        // false; the server is kept in the snapshot.
        Assert.True(manager.Current.Dropped);
        Assert.Equal(engineDies ? Strings.EngineConnectionLost : Strings.EngineServerNotResponding, manager.Current.Error);
        Assert.Equal(Net.Server("a"), manager.Current.Server);
        Assert.False(_runtime.SystemProxy[^1]);
        Assert.False(_runtime.Running);
    }

    [Theory]
    [InlineData("profile gone")]
    [InlineData("start fails")]
    [InlineData("tunnel fails")]
    public async Task FailedAttemptEndsFailedWithoutTheSystemProxy(string failure)
    {
        // "profile gone" makes the lookup return null; the other cases return the id unchanged.
        using var manager = Manager(id => failure == "profile gone" ? null : id);
        _runtime.Rejects = _ => failure == "start fails";
        _probe.TunnelUp = failure != "tunnel fails";
        // The core's last error appears only in the tunnel-check message, appended after the
        // failure text.
        _runtime.LastError = "dial tcp: i/o timeout";

        await manager.ConnectAsync(Net.Server("a"), Ct);

        Assert.Equal([ConnectionState.Connecting, ConnectionState.Failed], _states.Select(s => s.State));
        Assert.Equal(failure switch
        {
            "profile gone" => Strings.EngineServerGone,
            "start fails" => DisplayFormat.Format(Strings.EngineStartFailed, "core exited with code 23"),
            _ => Strings.EngineTunnelCheckFailed + " " + DisplayFormat.Format(Strings.EngineCoreSaid, "dial tcp: i/o timeout"),
        }, manager.Current.Error);
        Assert.False(manager.Current.Dropped);
        Assert.DoesNotContain(true, _runtime.SystemProxy);
        Assert.False(_runtime.Running);
        Assert.Null(manager.GetStats());
    }

    [Fact]
    public async Task DisconnectCancelsAnAttemptInFlight()
    {
        using var manager = Manager();
        // Hold never completes, so the start blocks. Until then waits for the runtime to have been
        // entered before the disconnect.
        _runtime.Hold = new TaskCompletionSource().Task;

        var attempt = manager.ConnectAsync(Net.Server("a"), Ct);
        await Net.Until(() => _runtime.Started.Count == 1);
        await manager.DisconnectAsync(Ct);

        // The pending attempt ends in cancellation, and the proxy was never switched on.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => attempt);
        Assert.Equal(ConnectionSnapshot.Disconnected, manager.Current);
        Assert.DoesNotContain(true, _runtime.SystemProxy);
    }
}
