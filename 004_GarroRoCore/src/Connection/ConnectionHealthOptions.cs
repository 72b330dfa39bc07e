namespace GarroRo.Core.Connection;

/// <summary>
/// How often the tunnel and the engine are checked once connected.
///
/// Separate cadences, because the two probes are not equally expensive: the engine
/// liveness check is cheap, while the tunnel check goes *through* the edge — so it
/// runs at most every <see cref="TunnelCheckInterval"/>, and each run is bounded by
/// <see cref="TunnelCheckTimeout"/>, so a probe that can't return in time is judged
/// failed instead of blocking the monitor.
/// </summary>
public sealed record ConnectionHealthOptions(
    TimeSpan CoreCheckInterval,
    TimeSpan TunnelCheckInterval,
    TimeSpan TunnelCheckTimeout)
{
    /// <summary>
    /// The tunnel timeout is shorter than the tunnel interval, so one check ends before the next
    /// becomes due.
    /// </summary>
    public static ConnectionHealthOptions Default { get; } = new(
        CoreCheckInterval: TimeSpan.FromSeconds(5),
        TunnelCheckInterval: TimeSpan.FromSeconds(20),
        TunnelCheckTimeout: TimeSpan.FromSeconds(10));
}
