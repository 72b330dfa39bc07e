using GarroRo.Core.Domain;

namespace GarroRo.Core.Services;

/// <summary>
/// Single source of truth for per-server delay. The
/// Network icon (TCP dial — what actually breaks), the Servers list and the order
/// between them all measure in one way; before this the icon flagged a node as
/// unreachable while the Servers list still showed a healthy-looking delay, because
/// each consumer probed on its own.
/// </summary>
public interface ILatencyProbe
{
    /// <summary>
    /// False means MeasureAsync returns nothing worth showing, as in NoLatencyProbe.
    /// </summary>
    public bool IsAvailable { get; }

    /// <summary>
    /// The default implementation drops subscribers, so an implementation that never raises the
    /// event need not declare one.
    /// </summary>
    public event EventHandler Invalidated { add { } remove { } }

    /// <summary>
    /// Drops every consumer's probe gate, so the next <see cref="MeasureAsync"/> really
    /// runs. For the one situation that must beat the 30 s/120 s cooldowns: the user's
    /// subscription changed — a fresh link is a fresh set of nodes and the last
    /// sweep measured the old one.
    /// </summary>
    public void Invalidate();

    /// <summary>
    /// Per-server TCP dial delay in ms, TCP only — never an HTTP probe through auxiliary
    /// CDN services. An entry with <c>null</c> is a node we tried and could not reach.
    /// Silent: never triggers a Windows permission prompt.
    /// </summary>
    public Task<IReadOnlyDictionary<string, int?>> MeasureAsync(
        IReadOnlyList<VpnServer> servers, CancellationToken cancellationToken);
}
