using GarroRo.Core.Domain;
using GarroRo.Core.Services;

namespace GarroRo.Core.Connection;

/// <summary>
/// Measurements are expensive. So a result is reused while it's
/// fresh, and bursts of concurrent callers share one measuring pass instead of
/// each running their own.
///
/// An unreachable server is cached as a failure (null), not retried until the
/// result goes stale.
/// </summary>
public sealed class CachedLatencyProbe(ILatencyProbe inner, TimeProvider time) : ILatencyProbe
{
    /// <summary>How long a result stays valid.</summary>
    public static readonly TimeSpan FreshFor = TimeSpan.FromMinutes(5);

    private readonly Lock _sync = new();
    /// <summary>
    /// Replaced by a fresh copy on every store, so a dictionary that Snapshot is reading is never
    /// mutated underneath it.
    /// </summary>
    private Dictionary<string, (int? Ms, DateTimeOffset MeasuredAt)> _results = [];
    /// <summary>
    /// Only one pass exists at a time; it is cleared in RunAsync's finally whether the inner probe
    /// succeeds or throws.
    /// </summary>
    private Task<IReadOnlyDictionary<string, int?>>? _inFlight;
    /// <summary>
    /// Bumped by Invalidate; a pass remembers the value it started with and stores nothing once the
    /// two differ.
    /// </summary>
    private int _generation;

    public bool IsAvailable => inner.IsAvailable;

    public event EventHandler? Invalidated;

    public Task<IReadOnlyDictionary<string, int?>> MeasureAsync(
        IReadOnlyList<VpnServer> servers, CancellationToken cancellationToken)
        => MeasureAsync(servers, force: false, cancellationToken);

    public async Task<IReadOnlyDictionary<string, int?>> MeasureAsync(
        IReadOnlyList<VpnServer> servers, bool force, CancellationToken cancellationToken)
    {
        // Loops because a joined pass may have measured a different server list or been
        // invalidated, so after waiting the cache can still miss.
        while (true)
        {
            Task<IReadOnlyDictionary<string, int?>> pass;
            lock (_sync)
            {
                // A forced caller exists because of something known NOW, so for it
                // a cache hit is a miss — measure again.
                if (!force && HasFreshResults(servers))
                    return Snapshot(servers);

                // One pass at a time: a second caller joins the running pass
                // instead of starting another measurement of its own.
                //
                // The generation lets the pass drop its results if Invalidate
                // runs while it is measuring.
                pass = _inFlight ??= RunAsync(servers, _generation);
            }

            // Cancelling only stops this caller's wait; the shared pass keeps running for the
            // others.
            await pass.WaitAsync(cancellationToken);

            // The joined pass may have been invalidated and stored nothing; only
            // results that are fresh now count, otherwise measure again.
            force = false;

            lock (_sync)
            {
                // A faulted pass throws from the await above, so this check is reached only after
                // a completed pass.
                if (HasFreshResults(servers))
                    return Snapshot(servers);
            }
        }
    }

    private async Task<IReadOnlyDictionary<string, int?>> RunAsync(
        IReadOnlyList<VpnServer> servers, int generation)
    {
        // Off the caller, so it installs this pass as _inFlight before the
        // finally below can clear it.
        await Task.Yield();

        try
        {
            // CancellationToken.None, because the pass is shared and one caller cancelling must
            // not abort it for everyone.
            var results = await inner.MeasureAsync(servers, CancellationToken.None);

            lock (_sync)
            {
                // Invalidated mid-pass: don't store these, so waiting callers
                // measure again and no newer results get overwritten.
                if (generation != _generation)
                    return results;

                var now = time.GetUtcNow();
                // Copy-on-write: older entries for servers outside this pass survive, and readers
                // see a whole dictionary.
                _results = new Dictionary<string, (int?, DateTimeOffset)>(_results);
                foreach (var server in servers)
                    _results[server.Id] = (results.TryGetValue(server.Id, out var ms) ? ms : null, now);
            }

            return results;
        }
        finally
        {
            lock (_sync)
                _inFlight = null;
        }
    }

    public void Invalidate()
    {
        lock (_sync)
        {
            // An empty cache makes every later non-forced call measure again.
            _results = [];
            // Salts any pass that started under these results, so a forced caller
            // that joins it mid-flight re-measures rather than taking stale ones.
            _generation++;
        }

        // Let the inner probe drop its own state too.
        inner.Invalidate();
        // Raised outside the lock so handlers can call back into this probe without deadlocking.
        Invalidated?.Invoke(this, EventArgs.Empty);
    }

    private bool HasFreshResults(IReadOnlyList<VpnServer> servers)
    {
        var now = time.GetUtcNow();
        // True for an empty server list, which then returns an empty snapshot without measuring.
        return servers.All(s => _results.TryGetValue(s.Id, out var r) && now - r.MeasuredAt < FreshFor);
    }

    private Dictionary<string, int?> Snapshot(IReadOnlyList<VpnServer> servers)
        => servers.Where(s => _results.ContainsKey(s.Id)).ToDictionary(s => s.Id, s => _results[s.Id].Ms);
}
