using System.Threading;
using System.Threading.Tasks;

namespace GarroRo.Core.Connection;

/// <summary>
/// Client-side proof that traffic actually leaves through the tunnel, by
/// pushing a real request through the local proxy listener.
/// </summary>
public interface ITunnelProbe
{
    /// <returns>The proxied round trip, or null when the tunnel did not carry it.</returns>
    Task<int?> ProbeAsync(int proxyPort, CancellationToken cancellationToken);
}
