using GarroRo.Core.Domain;
using GarroRo.Core.Services;

namespace GarroRo.Core.Connection;

/// <summary>
/// Decides which server "Fastest" should connect to: the one that currently
/// responds best.
///
/// Three rules shape the decision:
///   - Russian servers never qualify for automatic selection. They stay
///     reachable by manual selection.
///   - Candidates are ranked by measured latency; servers without a usable
///     measurement are left out.
///   - A server we failed to connect to is set aside for a cooldown, so the next
///     attempt doesn't land on the same rejected edge.
/// </summary>
public sealed class AutoServerSelection(
    ILatencyProbe latency,
    ISettingsStore settings,
    TimeProvider time) : IServerSelectionService
{
    /// <summary>How long a server that failed stays out of the running.</summary>
    public static readonly TimeSpan Cooldown = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Guards _coolingUntil, which RankAsync reads and ReportFailure writes from different callers.
    /// </summary>
    private readonly Lock _sync = new();
    /// <summary>
    /// Entries are never removed; an expired entry simply stops excluding its server because
    /// RankAsync compares it to the current time.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _coolingUntil = new();

    public bool IsAutoAvailable => latency.IsAvailable;

    public bool IsAutoEnabled => IsAutoAvailable && settings.Load().AutoEnabled;

    /// <summary>
    /// Persists the choice; turning it off hands the choice back to the chosen server.
    /// </summary>
    public Task SetAutoAsync(bool enabled, CancellationToken cancellationToken)
    {
        settings.Save(settings.Load() with { AutoEnabled = enabled });
        return Task.CompletedTask;
    }

    /// <summary>
    /// Compared case-insensitively, so "ru" and "Ru" are excluded too; a null country code never
    /// matches and stays eligible.
    /// </summary>
    public static bool IsEligible(VpnServer server)
        => !string.Equals(server.CountryCode, "RU", StringComparison.OrdinalIgnoreCase);

    public async Task<IReadOnlyList<VpnServer>> RankAsync(
        IReadOnlyList<VpnServer> servers,
        CancellationToken cancellationToken)
    {
        // Filtering before measuring keeps ineligible servers out of the latency pass entirely,
        // not just out of the result.
        servers = [.. servers.Where(IsEligible)];
        if (servers.Count == 0)
            return Array.Empty<VpnServer>();

        // Measured outside the lock, since a probe can take a long time and ReportFailure must not
        // wait for it.
        var measured = await latency.MeasureAsync(servers, cancellationToken);
        var now = time.GetUtcNow();

        lock (_sync)
        {
            // A missing key, a null result or zero all drop the server; ties keep input order
            // because OrderBy is stable. The list can be empty even when every server is eligible.
            return [.. servers
                .Where(s => measured.TryGetValue(s.Id, out var ms) && ms is > 0)
                .Where(s => !_coolingUntil.TryGetValue(s.Id, out var until) || until <= now)
                .OrderBy(s => measured[s.Id])];
        }
    }

    /// <summary>
    /// The core could not establish the tunnel through this server. Cool it off —
    /// it's still the best one we know, but not the only one.
    /// </summary>
    public void ReportFailure(VpnServer server)
    {
        // A repeated failure restarts the full cooldown from now rather than extending the old
        // one.
        lock (_sync)
            _coolingUntil[server.Id] = time.GetUtcNow() + Cooldown;
    }
}
