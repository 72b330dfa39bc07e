/*
 * Reports TUN as always off and throws NotSupportedException for any attempt to set it.
 */
namespace GarroRo.Core.Privileged;

public sealed class FixedProxyMode : IConnectionModes
{
    public bool TunEnabled => false;

    public Task SetTunAsync(bool enabled, CancellationToken cancellationToken)
        => throw new NotSupportedException("TUN needs the VPN engine and the GarroRo service.");
}
