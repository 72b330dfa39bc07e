/*
 * Measures latency for a list of servers. Each server id is turned into a profile through the
 * supplied lookup, and the resolved profiles go to the shared runtime with the ping method from
 * settings.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using GarroRo.Core.Domain;
using GarroRo.Core.Services;

namespace GarroRo.Engine;

public sealed class ServiceLibLatencyProbe : ILatencyProbe
{
    private ServiceLibEngineRuntime _runtime;
    private System.Func<string, object?> _profiles;
    private GarroRo.Core.Services.ISettingsStore _settings;

    public ServiceLibLatencyProbe(
        ServiceLibEngineRuntime runtime,
        System.Func<string, object?> profiles,
        GarroRo.Core.Services.ISettingsStore settings)
    {
        _runtime = runtime;
        _profiles = profiles;
        _settings = settings;
    }

    public bool IsAvailable => _runtime.IsInstalled;

    public void Invalidate()
    {
    }

    public Task<IReadOnlyDictionary<string, int?>> MeasureAsync(
        IReadOnlyList<VpnServer> servers,
        CancellationToken cancellationToken)
    {
        // Servers whose lookup returns null are dropped and never reach the runtime. If every
        // lookup fails, an empty list is still passed on.
        List<(string? Id, object? Profile)> profiles = servers
            .Select(s => (Id: (string?)s.Id, Profile: _profiles(s.Id)))
            .Where(p => p.Profile is not null)
            .ToList();
        // Settings are read on every call, so a changed ping method applies to the next
        // measurement.
        return _runtime.MeasureLatencyAsync(profiles, _settings.Load().PingMethod, cancellationToken);
    }
}
