/*
 * Turns the runtime's RuDirect routing flag on or off, saves it to settings, and reconnects a live
 * connection so the change takes effect.
 */
using System.Threading;
using System.Threading.Tasks;
using GarroRo.Core.Services;

namespace GarroRo.Engine;

public sealed class ServiceLibRoutingService : IRoutingService
{
    private readonly ServiceLibEngineRuntime _runtime;
    private readonly Core.Services.IConnectionManager _connection;
    private readonly Core.Services.ISettingsStore _settings;

    public ServiceLibRoutingService(
        ServiceLibEngineRuntime runtime,
        Core.Services.IConnectionManager connection,
        Core.Services.ISettingsStore settings)
    {
        _runtime = runtime;
        _connection = connection;
        _settings = settings;
        // Loads the runtime flag from stored settings, so IsRuDirectEnabled shows the saved value
        // before any toggle.
        _runtime.RuDirect = settings.Load().RuDirectEnabled;
    }

    public bool IsRuDirectAvailable => _runtime.IsInstalled;

    public bool IsRuDirectEnabled => _runtime.RuDirect;

    public async Task SetRuDirectAsync(bool enabled, CancellationToken cancellationToken)
    {
        _settings.Save(_settings.Load() with { RuDirectEnabled = enabled });
        // Unlike the TUN toggle, the flag is set before any connection call. No disconnect is
        // issued, and ConnectAsync is called on the current server while it is still connected.
        _runtime.RuDirect = enabled;
        Core.Domain.ConnectionSnapshot current = _connection.Current;
        // Only a Connected snapshot that has a server triggers the reconnect. Otherwise the new
        // value just stays in the runtime.
        if (current is not null && current.State == Core.Domain.ConnectionState.Connected && current.Server is not null)
        {
            await _connection.ConnectAsync(current.Server, cancellationToken);
        }
    }
}
