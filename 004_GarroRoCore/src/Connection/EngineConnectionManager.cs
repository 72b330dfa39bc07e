using GarroRo.Core.Domain;
using GarroRo.Core.Formatting;
using GarroRo.Core.Localization;
using GarroRo.Core.Privileged;
using GarroRo.Core.Services;

namespace GarroRo.Core.Connection;

/// <summary>
/// Drives the lifecycle: Disconnected → Connecting → Connected → (Failed).
/// Talks to the engine only through <see cref="IEngineRuntime"/>.
/// </summary>
public sealed class EngineConnectionManager(
    IEngineRuntime runtime,
    Func<string, object?> profiles,
    ITunnelProbe probe,
    TimeProvider time,
    IKillSwitchControl? killSwitch = null,
    ConnectionHealthOptions? health = null) : IConnectionManager, IDisposable
{
    /// <summary>
    /// Counts consecutive failed liveness ticks; with the default 5 s tick a dead core is reported
    /// after roughly 10 s.
    /// </summary>
    private const int HealthFailuresBeforeDrop = 2;
    private const int TunnelFailuresBeforeDrop = 2;

    private readonly IEngineRuntime _runtime = runtime;
    private readonly Func<string, object?> _profiles = profiles;
    private readonly ITunnelProbe _probe = probe;
    private readonly TimeProvider _time = time;
    /// <summary>
    /// The null-object keeps the calls below unconditional when no kill switch is supplied.
    /// </summary>
    private readonly IKillSwitchControl _killSwitch = killSwitch ?? new NoKillSwitch();
    private readonly ConnectionHealthOptions _healthOptions = health ?? ConnectionHealthOptions.Default;
    /// <summary>
    /// Serializes connect, disconnect and a monitor-declared drop so snapshots never interleave.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    private CancellationTokenSource? _health;
    private CancellationTokenSource? _attempt;
    private int? _latencyMs;
    private bool _killSwitchEngaged;

    public bool IsAvailable => _runtime.IsInstalled;
    public ConnectionSnapshot Current { get; private set; } = ConnectionSnapshot.Disconnected;

    public event EventHandler<ConnectionSnapshot>? StateChanged;

    /// <summary>
    /// Clears whatever an earlier run of this app left behind (see IEngineRuntime.RecoverAsync).
    /// </summary>
    public Task RecoverAsync() => _runtime.RecoverAsync();

    public async Task ConnectAsync(VpnServer server, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // Published so DisconnectAsync can cancel this attempt while it holds the gate;
            // disposed when the attempt ends.
            using var attempt = _attempt = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            cancellationToken = attempt.Token;

            try
            {
                // The old monitor must stop before the engine restarts, or it would count the
                // restart as a drop.
                StopHealthMonitor();

                // A first connect and a reconnect alike show Connecting until the tunnel is up.
                Publish(new ConnectionSnapshot(ConnectionState.Connecting, server));

                var profile = _profiles(server.Id);
                if (profile == null)
                {
                    await FailAsync(server, Strings.EngineServerGone);
                    return;
                }

                try
                {
                    await _runtime.StartAsync(profile, cancellationToken);
                }
                catch (EngineException ex)
                {
                    await FailAsync(server, DisplayFormat.Format(Strings.EngineStartFailed, ex.Message));
                    return;
                }

                // Measure the tunnel through the proxy port the engine actually started on.
                var latency = await _probe.ProbeAsync(_runtime.ProxyPort, cancellationToken);
                if (latency == null)
                {
                    // Add the core's own last error line when there is one.
                    var detail = _runtime.LastError;
                    await FailAsync(server, detail == null
                        ? Strings.EngineTunnelCheckFailed
                        : Strings.EngineTunnelCheckFailed + " " + DisplayFormat.Format(Strings.EngineCoreSaid, detail));
                    return;
                }

                // The system proxy is switched on only after the tunnel check passes, so a failed
                // attempt never routes traffic into a dead engine.
                await _runtime.SetSystemProxyAsync(true);

                _latencyMs = latency;
                var since = _time.GetUtcNow();
                Publish(new ConnectionSnapshot(ConnectionState.Connected, server, ConnectedSince: since));
                StartHealthMonitor(server);

                // Engaged after Connected is published; a failure leaves the tunnel up and only
                // adds the message to the snapshot.
                if (_killSwitch.IsEnabled)
                {
                    try
                    {
                        await _killSwitch.ActivateAsync(cancellationToken);
                        _killSwitchEngaged = true;
                    }
                    catch (PrivilegedServiceException ex)
                    {
                        Publish(new ConnectionSnapshot(ConnectionState.Connected, server, ConnectedSince: since,
                            Error: DisplayFormat.Format(Strings.KillSwitchFailed, ex.Message)));
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation tears down whatever partly started and reports Disconnected rather
                // than Failed before rethrowing.
                await ShutDownAsync();
                Publish(ConnectionSnapshot.Disconnected);
                throw;
            }
        }
        finally
        {
            _attempt = null;
            _gate.Release();
        }
    }

    public async Task DisconnectAsync(CancellationToken cancellationToken)
    {
        // Cancel the attempt in flight first, so it gives up the gate instead of
        // finishing a connection we are about to tear down.
        try { _attempt?.Cancel(); }
        catch (ObjectDisposedException) { }

        // Never cancelled here, so a disconnect always completes its teardown.
        await _gate.WaitAsync(CancellationToken.None);
        try
        {
            StopHealthMonitor();
            // Runs even when nothing is connected; the system proxy is switched off before the
            // engine stops.
            await ShutDownAsync();

            string? error = null;
            try
            {
                // Released whether or not this manager engaged it.
                await _killSwitch.ReleaseAsync(CancellationToken.None);
                _killSwitchEngaged = false;
            }
            catch (PrivilegedServiceException ex)
            {
                error = DisplayFormat.Format(Strings.KillSwitchReleaseFailed, ex.Message);
            }

            // Disconnected either way; a failed release only adds its message.
            Publish(new ConnectionSnapshot(ConnectionState.Disconnected, null, Error: error));
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Byte counters and last measured latency of the running engine; null when not connected.</summary>
    public TrafficStats? GetStats()
    {
        if (Current.State != ConnectionState.Connected)
            return null;

        // The runtime yields (down, up), the order TrafficStats takes them in.
        var (down, up) = _runtime.Traffic;
        return new TrafficStats(down, up, _latencyMs);
    }

    public void Dispose() => StopHealthMonitor();

    private async Task FailAsync(VpnServer server, string error, bool dropped = false)
    {
        await ShutDownAsync();
        // Tells the user traffic stays blocked because the kill switch remained engaged after the
        // failure.
        if (_killSwitchEngaged)
            error += " " + Strings.SettingsKillSwitchBlocking;
        Publish(new ConnectionSnapshot(ConnectionState.Failed, Server: server, Error: error, Dropped: dropped));
    }

    private async Task ShutDownAsync()
    {
        _latencyMs = null;
        await _runtime.SetSystemProxyAsync(false);
        await _runtime.StopAsync();
    }

    private void StartHealthMonitor(VpnServer server)
    {
        var monitor = _health = new CancellationTokenSource();
        // Fire-and-forget; MonitorAsync swallows its own cancellation so the discarded task does
        // not fault on stop.
        _ = MonitorAsync(server, monitor.Token);
    }

    private void StopHealthMonitor()
    {
        _health?.Cancel();
        _health = null;
    }

    /// <summary>
    /// Watches an established connection.
    ///
    /// Two failure modes, checked on different cadences:
    ///   process — the core died. Cheap, so it is checked every tick.
    ///   tunnel  — the core runs but can no longer reach the edge. Expensive, so it
    ///             has its own, slower window, and only runs while the core is alive.
    ///
    /// A drop is only declared after two CONSECUTIVE bad checks of the same kind.
    /// </summary>
    private async Task MonitorAsync(VpnServer server, CancellationToken cancellationToken)
    {
        var processFailures = 0;
        var tunnelFailures = 0;
        // The first tunnel check waits a full interval after connecting, since the connect itself
        // just probed the tunnel.
        var nextTunnelCheck = _time.GetUtcNow() + _healthOptions.TunnelCheckInterval;

        try
        {
            using var timer = new PeriodicTimer(_healthOptions.CoreCheckInterval, _time);
            while (await timer.WaitForNextTickAsync(cancellationToken))
            {
                var alive = await _runtime.IsAliveAsync(cancellationToken);
                // Any single good tick resets the count, which makes the two failures consecutive.
                processFailures = alive ? 0 : processFailures + 1;

                string? reason = null;
                if (processFailures >= HealthFailuresBeforeDrop)
                {
                    reason = Strings.EngineConnectionLost;
                }
                else if (processFailures == 0 && _time.GetUtcNow() >= nextTunnelCheck)
                {
                    var latency = await CheckTunnelAsync(cancellationToken);
                    tunnelFailures = latency == null ? tunnelFailures + 1 : 0;
                    // A failed check is retried on the next tick, so a dead edge is
                    // confirmed quickly; a good one waits a full interval.
                    nextTunnelCheck = latency == null
                        ? _time.GetUtcNow()
                        : _time.GetUtcNow() + _healthOptions.TunnelCheckInterval;

                    if (latency != null)
                        _latencyMs = latency;
                    else if (tunnelFailures >= TunnelFailuresBeforeDrop)
                        reason = Strings.EngineServerNotResponding;
                }

                if (reason == null) continue;

                await _gate.WaitAsync(cancellationToken);
                try
                {
                    // Re-checked under the gate: a disconnect or new attempt may have won the race
                    // while this tick waited.
                    if (cancellationToken.IsCancellationRequested || Current.State != ConnectionState.Connected)
                        return;

                    // Stop ourselves before reporting, so nothing later cancels
                    // the Failed snapshot this drop produces.
                    _health = null;
                    await FailAsync(server, reason, dropped: true);
                    return;
                }
                finally
                {
                    _gate.Release();
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Disconnect or a new attempt cancelled us.
        }
    }

    /// <summary>
    /// The tunnel check with its own, much shorter deadline.
    ///
    /// A healthy tunnel answers in milliseconds, so the timeout costs nothing on the
    /// good path — it buys a drop decision in seconds instead of a full dial window.
    /// </summary>
    private async Task<int?> CheckTunnelAsync(CancellationToken cancellationToken)
    {
        using var bounded = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // With defaults a stuck probe is judged failed after 10 s, half the 20 s check interval.
        bounded.CancelAfter(_healthOptions.TunnelCheckTimeout);
        try
        {
            return await _probe.ProbeAsync(_runtime.ProxyPort, bounded.Token);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Our own deadline fired, not the caller's token: count it as a failed check.
            return null;
        }
    }

    private void Publish(ConnectionSnapshot snapshot)
    {
        // Set before the event fires, so handlers reading Current see the snapshot they were
        // handed.
        Current = snapshot;
        StateChanged?.Invoke(this, snapshot);
    }
}
