/*
 * Catalog that reports itself unavailable and answers every request with an empty server list,
 * never null.
 */
using GarroRo.Core.Domain;

namespace GarroRo.Core.Services;

public sealed class EmptyServerCatalog : IServerCatalog
{
    public bool IsAvailable => false;
    public Task<IReadOnlyList<VpnServer>> GetServersAsync(CancellationToken cancellationToken)
        => Task.FromResult<IReadOnlyList<VpnServer>>(Array.Empty<VpnServer>());
}
