using GarroRo.Core.Domain;

namespace GarroRo.Core.Services;

public sealed class UnavailableServerSelectionService : IServerSelectionService
{
    public bool IsAutoAvailable => false;
    public bool IsAutoEnabled => false;

    public Task SetAutoAsync(bool enabled, CancellationToken cancellationToken)
        => throw new NotSupportedException("CYMETOR AUTO needs the VPN engine.");

    /// <summary>
    /// Returns an empty ranking rather than the input list, so callers get no order from it.
    /// </summary>
    public Task<IReadOnlyList<VpnServer>> RankAsync(IReadOnlyList<VpnServer> servers,
        CancellationToken cancellationToken)
        => Task.FromResult<IReadOnlyList<VpnServer>>(Array.Empty<VpnServer>());

    public void ReportFailure(VpnServer server)
    {
    }
}
