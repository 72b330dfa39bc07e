/*
 * Keeps the engine runtime's TUN mode in step with saved settings. When a connection is live, it
 * applies a change by reconnecting to the same server.
 */
using System.Threading;
using System.Threading.Tasks;
using GarroRo.Core.Privileged;
using GarroRo.Core.Services;

namespace GarroRo.Engine;

public sealed class ServiceLibConnectionModes : IConnectionModes
{
    private readonly ServiceLibEngineRuntime _runtime;
    private readonly Core.Services.IConnectionManager _connection;
    private readonly Core.Services.ISettingsStore _settings;

    public ServiceLibConnectionModes(
        ServiceLibEngineRuntime runtime,
        Core.Services.IConnectionManager connection,
        Core.Services.ISettingsStore settings)
    {
        _runtime = runtime;
        _connection = connection;
        _settings = settings;
        // Loads the runtime flag from stored settings, so TunEnabled shows the saved value before
        // any call to SetTunAsync.
        _runtime.TunMode = settings.Load().TunEnabled;
    }

    public bool TunEnabled => _runtime.TunMode;

    public async Task SetTunAsync(bool enabled, CancellationToken cancellationToken)
    {
        // The setting is saved before any connection work, so it stays saved even if the
        // disconnect or reconnect below throws or is cancelled.
        _settings.Save(_settings.Load() with { TunEnabled = enabled });
        Core.Domain.ConnectionSnapshot current = _connection.Current;
        if (current is not null && current.State == Core.Domain.ConnectionState.Connected && current.Server is not null)
        {
            await _connection.DisconnectAsync(cancellationToken);
            // The flag is changed only after the disconnect finishes, so the new connection to the
            // same server is built with the new mode.
            _runtime.TunMode = enabled;
            await _connection.ConnectAsync(current.Server, cancellationToken);
        }
        else
        {
            // With no connected server, only the runtime flag changes and the connection is not
            // touched.
            _runtime.TunMode = enabled;
        }
    }
}
