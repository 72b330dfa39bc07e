/*
 * Probe that reports itself unavailable, returns an empty delay map for any input, and ignores
 * invalidation.
 */
using GarroRo.Core.Domain;

namespace GarroRo.Core.Services;

public sealed class NoLatencyProbe : ILatencyProbe
{
    public bool IsAvailable => false;

    public Task<IReadOnlyDictionary<string, int?>> MeasureAsync(
        IReadOnlyList<VpnServer> servers, CancellationToken cancellationToken)
        => Task.FromResult<IReadOnlyDictionary<string, int?>>(new Dictionary<string, int?>());

    public void Invalidate()
    {
    }
}
