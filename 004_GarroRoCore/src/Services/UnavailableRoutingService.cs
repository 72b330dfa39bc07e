/*
 * RU DIRECT reads as unavailable and off, and any attempt to set it throws.
 */
namespace GarroRo.Core.Services;

public sealed class UnavailableRoutingService : IRoutingService
{
    public bool IsRuDirectAvailable => false;
    public bool IsRuDirectEnabled => false;

    public Task SetRuDirectAsync(bool enabled, CancellationToken cancellationToken)
        => throw new NotSupportedException("RU DIRECT needs the VPN engine.");
}
