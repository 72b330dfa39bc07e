using System.Threading;
using System.Threading.Tasks;

namespace GarroRo.Core.Privileged;

/// <summary>
/// Privileged surfaces exposed to the app.
///
/// The service owns network mutation. The GUI stays user-level: it only says
/// what it wants the service to manage, and the service decides what is allowed.
/// </summary>
public interface IPrivilegedService
{
    Task<PrivilegedStatus?> GetStatusAsync(CancellationToken cancellationToken);

    /// <param name="coreConfig">
    /// The complete Xray JSON config the service must run.
    /// </param>
    Task StartTunAsync(string coreConfig, CancellationToken cancellationToken);

    Task StopTunAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Arms or releases the block-all-except-this-app firewall. Activation
    /// carries the exe path so the service can allow it by OS application.
    /// </summary>
    Task SetKillSwitchAsync(bool enabled, string appPath, CancellationToken cancellationToken);
}
