using System;
using System.Threading;
using System.Threading.Tasks;
using GarroRo.Core.Domain;

namespace GarroRo.Core.Services;

/// <summary>
/// Everything the dashboard shell needs from the tunnel.
/// </summary>
public interface IConnectionManager
{
    /// <summary>
    /// False when the connection runtime is not installed.
    /// </summary>
    bool IsAvailable { get; }

    ConnectionSnapshot Current { get; }
    event EventHandler<ConnectionSnapshot> StateChanged;

    /// <summary>
    /// Replaces any current connection; progress arrives through StateChanged.
    /// </summary>
    Task ConnectAsync(VpnServer server, CancellationToken cancellationToken);

    /// <summary>
    /// Leaves the runtime down and the OS proxy disabled.
    /// </summary>
    Task DisconnectAsync(CancellationToken cancellationToken);

    /// <summary>One stats sample; null when there is none.</summary>
    TrafficStats? GetStats();
}
