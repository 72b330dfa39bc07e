/*
 * Connection manager that always reads as disconnected and cannot connect.
 */
using GarroRo.Core.Domain;

namespace GarroRo.Core.Services;

public sealed class UnavailableConnectionManager : IConnectionManager
{
    public bool IsAvailable => false;
    public ConnectionSnapshot Current => ConnectionSnapshot.Disconnected;

    public event EventHandler<ConnectionSnapshot>? StateChanged { add { } remove { } }

    /// <summary>
    /// Throws synchronously for any server.
    /// </summary>
    public Task ConnectAsync(VpnServer server, CancellationToken cancellationToken)
        => throw new NotSupportedException("VPN engine adapter is not integrated yet.");

    /// <summary>
    /// Disconnecting completes at once as a no-op, so it can be called unconditionally.
    /// </summary>
    public Task DisconnectAsync(CancellationToken cancellationToken)
        => Task.CompletedTask;

    /// <summary>
    /// Returns null for no stats rather than zeroed counters.
    /// </summary>
    public TrafficStats? GetStats() => null;
}
