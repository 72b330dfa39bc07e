using System.Threading;
using System.Threading.Tasks;

namespace GarroRo.Core.Connection;

/// <summary>The local proxy engine: its lifecycle, system proxy switch and counters.</summary>
public interface IEngineRuntime
{
    bool IsInstalled { get; }

    int ProxyPort { get; }

    Task StartAsync(object engineProfile, CancellationToken cancellationToken);

    Task StopAsync();

    Task SetSystemProxyAsync(bool enabled);

    Task RecoverAsync();

    Task<bool> IsAliveAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Only meaningful after a failed start or recovery.
    /// </summary>
    string? LastError { get; }

    (long, long) Traffic { get; }
}
