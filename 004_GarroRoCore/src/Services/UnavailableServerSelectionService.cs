using GarroRo.Core.Domain;

namespace GarroRo.Core.Services;

public sealed class UnavailableServerSelectionService : IServerSelectionService
{
    public bool IsAutoAvailable => false;
    public bool IsAutoEnabled => false;

    public Task SetAutoAsync(bool enabled, CancellationToken cancellationToken)
        => throw new NotSupportedException("CYMETOR AUTO needs the VPN engine.");

    /// <summary>
    /// Returns the input list in its given order; without the engine there is nothing to rank by.
    /// </summary>
    public Task<IReadOnlyList<VpnServer>> RankAsync(IReadOnlyList<VpnServer> servers,
        CancellationToken cancellationToken)
        => Task.FromResult(servers);

    public void ReportFailure(VpnServer server)
    {
    }
}
